using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// The remoting settings of the Search service (RemotingHost, RemotingPort, RemotingRegistrationName) and its
    /// server channel.
    /// </summary>
    internal sealed class RemotingHelper : IDisposable
    {
        /// <summary>
        /// Static, so the lock and the channel are shared by every RemotingHelper in the process
        /// and only one server channel is ever registered.
        /// </summary>
        private static object ChannelLock = new object();
        private static IChannel ServerChannel;

        private string _remotingHost;
        private int _remotingPort;

        /// <summary>
        /// Reads the settings.
        /// </summary>
        public RemotingHelper()
        {
            // Host and port are read once per instance; the setters change only this instance and
            // do not touch an already registered channel.
            _remotingHost = GeneralConfiguration.Setting("RemotingHost");
            _remotingPort = GeneralConfiguration.IntegerSetting("RemotingPort");
        }

        #region Properties
        /// <summary>The host the service listens on.</summary>
        public string RemotingHost
        {
            get { return _remotingHost; }
            set { _remotingHost = value; }
        }

        /// <summary>The port the service listens on.</summary>
        public int RemotingPort
        {
            get { return _remotingPort; }
            set { _remotingPort = value; }
        }

        /// <summary>The name the service is registered under.</summary>
        public string RemotingRegistrationName
        {
            // Read from configuration on every access, unlike host and port.
            get { return GeneralConfiguration.Setting("RemotingRegistrationName"); }
        }

        /// <summary>
        /// The TCP channel of the service on the remoting host and port, registered once; set to null to unregister it.
        /// </summary>
        public IChannel RemotingServerChannel
        {
            get
            {
                lock (ChannelLock)
                {
                    // The first instance to ask builds the channel from its own host and port;
                    // later instances get that same channel whatever their settings.
                    if (ServerChannel == null)
                    {
                        Hashtable properties = new Hashtable();
                        properties["port"] = RemotingPort;
                        properties["bindTo"] = RemotingHost;
                        BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
                        // Low limits the types the binary formatter will deserialize from incoming
                        // calls to the low filter level.
                        serverProvider.TypeFilterLevel = TypeFilterLevel.Low;
                        ServerChannel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);
                        ChannelServices.RegisterChannel(ServerChannel, false);
                    }
                    return ServerChannel;
                }
            }
            set
            {
                lock (ChannelLock)
                {
                    // A non-null value is ignored, and clearing an already cleared channel does
                    // nothing.
                    if (value == null && ServerChannel != null)
                    {
                        ((TcpChannel)ServerChannel).StopListening(null);
                        // Listening is stopped before unregistering, so the port is freed before
                        // the static field is cleared.
                        ChannelServices.UnregisterChannel(ServerChannel);
                        ServerChannel = null;
                    }
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>The address clients reach the service at.</summary>
        public string GetRemoteURI()
        {
            return "tcp://" + RemotingHost + ":" + RemotingPort + "/" + RemotingRegistrationName;
        }

        /// <summary>The address of the service on this machine.</summary>
        public string GetLocalURI()
        {
            // Same as GetRemoteURI but with this machine's name in place of the configured host.
            return "tcp://" + Environment.MachineName + ":" + RemotingPort + "/" + RemotingRegistrationName;
        }

        /// <summary>The channel is kept for the process; nothing else is held.</summary>
        public void Dispose()
        {
        }
        #endregion
    }
}

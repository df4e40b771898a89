/*
 * Hosts the Search service over .NET Remoting. Start checks the configured port, registers
 * SearchRemoteProxy as a SingleCall well-known type, takes the server channel from RemotingHelper
 * and registers a Search instance, then in server mode blocks the calling thread. Stop releases
 * the Search instance, disables the proxy flag, drops the channel and aborts the blocked thread,
 * which ends Start through its ThreadAbortException handler.
 */
using System;
using System.Threading;
using System.Diagnostics;
using TrackIt.Framework.Component;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using TrackIt.Utility.Common;
using TrackIt.Core.Credential;
using TrackIt.Utility.Common.Logging;
using TrackIt.Core.Configuration;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Search.DTSearchImpl
{
    [DebuggerNonUserCode]
    public sealed class SearchServer : IRemoteServer
    {

        /// <summary>
        /// Set by Start only in server mode; Stop aborts it if it is still alive.
        /// </summary>
        private Thread _runningThread;
        private IChannel _remotingChannel;
        private bool _enableServerMode;
        /// <summary>
        /// True from a successful Start until Stop; a failed start leaves it false.
        /// </summary>
        private bool _isRunning;

        private RemotingHelper _remotingHelper;
        private RemotingHelper RemotingHelper
        {
            get
            {
                if (_remotingHelper == null)
                {
                    _remotingHelper = new RemotingHelper();
                }
                return _remotingHelper;
            }
        }

        #region IReinitializable interface

        /// <summary>
        /// Reinitializes through a short-lived Search instance from the factory, disposed right
        /// after OnReinit.
        /// </summary>
        public void Reinitialize(object initData)
        {
            using (Search service = SearchFactory.GetInstance(null))
            {
                service.OnReinit(initData);
            }
        }

        #endregion

        #region IRemoteServer interface

        public bool EnableServerMode
        {
            get { return _enableServerMode; }
            set { _enableServerMode = value; }
        }

        public bool IsRunning
        {
            get { return _isRunning; } 
            private set { _isRunning = value; }
        }

        public string ServiceName
        {
            get { return "Search"; }
        }

        public InstanceInformation GetInstanceInformation()
        {
            return SearchFactory.GetInstanceInformation();
        }

        public string ImplementationAssemblyName
        {
            get { return "TrackIt.Core.Search.DTSearchImpl.dll"; }
        }

        public void Start()
        {
            int remotingPort = 0;
            string remotingRegistrationName = "N/A";
            string remotingServiceURI = "N/A";
            
            // In server mode the caller's own thread is recorded so Stop can abort it; otherwise
            // Start returns once setup is done.
            _runningThread = EnableServerMode ? Thread.CurrentThread : null;
            try
            {
                remotingServiceURI = RemotingHelper.GetRemoteURI();
                remotingRegistrationName = RemotingHelper.RemotingRegistrationName;
                remotingPort = RemotingHelper.RemotingPort;

                // A port of zero or less is rejected; the exception is caught below, logged, and
                // the process exits with -1.
                if (remotingPort <= 0)
                {
                    throw new SearchException(
                        ErrorCode.InvalidConfigurationValue,
                        "Port Number = " + remotingPort
                    );
                }

                string message = string.Format("*** Starting Search Service with URI = {0}", remotingServiceURI);
                ConfigurationLog.Info(message);

                using (Configuration.Configuration service = TrackIt.Core.Configuration.ConfigurationFactory.GetInstance())
                {
                    string configurationServiceUri = service.GetInstanceInformation().Uri;
                    Log.InfoForce(Search.ServiceLoggingCategory, string.Format(
                        "{0} accessing Configuration Service at {1}",
                        message,
                        configurationServiceUri
                    ));
                }

                // The static flag is set before the type is registered and is cleared again in
                // Stop.
                SearchRemoteProxy.IsEnabled = true;

                // SingleCall makes remoting create a new SearchRemoteProxy for each incoming call,
                // so proxy instances keep no state between calls.
                RemotingConfiguration.RegisterWellKnownServiceType(
                    typeof(SearchRemoteProxy),
                    remotingRegistrationName,
                    WellKnownObjectMode.SingleCall);

                _remotingChannel = RemotingHelper.RemotingServerChannel;

                using (Search service = SearchFactory.GetInstance(null))
                {
                    service.OnRegister();
                }

                message = "*** Successfully started Search Service";
                ConfigurationLog.Info(message);
                IsRunning = true;

                if (EnableServerMode)
                {
                    // A thread joining itself blocks indefinitely, which keeps the host running
                    // until Stop aborts it.
                    _runningThread.Join();
                }
            }
            catch (ThreadAbortException ex)
            {
                // The runtime raises ThreadAbortException again at the end of this catch, so Start
                // still ends with it after the cleanup and log entry.
                IsRunning = false;
                _runningThread = null;
                RemotingHelper.RemotingServerChannel = null;

                ConfigurationLog.Info("*** WARNING! Exiting Search server loop!");
            }
            catch (Exception ex)
            {
                IsRunning = false;
                RemotingHelper.RemotingServerChannel = null;
                
                string message = string.Format("Could not start Search Service with URI = {0}", remotingServiceURI);
                ConfigurationLog.Error(ex, message);

                // Any other start failure, including the port check above, ends the whole process.
                Environment.Exit(-1);
            }
        }

        public void Stop()
        {
            // Cleared first, and errors from the release below are ignored, so shutdown goes on to
            // the channel reset and the thread abort.
            IsRunning = false;

            try
            {
                using (Search service = SearchFactory.GetInstance(null))
                {
                    service.OnRelease();
                }
                
                SearchRemoteProxy.IsEnabled = false;
            }
            catch { }

            string message = "*** Stopped Search Service.";
            ConfigurationLog.Info(message);
            Log.InfoForce(Search.ServiceLoggingCategory, message);

            RemotingHelper.RemotingServerChannel = null;
            if (_runningThread != null && _runningThread.IsAlive)
            {
                _runningThread.Abort();
                _runningThread = null;
            }
        }

        #endregion

    }
}

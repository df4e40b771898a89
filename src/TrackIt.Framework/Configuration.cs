using System;
using TrackIt.Framework.Component;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// The configuration service: the program's own settings file.
    /// </summary>
    public class Configuration : IDisposable
    {
        /// <summary>The information of the configuration service; its URI names the settings file.</summary>
        public InstanceInformation GetInstanceInformation()
        {
            string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            return new InstanceInformation("N/A", "Configuration", ServiceComponentType.Service.ToString(), new Uri(file).AbsoluteUri,
                Environment.MachineName, "N/A", "N/A", typeof(Configuration).FullName, ComponentInstanceType.Local.ToString(),
                typeof(Configuration).Assembly.GetName().Version.ToString());
        }

        /// <summary>Releases the service.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Gives the configuration service.
    /// </summary>
    public static class ConfigurationFactory
    {
        /// <summary>The configuration service.</summary>
        public static Configuration GetInstance()
        {
            return new Configuration();
        }
    }
}

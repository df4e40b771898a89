using System;
using System.Collections.Generic;
using System.Configuration;

namespace TrackIt.Framework.Component
{
    /// <summary>
    /// A server that a service program starts and stops.
    /// </summary>
    public interface IRemoteServer
    {
        /// <summary>Re-runs the initialization of the served implementation.</summary>
        void Reinitialize(object initData);
        /// <summary>Whether Start blocks until Stop.</summary>
        bool EnableServerMode { get; set; }
        /// <summary>Whether the server is started.</summary>
        bool IsRunning { get; }
        /// <summary>The name of the served service.</summary>
        string ServiceName { get; }
        /// <summary>The instance information of the served service.</summary>
        InstanceInformation GetInstanceInformation();
        /// <summary>The file name of the implementation assembly.</summary>
        string ImplementationAssemblyName { get; }
        /// <summary>Starts the server.</summary>
        void Start();
        /// <summary>Stops the server.</summary>
        void Stop();
    }

    /// <summary>
    /// The life cycle of a framework component.
    /// </summary>
    public interface IFrameworkComponent
    {
        /// <summary>Initializes the component.</summary>
        void OnInit(object initData);
        /// <summary>Initializes the component again.</summary>
        void OnReinit(object initData);
        /// <summary>Registers the component.</summary>
        void OnRegister();
        /// <summary>Disposes of the component.</summary>
        void OnDispose();
        /// <summary>Releases the component.</summary>
        void OnRelease();
    }

    /// <summary>
    /// A service implementation created by an instance creation strategy.
    /// </summary>
    public interface IServiceImpl
    {
        /// <summary>The strategy the instance was created with.</summary>
        InstanceCreationStrategyType CreationStrategyType { get; }
    }

    /// <summary>
    /// The kinds of component.
    /// </summary>
    public enum ServiceComponentType
    {
        Service
    }

    /// <summary>
    /// Whether an instance runs in the process or is reached remotely.
    /// </summary>
    public enum ComponentInstanceType
    {
        Local,
        Remote
    }

    /// <summary>
    /// How implementation instances are created.
    /// </summary>
    public enum InstanceCreationStrategyType
    {
        Singleton,
        AlwaysCreate
    }

    /// <summary>
    /// What a component instance says of itself.
    /// </summary>
    [Serializable]
    public class InstanceInformation
    {
        private string[] _values;

        /// <summary>
        /// Creates the information from its ten values.
        /// </summary>
        public InstanceInformation(string applicationName, string name, string componentType, string uri, string host,
            string port, string objectReference, string implementationClassName, string instanceType, string implementationVersion)
        {
            _values = new string[] { applicationName, name, componentType, uri, host, port, objectReference, implementationClassName, instanceType, implementationVersion };
        }

        /// <summary>
        /// The address the instance is reached at.
        /// </summary>
        public string Uri
        {
            get { return _values[3]; }
        }

        /// <summary>
        /// The ten values, named.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Application={0} Name={1} Type={2} Uri={3} Host={4} Port={5} ObjRef={6} Class={7} Instance={8} Version={9}", _values);
        }
    }

    /// <summary>
    /// Creates implementation instances by class name.
    /// </summary>
    public interface IInstanceCreationStrategy
    {
        /// <summary>An instance of the class with the given assembly-qualified name.</summary>
        object GetInstance(string className);
    }

    /// <summary>
    /// Creates one instance per class name and returns it on every call.
    /// </summary>
    public class SingletonInstanceCreationStrategy : IInstanceCreationStrategy
    {
        private static Dictionary<string, object> Instances = new Dictionary<string, object>();

        /// <summary>The one instance of the class.</summary>
        public object GetInstance(string className)
        {
            lock (Instances)
            {
                object instance;
                if (!Instances.TryGetValue(className, out instance))
                {
                    instance = Activator.CreateInstance(Type.GetType(className, true), true);
                    Instances[className] = instance;
                }
                return instance;
            }
        }
    }

    /// <summary>
    /// Creates a new instance on every call.
    /// </summary>
    public class AlwaysCreateInstanceCreationStrategy : IInstanceCreationStrategy
    {
        /// <summary>A new instance of the class.</summary>
        public object GetInstance(string className)
        {
            return Activator.CreateInstance(Type.GetType(className, true), true);
        }
    }

    /// <summary>
    /// The component framework's configuration, read from the program's settings.
    /// </summary>
    public static class RampComponentConfiguration
    {
        /// <summary>The component framework's section.</summary>
        public static ConfigurationSection GetComponentFrameworkConfigurationSection()
        {
            return new ConfigurationSection();
        }
    }

    /// <summary>
    /// A section of parameters, each read from the settings as "parameter.attribute".
    /// </summary>
    public class ConfigurationSection
    {
        /// <summary>The named parameter.</summary>
        public ParameterElement GetParameter(string name)
        {
            return new ParameterElement(name);
        }
    }

    /// <summary>
    /// A parameter of a section.
    /// </summary>
    public class ParameterElement
    {
        private string _name;

        /// <summary>Creates the parameter with the given name.</summary>
        public ParameterElement(string name)
        {
            _name = name;
        }

        /// <summary>The named attribute, from the setting "parameter.attribute".</summary>
        public KeyValueConfigurationElement GetAttribute(string name)
        {
            string key = _name + "." + name;
            return new KeyValueConfigurationElement(key, ConfigurationManager.AppSettings[key]);
        }
    }
}

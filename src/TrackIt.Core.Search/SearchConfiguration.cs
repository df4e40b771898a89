using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TrackIt.Framework.Component;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// The general Search settings.
    /// </summary>
    public class GeneralConfiguration
    {
        /// <summary>Reads the settings.</summary>
        public GeneralConfiguration()
        {
            DatabaseIndexLocation = Setting("DatabaseIndexLocation");
            MaxResultsToReturn = IntegerSetting("MaxResultsToReturn");
            FullIndexBlockSize = IntegerSetting("FullIndexBlockSize");
            IncrementalIndexBlockSize = IntegerSetting("IncrementalIndexBlockSize");
            DevelopmentNumRowsToIndex = IntegerSetting("DevelopmentNumRowsToIndex");
            DevelopmentEnablePerformanceCounters = "true".Equals(Setting("DevelopmentEnablePerformanceCounters"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The index folder.</summary>
        public string DatabaseIndexLocation { get; set; }
        /// <summary>The most documents a search returns.</summary>
        public int MaxResultsToReturn { get; set; }
        /// <summary>The rows read at a time by a full index.</summary>
        public int FullIndexBlockSize { get; set; }
        /// <summary>The records read at a time by an incremental index.</summary>
        public int IncrementalIndexBlockSize { get; set; }
        /// <summary>When above zero, the rows a full index reads per table.</summary>
        public int DevelopmentNumRowsToIndex { get; set; }
        /// <summary>Whether the performance counters are written.</summary>
        public bool DevelopmentEnablePerformanceCounters { get; set; }

        /// <summary>The setting of the program's settings file.</summary>
        internal static string Setting(string key)
        {
            return System.Configuration.ConfigurationManager.AppSettings[key];
        }

        /// <summary>The whole-number setting; 0 when missing.</summary>
        internal static int IntegerSetting(string key)
        {
            int value;
            return int.TryParse(Setting(key), out value) ? value : 0;
        }
    }

    /// <summary>
    /// The deployment settings: Deployment (Local or Remote), ImplementationClass and InstanceCreationStrategy.
    /// </summary>
    public class DeploymentSpec
    {
        /// <summary>Reads the settings.</summary>
        public DeploymentSpec()
        {
            Deployment = (ComponentInstanceType)Enum.Parse(typeof(ComponentInstanceType), GeneralConfiguration.Setting("Deployment") ?? "Local", true);
            ImplementationClass = GeneralConfiguration.Setting("ImplementationClass");
            InstanceCreationStrategy = (InstanceCreationStrategyType)Enum.Parse(typeof(InstanceCreationStrategyType), GeneralConfiguration.Setting("InstanceCreationStrategy") ?? "Singleton", true);
        }

        /// <summary>Whether clients reach the service in process or remotely.</summary>
        public ComponentInstanceType Deployment { get; private set; }
        /// <summary>The assembly-qualified name of the implementation class.</summary>
        public string ImplementationClass { get; private set; }
        /// <summary>How implementation instances are created.</summary>
        public InstanceCreationStrategyType InstanceCreationStrategy { get; private set; }
    }

    /// <summary>
    /// The search definitions, read from an XML file:
    /// &lt;SearchDefinitions&gt;&lt;SearchDefinition name=".."&gt;&lt;Table name=".." primaryKey=".." columns="a,b"
    /// localizedColumns="c" maxRows="0"/&gt;&lt;/SearchDefinition&gt;&lt;/SearchDefinitions&gt;
    /// </summary>
    public class SearchDefinitionsConfiguration
    {
        private List<SearchDefinition> _searchDefinitions = new List<SearchDefinition>();

        /// <summary>Reads the file; a relative name is taken from the program's folder.</summary>
        public SearchDefinitionsConfiguration(string fileName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
            foreach (XmlElement definitionElement in document.DocumentElement.SelectNodes("SearchDefinition"))
            {
                SearchDefinition definition = new SearchDefinition(definitionElement.GetAttribute("name"));
                foreach (XmlElement tableElement in definitionElement.SelectNodes("Table"))
                {
                    definition.SearchTableDefinitions.Add(new SearchTableDefinition(definition, tableElement));
                }
                _searchDefinitions.Add(definition);
            }
        }

        /// <summary>The search definitions.</summary>
        public List<SearchDefinition> SearchDefinitions
        {
            get { return _searchDefinitions; }
        }
    }

    /// <summary>
    /// A named search over database tables.
    /// </summary>
    public class SearchDefinition
    {
        private string _name;
        private List<SearchTableDefinition> _searchTableDefinitions = new List<SearchTableDefinition>();

        /// <summary>Creates the definition.</summary>
        public SearchDefinition(string name)
        {
            _name = name;
        }

        /// <summary>The name of the search.</summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>The tables searched.</summary>
        public List<SearchTableDefinition> SearchTableDefinitions
        {
            get { return _searchTableDefinitions; }
        }

        /// <summary>Whether the search covers the table.</summary>
        public bool ContainsDatabaseTable(string tableName)
        {
            return _searchTableDefinitions.Exists(t => t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A table of a search definition: its primary key, indexed and localized columns, and row limit.
    /// </summary>
    public class SearchTableDefinition
    {
        private List<string> _columns = new List<string>();
        private List<string> _localizedColumns = new List<string>();

        /// <summary>Reads the definition from its element.</summary>
        public SearchTableDefinition(SearchDefinition parent, XmlElement element)
        {
            Parent = parent;
            TableName = element.GetAttribute("name");
            PrimaryKeyColumnName = element.GetAttribute("primaryKey");
            _columns.AddRange(element.GetAttribute("columns").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            _localizedColumns.AddRange(element.GetAttribute("localizedColumns").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            int maxRows;
            MaxRows = int.TryParse(element.GetAttribute("maxRows"), out maxRows) ? maxRows : 0;
        }

        /// <summary>The search definition.</summary>
        public SearchDefinition Parent { get; private set; }
        /// <summary>The table name.</summary>
        public string TableName { get; private set; }
        /// <summary>The primary key column.</summary>
        public string PrimaryKeyColumnName { get; private set; }
        /// <summary>When above zero, the most rows indexed.</summary>
        public int MaxRows { get; private set; }

        /// <summary>The indexed columns.</summary>
        public List<string> Columns
        {
            get { return _columns; }
        }

        /// <summary>The columns whose localized values are indexed.</summary>
        public List<string> LocalizedColumns
        {
            get { return _localizedColumns; }
        }
    }
}

using System;
using System.Collections.Generic;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// The records a search found, by table name, and its errors.
    /// </summary>
    [Serializable]
    public class SearchResults
    {
        private Dictionary<string, TableData> _tables = new Dictionary<string, TableData>();
        private List<string> _errors = new List<string>();

        /// <summary>The number of documents found.</summary>
        public int ResultsCount { get; set; }

        /// <summary>The errors of the search.</summary>
        public List<string> Errors
        {
            get { return _errors; }
        }

        /// <summary>The number of tables.</summary>
        public int Count
        {
            get { return _tables.Count; }
        }

        /// <summary>The table names.</summary>
        public ICollection<string> Keys
        {
            get { return _tables.Keys; }
        }

        /// <summary>The records of the table.</summary>
        public TableData this[string tableName]
        {
            get { return _tables[tableName]; }
        }

        /// <summary>Whether records of the table were found.</summary>
        public bool ContainsKey(string tableName)
        {
            return _tables.ContainsKey(tableName);
        }

        /// <summary>Adds the records of a table.</summary>
        public void Add(string tableName, TableData tableData)
        {
            _tables.Add(tableName, tableData);
        }

        /// <summary>
        /// The results of the given tables only, each with its definition's identifier column and columns.
        /// </summary>
        public SearchResults Filter(TableDefinitionCollection tableDefinitions)
        {
            SearchResults filtered = new SearchResults();
            filtered.ResultsCount = ResultsCount;
            filtered._errors.AddRange(_errors);
            foreach (TableDefinition definition in tableDefinitions)
            {
                foreach (string tableName in _tables.Keys)
                {
                    if (tableName.Equals(definition.TableName, StringComparison.OrdinalIgnoreCase))
                    {
                        TableData tableData = new TableData(definition);
                        tableData.Identifiers.AddRange(_tables[tableName].Identifiers);
                        filtered.Add(definition.TableName, tableData);
                    }
                }
            }
            return filtered;
        }
    }

    /// <summary>
    /// The identifiers of the records found in one table.
    /// </summary>
    [Serializable]
    public class TableData
    {
        private TableDefinition _tableDefinition;
        private List<string> _identifiers = new List<string>();

        /// <summary>Creates the records of the table.</summary>
        public TableData(TableDefinition tableDefinition)
        {
            _tableDefinition = tableDefinition;
        }

        /// <summary>The table.</summary>
        public TableDefinition TableDefinition
        {
            get { return _tableDefinition; }
        }

        /// <summary>The identifiers of the records.</summary>
        public List<string> Identifiers
        {
            get { return _identifiers; }
        }
    }

    /// <summary>
    /// A table: its name, identifier column and the columns wanted (all when none).
    /// </summary>
    [Serializable]
    public class TableDefinition
    {
        private string _tableName;
        private string _identifierColumn;
        private List<string> _columns = new List<string>();

        /// <summary>Creates the definition.</summary>
        public TableDefinition(string tableName, string identifierColumn)
        {
            _tableName = tableName;
            _identifierColumn = identifierColumn;
        }

        /// <summary>The table name.</summary>
        public string TableName
        {
            get { return _tableName; }
        }

        /// <summary>The identifier column.</summary>
        public string IdentifierColumn
        {
            get { return _identifierColumn; }
        }

        /// <summary>The columns wanted.</summary>
        public List<string> Columns
        {
            get { return _columns; }
        }
    }

    /// <summary>
    /// Table definitions.
    /// </summary>
    [Serializable]
    public class TableDefinitionCollection : List<TableDefinition>
    {
    }

    /// <summary>
    /// The status of the full index job.
    /// </summary>
    [Serializable]
    public class FullIndexJobStatus
    {
        /// <summary>Whether a full index runs.</summary>
        public bool IsRunning { get; set; }
        /// <summary>When a full index last ended.</summary>
        public DateTime? LastRun { get; set; }
        /// <summary>The percent of the running full index done.</summary>
        public double PercentComplete { get; set; }
        /// <summary>Whether indexing is enabled.</summary>
        public bool IsIndexingEnabled { get; set; }

        /// <summary>The percent done, with two decimals.</summary>
        public string PercentCompleteAsString
        {
            get { return PercentComplete.ToString("F2"); }
        }
    }

    /// <summary>
    /// The status of the incremental index job.
    /// </summary>
    [Serializable]
    public class IncrementalIndexJobStatus
    {
        /// <summary>Whether an incremental index runs.</summary>
        public bool IsRunning { get; set; }
        /// <summary>When an incremental index last ended.</summary>
        public DateTime? LastRun { get; set; }
        /// <summary>Whether indexing is enabled.</summary>
        public bool IsIndexingEnabled { get; set; }
    }
}

using System;
using System.Collections.Generic;
using dtSearch.Engine;
using TrackIt.Core.Credential;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// A search request: the terms, the file conditions and the index to search; told of each document found.
    /// </summary>
    [Serializable]
    public class SearchHandler : ISearchStatusHandler
    {
        /// <summary>The name of the search.</summary>
        public string SearchName { get; set; }
        /// <summary>The request.</summary>
        public string SearchTerms { get; set; }
        /// <summary>The file conditions, e.g. xfilter(name "db://Inventory-*").</summary>
        public string FileConditions { get; set; }
        /// <summary>The index folder; the configured one when null.</summary>
        public string IndexPath { get; set; }

        /// <summary>Logs each document found.</summary>
        public void OnFound(SearchResultsItem item)
        {
            if (Log.IsDebugLoggingEnabled)
            {
                Log.Debug(Search.ServiceLoggingCategory, "Found " + item.Filename);
            }
        }
    }

    /// <summary>
    /// An index job's request and what it reports.
    /// </summary>
    [Serializable]
    public class IndexHandler : IDisposable
    {
        private SecurityCredentials _credentials;
        private List<string> _errors = new List<string>();

        /// <summary>Raised when a full index job completes.</summary>
        [field: NonSerialized]
        public event EventHandler<IndexCompletedEventArgs> IndexCompleted;

        /// <summary>Creates the request of the caller.</summary>
        public IndexHandler(SecurityCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>The index folder; the configured one when null.</summary>
        public string IndexPath { get; set; }
        /// <summary>The stored fields.</summary>
        public string StoredFields { get; set; }
        /// <summary>The current status of the job.</summary>
        public string Status { get; set; }
        /// <summary>Whether the job is complete.</summary>
        public bool Complete { get; set; }
        /// <summary>Whether Index runs an incremental index job.</summary>
        public bool IsIncremental { get; set; }

        /// <summary>The errors of the job.</summary>
        public List<string> Errors
        {
            get { return _errors; }
        }

        /// <summary>The database connection string: the data access one.</summary>
        public string NonOLEConnectionString
        {
            get
            {
                return TrackIt.Core.DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration.ConnectionString;
            }
        }

        /// <summary>Raises IndexCompleted.</summary>
        public void OnIndexCompleted(IndexCompletedEventArgs e)
        {
            Complete = true;
            EventHandler<IndexCompletedEventArgs> handler = IndexCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>Runs the full or incremental index job through the Search service.</summary>
        public void Index()
        {
            using (Search search = SearchFactory.GetInstance(_credentials))
            {
                if (IsIncremental)
                {
                    search.PerformIncrementalIndex(this, StoredFields);
                }
                else
                {
                    search.PerformIndex(this);
                }
            }
        }

        /// <summary>Drops the subscribers.</summary>
        public void Dispose()
        {
            IndexCompleted = null;
        }
    }

    /// <summary>
    /// The arguments of IndexCompleted.
    /// </summary>
    public class IndexCompletedEventArgs : EventArgs
    {
        /// <summary>Creates the arguments for the completed job.</summary>
        public IndexCompletedEventArgs(IndexHandler indexHandler)
        {
        }
    }

    /// <summary>
    /// Waits for an index job: IsCompleted once its IndexCompleted is raised.
    /// </summary>
    public class IndexEventHandler
    {
        private volatile bool _isCompleted;

        /// <summary>Subscribes to the job's IndexCompleted.</summary>
        public IndexEventHandler(IndexHandler indexHandler)
        {
            indexHandler.IndexCompleted += delegate { _isCompleted = true; };
        }

        /// <summary>Whether the job has completed.</summary>
        public bool IsCompleted
        {
            get { return _isCompleted; }
        }
    }
}

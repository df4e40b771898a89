using System;
using System.Data;
using TrackIt.Core.Credential;
using TrackIt.Core.Search.DTSearchImpl;
using TrackIt.Framework.Component;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// The Search service: searches of the full-text index of database records and the jobs that keep it.
    /// </summary>
    public abstract class Search : IDisposable
    {
        /// <summary>
        /// The logging category of the Search service.
        /// </summary>
        public static readonly LoggingCategory ServiceLoggingCategory = new LoggingCategory("Search");

        #region ConfigurationManager
        /// <summary>
        /// The Search settings, each read once.
        /// </summary>
        public static class ConfigurationManager
        {
            private static GeneralConfiguration _general;
            private static SearchDefinitionsConfiguration _searchDefinitions;
            private static DeploymentSpec _deploymentSpec;

            /// <summary>The general settings.</summary>
            public static GeneralConfiguration General
            {
                get
                {
                    if (_general == null)
                    {
                        _general = new GeneralConfiguration();
                    }
                    return _general;
                }
            }

            /// <summary>The search definitions, from the file the SearchDefinitionsFile setting names.</summary>
            public static SearchDefinitionsConfiguration SearchDefinitions
            {
                get
                {
                    if (_searchDefinitions == null)
                    {
                        _searchDefinitions = new SearchDefinitionsConfiguration(GeneralConfiguration.Setting("SearchDefinitionsFile"));
                    }
                    return _searchDefinitions;
                }
            }

            /// <summary>The deployment settings.</summary>
            public static DeploymentSpec DeploymentSpec
            {
                get
                {
                    if (_deploymentSpec == null)
                    {
                        _deploymentSpec = new DeploymentSpec();
                    }
                    return _deploymentSpec;
                }
            }
        }
        #endregion

        #region Operations
        /// <summary>Searches the index.</summary>
        public abstract SearchResults PerformSearch(SearchHandler searchHandler);
        /// <summary>Builds the whole index from the database.</summary>
        public abstract void PerformIndex(IndexHandler indexHandler);
        /// <summary>Asks for a full index at the next start of the service.</summary>
        public abstract void PerformFullIndexOnRestart();
        /// <summary>Brings the index up to date with the database's change log.</summary>
        public abstract void PerformIncrementalIndex(IndexHandler indexHandler, string storedFields);
        /// <summary>The records of the search results, a table each.</summary>
        public abstract DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults);
        /// <summary>The records of the search results, for the given tables and columns only.</summary>
        public abstract DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions);
        /// <summary>The status of the full index job.</summary>
        public abstract FullIndexJobStatus GetCurrentFullIndexJobStatus();
        /// <summary>The status of the incremental index job.</summary>
        public abstract IncrementalIndexJobStatus GetIncrementalIndexJobStatus();
        /// <summary>Enables or disables indexing.</summary>
        public abstract void EnableIndexing(bool enable);
        /// <summary>What the engine says of the index.</summary>
        public abstract dtSearch.Engine.IndexInfo GetIndexInfo();
        #endregion

        #region Component
        /// <summary>The observer told before and after each operation.</summary>
        public abstract AbstractSearchObserver Observer { get; set; }
        /// <summary>The host of the service.</summary>
        public abstract string Host { get; set; }
        /// <summary>The port of the service.</summary>
        public abstract int Port { get; set; }
        /// <summary>What the instance says of itself.</summary>
        public abstract InstanceInformation GetInstanceInformation();
        /// <summary>Whether the service runs.</summary>
        public abstract bool IsRunning { get; }
        /// <summary>Initializes the instance with the caller's credentials.</summary>
        public abstract void OnInit(object initData);
        /// <summary>Initializes the implementation again.</summary>
        public abstract void OnReinit(object initData);
        /// <summary>Registers the instance.</summary>
        public abstract void OnRegister();
        /// <summary>Disposes of the instance.</summary>
        public abstract void OnDispose();
        /// <summary>Releases the instance.</summary>
        public abstract void OnRelease();
        /// <summary>Disposes of the instance.</summary>
        public abstract void Dispose();
        #endregion
    }

    /// <summary>
    /// Gives the Search service of the configured deployment.
    /// </summary>
    public static class SearchFactory
    {
        /// <summary>
        /// The local or remote Search, as the Deployment setting says, initialized with the credentials.
        /// </summary>
        public static Search GetInstance(SecurityCredentials credentials)
        {
            Search search;
            if (Search.ConfigurationManager.DeploymentSpec.Deployment == ComponentInstanceType.Remote)
            {
                search = new SearchRemote();
            }
            else
            {
                search = new SearchLocal();
            }
            search.OnInit(credentials);
            return search;
        }

        /// <summary>
        /// The information of the local Search instance.
        /// </summary>
        public static InstanceInformation GetInstanceInformation()
        {
            using (Search search = new SearchLocal())
            {
                return search.GetInstanceInformation();
            }
        }
    }
}

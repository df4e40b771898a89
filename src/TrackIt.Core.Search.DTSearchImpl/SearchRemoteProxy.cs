using System;
using System.Data;
using dtSearch.Engine;
using TrackIt.Core.Credential;
using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// The object the Search service serves over remoting: each call is handed on to the service's own Search.
    /// </summary>
    public sealed class SearchRemoteProxy : MarshalByRefObject, ISearchSecureDelegator
    {
        /// <summary>
        /// Static because SingleCall remoting builds a new proxy for every call, so no instance
        /// field would outlive a call; volatile so a value set by Start or Stop is seen by the
        /// remoting threads without a lock.
        /// </summary>
        private static volatile bool _isEnabled;

        /// <summary>Whether calls are served; when false each call is refused.</summary>
        public static bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// Every member comes through here, so between Stop and the next Start (and before the
        /// first Start) every call fails, even while the type is still registered.
        /// </summary>
        private static Search GetSearch(SecurityCredentials credentials)
        {
            if (!IsEnabled)
            {
                // This code is what remote callers see while the service is stopped.
                throw new SearchException(ErrorCode.ComponentInitializationError, "Search service is not enabled");
            }
            return SearchFactory.GetInstance(credentials);
        }

        #region Operations
        /// <summary>Searches the index.</summary>
        public SearchResults PerformSearch(SecurityCredentials credentials, SearchHandler searchHandler)
        {
            // Each call takes its own Search from the factory and disposes of it before returning;
            // nothing is kept on the proxy between calls.
            using (Search search = GetSearch(credentials)) { return search.PerformSearch(searchHandler); }
        }

        /// <summary>Builds the whole index.</summary>
        public void PerformIndex(SecurityCredentials credentials, IndexHandler indexHandler)
        {
            using (Search search = GetSearch(credentials)) { search.PerformIndex(indexHandler); }
        }

        /// <summary>Asks for a full index at the next start.</summary>
        public void PerformFullIndexOnRestart(SecurityCredentials credentials)
        {
            using (Search search = GetSearch(credentials)) { search.PerformFullIndexOnRestart(); }
        }

        /// <summary>Brings the index up to date.</summary>
        public void PerformIncrementalIndex(SecurityCredentials credentials, IndexHandler indexHandler, string storedFields)
        {
            using (Search search = GetSearch(credentials)) { search.PerformIncrementalIndex(indexHandler, storedFields); }
        }

        /// <summary>The records of the search results.</summary>
        public DataSet GetSearchResultsAsDataSet(SecurityCredentials credentials, SecurityCredentials securityCredentials, SearchResults searchResults)
        {
            using (Search search = GetSearch(credentials)) { return search.GetSearchResultsAsDataSet(securityCredentials, searchResults); }
        }

        /// <summary>The records of the search results, for the given tables.</summary>
        public DataSet GetSearchResultsAsDataSet(SecurityCredentials credentials, SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions)
        {
            using (Search search = GetSearch(credentials)) { return search.GetSearchResultsAsDataSet(securityCredentials, searchResults, tableDefinitions); }
        }

        /// <summary>The status of the full index job.</summary>
        public FullIndexJobStatus GetCurrentFullIndexJobStatus(SecurityCredentials credentials)
        {
            using (Search search = GetSearch(credentials)) { return search.GetCurrentFullIndexJobStatus(); }
        }

        /// <summary>The status of the incremental index job.</summary>
        public IncrementalIndexJobStatus GetIncrementalIndexJobStatus(SecurityCredentials credentials)
        {
            using (Search search = GetSearch(credentials)) { return search.GetIncrementalIndexJobStatus(); }
        }

        /// <summary>Enables or disables indexing.</summary>
        public void EnableIndexing(SecurityCredentials credentials, bool enable)
        {
            using (Search search = GetSearch(credentials)) { search.EnableIndexing(enable); }
        }

        /// <summary>What the engine says of the index.</summary>
        public IndexInfo GetIndexInfo(SecurityCredentials credentials)
        {
            using (Search search = GetSearch(credentials)) { return search.GetIndexInfo(); }
        }
        #endregion

        #region Component
        /// <summary>What the service's Search says of itself.</summary>
        public InstanceInformation GetInstanceInformation()
        {
            // The component members ask the factory with null credentials.
            using (Search search = GetSearch(null)) { return search.GetInstanceInformation(); }
        }

        /// <summary>Whether the service's Search runs.</summary>
        public bool IsRunning
        {
            get { using (Search search = GetSearch(null)) { return search.IsRunning; } }
        }

        /// <summary>The host of the service.</summary>
        public string Host
        {
            get { using (Search search = GetSearch(null)) { return search.Host; } }
            set { using (Search search = GetSearch(null)) { search.Host = value; } }
        }

        /// <summary>The port of the service.</summary>
        public int Port
        {
            get { using (Search search = GetSearch(null)) { return search.Port; } }
            set { using (Search search = GetSearch(null)) { search.Port = value; } }
        }

        /// <summary>Each call is initialized on its own.</summary>
        public void OnInit(object initData)
        {
        }

        /// <summary>Initializes the service's implementation again.</summary>
        public void OnReinit(object initData)
        {
            using (Search search = GetSearch(null)) { search.OnReinit(initData); }
        }

        /// <summary>Registers the service's Search.</summary>
        public void OnRegister()
        {
            using (Search search = GetSearch(null)) { search.OnRegister(); }
        }

        /// <summary>Disposes of the service's Search.</summary>
        public void OnDispose()
        {
            using (Search search = GetSearch(null)) { search.OnDispose(); }
        }

        /// <summary>Releases the service's Search.</summary>
        public void OnRelease()
        {
            using (Search search = GetSearch(null)) { search.OnRelease(); }
        }

        /// <summary>Disposes of the service's Search.</summary>
        public void Dispose()
        {
            // Like every other member, this throws SearchException once IsEnabled is false.
            OnDispose();
        }
        #endregion
    }
}

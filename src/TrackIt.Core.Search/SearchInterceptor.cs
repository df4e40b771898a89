using System;
using System.Data;
using TrackIt.Core.Credential;
using TrackIt.Framework.Component;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// What the secure delegator of the Search service does: each operation with the caller's credentials.
    /// </summary>
    public interface ISearchSecureDelegator : IDisposable
    {
        /// <summary>Searches the index.</summary>
        SearchResults PerformSearch(SecurityCredentials credentials, SearchHandler searchHandler);
        /// <summary>Builds the whole index.</summary>
        void PerformIndex(SecurityCredentials credentials, IndexHandler indexHandler);
        /// <summary>Asks for a full index at the next start.</summary>
        void PerformFullIndexOnRestart(SecurityCredentials credentials);
        /// <summary>Brings the index up to date.</summary>
        void PerformIncrementalIndex(SecurityCredentials credentials, IndexHandler indexHandler, string storedFields);
        /// <summary>The records of the search results.</summary>
        DataSet GetSearchResultsAsDataSet(SecurityCredentials credentials, SecurityCredentials securityCredentials, SearchResults searchResults);
        /// <summary>The records of the search results, for the given tables.</summary>
        DataSet GetSearchResultsAsDataSet(SecurityCredentials credentials, SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions);
        /// <summary>The status of the full index job.</summary>
        FullIndexJobStatus GetCurrentFullIndexJobStatus(SecurityCredentials credentials);
        /// <summary>The status of the incremental index job.</summary>
        IncrementalIndexJobStatus GetIncrementalIndexJobStatus(SecurityCredentials credentials);
        /// <summary>Enables or disables indexing.</summary>
        void EnableIndexing(SecurityCredentials credentials, bool enable);
        /// <summary>What the engine says of the index.</summary>
        dtSearch.Engine.IndexInfo GetIndexInfo(SecurityCredentials credentials);
        /// <summary>What the instance says of itself.</summary>
        InstanceInformation GetInstanceInformation();
        /// <summary>Whether the service runs.</summary>
        bool IsRunning { get; }
        /// <summary>The host of the service.</summary>
        string Host { get; set; }
        /// <summary>The port of the service.</summary>
        int Port { get; set; }
        /// <summary>Initializes the delegator.</summary>
        void OnInit(object initData);
        /// <summary>Initializes the implementation again.</summary>
        void OnReinit(object initData);
        /// <summary>Registers the delegator.</summary>
        void OnRegister();
        /// <summary>Disposes of the delegator.</summary>
        void OnDispose();
        /// <summary>Releases the delegator.</summary>
        void OnRelease();
    }

    /// <summary>
    /// Keeps the caller's credentials and hands each call on to the secure delegator with them.
    /// </summary>
    public class SearchInterceptor
    {
        private SecurityCredentials _credentials;
        private ISearchSecureDelegator _secureDelegator;

        /// <summary>The delegator calls are handed on to.</summary>
        public ISearchSecureDelegator SecureDelegator
        {
            set { _secureDelegator = value; }
        }

        /// <summary>Keeps the caller's credentials.</summary>
        public void OnInit(object credentials)
        {
            _credentials = (SecurityCredentials)credentials;
        }

        #region Operations
        /// <summary>Searches the index.</summary>
        public SearchResults PerformSearch(SearchHandler searchHandler)
        {
            return _secureDelegator.PerformSearch(_credentials, searchHandler);
        }

        /// <summary>Builds the whole index.</summary>
        public void PerformIndex(IndexHandler indexHandler)
        {
            _secureDelegator.PerformIndex(_credentials, indexHandler);
        }

        /// <summary>Asks for a full index at the next start.</summary>
        public void PerformFullIndexOnRestart()
        {
            _secureDelegator.PerformFullIndexOnRestart(_credentials);
        }

        /// <summary>Brings the index up to date.</summary>
        public void PerformIncrementalIndex(IndexHandler indexHandler, string storedFields)
        {
            _secureDelegator.PerformIncrementalIndex(_credentials, indexHandler, storedFields);
        }

        /// <summary>The records of the search results.</summary>
        public DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults)
        {
            return _secureDelegator.GetSearchResultsAsDataSet(_credentials, securityCredentials, searchResults);
        }

        /// <summary>The records of the search results, for the given tables.</summary>
        public DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions)
        {
            return _secureDelegator.GetSearchResultsAsDataSet(_credentials, securityCredentials, searchResults, tableDefinitions);
        }

        /// <summary>The status of the full index job.</summary>
        public FullIndexJobStatus GetCurrentFullIndexJobStatus()
        {
            return _secureDelegator.GetCurrentFullIndexJobStatus(_credentials);
        }

        /// <summary>The status of the incremental index job.</summary>
        public IncrementalIndexJobStatus GetIncrementalIndexJobStatus()
        {
            return _secureDelegator.GetIncrementalIndexJobStatus(_credentials);
        }

        /// <summary>Enables or disables indexing.</summary>
        public void EnableIndexing(bool enable)
        {
            _secureDelegator.EnableIndexing(_credentials, enable);
        }

        /// <summary>What the engine says of the index.</summary>
        public dtSearch.Engine.IndexInfo GetIndexInfo()
        {
            return _secureDelegator.GetIndexInfo(_credentials);
        }
        #endregion

        #region Component
        /// <summary>What the instance says of itself.</summary>
        public InstanceInformation GetInstanceInformation()
        {
            return _secureDelegator.GetInstanceInformation();
        }

        /// <summary>Whether the service runs.</summary>
        public bool IsRunning
        {
            get { return _secureDelegator.IsRunning; }
        }

        /// <summary>Initializes the implementation again.</summary>
        public void OnReinit(object initData)
        {
            _secureDelegator.OnReinit(initData);
        }

        /// <summary>Registers the delegator.</summary>
        public void OnRegister()
        {
            _secureDelegator.OnRegister();
        }

        /// <summary>Disposes of the delegator.</summary>
        public void OnDispose()
        {
            if (_secureDelegator != null)
            {
                _secureDelegator.OnDispose();
                _secureDelegator = null;
            }
        }

        /// <summary>Releases the delegator.</summary>
        public void OnRelease()
        {
            if (_secureDelegator != null)
            {
                _secureDelegator.OnRelease();
            }
        }
        #endregion
    }

    /// <summary>
    /// Makes interceptors.
    /// </summary>
    public static class InterceptorHelper
    {
        /// <summary>A new interceptor.</summary>
        public static SearchInterceptor GetInterceptorInstance()
        {
            return new SearchInterceptor();
        }
    }
}

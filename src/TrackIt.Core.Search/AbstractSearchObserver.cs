using TrackIt.Core.Credential;

namespace TrackIt.Core.Search
{
    /// <summary>
    /// Told before and after each operation of the Search service; subclasses override what they watch.
    /// </summary>
    public abstract class AbstractSearchObserver
    {
        /// <summary>Before a search.</summary>
        public virtual void PrePerformSearch(SearchHandler searchHandler) { }
        /// <summary>After a search.</summary>
        public virtual void PostPerformSearch(SearchHandler searchHandler) { }
        /// <summary>Before a full index.</summary>
        public virtual void PrePerformIndex(IndexHandler indexHandler) { }
        /// <summary>After a full index.</summary>
        public virtual void PostPerformIndex(IndexHandler indexHandler) { }
        /// <summary>Before a full index on restart is asked for.</summary>
        public virtual void PrePerformFullIndexOnRestart() { }
        /// <summary>After a full index on restart is asked for.</summary>
        public virtual void PostPerformFullIndexOnRestart() { }
        /// <summary>Before an incremental index.</summary>
        public virtual void PrePerformIncrementalIndex(IndexHandler indexHandler, string storedFields) { }
        /// <summary>After an incremental index.</summary>
        public virtual void PostPerformIncrementalIndex(IndexHandler indexHandler, string storedFields) { }
        /// <summary>Before the records of results are read.</summary>
        public virtual void PreGetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults) { }
        /// <summary>After the records of results are read.</summary>
        public virtual void PostGetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults) { }
        /// <summary>Before the records of results are read for given tables.</summary>
        public virtual void PreGetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions) { }
        /// <summary>After the records of results are read for given tables.</summary>
        public virtual void PostGetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions) { }
        /// <summary>Before the full index status is read.</summary>
        public virtual void PreGetCurrentFullIndexJobStatus() { }
        /// <summary>After the full index status is read.</summary>
        public virtual void PostGetCurrentFullIndexJobStatus() { }
        /// <summary>Before the incremental index status is read.</summary>
        public virtual void PreGetIncrementalIndexJobStatus() { }
        /// <summary>After the incremental index status is read.</summary>
        public virtual void PostGetIncrementalIndexJobStatus() { }
        /// <summary>Before indexing is enabled or disabled.</summary>
        public virtual void PreEnableIndexing(bool enable) { }
        /// <summary>After indexing is enabled or disabled.</summary>
        public virtual void PostEnableIndexing(bool enable) { }
        /// <summary>Before the index information is read.</summary>
        public virtual void PreGetIndexInfo() { }
        /// <summary>After the index information is read.</summary>
        public virtual void PostGetIndexInfo() { }
    }
}

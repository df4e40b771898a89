using System;
using dtSearch.Engine;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// An incremental index job waiting to run: the index job and its data source.
    /// </summary>
    internal class IncrementalIndexQueuedOperation : IDisposable
    {
        /// <summary>
        /// Dispose only clears these references and does not dispose the job or the data source, so
        /// whoever holds them still owns them.
        /// </summary>
        private IndexJob _indexJob;
        private IncrementalIndexDataSource _dataSource;

        /// <summary>
        /// Creates the operation.
        /// </summary>
        public IncrementalIndexQueuedOperation(IndexJob indexJob, IncrementalIndexDataSource dataSource)
        {
            _indexJob = indexJob;
            _dataSource = dataSource;
        }

        #region Properties
        /// <summary>The index job.</summary>
        public IndexJob IndexJob
        {
            // Returns null once Dispose has run.
            get { return _indexJob; }
        }

        /// <summary>The job's data source.</summary>
        public IncrementalIndexDataSource DataSource
        {
            // Returns null once Dispose has run.
            get { return _dataSource; }
        }
        #endregion

        /// <summary>
        /// Lets go of the job and its data source.
        /// </summary>
        public void Dispose()
        {
            _indexJob = null;
            _dataSource = null;
        }
    }
}

using System;
using dtSearch.Engine;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// Hands the documents loaded by a FullIndexDataHelper to a full index job, skipping the rows that could not
    /// be made into documents.
    /// </summary>
    public class FullIndexDataSource : DataSource, IDisposable
    {
        /// <summary>
        /// The helper is borrowed, not owned. Dispose below only drops the reference, and the
        /// caller must dispose the helper.
        /// </summary>
        private FullIndexDataHelper _fullIndexDataHelper;
        private int _position;

        /// <summary>
        /// Creates the data source over the helper's current documents.
        /// </summary>
        public FullIndexDataSource(IndexHandler indexHandler, FullIndexDataHelper fullIndexDataHelper,
            GeneralConfiguration generalConfiguration, SearchDefinitionsConfiguration searchDefinitionsConfiguration)
        {
            _fullIndexDataHelper = fullIndexDataHelper;
        }

        #region Methods
        /// <summary>
        /// Moves to the next document; false when there is none.
        /// </summary>
        public override bool GetNextDoc()
        {
            // The position moves past null documents so they are skipped. The loop ends when the
            // position reaches CurrentCount.
            while (_position < _fullIndexDataHelper.CurrentCount)
            {
                IndexDocument document = _fullIndexDataHelper.CurrentDocuments[_position++];
                if (document != null)
                {
                    this.DocName = document.Name;
                    this.DocDisplayName = document.Name;
                    this.DocFields = document.Fields;
                    // All searchable content goes in DocFields. DocText stays empty and DocIsFile
                    // is false, so nothing is read from disk.
                    this.DocText = "";
                    this.DocIsFile = false;
                    this.DocModifiedDate = DateTime.Now;
                    this.DocCreatedDate = DateTime.Now;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Goes back to the first document.
        /// </summary>
        public override bool Rewind()
        {
            // Only resets the position. The helper's documents are not reloaded.
            _position = 0;
            return true;
        }

        /// <summary>
        /// Lets go of the helper.
        /// </summary>
        public void Dispose()
        {
            _fullIndexDataHelper = null;
        }
        #endregion
    }
}

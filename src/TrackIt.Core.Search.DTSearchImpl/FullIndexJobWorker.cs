/*
 * Runs a full, non-incremental index build on a thread worker and waits for completion through
 * IndexEventHandler. It then clears the owning DTSearchImpl's full-indexing flag and logs every
 * collected error as one numbered message. An exception from Index is recorded as an error, not
 * rethrown.
 */
using TrackIt.Utility.Threading;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using System.Text;

using System;

namespace TrackIt.Core.Search.DTSearchImpl
{
    class FullIndexJobWorker : IThreadable
    {

        private DTSearchImpl _searchImplReference;
        internal DTSearchImpl SearchImplReference
        {
            get { return _searchImplReference; }
            set { _searchImplReference = value; }
        }

        public FullIndexJobWorker(DTSearchImpl searchImplReference)
        {
            this.SearchImplReference = searchImplReference;
        }
        #region IThreadable Members

        void IThreadable.Run(ThreadWorker threadWorker)
        {
            using (IndexHandler handler = new IndexHandler(null))
            {
                handler.IsIncremental = false;
                Log.InfoForce("Starting full indexing thread...");
                // The loop below polls this handler's IsCompleted flag.
                IndexEventHandler eventHandler = new IndexEventHandler(handler);
                try
                {
                    handler.Index();
                }
                catch (Exception exception)
                {
                    // The message joins the handler's own errors and is reported with them below.
                    handler.Errors.Add(exception.Message);
                }
                // Polls every 250 ms until completion, so the flag is cleared and errors are read
                // only after that.
                while (!(eventHandler.IsCompleted))
                {
                    SystemUtility.Sleep(250);
                }
                Log.InfoForce("Ending full indexing thread...");
                
                if (this.SearchImplReference != null)
                {
                    this.SearchImplReference.IsFullIndexingBeingPerformed = false;
                    // Dropping the reference after clearing the flag means a worker clears it at
                    // most once.
                    this.SearchImplReference = null;                    
                }

                StringBuilder builder = new StringBuilder();
                int errorCount = 0;
                foreach (string error in handler.Errors)
                {
                    errorCount = errorCount + 1;
                    // Numbers errors from 1, for example "Error 1: message".
                    string line = "Error " + errorCount.ToString() + ": " + error;
                    builder.AppendLine(line);
                }
                if (errorCount > 0)
                {
                    Log.Error("Full indexing errors:" + Environment.NewLine + builder.ToString());
                }                
            }
        }
        #endregion
    }

}

// Stand-in for the dtSearch engine (dtSearch.Engine): data sources, index jobs, their progress and errors,
// and what is known of an index.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;

namespace dtSearch.Engine
{
    /// <summary>
    /// Documents handed to an index job one at a time.
    /// </summary>
    public abstract class DataSource
    {
        /// <summary>The current document's name.</summary>
        public string DocName { get; set; }
        /// <summary>The current document's display name.</summary>
        public string DocDisplayName { get; set; }
        /// <summary>When the current document was modified.</summary>
        public DateTime DocModifiedDate { get; set; }
        /// <summary>When the current document was created.</summary>
        public DateTime DocCreatedDate { get; set; }
        /// <summary>The current document's text.</summary>
        public string DocText { get; set; }
        /// <summary>The current document's fields: tab-separated name/value pairs.</summary>
        public string DocFields { get; set; }
        /// <summary>Whether the current document is a file on disk.</summary>
        public bool DocIsFile { get; set; }
        /// <summary>Whether the current document comes as bytes.</summary>
        public bool HaveDocBytes { get; set; }

        /// <summary>Moves to the next document; false when there is none.</summary>
        public abstract bool GetNextDoc();

        /// <summary>Goes back to before the first document.</summary>
        public abstract bool Rewind();
    }

    /// <summary>
    /// The indexing options; kept, with no effect on the stand-in.
    /// </summary>
    [Flags]
    public enum IndexingFlags
    {
        dtsIndexStoreWordLocations = 0x1,
        dtsIndexSymmetricalAccents = 0x2,
        dtsIndexStoreBinaryIds = 0x4
    }

    /// <summary>
    /// The steps of an index job.
    /// </summary>
    public enum IndexingStep
    {
        ixStepNone,
        ixStepBegin,
        ixStepCheckingFiles,
        ixStepReadingFiles,
        ixStepStoringWords,
        ixStepMergingWords,
        ixStepCompressing,
        ixStepCreatingIndex,
        ixStepDone
    }

    /// <summary>
    /// The document an index job is at.
    /// </summary>
    public class IndexFileInfo
    {
        /// <summary>The document's name.</summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// The progress of an index job running in a thread.
    /// </summary>
    public class IndexProgressInfo
    {
        /// <summary>The step the job is at.</summary>
        public IndexingStep Step { get; set; }
        /// <summary>The document the job is at.</summary>
        public IndexFileInfo File { get; set; }

        /// <summary>Creates the progress of a job not started.</summary>
        public IndexProgressInfo()
        {
            File = new IndexFileInfo();
        }
    }

    /// <summary>
    /// The errors of a job.
    /// </summary>
    public class JobErrorInfo : IDisposable
    {
        private List<string> _messages = new List<string>();

        internal void Add(string message)
        {
            _messages.Add(message);
        }

        /// <summary>The number of errors.</summary>
        public int Count
        {
            get { return _messages.Count; }
        }

        /// <summary>The text of the error.</summary>
        public string Message(int index)
        {
            return _messages[index];
        }

        /// <summary>Releases the errors.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// What is known of an index.
    /// </summary>
    [Serializable]
    public class IndexInfo
    {
        /// <summary>The number of documents.</summary>
        public int DocCount { get; set; }
        /// <summary>When the index was created.</summary>
        public DateTime CreatedDate { get; set; }
        /// <summary>When the index was last updated.</summary>
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>
    /// Engine-wide helpers.
    /// </summary>
    public static class Server
    {
        /// <summary>The words of the string, split on spaces and commas.</summary>
        public static StringCollection Tokenize(string value)
        {
            StringCollection words = new StringCollection();
            words.AddRange((value ?? "").Split(new char[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            return words;
        }
    }

    /// <summary>
    /// Creates an index, removes listed documents from it and adds or replaces the documents of a data source.
    /// </summary>
    public class IndexJob : IDisposable
    {
        private JobErrorInfo _errors = new JobErrorInfo();
        private Thread _thread;
        private volatile IndexingStep _step;
        private volatile string _currentName = "";

        /// <summary>The documents to add.</summary>
        public DataSource DataSourceToIndex { get; set; }
        /// <summary>The index folder.</summary>
        public string IndexPath { get; set; }
        /// <summary>Whether the data source's documents are added.</summary>
        public bool ActionAdd { get; set; }
        /// <summary>Whether the index is created anew.</summary>
        public bool ActionCreate { get; set; }
        /// <summary>Kept, with no effect.</summary>
        public bool ActionCompress { get; set; }
        /// <summary>Kept, with no effect.</summary>
        public bool ActionMerge { get; set; }
        /// <summary>Kept, with no effect.</summary>
        public bool ActionRemoveDeleted { get; set; }
        /// <summary>Whether the documents named in ToRemoveListName are removed.</summary>
        public bool ActionRemoveListed { get; set; }
        /// <summary>A file naming the documents to remove, one per line.</summary>
        public string ToRemoveListName { get; set; }
        /// <summary>Kept, with no effect.</summary>
        public bool CreateRelativePaths { get; set; }
        /// <summary>Kept, with no effect.</summary>
        public StringCollection StoredFields { get; set; }
        /// <summary>Kept, with no effect.</summary>
        public IndexingFlags IndexingFlags { get; set; }

        /// <summary>The errors of the last run.</summary>
        public JobErrorInfo Errors
        {
            get { return _errors; }
        }

        /// <summary>What is known of the index in the folder; zero documents when there is none.</summary>
        public static IndexInfo GetIndexInfo(string indexPath)
        {
            IndexInfo info = new IndexInfo();
            if (File.Exists(Index.PathOf(indexPath)))
            {
                Index index = Index.Open(indexPath);
                info.DocCount = index.Documents.Count;
                info.CreatedDate = index.Created;
                info.UpdatedDate = File.GetLastWriteTime(Index.PathOf(indexPath));
            }
            return info;
        }

        /// <summary>Runs the job; what goes wrong ends up in Errors.</summary>
        public void Execute()
        {
            _errors = new JobErrorInfo();
            try
            {
                _step = IndexingStep.ixStepBegin;
                Index index;
                if (ActionCreate)
                {
                    _step = IndexingStep.ixStepCreatingIndex;
                    index = new Index();
                }
                else
                {
                    index = Index.Open(IndexPath);
                }
                if (DataSourceToIndex != null)
                {
                    DataSourceToIndex.Rewind();
                }
                if (ActionRemoveListed)
                {
                    _step = IndexingStep.ixStepCheckingFiles;
                    if (ToRemoveListName == null || !File.Exists(ToRemoveListName))
                    {
                        _errors.Add("$E 0009 Unable to access input file " + ToRemoveListName);
                    }
                    else
                    {
                        foreach (string name in File.ReadAllLines(ToRemoveListName))
                        {
                            index.Remove(name.Trim());
                        }
                    }
                }
                if (ActionAdd && DataSourceToIndex != null)
                {
                    while (DataSourceToIndex.GetNextDoc())
                    {
                        _currentName = DataSourceToIndex.DocName;
                        _step = IndexingStep.ixStepReadingFiles;
                        index.Set(DataSourceToIndex.DocName, DataSourceToIndex.DocFields, DataSourceToIndex.DocText);
                    }
                }
                _step = IndexingStep.ixStepMergingWords;
                index.Save(IndexPath);
            }
            catch (Exception exception)
            {
                _errors.Add(exception.Message);
            }
            _step = IndexingStep.ixStepDone;
        }

        /// <summary>Starts the job in a thread of its own.</summary>
        public void ExecuteInThread()
        {
            _thread = new Thread(Execute);
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>Waits up to the given time for the thread to end, giving the progress; whether it has ended.</summary>
        public bool IsThreadDone(int milliseconds, IndexProgressInfo progress)
        {
            bool done = _thread == null || _thread.Join(milliseconds);
            progress.Step = _step;
            progress.File.Name = _currentName;
            return done;
        }

        /// <summary>Releases the job.</summary>
        public void Dispose()
        {
            DataSourceToIndex = null;
        }
    }
}

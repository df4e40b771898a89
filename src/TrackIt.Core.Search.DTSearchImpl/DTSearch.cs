using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;

using dtSearch.Engine;

using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Security;
using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using SU = TrackIt.Utility.Common.SystemUtility;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// This class provides the implementation for the SearchService business component using dtSearch's dtsearch.net component.
    /// </summary>
    internal sealed class DTSearchImpl : Search, IServiceImpl, IFrameworkComponent
    {
        /// <summary>
        /// Table name separator
        /// </summary>
        private const string TableNameSeparator = "|";

        /// <summary>
        /// Statement key separator
        /// </summary>
        private const string StatementKeySeparator = " #";

        /// <summary>
        /// the status of the current full index job
        /// </summary>
        private FullIndexJobStatus _currentFullIndexJobStatus = new FullIndexJobStatus();

        /// <summary>
        /// the status of the incremental index job
        /// </summary>
        private IncrementalIndexJobStatus _incrementalIndexJobStatus = new IncrementalIndexJobStatus();

        /// <summary>
        /// the incremental index job Queue which holds incremental index jobs so that only one incremental index job is performed at a time.
        /// </summary>
        private Queue _incrementalIndexJobQueue = Queue.Synchronized(new Queue());

        /// <summary>
        /// Names of the performance counter category and counters; they are used only when
        /// InitializePerformanceCounters finds this category already present on the machine.
        /// </summary>
        private string _searchPerformanceCounterCategory = "TISearch";
        private string _searchMemoryUsageCounterName = "Post Incremental Index Memory Usage";
        private string _searchPeakMemoryUsageCounterName = "Post Incremental Index Peak Memory Usage";

        /// <summary>
        /// A map containing the sql statements used to retrieve data from the database per table. (TableName,SQL[])
        /// NOTE: This hash table is used to construct the final statements which require the last identifier from the previously executed statement to form it's 'Where'parameter.
        /// </summary>
        private Dictionary<string, IList> _dataRetrievalStatements = new Dictionary<string, IList>();

        /// <summary>
        /// Error text from an incremental index job that is kept out of the error log on the normal
        /// path of ExecuteIncrementalIndexJob; it is matched as a substring of each job message.
        /// </summary>
        private const string NoDeletionFileErrorString = "$E 0009 Unable to access input file";
        /// <summary>
        /// Marker and stamp files kept inside an index directory: two lock files present while a
        /// job runs, a marker asking OnInit to run a full index, the last change-log id, and
        /// tick-count stamps of the last runs.
        /// </summary>
        private const string FullIndexLockFileName = "CurrentlyFullIndexing.lock";
        private const string IncrementalIndexLockFileName = "CurrentlyIncrementallyIndexing.lock";
        private const string FullIndexOnRestartFileName = "FullIndexOnRestart.lock";
        private const string LastDBChangeLogIdFileName = "LastDBChangeLogId.txt";
        private const string LastIncrementalIndexStampFileName = "LastIncrementalIndexStamp.txt";
        private const string LastFullIndexStampFileName = "LastFullIndexStamp.txt";
        private const string SearchJobFieldName = "_searchJob";
        private const string IndexesToSearchParamName = "IndexesToSearch";
        private const string MaxResultsToReturnParamName = "MaxResultsToReturn";
        private const string IndexedTablesSectionName = "IndexedTables";
        private const string TablesParamName = "Tables";
        private const string PrimaryKeyAttributeName = "primaryKey";
        private const string ColumnsAttributeName = "columns";

        /// <summary>
        /// Flattened full-index work list built by SetupRetrievalSQL, keyed "TableName #N" with
        /// values "statement|TableName". For example, "Orders #1" maps to "SELECT TOP 500 * FROM
        /// Orders ... &gt; -1 ...|Orders"; PerformIndex splits each value on the separator to
        /// recover both parts.
        /// </summary>
        private Dictionary<string, string> _allDataRetrievalStatements = new Dictionary<string, string>();

        /// <summary>
        /// Highest DBChangeLogId read at the start of a full index, or -1 when the query fails;
        /// PerformIndex writes it to LastDBChangeLogId.txt after a run that stayed enabled.
        /// </summary>
        private int _maxDBChangeLogId = -1;
        /// <summary>
        /// Cached full paths of the stamp files, built on first use from DatabaseIndexLocation.
        /// </summary>
        private string _lastFullIndexStampFilePath;
        private string _lastIncrementalIndexDateTimeFilePath;

        /// <summary>
        /// Configuration objects fetched lazily by the properties below and then kept for the life
        /// of this instance.
        /// </summary>
        private GeneralConfiguration _generalConfiguration;
        private TrackIt.Core.DataAccess.ConnectionInformationConfiguration _connectionInformationConfiguration;
        private SearchDefinitionsConfiguration _searchDefinitionsConfiguration;

        /// <summary>
        /// Returns the general settings, fetching them from the search configuration manager on
        /// first access; nothing shown clears the cache, so OnReinit reuses the same object.
        /// </summary>
        public GeneralConfiguration GeneralConfiguration
        {
            get
            {
                if (null == _generalConfiguration)
                {
                    _generalConfiguration = Search.ConfigurationManager.General;
                }
                return _generalConfiguration;
            }
        }

        /// <summary>
        /// Returns the data-access connection settings, fetched from the data-access configuration
        /// manager on first access and cached afterwards.
        /// </summary>
        public TrackIt.Core.DataAccess.ConnectionInformationConfiguration ConnectionInformationConfiguration
        {
            get
            {
                if (null == _connectionInformationConfiguration)
                {
                    _connectionInformationConfiguration = TrackIt.Core.DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration;
                }
                return _connectionInformationConfiguration;
            }
        }

        /// <summary>
        /// Returns the search definitions (tables, key columns, row limits) that drive full
        /// indexing, fetched once and cached.
        /// </summary>
        public SearchDefinitionsConfiguration SearchDefinitionsConfigurationInfo
        {
            get
            {
                if (null == _searchDefinitionsConfiguration)
                {
                    _searchDefinitionsConfiguration = Search.ConfigurationManager.SearchDefinitions;
                }
                return _searchDefinitionsConfiguration;
            }
        }

        /// <summary>
        /// Counters stay null unless development performance counters are enabled and the category
        /// exists, so the properties below can return null.
        /// </summary>
        private PerformanceCounter _incrementalIndexMemoryUsage;
        private PerformanceCounter _incrementalIndexPeakMemoryUsage;

        private PerformanceCounter IncrementalIndexMemoryUsage
        {
            get
            {
                return _incrementalIndexMemoryUsage;
            }
        }

        private PerformanceCounter IncrementalIndexPeakMemoryUsage
        {
            get
            {
                return _incrementalIndexPeakMemoryUsage;
            }
        }
        /// <summary>
        /// Tracks whether an incremental job is running and mirrors the value into the incremental
        /// status object. Clearing it stamps LastRun and persists that time so it survives a
        /// restart.
        /// </summary>
        public bool IsIncrementalIndexingBeingPerformed
        {
            get
            {
                return _isIncrementalIndexingBeingPerformed;
            }
            private set
            {
                _incrementalIndexJobStatus.IsRunning = value;
                _isIncrementalIndexingBeingPerformed = value;

                // Only the transition to "not running" records a completed run; setting true
                // leaves LastRun untouched.
                if (!value)
                {
                    try
                    {
                        _incrementalIndexJobStatus.LastRun = DateTime.Now;
                        // The stamp is stored as a tick count so the IncrementalIndexJobStatus
                        // getter can rebuild it with long.TryParse and new DateTime(ticks); the
                        // DateTimeKind is not kept.
                        System.IO.File.WriteAllText(LastIncrementalIndexStampFilePath, _incrementalIndexJobStatus.LastRun.Value.Ticks.ToString());
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Could not write full index job timestamp to file: ", LastIncrementalIndexStampFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// The path is computed once from DatabaseIndexLocation and reused; a configuration change
        /// after the first call does not move it.
        /// </summary>
        private string LastIncrementalIndexStampFilePath
        {
            get
            {
                if (ValueUtility.IsEmptyOrNullString(_lastIncrementalIndexDateTimeFilePath))
                {
                    _lastIncrementalIndexDateTimeFilePath = System.IO.Path.Combine(GeneralConfiguration.DatabaseIndexLocation, LastIncrementalIndexStampFileName);
                }
                return _lastIncrementalIndexDateTimeFilePath;
            }
        }

        /// <summary>
        /// Returns the shared incremental status and, while its LastRun is still unset, tries to
        /// fill it from the stamp file. A missing file, unparsable content or a read error leaves
        /// LastRun null, so the read is tried again on the next access.
        /// </summary>
        private IncrementalIndexJobStatus IncrementalIndexJobStatus
        {
            set
            {
                _incrementalIndexJobStatus = value;
            }

            get
            {
                if (!_incrementalIndexJobStatus.LastRun.HasValue)
                {
                    try
                    {
                        if (System.IO.File.Exists(LastIncrementalIndexStampFilePath))
                        {
                            string lastStampString = System.IO.File.ReadAllText(LastIncrementalIndexStampFilePath);
                            long lastStampTicks = 0;
                            // Non-numeric file content fails TryParse and is ignored rather than
                            // reported.
                            if (long.TryParse(lastStampString, out lastStampTicks))
                            {
                                _incrementalIndexJobStatus.LastRun = new DateTime(lastStampTicks);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Could not read incremental index job timestamp from file: ", LastIncrementalIndexStampFilePath);
                    }
                }
                return _incrementalIndexJobStatus;
            }
        }

        /// <summary>
        /// Returns the full-index status in the same way: it loads LastRun from
        /// LastFullIndexStamp.txt on demand and retries on later calls until a valid tick count has
        /// been read.
        /// </summary>
        private FullIndexJobStatus CurrentFullIndexJobStatus
        {
            set
            {
                _currentFullIndexJobStatus = value;
            }

            get
            {
                if (!_currentFullIndexJobStatus.LastRun.HasValue)
                {
                    try
                    {
                        if (System.IO.File.Exists(LastFullIndexStampFilePath))
                        {
                            string lastStampString = System.IO.File.ReadAllText(LastFullIndexStampFilePath);
                            long lastStampTicks = 0;
                            if (long.TryParse(lastStampString, out lastStampTicks))
                            {
                                _currentFullIndexJobStatus.LastRun = new DateTime(lastStampTicks);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Could not read full index job timestamp from file: ", LastFullIndexStampFilePath);
                    }
                }
                return _currentFullIndexJobStatus;
            }
        }

        /// <summary>
        /// Sets the full-indexing flag and the status's IsRunning. On false it also resets
        /// PercentComplete to 0, stamps LastRun with the current time and writes the ticks to the
        /// stamp file; write failures are only logged.
        /// </summary>
        internal bool IsFullIndexingBeingPerformed
        {
            set
            {
                _isFullIndexingBeingPerformed = value;
                _currentFullIndexJobStatus.IsRunning = value;
                if (!value)
                {
                    try
                    {
                        _currentFullIndexJobStatus.PercentComplete = 0.00;
                        _currentFullIndexJobStatus.LastRun = DateTime.Now;
                        System.IO.File.WriteAllText(LastFullIndexStampFilePath, _currentFullIndexJobStatus.LastRun.Value.Ticks.ToString());
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Could not write full index job timestamp to file: ", LastFullIndexStampFilePath);
                    }
                }
            }
            get
            {
                return _isFullIndexingBeingPerformed;
            }
        }

        /// <summary>
        /// Full-index stamp path, built from DatabaseIndexLocation on first use and cached.
        /// </summary>
        private string LastFullIndexStampFilePath
        {
            get
            {
                if (ValueUtility.IsEmptyOrNullString(_lastFullIndexStampFilePath))
                {
                    _lastFullIndexStampFilePath = System.IO.Path.Combine(GeneralConfiguration.DatabaseIndexLocation, LastFullIndexStampFileName);
                }
                return _lastFullIndexStampFilePath;
            }
        }

        /// <summary>
        /// Runs one dtSearch query synchronously with the handler acting as status callback. It
        /// returns either parsed results, or an empty result set whose Errors list holds the
        /// exception message or the engine's error messages.
        /// </summary>
        public override SearchResults PerformSearch(SearchHandler searchHandler)
        {
            SearchResults results = new SearchResults();

            ValueUtility.AssertNotNullObject("searchHandler", searchHandler);
            Log.Debug(ServiceLoggingCategory, string.Format("Begin Search [Name={0}, Terms={1}, FileConditions={2}]",
                searchHandler.SearchName, searchHandler.SearchTerms, searchHandler.FileConditions));
            // The using block disposes the engine job after results and errors have been copied
            // out of it.
            using (SearchJob job = new SearchJob())
            {
                //This is an important part .
                //Here we supply the Status handler to the search job class .
                //The SearchJob will page the current search item ,before returning the search results ,
                //through the status handler that we gave to her .
                job.StatusHandler = searchHandler;

                //Our array of valid search queries.
                job.Request = searchHandler.SearchTerms;

                //Were we should search for these results.
                job.FileConditions = searchHandler.FileConditions;

                //The maximum number of retrieval we're interested in.
                job.MaxFilesToRetrieve = GeneralConfiguration.MaxResultsToReturn;

                //Set the index path for the search .
                //Here we get the information about the search path from a configuration file.
                if (null != searchHandler.IndexPath)
                {
                    // A handler-supplied index path replaces the configured location; exactly one
                    // index is searched either way.
                    job.IndexesToSearch.Add(searchHandler.IndexPath);
                }
                else
                {
                    job.IndexesToSearch.Add(GeneralConfiguration.DatabaseIndexLocation);
                }

                //Here we start the search .
                //This call will block until the search is done .
                try
                {
                    // Execute blocks until the search finishes, so the checks below see the final
                    // state of job.Errors and job.Results.
                    job.Execute();
                }
                catch (Exception exception)
                {
                    // An exception is turned into an error entry rather than rethrown, so callers
                    // always receive a SearchResults object.
                    Log.Error(ServiceLoggingCategory, exception);
                    results.Errors.Add(exception.Message);
                }

                //If the job ran and reported no errors, build the results from the found documents,
                //otherwise collect the job's error messages.
                if (0 == job.Errors.Count && 0 == results.Errors.Count)
                {
                    // Results are built only when neither the engine nor an exception reported a
                    // problem; otherwise results stays the empty object created at the top.
                    results = BuildSearchResults(job.Results);
                    // Builds a summary such as " Orders(3)  Customers(1) " only when it will be
                    // logged at debug or info level.
                    string results2Log = string.Empty;
                    if (Log.IsDebugLoggingEnabled || Log.IsInfoLoggingEnabled)
                    {
                        if (results == null || results.Count == 0)
                        {
                            results2Log += "no results";
                        }
                        else
                        {
                            foreach (string key in results.Keys)
                            {
                                results2Log += " " + key + "(" + results[key].Identifiers.Count + ") ";
                            }
                        }
                    }
                    // The debug line includes the file conditions, while the info line below
                    // leaves them out.
                    if (Log.IsDebugLoggingEnabled)
                    {
                        string msg = string.Format("End Search [Name={0}, Terms={1}, FileConditions={2}] returned ",
                            searchHandler.SearchName, searchHandler.SearchTerms, searchHandler.FileConditions);
                        Log.Debug(ServiceLoggingCategory, msg + results2Log);
                    }

                    if (Log.IsInfoLoggingEnabled)
                    {
                        string msg = string.Format("End Search [Name={0}, Terms={1}] returned ",
                            searchHandler.SearchName, searchHandler.SearchTerms);
                        Log.Info(ServiceLoggingCategory, msg + results2Log);
                    }
                }
                else
                {
                    // This branch is also reached when Execute threw but the engine logged no
                    // errors; the loop then adds nothing, and the exception message already in
                    // results.Errors is what the caller sees.
                    JobErrorInfo jobErrorInfo = job.Errors;
                    try
                    {
                        if (Log.IsInfoLoggingEnabled)
                        {
                            string msg = string.Format("Search [Name={0}, Terms={1}] {2} error(s) found.",
                                searchHandler.SearchName, searchHandler.SearchTerms, jobErrorInfo.Count);
                            Log.Info(ServiceLoggingCategory, msg);
                        }

                        for (int i = 0; i < jobErrorInfo.Count; ++i)
                        {
                            results.Errors.Add(jobErrorInfo.Message(i));
                            if (Log.IsInfoLoggingEnabled)
                            {
                                Log.Info(ServiceLoggingCategory, "+ " + jobErrorInfo.Message(i));
                            }
                        }
                    }
                    finally
                    {
                        // The error-info object is disposed in finally, so it is released even if
                        // logging throws.
                        if (jobErrorInfo != null)
                        {
                            jobErrorInfo.Dispose();
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Rebuilds the index from every configured table, one retrieval block at a time. It
        /// returns at once, doing nothing, when a full index is already flagged as running or
        /// indexing is disabled. It can be stopped between blocks by EnableIndexing(false), and it
        /// always raises OnIndexCompleted and clears the running flag at the end.
        /// </summary>
        public override void PerformIndex(IndexHandler indexHandler)
        {
            if (IsFullIndexingBeingPerformed || !_isIndexingEnabled)
            {
                return;
            }
            string newIndexPath = null;
            TrackIt.Utility.Common.Stopwatch logStopwatch = new TrackIt.Utility.Common.Stopwatch();
            TrackIt.Utility.Common.Stopwatch dataLoadOperationStopwatch = new TrackIt.Utility.Common.Stopwatch();

            try
            {
                // do actual index code here
                IsFullIndexingBeingPerformed = true;

                // if staging index location is empty or null use tempfullindex in the normal search index location
                // otherwise indexes will be written to the supplied location
                newIndexPath = GeneralConfiguration.DatabaseIndexLocation;

                // A handler-supplied path sends the new index somewhere other than the configured
                // location, for example a staging directory.
                if (indexHandler.IndexPath != null)
                {
                    newIndexPath = indexHandler.IndexPath;
                }

                // Logs the chosen target path so it is clear which directory this run writes to.
                Log.Info(ServiceLoggingCategory, "Full index path: " + newIndexPath);

                // create a lockfile in the new index location so that other services (database, etc.) that may want to use
                // this directory temporarily can create a dependency on this service
                CreateFullIndexLockFile(newIndexPath);

                // Fills _allDataRetrievalStatements, which the loop below consumes; this must
                // happen before the loop because the map is otherwise empty or left over from a
                // previous run.
                SetupRetrievalSQL(indexHandler);
                // The change-log id is read before any table data is loaded, so the id saved at
                // the end is never later than the data the index was built from.
                _maxDBChangeLogId = GetMaxDBChangeLogId(indexHandler.NonOLEConnectionString);
                // Only the first block creates the index; every later block appends to it, because
                // createIndex is cleared right after its first use.
                bool createIndex = true;
                double currentPosition = 0;
                // Progress counts blocks, not tables. With 4 statements in total, PercentComplete
                // reads 25, 50, 75 and 100 as each block starts.
                double totalItems = _allDataRetrievalStatements.Count;
                string totalCount = totalItems.ToString();

                foreach (string statementKey in _allDataRetrievalStatements.Keys)
                {
                    // Disabling indexing stops the run only between blocks; the block in progress
                    // finishes first.
                    if (!_isIndexingEnabled)
                    {
                        break;
                    }
                    string statementKeyData = _allDataRetrievalStatements[statementKey];
                    ++currentPosition;
                    // The percentage is raised before the block is processed, so it shows the
                    // block being worked on, not the blocks completed.
                    CurrentFullIndexJobStatus.PercentComplete = (currentPosition / totalItems) * 100.00;
                    // A fresh helper per block holds only that block's rows and is disposed before
                    // the next block is loaded.
                    using (FullIndexDataHelper fullIndexDataHelper = new FullIndexDataHelper(indexHandler, SearchDefinitionsConfigurationInfo))
                    {
                        //  load the data into the memory buffer
                        Log.Info(ServiceLoggingCategory, "Performing index on {0} of {1} [{2}%]", statementKey, totalCount, CurrentFullIndexJobStatus.PercentCompleteAsString);
                        dataLoadOperationStopwatch.Start();

                        // Splits "statement|TableName" back into its two parts; index 0 is the SQL
                        // and index 1 the table name.
                        string[] statementAndTableName = statementKeyData.Split(TableNameSeparator.ToCharArray());

                        fullIndexDataHelper.LoadData(statementAndTableName[0], statementAndTableName[1]);

                        Log.Info(ServiceLoggingCategory, "Loaded statement in {0} seconds", dataLoadOperationStopwatch.Stop().ElapsedSeconds());
                        dataLoadOperationStopwatch.Start();

                        // The index job and the data source that feeds it are created per block
                        // and disposed together after the block is indexed.
                        using (IndexJob indexJob = new IndexJob())
                        using (FullIndexDataSource fullIndexDataSource = new FullIndexDataSource(indexHandler, fullIndexDataHelper, GeneralConfiguration, SearchDefinitionsConfigurationInfo))
                        {

                            indexJob.DataSourceToIndex = fullIndexDataSource;
                            indexJob.IndexPath = newIndexPath;
                            indexJob.ActionAdd = true;
                            // ActionCreate is true only for the first block; the next line clears
                            // the flag so later blocks add to that index.
                            indexJob.ActionCreate = createIndex;
                            createIndex = false;
                            indexJob.CreateRelativePaths = false;
                            // Field names listed in the handler's StoredFields string are
                            // tokenized and stored with each document.
                            indexJob.StoredFields = Server.Tokenize(indexHandler.StoredFields);
                            indexJob.IndexingFlags = IndexingFlags.dtsIndexStoreWordLocations | IndexingFlags.dtsIndexSymmetricalAccents | IndexingFlags.dtsIndexStoreBinaryIds;
                            
                            // Runs the job on the engine's own thread and polls it, copying
                            // progress into indexHandler.Status and errors into
                            // indexHandler.Errors.
                            ExecuteIndexJob(indexJob, indexHandler, fullIndexDataSource);

                            dataLoadOperationStopwatch.Stop();

                            // The handler's error list is not cleared between blocks, so after a
                            // failing block its messages are logged again after each later block.
                            if (indexHandler.Errors != null && indexHandler.Errors.Count > 0)
                            {
                                Log.Error(ServiceLoggingCategory, "Full Index Errors:");
                                foreach (string error in indexHandler.Errors)
                                {
                                    Log.Error(ServiceLoggingCategory, "***" + error);
                                }
                            }
                            Log.Info(ServiceLoggingCategory, "Completed index on {0} of {1} in {2:F3} seconds",
                                statementKey, totalCount, dataLoadOperationStopwatch.Stop().ElapsedSeconds());
                        }
                    }
                }

                // The change-log id is persisted only when the run was not stopped, because a
                // stopped run leaves the index only partly rebuilt.
                if (_isIndexingEnabled)
                {
                    // The id file goes into newIndexPath, which differs from the configured
                    // location whenever the handler supplied a path; GetLastDBChangeLogIdFromFile
                    // reads from the configured location.
                    SetLastDBChangeLogIdToFile(newIndexPath);
                }
                else
                {
                    Log.InfoForce("Indexing was disabled during execution of a full index job. State of the index is undefined. Restart a full index job as soon as convenient to guarantee accuracy of search results.");
                }
            }
            catch (Exception exception)
            {
                // The exception is logged and rethrown; the finally block below still removes the
                // lock file and clears the running flag.
                Log.Error(ServiceLoggingCategory, exception);
                throw;
            }
            finally
            {
                if (_isIndexingEnabled)
                {
                    Log.InfoForce(ServiceLoggingCategory, "Completed full indexing job in {0:F3} seconds", logStopwatch.Stop().ElapsedSeconds());
                }
                else
                {
                    Log.InfoForce(ServiceLoggingCategory, "Stopped full indexing job at {0:F3} seconds when it was {1}% complete.", logStopwatch.Stop().ElapsedSeconds(), CurrentFullIndexJobStatus.PercentCompleteAsString);
                }
                // regardless of which path the new index was placed in, remove the lock file for the index location defined in the configuration.
                if (newIndexPath != null)
                {
                    // newIndexPath is null only when a failure happened before it was assigned, in
                    // which case no lock file was created.
                    RemoveFullIndexLockFile(newIndexPath);
                }
                // The completion event fires on success, on failure and on a stopped run alike.
                indexHandler.OnIndexCompleted(new IndexCompletedEventArgs(indexHandler));
                // Clearing the flag last resets PercentComplete and writes LastFullIndexStamp.txt,
                // so the stamp records when this method ended.
                IsFullIndexingBeingPerformed = false;
            }
        }

        /// <summary>
        /// Only drops a marker file in the configured index directory; the full index itself starts
        /// in OnInit the next time the service initializes and finds the marker.
        /// </summary>
        public override void PerformFullIndexOnRestart()
        {
            Log.Debug(ServiceLoggingCategory, "Creating FullIndexOnRestart.lock file.");
            CreateIndexLockFile(GeneralConfiguration.DatabaseIndexLocation, FullIndexOnRestartFileName);
        }

        /// <summary>
        /// Applies one incremental update to the index: documents from the data source are added
        /// and those listed in its deletion file are removed. The shown method checks neither the
        /// enabled flag nor a running full index. The running flag is cleared in finally, which
        /// also records the LastRun stamp.
        /// </summary>
        public override void PerformIncrementalIndex(IndexHandler indexHandler, string storedFields)
        {
            try
            {
                IsIncrementalIndexingBeingPerformed = true;
                string newIndexPath = indexHandler.IndexPath;
                if (newIndexPath == null)
                {
                    newIndexPath = GeneralConfiguration.DatabaseIndexLocation;
                }
                // The data source supplies the changed records and names the deletion-list file
                // used on the next lines.
                IncrementalIndexDataSource dataSource = new IncrementalIndexDataSource(indexHandler, GeneralConfiguration, SearchDefinitionsConfigurationInfo);
                IndexJob indexJob = GetIncrementalIndexJob(newIndexPath, storedFields, dataSource);
                // Documents listed in the data source's deletion file are removed from the index
                // as part of the same job.
                indexJob.ToRemoveListName = dataSource.DeletionFileName;
                indexJob.ActionRemoveListed = true;
                // The operation pairs the job with its data source; ExecuteIncrementalIndexJob
                // disposes the job, deletes the deletion file and disposes the data source.
                using (IncrementalIndexQueuedOperation appendOperation = new IncrementalIndexQueuedOperation(indexJob, dataSource))
                {
                    ExecuteIncrementalIndexJob(appendOperation);
                }
            }
            finally
            {
                IsIncrementalIndexingBeingPerformed = false;
            }
        }

        /// <summary>
        /// Same as the three-argument overload with no table filter, so every table in the results
        /// is queried.
        /// </summary>
        public override DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults)
        {
            return GetSearchResultsAsDataSet(securityCredentials, searchResults, null);
        }

        /// <summary>
        /// Runs one query per result table and merges all the rows into a single DataSet. A null
        /// searchResults gives an empty DataSet. A database failure is logged and thrown as a
        /// SearchException with DataError, and no later tables are queried.
        /// </summary>
        public override DataSet GetSearchResultsAsDataSet(SecurityCredentials securityCredentials, SearchResults searchResults, TableDefinitionCollection tableDefinitions)
        {
            if (null == searchResults)
            {
                return new DataSet();
            }

            DataSet dataSet = new DataSet();

            SearchResults filteredResults = searchResults;
            if (null != tableDefinitions)
            {
                // Filter keeps only the tables named in tableDefinitions; its matching rule lives
                // in SearchResults.
                filteredResults = searchResults.Filter(tableDefinitions);
            }

            using (TrackIt.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                foreach (string key in filteredResults.Keys)
                {
                    TableData tableData = filteredResults[key];

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug(ServiceLoggingCategory, "Adding: " + tableData.TableDefinition.TableName + ":" + tableData.Identifiers.Count + " id(s)");
                    }

                    // construct query

                    StringBuilder query = new StringBuilder();
                    query.Append("select ");

                    // With no configured columns the query selects "*". Otherwise it selects the
                    // identifier column first, then each column, for example "select
                    // OrderId,Total,Status from Orders where OrderId in (12,40)".
                    if (tableData.TableDefinition.Columns.Count == 0)
                    {
                        query.Append("*");
                    }
                    else
                    {
                        query.Append(tableData.TableDefinition.IdentifierColumn);
                        foreach (string column in tableData.TableDefinition.Columns)
                        {
                            query.Append(",").Append(column);
                        }
                    }
                    query.Append(" from ");
                    query.Append(tableData.TableDefinition.TableName);
                    query.Append(" where ");
                    query.Append(tableData.TableDefinition.IdentifierColumn);
                    query.Append(" in (");

                    StringBuilder sb = new StringBuilder();
                    foreach (string identifier in tableData.Identifiers)
                    {
                        long identifierValue;
                        // Identifiers that do not parse as long are skipped, so only numeric
                        // values reach the SQL text.
                        if (!long.TryParse(identifier, out identifierValue))
                        {
                            continue;
                        }
                        // A comma is added before every identifier except the first.
                        if (!"".Equals(sb.ToString()))
                        {
                            sb.Append(",");
                        }
                        sb.Append(identifierValue);
                    }
                    // If no identifier survived parsing, the list becomes "in (-1)" so the SQL
                    // still has a non-empty list.
                    if (sb.Length == 0)
                    {
                        sb.Append("-1");
                    }

                    query.Append(sb.ToString());
                    query.Append(")");

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug(ServiceLoggingCategory, "Filling DataSet with: " + query.ToString());
                    }

                    //  execute the query

                    DBSession session = DBSession.OpenNew(securityCredentials);
                    try
                    {
                        try
                        {
                            // session is replaced by the connected session returned from Connect,
                            // and the finally block closes that instance.
                            using (session = session.Connect())
                            {
                                // Merge combines rows under the table name given here, so results
                                // for the same table name end up in one DataTable.
                                dataSet.Merge(da.ExecuteSQLQueryAsDataSet(session, query.ToString(), tableData.TableDefinition.TableName, true));
                                if ((dataSet != null) &&
                                    (dataSet.Tables.Contains(tableData.TableDefinition.TableName)))
                                {
                                    DataTable resultDataTable = dataSet.Tables[tableData.TableDefinition.TableName];
                                    // The count covers the whole merged table in the DataSet, not
                                    // only the rows returned by this query.
                                    int numRows = resultDataTable.Rows.Count;

                                    if (Log.IsDebugLoggingEnabled)
                                    {
                                        Log.Debug(ServiceLoggingCategory, numRows + " row(s) added to DataSet.");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any data-access exception becomes a SearchException with DataError,
                            // which ends the loop over the remaining tables.
                            Log.Error(ServiceLoggingCategory, "Error getting data for search results. Reason: {0}", e.Message);
                            throw new SearchException(e, SearchErrorCode.DataError);
                        }
                    }
                    finally
                    {
                        if (session != null)
                        {
                            session.Close();
                        }
                    }
                }
            }

            return dataSet;
        }

        /// <summary>
        /// Goes through the property so LastRun is loaded from the stamp file when this process has
        /// not yet run a full index.
        /// </summary>
        public override FullIndexJobStatus GetCurrentFullIndexJobStatus()
        {
            return CurrentFullIndexJobStatus;
        }

        /// <summary>
        /// Goes through the property, which loads LastRun from LastIncrementalIndexStamp.txt on
        /// first use.
        /// </summary>
        public override IncrementalIndexJobStatus GetIncrementalIndexJobStatus()
        {
            return IncrementalIndexJobStatus;
        }

        /// <summary>
        /// Always reports on the configured index location, even if jobs were run against a
        /// handler-supplied path.
        /// </summary>
        public override IndexInfo GetIndexInfo()
        {
            return IndexJob.GetIndexInfo(GeneralConfiguration.DatabaseIndexLocation);
        }

        /// <summary>
        /// Sets the flag that PerformIndex checks at entry and between blocks, and copies it into
        /// both status objects. The status getters may read the stamp files while doing this. The
        /// shown incremental path does not read the flag.
        /// </summary>
        public override void EnableIndexing(bool enable)
        {
            _isIndexingEnabled = enable;
            CurrentFullIndexJobStatus.IsIndexingEnabled = enable;
            IncrementalIndexJobStatus.IsIndexingEnabled = enable;

            string logMessage = null;
            if (enable)
            {
                logMessage = "Search indexing is enabled.";
            }
            else
            {
                logMessage = "Search indexing is disabled.";
            }
            Log.InfoForce(logMessage);
        }


        /// <summary>
        /// Executes one incremental job and disposes it. The incremental lock file exists only
        /// while Execute runs and is removed even if Execute throws. Engine errors are logged,
        /// except messages containing NoDeletionFileErrorString on the normal path. The finally
        /// block releases the error info, deletes the data source's deletion file and disposes the
        /// data source.
        /// </summary>
        private void ExecuteIncrementalIndexJob(IncrementalIndexQueuedOperation operation)
        {
            using (IndexJob indexJob = operation.IndexJob)
            {
                TrackIt.Utility.Common.Stopwatch stopwatch = null;
                try
                {
                    // TraceIn returns the stopwatch that TraceOut uses below to report the job's
                    // duration; the thread id in the message tells concurrent runs apart.
                    stopwatch = Log.TraceIn(ServiceLoggingCategory, "IncrementalIndex(" + System.Threading.Thread.CurrentThread.ManagedThreadId + ") " + indexJob.IndexPath + " Begin");

                    try
                    {
                        // Lock-file creation failures are only logged inside CreateIndexLockFile,
                        // so Execute runs even when the lock file could not be written.
                        CreateIncrementalIndexLockFile(indexJob.IndexPath);
                        indexJob.Execute();
                    }
                    finally
                    {
                        RemoveIncrementalIndexLockFile(indexJob.IndexPath);
                    }

                    for (int i = 0; i < indexJob.Errors.Count; ++i)
                    {

                        // Messages containing the no-input-file text are not logged here, so a run
                        // with nothing to delete leaves no error entry.
                        if (!indexJob.Errors.Message(i).Contains(NoDeletionFileErrorString))
                        {
                            Log.Error(ServiceLoggingCategory, "Incremental index error: " + indexJob.Errors.Message(i));
                        }
                    }
                }
                catch (Exception exception)
                {
                    // When something above throws, every engine message is logged, including the
                    // no-input-file one filtered on the normal path.
                    Log.Error(ErrorUtility.GetExceptionReport(exception));

                    for (int i = 0; i < indexJob.Errors.Count; ++i)
                    {
                        Log.Error(ServiceLoggingCategory, "Incremental index error: " + indexJob.Errors.Message(i));
                    }
                }
                finally
                {
                    Log.TraceOut(stopwatch, "IncrementalIndex(" + System.Threading.Thread.CurrentThread.ManagedThreadId + ") " + indexJob.IndexPath + " End");
                    if (null != stopwatch)
                    {
                        stopwatch.Stop();
                        stopwatch = null;
                    }

                    // Error info is disposed before the data source is cleaned up.
                    indexJob.Errors.Dispose();

                    // The deletion file is removed after every run, successful or not, so its list
                    // is not applied a second time.
                    operation.DataSource.DeleteIndexDeletionFile();
                    operation.DataSource.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes _maxDBChangeLogId as a single line into the given directory, replacing any
        /// existing file. A write failure is logged and swallowed, so the full index still counts
        /// as complete. The value can be -1 when GetMaxDBChangeLogId failed.
        /// </summary>
        internal void SetLastDBChangeLogIdToFile(string indexPath)
        {
            try
            {
                using (TextWriter textWriter = new StreamWriter(System.IO.Path.Combine(indexPath, LastDBChangeLogIdFileName)))
                {
                    textWriter.WriteLine(_maxDBChangeLogId);
                    textWriter.Close();
                }
            }
            catch (Exception exception)
            {
                Log.Error(ServiceLoggingCategory, exception);
            }
        }

        /// <summary>
        /// Reads the first line of LastDBChangeLogId.txt from the configured index location and
        /// returns 0 when the file does not exist. int.Parse is not guarded here, so non-numeric
        /// content throws to the caller.
        /// </summary>
        private int GetLastDBChangeLogIdFromFile()
        {
            int lastDBChangeLogIdFromFile = 0;
            string fileName = System.IO.Path.Combine(GeneralConfiguration.DatabaseIndexLocation, LastDBChangeLogIdFileName);
            if (System.IO.File.Exists(fileName))
            {
                using (TextReader textReader = new StreamReader(fileName))
                {
                    string lastDBChangeLogIdOnFile = textReader.ReadLine();
                    textReader.Close();
                    lastDBChangeLogIdFromFile = int.Parse(lastDBChangeLogIdOnFile);
                }

            }
            return lastDBChangeLogIdFromFile;

        }

        /// <summary>
        /// Returns MAX(DBChangeLogId) from the change-log table using the given connection string,
        /// or -1 on any failure. An empty table yields NULL, which Convert.ToInt32 rejects; that
        /// exception is caught by the inner handler, logged, and leaves the result at -1.
        /// </summary>
        internal int GetMaxDBChangeLogId(string connectionString)
        {
            int maxDBChangeLogId = -1;
            using (TrackIt.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            using (System.Data.IDbConnection connection = da.GetConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (System.Data.IDbCommand command = connection.CreateCommand())
                    {
                        // NOLOCK added to make the where statement to retrieve the max DBChangeLogId is non-blocking, otherwise, the indexer can cause thread deadlocks that can be avoided.
                        command.CommandText = DatabaseDialectHelper.NormalizeQuery("select max(DBChangeLogId) from DBChangeLog WITH (NOLOCK)");
                        // The query text is passed through DatabaseDialectHelper.NormalizeQuery
                        // before it is run as plain text.
                        command.CommandType = CommandType.Text;
                        IDataReader reader = null;
                        try
                        {
                            using (reader = command.ExecuteReader())
                            {
                                // The aggregate produces one row; if more rows arrived, the last
                                // value read would win.
                                while (reader.Read())
                                {
                                    // A row with other than exactly one column is logged and
                                    // ignored, leaving the result at -1.
                                    if (reader.FieldCount != 1)
                                    {
                                        Log.Error(ServiceLoggingCategory, "Could not get LastDBChangeLogId from database");
                                    }
                                    else
                                    {
                                        maxDBChangeLogId = Convert.ToInt32(reader.GetValue(0));
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(ServiceLoggingCategory, e, "Could not get parse LastDBChangeLogId from DataReader");
                        }

                        finally
                        {
                            if (reader != null)
                            {
                                reader.Close();
                                reader.Dispose();
                                reader = null;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Error(ServiceLoggingCategory, exception);
                    // Connection or command failures also give -1.
                    maxDBChangeLogId = -1;
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
            return maxDBChangeLogId;
        }



        /// <summary>
        /// Reports whether the key is present by comparing each key with string.Equals, which is
        /// the same ordinal match as the dictionary's default lookup but visits every key.
        /// </summary>
        private bool ContainsKey(Dictionary<string, IList> dictionary, string s)
        {
            foreach (string item in dictionary.Keys)
            {
                if (item.Equals(s))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a table's primary keys in ascending order and turns them into block queries for
        /// the full index. Each block starts just above the last key of the previous block. A table
        /// already built, or one with no rows, adds nothing.
        /// </summary>
        private void BuildSQLStrings(IndexHandler indexHandler, System.Data.IDbConnection connection, SearchTableDefinition tableDefinition)
        {
            if (ContainsKey(_dataRetrievalStatements, tableDefinition.TableName))
            {
                // we've already built the data retrieval statements for this table
                return;
            }

            //  first build a list of id's

            List<int> idList = new List<int>();

            // Keys are read in ascending order so that idList positions line up with the "key >
            // last ORDER BY key" blocks built below; each key is converted with Convert.ToInt32.
            string query = "select " + tableDefinition.PrimaryKeyColumnName + " from " + tableDefinition.TableName + " order by " + tableDefinition.PrimaryKeyColumnName;

            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        idList.Add(Convert.ToInt32(reader.GetValue(0)));
                    }
                }
            }

            // Reports the row count through the handler's Status before any block is built.
            indexHandler.Status = idList.Count + " record(s) in " + tableDefinition.TableName + " to be indexed.";

            // An empty table gets no entry, so SetupRetrievalSQL adds no statements for it.
            if (0 == idList.Count)
            {
                return;
            }

            // now we have our list of id's generate the retrieve statements

            IList indexStatements = new ArrayList();

            if (ContainsKey(_dataRetrievalStatements, tableDefinition.TableName))
            {
                indexStatements = _dataRetrievalStatements[tableDefinition.TableName];
            }

            // minPosition starts at -1, so the first block selects keys above -1; maxPosition is
            // an index into idList, while minPosition receives a key value.
            int minPosition = -1;
            int maxPosition = -1;
            // Default rows per block, replaced inside the loop when a row limit is configured.
            int blockSize = GeneralConfiguration.FullIndexBlockSize;
            bool canIterate = true;
            do
            {
                // if the MaxRows is set to a non-zero value, or DevelopmentNumRowsToIndex is set to a non-zero value, use the higher of the 
                // two values for the block-size. This allows task specifications to enforce an override, and also allows a developer to override
                // the block size during SearchDTFullIndex operations.

                // Note: If the setting DevelopmentNumRowsToIndex is only to be used for development purposes, it would be best if the environment running
                // with this setting removes the setting from the app.config before any type of index is run. Leaving it in the file may cause performance issues.
                if (tableDefinition.MaxRows > 0 || GeneralConfiguration.DevelopmentNumRowsToIndex > 0)
                {
                    // With MaxRows 500 and DevelopmentNumRowsToIndex 0, blockSize becomes 500, and
                    // the loop condition then ends after this single statement.
                    blockSize = Max(tableDefinition.MaxRows, GeneralConfiguration.DevelopmentNumRowsToIndex);
                }

                // The statement uses the previous block's last key as its exclusive lower bound,
                // so it is built before minPosition is advanced.
                StringBuilder indexSQLStatement = BuildDialectSpecificQuery(tableDefinition, blockSize, minPosition);

                // Worked case: keys [3,5,9,12,20] with block size 2 give maxPosition 1, 3, then 5,
                // clamped to 4. minPosition becomes 5, 12, then 20, and the statements use "> -1",
                // "> 5" and "> 12", covering {3,5}, {9,12} and {20}.
                maxPosition += blockSize;

                if (maxPosition > (idList.Count - 1))
                {
                    maxPosition = (idList.Count - 1);
                    canIterate = false;
                }

                // Stores the key value at the block's last position as the lower bound for the
                // next statement.
                minPosition = idList[maxPosition];
                indexStatements.Add(indexSQLStatement.ToString());
            }
            while (canIterate && (tableDefinition.MaxRows == 0 && GeneralConfiguration.DevelopmentNumRowsToIndex == 0));
            // Registering the table here makes later calls in the same setup skip it.
            _dataRetrievalStatements.Add(tableDefinition.TableName, indexStatements);
        }

        /// <summary>
        /// Builds the block query in SQL Server syntax with TOP and NOLOCK, for example "SELECT TOP
        /// 500 * FROM Orders WITH (NOLOCK) WHERE OrderId &gt; 12 ORDER BY OrderId". lastRecord is
        /// an exclusive key bound, not a row position.
        /// </summary>
        private StringBuilder BuildDialectSpecificQuery(SearchTableDefinition tableDefinition, int blockSize, int lastRecord)
        {
            StringBuilder query = new StringBuilder();
            query.Append("SELECT TOP " + blockSize + " ");
            query.Append(" * ");
            query.Append(" FROM " + tableDefinition.TableName);
            query.Append(" WITH (NOLOCK) ");

            query.Append(" WHERE " + tableDefinition.PrimaryKeyColumnName + " > " + lastRecord + " ORDER BY " + tableDefinition.PrimaryKeyColumnName);
            return query;
        }

        /// <summary>
        /// Returns the larger of two integers, or i when they are equal.
        /// </summary>
        private int Max(int i, int j)
        {
            if (j > i)
            {
                return j;
            }
            else
            {
                return i;
            }
        }

        /// <summary>
        /// Opens one connection and builds block statements for every table in every search
        /// definition, skipping tables already handled. It then flattens them into
        /// _allDataRetrievalStatements with a running counter, for example "Orders #1", "Orders
        /// #2", "Customers #3". Errors are logged and thrown on, and the connection is always
        /// closed.
        /// </summary>
        private void SetupRetrievalSQL(IndexHandler indexHandler)
        {
            using (TrackIt.Core.DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            using (System.Data.IDbConnection connection = da.GetConnection(indexHandler.NonOLEConnectionString))
            {
                try
                {
                    connection.Open();

                    try
                    {
                        foreach (SearchDefinition definition in SearchDefinitionsConfigurationInfo.SearchDefinitions)
                        {
                            foreach (SearchTableDefinition tableDefinition in definition.SearchTableDefinitions)
                            {
                                // A table used by several search definitions is read and split
                                // into blocks only once per setup.
                                if (!ContainsKey(_dataRetrievalStatements, tableDefinition.TableName))
                                {
                                    BuildSQLStrings(indexHandler, connection, tableDefinition);
                                }
                            }
                        }

                        //
                        // Merge our results based on table name and statement
                        //

                        {
                            // The counter is not reset between tables, so every key is unique even
                            // when two tables yield the same block number.
                            int statementPosition = 1;
                            // Clearing first drops statements left over from an earlier full
                            // index.
                            _allDataRetrievalStatements.Clear();
                            foreach (string tableName in _dataRetrievalStatements.Keys)
                            {
                                IList updateStatements = _dataRetrievalStatements[tableName];
                                foreach (string statement in updateStatements)
                                {
                                    string statementData = statement + TableNameSeparator + tableName;
                                    _allDataRetrievalStatements.Add(tableName + StatementKeySeparator + statementPosition.ToString(), statementData);
                                    ++statementPosition;
                                }
                            }
                            // Clearing the per-table map means the next full index reads the keys
                            // again instead of reusing stale block bounds.
                            _dataRetrievalStatements.Clear();
                        }

                    }
                    catch (Exception exception)
                    {
                        Log.Error(ServiceLoggingCategory, exception);
                        throw exception;
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Thin wrappers that fix the lock-file name for full or incremental jobs; the generic
        /// methods below do the work.
        /// </summary>
        private void CreateFullIndexLockFile(string indexPath)
        {
            CreateIndexLockFile(indexPath, FullIndexLockFileName);
        }

        private void CreateIncrementalIndexLockFile(string indexPath)
        {
            CreateIndexLockFile(indexPath, IncrementalIndexLockFileName);
        }

        private void RemoveFullIndexLockFile(string indexPath)
        {
            RemoveIndexLockFile(indexPath, FullIndexLockFileName);
        }

        private void RemoveIncrementalIndexLockFile(string indexPath)
        {
            RemoveIndexLockFile(indexPath, IncrementalIndexLockFileName);
        }

        /// <summary>
        /// Creates the named marker file in indexPath, creating the directory when needed, and
        /// writes the current time into it. An existing file is left untouched, keeping its
        /// original time. Failures are logged and swallowed, so callers continue without the file.
        /// </summary>
        private void CreateIndexLockFile(string indexPath, string fileName)
        {
            string fileToCreate = System.IO.Path.Combine(indexPath, fileName);
            if (System.IO.File.Exists(fileToCreate))
            {
                return;
            }

            TextWriter textWriter = null;
            try
            {
                if (!System.IO.Directory.Exists(indexPath))
                {
                    System.IO.Directory.CreateDirectory(indexPath);
                }
                textWriter = new StreamWriter(fileToCreate);
                textWriter.WriteLine(DateTime.Now.ToString());
                textWriter.Close();
            }
            catch (Exception e)
            {
                Log.Error(ServiceLoggingCategory, e);
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the named marker file; File.Delete does nothing when the file is absent, and
        /// other errors are only logged.
        /// </summary>
        private void RemoveIndexLockFile(string indexPath, string fileName)
        {
            try
            {
                System.IO.File.Delete(System.IO.Path.Combine(indexPath, fileName));
            }
            catch (Exception e)
            {
                Log.Error(ServiceLoggingCategory, e);
            }
        }

        /// <summary>
        /// Configures an append-only job against an existing index: it adds documents and removes
        /// listed ones, with no create, compress, merge or removal of deleted files. The caller
        /// must still set ToRemoveListName. The data source is attached but not executed here.
        /// </summary>
        private IndexJob GetIncrementalIndexJob(string indexPath, string storedFields, IncrementalIndexDataSource dataSource)
        {
            IndexJob job = new IndexJob();
            job.DataSourceToIndex = dataSource;
            job.IndexPath = indexPath;
            job.ActionAdd = true;
            job.ActionCreate = false;
            job.ActionCompress = false;
            job.ActionMerge = false;
            job.ActionRemoveDeleted = false;
            job.ActionRemoveListed = true;
            job.CreateRelativePaths = false;
            job.StoredFields = Server.Tokenize(storedFields);
            // The named flags match those used by the full index; the extra cast value is passed
            // to the engine as it stands.
            job.IndexingFlags = IndexingFlags.dtsIndexStoreBinaryIds | IndexingFlags.dtsIndexStoreWordLocations | IndexingFlags.dtsIndexSymmetricalAccents | (IndexingFlags)0x10000000;
            return job;
        }

        /// <summary>
        /// Runs the job on the engine's background thread so progress can be observed, copying each
        /// step into indexHandler.Status. An exception is recorded in indexHandler.Errors and not
        /// rethrown. The engine's own error messages are appended afterwards in every case.
        /// </summary>
        private void ExecuteIndexJob(IndexJob indexJob, IndexHandler indexHandler, FullIndexDataSource dataSource)
        {
            try
            {
                //  VERY IMPORTANT : We need to use threading here in order to get the current file being indexed status.

                indexJob.ExecuteInThread();

                IndexProgressInfo indexInfo = new IndexProgressInfo();

                // IsThreadDone waits up to 50 milliseconds per call and fills indexInfo with the
                // current step, so the status updates about every 50 ms until the job ends.
                while (!indexJob.IsThreadDone(50, indexInfo))
                {
                    switch (indexInfo.Step)
                    {
                        case IndexingStep.ixStepBegin:
                            indexHandler.Status = "Opening index";
                            break;
                        case IndexingStep.ixStepCheckingFiles:
                            indexHandler.Status = "Checking files";
                            break;
                        case IndexingStep.ixStepCompressing:
                            indexHandler.Status = "Compressing index";
                            break;
                        case IndexingStep.ixStepCreatingIndex:
                            indexHandler.Status = "Creating index";
                            break;
                        case IndexingStep.ixStepDone:
                            indexHandler.Status = "Indexing Complete";
                            break;
                        case IndexingStep.ixStepMergingWords:
                            indexHandler.Status = "Merging words into index";
                            break;
                        case IndexingStep.ixStepNone:
                            indexHandler.Status = "";
                            break;
                        case IndexingStep.ixStepReadingFiles:
                            // While files are being read or words stored, the status shows the
                            // document name the data source supplied.
                            indexHandler.Status = indexInfo.File.Name;
                            break;
                        case IndexingStep.ixStepStoringWords:
                            indexHandler.Status = indexInfo.File.Name + " (storing words)";
                            break;
                        default:
                            indexHandler.Status = "";
                            break;
                    }
                }

                // Set after the loop so the final status reads complete even if the last poll
                // caught an earlier step.
                indexHandler.Status = "Indexing Complete";
            }
            catch (Exception exception)
            {
                Log.Error(ServiceLoggingCategory, exception);
                indexHandler.Errors.Add(ErrorUtility.GetExceptionReport(exception));
            }

            // Engine errors are collected even after an exception, and the error info is disposed
            // by the using block.
            using (JobErrorInfo jobErrorInfo = indexJob.Errors)
            {
                for (int i = 0; i < jobErrorInfo.Count; ++i)
                {
                    indexHandler.Errors.Add(jobErrorInfo.Message(i));
                }
            }

        }

        private SearchResults BuildSearchResults(dtSearch.Engine.SearchResults dtSearchResults)
        {
            SearchResults trackItSearchResults = new SearchResults();
            trackItSearchResults.ResultsCount = dtSearchResults.Count;
            for (int i = 0; i < dtSearchResults.Count; i++)
            {
                // GetNthDoc selects the hit that CurrentItem then returns.
                dtSearchResults.GetNthDoc(i);
                SearchResultsItem searchResultsItem = dtSearchResults.CurrentItem;
                //db://TableName#PrimaryKeyName=PrimaryKeyValue
                if (searchResultsItem.Filename.StartsWith("db://"))
                {
                    int poundIndex = searchResultsItem.Filename.IndexOf('#');
                    if (poundIndex >= 0)
                    {
                        // The '=' is searched only after the '#'; a name without it gives -1 and
                        // makes the Substring calls below throw.
                        int equalIndex = searchResultsItem.Filename.IndexOf('=', poundIndex + 1);
                        string tableName = searchResultsItem.Filename.Substring(5, poundIndex - 5);
                        // A hyphenated name such as "3-Orders" keeps only the second segment,
                        // "Orders"; any further segments are dropped.
                        if (tableName.Contains("-"))
                        {
                            string[] splitName = tableName.Split('-');
                            tableName = splitName[1];
                        }
                        string primaryKeyName = searchResultsItem.Filename.Substring(poundIndex + 1, equalIndex - poundIndex - 1);
                        string primaryKeyValue = searchResultsItem.Filename.Substring(equalIndex + 1);
                        // The first hit for a table creates its entry with the key column taken
                        // from that hit; later hits only add identifiers.
                        if (!trackItSearchResults.ContainsKey(tableName))
                        {
                            TableDefinition tableDefinition = new TableDefinition(tableName, primaryKeyName);
                            TableData tableData = new TableData(tableDefinition);
                            trackItSearchResults.Add(tableName, tableData);
                        }
                        trackItSearchResults[tableName].Identifiers.Add(primaryKeyValue);
                    }
                }
            }
            return trackItSearchResults;
        }

        /// <summary>
        /// Creates writable handles to the two memory counters on the local machine (".") only when
        /// the category is registered, and leaves them null otherwise.
        /// </summary>
        private void InitializePerformanceCounters()
        {
            if (PerformanceCounterCategory.Exists(_searchPerformanceCounterCategory))
            {
                _incrementalIndexMemoryUsage = new PerformanceCounter();
                _incrementalIndexMemoryUsage.CategoryName = _searchPerformanceCounterCategory;
                _incrementalIndexMemoryUsage.CounterName = _searchMemoryUsageCounterName;
                _incrementalIndexMemoryUsage.MachineName = ".";
                _incrementalIndexMemoryUsage.ReadOnly = false;

                _incrementalIndexPeakMemoryUsage = new PerformanceCounter();
                _incrementalIndexPeakMemoryUsage.CategoryName = _searchPerformanceCounterCategory;
                _incrementalIndexPeakMemoryUsage.CounterName = _searchPeakMemoryUsageCounterName;
                _incrementalIndexPeakMemoryUsage.MachineName = ".";
                _incrementalIndexPeakMemoryUsage.ReadOnly = false;
            }
        }
        private bool _isFullIndexingBeingPerformed;

        private bool _isIncrementalIndexingBeingPerformed;

        /// <summary>
        /// Indexing starts enabled, and OnInit enables it again on every initialization.
        /// </summary>
        private bool _isIndexingEnabled = true;

        // Indicates whether this component has been initialized or not.
        private bool _isInitialized = false;
        private TrackIt.Framework.Component.InstanceCreationStrategyType _creationStrategyType;
        private AbstractSearchObserver _observer;

        /// <summary>
        /// Prepares the service once per _isInitialized cycle. It enables indexing, deletes an
        /// incremental lock file left by an interrupted run, and starts a background full index
        /// when the restart marker exists. Performance counters are set up only when the
        /// development setting asks for them. A failure in the outer block becomes a
        /// ConfigurationError SearchException and leaves _isInitialized false, so a later call runs
        /// again.
        /// </summary>
        public override void OnInit(object initData)
        {
            if (_isInitialized)
            {
                // Component has been initialized, do not execute again.
                return;
            }

            Log.InfoForce(ServiceLoggingCategory, "Initializing Search...");

            EnableIndexing(true);
            string incrementalIndexLockFileName = null;
            try
            {
                //  look for and remove a lockfile if it exists.  This is to handle a situation where the service was
                // stopped and restated while indexing was occurring and therefore the lock file never got removed.

                incrementalIndexLockFileName = System.IO.Path.Combine(GeneralConfiguration.DatabaseIndexLocation, IncrementalIndexLockFileName);
                if (System.IO.File.Exists(incrementalIndexLockFileName))
                {
                    if (Log.IsInfoLoggingEnabled)
                    {
                        Log.InfoForce(ServiceLoggingCategory, "Search startup: Found incremental lock file.  Deleting " + incrementalIndexLockFileName);
                    }
                    // Removing the stale lock lets dependents of this directory treat it as idle
                    // again.
                    System.IO.File.Delete(incrementalIndexLockFileName);
                }

                // a full index asked for on restart: remove its lock file and run the full index in the background.
                string fullIndexOnRestartFileName = System.IO.Path.Combine(GeneralConfiguration.DatabaseIndexLocation, FullIndexOnRestartFileName);
                if (System.IO.File.Exists(fullIndexOnRestartFileName))
                {
                    Log.InfoForce(ServiceLoggingCategory, "Search startup: Found full index on restart lock file.  Deleting " + fullIndexOnRestartFileName);
                    // The marker is deleted before the job starts, so a later restart does not run
                    // another full index unless PerformFullIndexOnRestart is called again.
                    System.IO.File.Delete(fullIndexOnRestartFileName);
                    // The full index runs through a FullIndexJobWorker on a ThreadWorker given
                    // this instance.
                    new TrackIt.Utility.Threading.ThreadWorker(new FullIndexJobWorker(this)).Start();
                }

                try
                {
                    // Counter setup errors are logged at info level and do not fail
                    // initialization.
                    if (GeneralConfiguration.DevelopmentEnablePerformanceCounters)
                    {
                        InitializePerformanceCounters();
                    }
                }
                catch (Exception e)
                {
                    Log.Info(ServiceLoggingCategory, "Error setting up performance counters: " + ErrorUtility.GetExceptionReport(e));
                }
            }
            catch (Exception exception)
            {
                Log.Error(ErrorUtility.GetExceptionReport(exception));
                throw new SearchException(exception, ErrorCode.ConfigurationError);
            }
           
            Log.InfoForce(ServiceLoggingCategory, "Search Initialization Complete.");
            // The flag is set only after every step above has succeeded.
            _isInitialized = true;
        }

        /// <summary>
        /// Called to register this component with all of its dependencies, so that the framework
        /// can initialize all dependencies and ensure they are initialized in the correct order.
        /// </summary>
        /// <exception cref="Exception">Any exception can be thrown. If an exception is thrown, the calling framework will ensure that
        /// this instance is fully disposed and removed from the instance pool. The caller can safely retry this operation indefinitely without consequence. The exception
        /// will be propegated to the caller of this method - if this instance is used as a dependency to another instance, that operation will fail.
        /// Once the dependency issue is resolved, new instances will be able to be created and utilized immediately.
        /// </exception>
        public override void OnRegister()
        {
            // Do nothing in local implementation
        }


        /// <summary>
        /// Called to dispose of this component instance.
        /// </summary>
        public override void OnDispose()
        {
            // Do nothing in local implementation
        }

        public override void OnRelease()
        {
            // Do nothing in local implementation
        }


        /// <value>Sets the strategy object to use to create instances of this component.</value>
        public InstanceCreationStrategyType CreationStrategyType
        {
            get
            {
                return _creationStrategyType;
            }
            internal set
            {
                _creationStrategyType = value;
            }
        }

        /// <summary>
        /// Reinitializes the component based on the initialization data passed.
        /// </summary>
        /// <param name="initData"></param>
        /// <exception cref="Exception">Any exception can be thrown. If an exception is thrown, the calling framework will ensure that
        /// this instance is fully disposed and removed from the instance pool. The caller can safely retry this operation indefinitely without consequence. The exception
        /// will be propegated to the caller of this method - if this instance is used as a dependency to another instance, that operation will fail.
        /// Once the dependency issue is resolved, new instances will be able to be created and utilized immediately.
        /// </exception>
        public override void OnReinit(object initData)
        {
            // Clearing the guard makes OnInit repeat its startup steps; the cached configuration
            // objects are kept.
            Log.InfoForce(ServiceLoggingCategory, "Reinitializing Search Service...");
            _isInitialized = false;
            OnInit(initData);
        }

        /// <summary>
        /// Stores the observer for other code to use; this class does not call it.
        /// </summary>
        public override AbstractSearchObserver Observer
        {
            get
            {
                return _observer;
            }
            set
            {
                _observer = value;
            }
        }

        /// <summary>
        /// This implementation has no host; the getter always returns "N/A" and the setter discards
        /// its value.
        /// </summary>
        public override string Host
        {
            get
            {
                return "N/A";
            }
            set
            {

            }
        }

        /// <summary>
        /// The port always reads -1 and assignments are ignored.
        /// </summary>
        public override int Port
        {
            get
            {
                return -1;
            }
            set
            {

            }
        }

        /// <summary>
        /// Credentials are obtained through security.Authenticate on first use and then reused;
        /// nothing shown refreshes them.
        /// </summary>
        private SecurityCredentials _generatedComponentCredentials;
        [DebuggerNonUserCode]
        internal SecurityCredentials GetComponentCredentials()
        {
            if (null != _generatedComponentCredentials)
            {
                return _generatedComponentCredentials;
            }

            ComponentName componentName = CreateComponentName();
            using (TrackIt.Core.Security.Security security = SecurityFactory.GetInstance())
            {
                _generatedComponentCredentials = security.Authenticate(componentName);
            }
            return _generatedComponentCredentials;
        }

        /// <summary>
        /// Per-thread client credentials keyed by thread id; every access goes through
        /// ContextMapLock.
        /// </summary>
        private Dictionary<int, SecurityCredentials> ThreadingContextMap = new Dictionary<int, SecurityCredentials>();
        private object ContextMapLock = new object();
        [DebuggerNonUserCode]
        internal SecurityCredentials GetClientCredentialsFromContext()
        {
            lock (ContextMapLock)
            {
                int threadingContextKey = SU.CurrentThreadId;
                if (!ThreadingContextMap.ContainsKey(threadingContextKey))
                {
                    // A thread that never called SetClientCredentialsInContext gets
                    // CredentialsNotInContextException instead of null.
                    throw new CredentialsNotInContextException(CredentialsErrorCode.NoCredentialsInContext);
                }
                return ThreadingContextMap[threadingContextKey];
            }
        }
        [DebuggerNonUserCode]
        internal void SetClientCredentialsInContext(SecurityCredentials credentials)
        {
            lock (ContextMapLock)
            {
                int threadingContextKey = SU.CurrentThreadId;
                // Any earlier entry for this thread is replaced by the new credentials.
                if (ThreadingContextMap.ContainsKey(threadingContextKey))
                {
                    ThreadingContextMap.Remove(threadingContextKey);
                }
                ThreadingContextMap[threadingContextKey] = credentials;
            }
        }
        [DebuggerNonUserCode]
        internal void RemoveClientCredentialsFromContext()
        {
            // Removing an entry that is not present does nothing.
            lock (ContextMapLock)
            {
                int threadingContextKey = SU.CurrentThreadId;
                if (ThreadingContextMap.ContainsKey(threadingContextKey))
                {
                    ThreadingContextMap.Remove(threadingContextKey);
                }
            }
        }

        [DebuggerNonUserCode]
        private ComponentName CreateComponentName()
        {
            // The component authenticates under the fixed identifier "Search" with a password
            // derived from that identifier.
            string identifier = "Search";
            string componentPassword = TrackIt.Utility.Encryption.ComponentEncryption.CreateComponentPassword(identifier);
            ComponentName componentName = new ComponentName(identifier, componentPassword);
            return componentName;
        }

        /// <summary>
        /// Method should be accessed in Local implementation.
        /// </summary>
        /// <returns></returns>
        public override InstanceInformation GetInstanceInformation()
        {
            // Always throws NotSupportedException in this implementation.
            throw new NotSupportedException("Method should be accessed in Local implementation.");
        }

        /// <summary>
        /// Method should be accessed in Local implementation.
        /// </summary>
        public override bool IsRunning
        {
            get
            {
                // Reading IsRunning always throws NotSupportedException here.
                throw new NotSupportedException("Method should be accessed in Local implementation.");
            }
        }

        /// <summary>
        /// Method should be accessed in Local implementation.
        /// </summary>
        public override void Dispose()
        {
            // Dispose always throws, so disposing this instance directly, including through a
            // using block, raises NotSupportedException.
            throw new NotSupportedException("Method should be accessed in Local implementation.");
        }
    }
}

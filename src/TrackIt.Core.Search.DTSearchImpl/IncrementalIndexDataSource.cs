/*
 * Feeds a dtSearch index with only the database rows changed since the last run, as recorded in
 * the DBChangeLog table. At construction it reads the last processed change-log id from
 * LastDBChangeLogId.txt in the index folder and asks the database for the current maximum id.
 * Rewind loads the changed keys and groups them per table. It then fetches inserted and updated
 * rows in blocks into a DataSet, writes deletions to a temp file and builds one indexing string
 * per row. GetNextDoc hands those strings out one at a time as DocName and DocFields, and the
 * insert and update counters set during Rewind decide whether it has any work at all. When nothing
 * is left, the maximum id captured at construction is saved as the new checkpoint, so the next run
 * starts after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using dtSearch.Engine;
using TrackIt.Core.DataAccess;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// Implements dtSearch's DataSource pull model of Rewind followed by repeated GetNextDoc calls.
    /// One instance covers one indexing run: it holds a single open connection, the loaded DataSet
    /// and the cursor into the built strings until Dispose releases them.
    /// </summary>
    public class IncrementalIndexDataSource : DataSource, IDisposable
    {
        /// <summary>
        /// Set when change-log rows are invalid, a query throws or localized values cannot be read.
        /// GetNextDoc and Rewind read it to stop the run; a successful reload in RetrieveDataFromDB
        /// sets it back to false.
        /// </summary>
        private bool _databaseFailed;
        /// <summary>
        /// Holds the exception message or a fixed text; it is also set to "No data found for Search
        /// indexing" while the failure flag stays false.
        /// </summary>
        private string _databaseFailedErrorMessage;
        private IndexHandler _indexHandler;
        private DataSet _dataSet;
        /// <summary>
        /// Number of primary keys per IN list in FillDataSet, taken from IncrementalIndexBlockSize.
        /// </summary>
        private int _indexBlockSize;
        /// <summary>
        /// Checkpoint file whose first line is the last change-log id already indexed.
        /// </summary>
        private FileInfo _dbChangeLogIdFile;

        /// <summary>
        /// Read from the checkpoint file and stays 0 when no file exists; with 0, Rewind skips the
        /// query and GetNextDoc refuses to load data.
        /// </summary>
        private int _lastDBChangeLogId;
        /// <summary>
        /// Highest DBChangeLogId seen at construction, or -1 when none was found. This value, not
        /// the highest id actually read, is written as the next checkpoint.
        /// </summary>
        private int _maxDBChangeLogId;


        /// <summary>
        /// Incremented only by FillDataSet while Rewind loads data. Zero inserts and zero updates
        /// let GetNextDoc end the run early and still advance the checkpoint.
        /// </summary>
        private int _deletionsCount;
        private int _insertsCount;
        private int _updatesCount;
        /// <summary>
        /// Cursor into _indexingStrings; each successful GetNextDoc moves it one step.
        /// </summary>
        private int _indexingStringsCounter;
        private string _indexPath = "";

        /// <summary>
        /// Entries have the form Table:PkColumn:pk and are kept free of duplicates.
        /// SetupIndexDeletionFile turns them into index document names.
        /// </summary>
        private List<string> _deletions = new List<string>();
        private List<string> _indexingStrings = new List<string>();
        /// <summary>
        /// Keyed by PkTableName. Each list holds object[] rows of SearchKey, DIU code,
        /// HighChangeLogId and PkTableName, in ascending change-log id order.
        /// </summary>
        private Dictionary<string, IList> _allDBChangeLogValues = new Dictionary<string, IList>();
        /// <summary>
        /// A file named from the current tick count inside the Temp folder under the index path, so
        /// this instance appends to its own list of deletion paths.
        /// </summary>
        private string _deletionFileName;
        private string _deletionTempFilesLocation;

        private GeneralConfiguration _generalConfiguration;
        private SearchDefinitionsConfiguration _searchDefinitionsConfiguration;
        /// <summary>
        /// Created and opened by the Connection property on first use, then reused by every query
        /// until Dispose closes it.
        /// </summary>
        private IDbConnection _connection;

        /// <summary>
        /// Order matters here. Configuration must be resolved before the block size and index path
        /// are read, the Temp folder must exist before any deletion file is appended, and the
        /// checkpoint is read before the max-id query. An unreadable checkpoint or a failing max-id
        /// query throws out of the constructor.
        /// </summary>
        public IncrementalIndexDataSource(IndexHandler indexHandler
            ,GeneralConfiguration generalConfiguration
            ,SearchDefinitionsConfiguration searchDefinitionsConfiguration)
        {           

            // Neutral document fields give the base DataSource defined values until GetNextDoc
            // fills them for a real row.
            this.DocName = "";
            this.DocDisplayName = "";
            this.DocModifiedDate = DateTime.Now;
            this.DocCreatedDate = DateTime.Now;
            this.DocText = "";
            this.DocFields = "";
            this.DocIsFile = false;

            _indexHandler = indexHandler;
            _generalConfiguration = generalConfiguration;
            _searchDefinitionsConfiguration = searchDefinitionsConfiguration;

            // Goes through the lazy property, so a null configuration argument falls back to the
            // shared ConfigurationManager value.
            _indexBlockSize = this.GeneralConfigurationInfo.IncrementalIndexBlockSize;

            _databaseFailed = false;
            _dataSet = null;

            // An explicit index path on the handler takes priority; otherwise the configured
            // DatabaseIndexLocation is used for the checkpoint file and the Temp folder.
            if (indexHandler.IndexPath != null)
            {
                _indexPath = indexHandler.IndexPath;
            }
            else
            {
                _indexPath = this.GeneralConfigurationInfo.DatabaseIndexLocation;
            }

            _deletionTempFilesLocation = System.IO.Path.Combine(_indexPath,"Temp");
            _deletionFileName = System.IO.Path.Combine(_deletionTempFilesLocation, DateTime.Now.Ticks.ToString());

            // The folder has to exist because SetupIndexDeletionFile opens the deletion file in
            // append mode inside it.
            if (!Directory.Exists(_deletionTempFilesLocation))
            {
                Directory.CreateDirectory(_deletionTempFilesLocation);

            }

            _dbChangeLogIdFile = new FileInfo(System.IO.Path.Combine(_indexPath,"LastDBChangeLogId.txt"));

            // The return value is ignored because the method stores the id in _lastDBChangeLogId
            // itself.
            GetLastDBChangeLogIdFromFile();

            //get the last db changelog id and store it
            _maxDBChangeLogId = GetMaxDBChangeLogId();
        }

        /// <summary>
        /// Creates and opens the connection on first use with the handler's NonOLEConnectionString.
        /// The DataAccess object from the factory is disposed at the end of the using block, while
        /// the connection it returned is kept in _connection.
        /// </summary>
        private IDbConnection Connection
        {
            get
            {
                if( _connection == null)
                {
                    using (DataAccess.DataAccess dataAccess = DataAccessFactory.GetInstance())
                    {
                        _connection = dataAccess.GetConnection(_indexHandler.NonOLEConnectionString);
                        _connection.Open();
                    }
                }

                return _connection;
            }
        }

        /// <summary>
        /// Falls back to the shared General configuration when the constructor received null, and
        /// caches it for later calls.
        /// </summary>
        public GeneralConfiguration GeneralConfigurationInfo
        {
            get
            {
                if (_generalConfiguration == null)
                {
                    _generalConfiguration = Search.ConfigurationManager.General;
                }

                return _generalConfiguration;
            }
        }

        /// <summary>
        /// Same lazy fallback for the search definitions that RetrieveDataFromDB,
        /// SetupIndexingStrings and SetupIndexDeletionFile iterate.
        /// </summary>
        public SearchDefinitionsConfiguration SearchDefinitionsConfigurationInfo
        {
            get
            {
                if (_searchDefinitionsConfiguration == null)
                {
                    _searchDefinitionsConfiguration = Search.ConfigurationManager.SearchDefinitions;
                }

                return _searchDefinitionsConfiguration;
            }
        }

        /// <summary> 
        /// Whenever GetNextDoc is called, we will look for the next insert or update on the table
        /// if we find one, we will index that item
        ///
        /// Whenever Rewind is called, we will reload the data and set up the index strings
        ///
        /// </summary>        
        public override bool GetNextDoc()
        {
            // Checks run in a fixed order: missing max id, missing checkpoint, no inserts or
            // updates, a failure flag, no loaded data, then an exhausted cursor. Only after all of
            // them does a string become the current document.
            try
            {
                // A max id of -1, meaning no rows or a NULL maximum, or 0 means there is no change
                // log to read.
                if (_maxDBChangeLogId <= 0)
                {
                    Log.Warn("MaxDBChangeLogId not found in database.  Not attempting to load data.");
                    return false;
                }


                // this is the first time through, just set it, log it, don't do anything else
                if (_lastDBChangeLogId == 0)
                {
                    Log.Warn("LastDBChangeLogId not found in index directory.  Not attempting to load data.");
                    return false;
                }

                // The counters are filled only while Rewind loads data, so this branch ends the
                // run when Rewind found only deletions or has not run. Any deletions were already
                // written to the temp file, and the checkpoint still advances to the max id.
                if (_insertsCount == 0 && _updatesCount == 0 && !_databaseFailed)
                {
                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("No inserts or updates.  Returning from GetNextDoc()");
                    }
                    if (_indexHandler != null)
                    {
                        _indexHandler.Complete = true;
                    }
                    WriteMaxDBChangeLogIdToFile();
                    return false;
                }


                //return false if _databaseFailed is true.  This will
                //terminate the indexing process, and keep new indexing
                //from kicking in until the next time the scheduled task
                //runs.
                if (_databaseFailed)
                {
                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("GetNextDoc() was called after _databaseFailed was set to true.  Returning from GetNextDoc()");
                    }
                    if (_indexHandler != null)
                    {
                        _indexHandler.Complete = true;
                    }
                    return false;
                }



                // if the dataset is null, we should try reloading the data
                // then, check if it was successful
                if (_dataSet == null)
                {
                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("No Data exists for GetNextDoc() but indexing must occur.  Attempting to Rewind().");
                    }
                    this.Rewind();
                    if (_databaseFailed)
                    {
                        if (_indexHandler != null)
                        {
                            _indexHandler.Complete = true;
                        }
                        return false;
                    }
                }

                //return false if there is no new content to be indexed
                if (_indexingStringsCounter >= _indexingStrings.Count)
                {
                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("No more indexing strings found (out of " + _indexingStrings.Count + ").  Returning from GetNextDoc()");
                    }
                    if (_indexHandler != null)
                    {
                        _indexHandler.Complete = true;
                    }
                    WriteMaxDBChangeLogIdToFile();
                    return false;
                }

                // Reset for each document so values from the previous row do not carry over; only
                // DocName and DocFields are filled below.
                this.DocDisplayName = "";
                this.DocModifiedDate = DateTime.Now;
                this.DocCreatedDate = DateTime.Now;
                this.DocText = "";
                this.DocIsFile = false;
                this.HaveDocBytes = false;

                string indexingString = _indexingStrings[_indexingStringsCounter];
                int separatorIndex = indexingString.IndexOf("|");
                if (separatorIndex < 0)
                {
                    // A string without a separator frees the data set and stops the enumeration
                    // without advancing the cursor or setting Complete.
                    Log.Error("ERROR: Problem with IndexingString: " + indexingString);
                    if (_dataSet != null)
                    {
                        _dataSet.Dispose();
                        _dataSet = null;
                    }
                    return false;
                }

                this.DocName = indexingString.Substring(0, separatorIndex);
                this.DocFields = indexingString.Substring(separatorIndex + 1);
                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug("Indexing document: " + this.DocName);
                }
                // Advanced only after a successful split, so the next call reads the following
                // string.
                _indexingStringsCounter++;
                return true;

            }
            catch (Exception e)
            {
                // Any failure is added to the handler's Errors and logged, the data set is freed,
                // and false stops the enumeration without touching the checkpoint.
                string exceptionReport = ErrorUtility.GetExceptionReport(e);
                if (_indexHandler != null)
                {
                    _indexHandler.Errors.Add(exceptionReport);
                }
                Log.Error(exceptionReport);
                if (_dataSet != null)
                {
                    _dataSet.Dispose();
                    _dataSet = null;
                }
                return false;
            }

        } //GetNextDoc

        public override bool Rewind()
        {

            // Nothing is loaded without a max id; the data set is freed so GetNextDoc finds no
            // data.
            if (_maxDBChangeLogId <= 0)
            {
                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug("MaxDBChangeLogId not found in database.  Not attempting to load data.");
                }

                if (_dataSet != null)
                {
                    _dataSet.Dispose();
                    _dataSet = null;
                }

                return false;
            }

            //only, retrieve rows if the last DB change log id is not zero
            if (_lastDBChangeLogId != 0)
            {
                // When this is skipped because there is no checkpoint, Rewind falls through and
                // returns true with no indexing strings.
                RetrieveDataFromDB();
            }

            //if there was an error getting the data, we return from this method
            if (_databaseFailed)
            {
                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug("_databaseFailed was set to true.  Returning from Rewind().");
                }
                if (_indexHandler != null)
                {
                    _indexHandler.Complete = true;
                }

                if (_dataSet != null)
                {
                    _dataSet.Dispose();
                    _dataSet = null;
                }

                return false;

            }
            else if (_dataSet != null && _dataSet.Tables.Count > 0)
            {
                //only setup the indexing strings if the rows were retrieved successfully
                //and there were indeed rows to retrieve

                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug("Setting up indexing strings in Rewind().");
                }
                SetupIndexingStrings();
            }

            //insert and update index strings will only have been inflated with values
            //in the RetrieveDataFromDB() method
            return true;

        }


        public bool DatabaseFailed
        {
            get
            {
                return _databaseFailed;
            }
        }

        public string DatabaseFailedErrorMessage
        {
            get
            {
                return _databaseFailedErrorMessage;
            }
        }

        /// <summary>
        /// Path of the deletion list written by SetupIndexDeletionFile; the file exists only if
        /// deletions were found.
        /// </summary>
        internal string DeletionFileName
        {
            get
            {
                return _deletionFileName;
            }
        }

        /// <summary>
        /// Gets the last db change log id from file.
        /// </summary>
        /// <returns></returns>
        private int GetLastDBChangeLogIdFromFile()
        {
            // Only the first line is read. A missing file leaves _lastDBChangeLogId at 0, while an
            // empty or non-numeric first line makes Int32.Parse throw.
            if (_dbChangeLogIdFile.Exists)
            {
                using (TextReader tr = new StreamReader(_dbChangeLogIdFile.FullName))
                {
                    string lastId = tr.ReadLine();
                    tr.Close();
                    _lastDBChangeLogId = Int32.Parse(lastId);
                }
            }

            return _lastDBChangeLogId;
        }

        /// <summary>
        /// Writes the db change log id we just found to file.
        /// </summary>
        private void WriteMaxDBChangeLogIdToFile()
        {
            // Writes _maxDBChangeLogId, for example 5000, as the single line of the checkpoint, so
            // the next run queries ids above 5000. Failures in either step below are only logged,
            // never rethrown.
            if (Log.IsDebugLoggingEnabled)
            {
                Log.Debug("Setting " + _maxDBChangeLogId + " as last DBChangeLog Id");
            }

            // The value goes to a .TMP file first and is swapped in with File.Replace, which keeps
            // the previous checkpoint as .BAK.
            var tempFileInfo = new FileInfo(_dbChangeLogIdFile.FullName + ".TMP");
            bool successWriteFile = false;
            using (TextWriter tw = new StreamWriter(tempFileInfo.FullName))
            {
                try
                {
                    tw.WriteLine(_maxDBChangeLogId);
                    successWriteFile = true;
                }
                catch (Exception ex)
                {
                    Log.Error(Search.ServiceLoggingCategory, ex, "Error writing Max DBChangeLogId file");
                }
                finally
                {
                    tw.Flush();
                    tw.Close();
                }
            }

            // The replace runs only if the temp write succeeded, so a failed write never replaces
            // the existing checkpoint.
            if (successWriteFile)
            {
                try
                {
                    System.IO.File.Replace(tempFileInfo.FullName, _dbChangeLogIdFile.FullName, _dbChangeLogIdFile.FullName + ".BAK", false);
                }
                catch (Exception ex)
                {
                    Log.Error(Search.ServiceLoggingCategory, ex, "Error replacing Max DBChangeLogId file");
                }
            }
        }

        /// <summary>
        /// Gets the max db change log id from the database and sets it
        /// as an instance variable
        /// </summary>
        /// <returns></returns>
        private int GetMaxDBChangeLogId()
        {
            // -1 marks "no id". It remains when the table is empty and MAX returns NULL, or when
            // an InvalidCastException is swallowed below. Other exceptions are logged and
            // rethrown, which fails the constructor.
            int highChangeLogDBId = -1;
            try
            {
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = DatabaseDialectHelper.NormalizeQuery("select max(DBChangeLogId) from DBChangeLog WITH (NOLOCK)");
                    command.CommandType = CommandType.Text;
                    using (var reader = command.ExecuteReader())
                    {
                        // Either a non-null maximum is stored, or a warning is logged and -1 is
                        // kept.
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1 && !reader.IsDBNull(0))
                            {
                                highChangeLogDBId = Convert.ToInt32(reader.GetValue(0));
                            }
                            else
                            {
                                Log.Warn("Could not get LastDBChangeLogId from database");
                            }
                        }
                        reader.Close();
                    }
                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("Got " + highChangeLogDBId + " as Max DBChangeLogId value");
                    }
                }
            }
            catch (InvalidCastException)
            {
            }
            catch (Exception e)
            {
                Log.Error(ErrorUtility.GetExceptionReport(e));
                throw e;
            }

            return highChangeLogDBId;
        }

        /// <summary>
        /// Returns WorkstationComponent, WorkstationComponentAudit, 
        /// and Workstat values
        /// </summary>
        /// <returns></returns>
        private IList GetAssetDBChangeLogValues()
        {
            return GetDBChangeLogValues("WORKSTAT");
        }

        /// <summary>
        /// Returns the primary keys (and is inserted / deleted / updated)
        /// for values that have been changed in the DBChangeLog table
        ///
        /// </summary>
        /// <param name="tableName"> The Workstat Table is the only one that requires special handling</param>
        /// <returns></returns>
        private IList GetDBChangeLogValues(string tableName)
        {
            IList changeLogValues = new ArrayList();
            try
            {
                IDbCommand dbCommand = null;
                try
                {
                    // Only this branch is reached through FillDataSet. Its query unions WORKSTAT
                    // column changes, audit-history rows and sticky-component rows by workstation
                    // number. The last two carry a NULL main code that MIN ignores, so a
                    // workstation changed only through them gets a NULL DIU.
                    if(tableName.Equals("WORKSTAT"))
                    {
                        dbCommand = Connection.CreateCommand();

                        dbCommand.CommandText = DatabaseDialectHelper.NormalizeParameterizedSQL(
                            "select SearchKey "
                        + "    ,min(InsertUpdateDeleteCode) as DIU"
                        + "    ,min(WorkstationComponent_DIU) AS WorkstationComponent_DIU"
                        + "    ,max(DBChangeLogId) as HighChangeLogId"
                        + " from ( "
                        + "    select PkValue as SearchKey"
                        + "        ,InsertUpdateDeleteCode "
                        + "        ,null as WorkstationComponent_DIU "
                        + "        ,DBChangeLogId "
                        + "    from vDBChangeLogValue v "
                        + "    join vSearchColumns$Workstat s "
                        + "        on s.TableName = v.PkTableName "
                        + "        and s.ColumnName = v.ColumnName"
                        + "		and v.PkTableName = 'WORKSTAT' "
                        + "    where dbchangelogid > @@lastDBChangeLogId1 "
                        + "    union all "
                        + "    select h.WS_NUM as SearchKey"
                        + "        ,null as InsertUpdateDeleteCode "
                        + "        ,InsertUpdateDeleteCode as WorkstationComponent_DIU "
                        + "        ,DBChangeLogId "
                        + "    from WORKSTATION_AUDIT_HISTORY h "
                        + "    join vDBChangeLogValue v "
                        + "        on PkValue = h.WorkstationAuditId"
                        + "        and PkTableName = 'WORKSTATION_AUDIT_HISTORY'"
                        + "    where dbchangelogid > @@lastDBChangeLogId2 "
                        + "    union all "
                        + "    select c.WS_NUM as SearchKey"
                        + "        ,null as InsertUpdateDeleteCode "
                        + "        ,'U' as WorkstationComponent_DIU "
                        + "        ,DBChangeLogId "
                        + "    from WORKSTATION_STICKY_COMPONENTS c "
                        + "    join vDBChangeLogValue v "
                        + "        on PkValue = c.WORKSTATIONSTICKYCOMPONENTID"
                        + "        and PkTableName = 'WORKSTATION_STICKY_COMPONENTS'  "
                        + "      where dbchangelogid > @@lastDBChangeLogId3 "
                        + ") q "
                        + "group by SearchKey "
                        + "having not ( "
                        + "            max(case when InsertUpdateDeleteCode = 'D' then 1 else 0 end) = 1 "
                        + "            and "
                        + "            max(case when InsertUpdateDeleteCode = 'I' then 1 else 0 end) = 1 "
                        + ") "
                        + "order by max(DBChangeLogId)  ");

                        // Each subquery has its own placeholder, so the same checkpoint id is
                        // bound three times.
                        IDataParameter parameter = dbCommand.CreateParameter();
                        parameter.ParameterName = "lastDBChangeLogId1";
                        parameter.Value = _lastDBChangeLogId;
                        parameter.DbType = DbType.Int32;
                        dbCommand.Parameters.Add(parameter);

                        IDataParameter parameter2 = dbCommand.CreateParameter();
                        parameter2.ParameterName = "lastDBChangeLogId2";
                        parameter2.Value = _lastDBChangeLogId;
                        parameter2.DbType = DbType.Int32;
                        dbCommand.Parameters.Add(parameter2);

                        IDataParameter parameter3 = dbCommand.CreateParameter();
                        parameter3.ParameterName = "lastDBChangeLogId3";
                        parameter3.Value = _lastDBChangeLogId;
                        parameter3.DbType = DbType.Int32;
                        dbCommand.Parameters.Add(parameter3);
                    }
                    else
                    {
                        dbCommand = Connection.CreateCommand();
                        dbCommand.CommandText =
                        DatabaseDialectHelper.NormalizeParameterizedSQL("select PkValue as SearchKey "
                        + "   ,min(InsertUpdateDeleteCode) as DIU "
                        + "   ,max(DBChangeLogId) as HighChangeLogId "
                        + "from vDBChangeLogValue v WITH (NOLOCK) "
                        + "where PkTableName = @@pkTableName"
                        + " and dbchangelogid > @@dbChangeLogId "
                        + "group by PkValue "
                        //we only get the most recent changelog value, so if it was inserted and then deleted
                        //we just want to delete it
                        + "having not (max(case when InsertUpdateDeleteCode = 'D' then 1 else 0 end) = 1 " 
                        + "and max(case when InsertUpdateDeleteCode = 'I' then 1 else 0 end) = 1) " 
                        + "order by max(DBChangeLogId) ");


                        IDataParameter parameterTableName = dbCommand.CreateParameter();
                        parameterTableName.ParameterName = "pkTableName";
                        parameterTableName.Value = tableName;
                        parameterTableName.DbType = DbType.String;
                        dbCommand.Parameters.Add(parameterTableName);

                        IDataParameter dbChangeLogIdParameter = dbCommand.CreateParameter();
                        dbChangeLogIdParameter.ParameterName = "dbChangeLogId";
                        dbChangeLogIdParameter.Value = _lastDBChangeLogId;
                        dbChangeLogIdParameter.DbType = DbType.Int32;
                        dbCommand.Parameters.Add(dbChangeLogIdParameter);

                    }

                    dbCommand.CommandType = CommandType.Text;

                    Log.Debug("GetDBChangeLogValues SQL: " + dbCommand.CommandText);

                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Both branches produce the same key, code, change-log id layout that
                            // FillDataSet reads.
                            object[] changeLogValue = new object[3];
                            changeLogValue[0] = reader.GetValue(0);
                            if(!tableName.Equals("WORKSTAT"))
                            {
                                changeLogValue[1] = reader.GetValue(1);
                                changeLogValue[2] = reader.GetValue(2);
                            }
                            else
                            {
                                // For WORKSTAT, column 2 holds the component code and is not
                                // stored; slot 2 takes column 3, the highest change-log id.
                                object insertDeleteCode = reader.GetValue(1);
                                object workstationCompInsertDeleteCode = reader.GetValue(2);

                                // A NULL main code means the workstation changed only through
                                // audit or sticky-component rows, so it is treated as an update
                                // and re-indexed.
                                if(!insertDeleteCode.Equals(DBNull.Value))
                                {
                                    changeLogValue[1] = insertDeleteCode;
                                }
                                else
                                {
                                    changeLogValue[1] = "U";
                                }                                

                                changeLogValue[2] = reader.GetValue(3);
                            }

                            changeLogValues.Add(changeLogValue);

                        }
                        reader.Close();
                    }
                }
                finally
                {
                    if (dbCommand != null)
                    {
                        dbCommand.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged here and rethrown, then reaches RetrieveDataFromDB's
                // handlers.
                Log.Error(ErrorUtility.GetExceptionReport(e));
                throw e;
            }

            return changeLogValues;
        }

        /// <summary>
        /// Builds tab-separated name/value pairs from the current component rows of one asset. Each
        /// name has the form col&lt;n&gt;:&lt;property&gt;:&lt;description&gt;, e.g.
        /// col0:P:D&lt;tab&gt;V&lt;tab&gt;col1:.... Database exceptions only set a warning status
        /// and return the pairs built so far. Other errors set an error status and are rethrown
        /// wrapped, escaping through SetupIndexingStrings and Rewind.
        /// </summary>
        private string GetPropertyValuesStringForAsset(int assetId)
        {
            // Property Names and Values in result set should be tab seperated pairs
            //if we ever add more columns to this result set, they must be added to the indexingStrings dynamically

            StringBuilder returnString = new StringBuilder();
            try
            {

                using (IDbCommand dbCommand = Connection.CreateCommand())
                {

                    dbCommand.CommandText = DatabaseDialectHelper.NormalizeParameterizedSQL(                        
                        "select compositepropertyname,componentdescription,componentvalue from vWorkStatCompCurrent$Search WITH (NOLOCK) where ws_num = @@assetId");

                    dbCommand.CommandType = CommandType.Text;

                    IDataParameter assetIdParameter = dbCommand.CreateParameter();
                    assetIdParameter.ParameterName = "assetId";
                    assetIdParameter.Value = assetId;
                    assetIdParameter.DbType = DbType.Int32;
                    
                    dbCommand.Parameters.Add(assetIdParameter);

                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        int count = 0;
                        while (reader.Read())
                        {
                            object columnName = reader.GetValue(0);
                            object descrip = reader.GetValue(1);
                            object value = reader.GetValue(2);


                            // The running count gives every pair a distinct name even when two
                            // rows share a property and description.
                            string columnNameString = "col" + count;
                            if (columnName != null && descrip != null)
                            {
                                columnNameString = columnNameString + ":" + columnName.ToString() + ":" + descrip.ToString();
                            }
                            string columnValue = null;
                            if (value != null)
                            {
                                
                                // Tabs become spaces because tab separates names from values in
                                // DocFields.
                                columnValue = value.ToString().Replace("\t", " ");
                                
                            }

                            returnString.Append((columnNameString + "\t" + columnValue + "\t"));

                            count++;

                        }
                        reader.Close();
                    }
                }
            }
            catch (OleDbException oe)
            {
                _indexHandler.Status = "Warning:  Could not get property values for Asset: " + assetId + ": Skipping adding property values to index for this Asset";
                Log.Error(ErrorUtility.GetExceptionReport(oe));
            }
            catch (SqlException se)
            {
                _indexHandler.Status = "Warning:  Could not get property values for Asset: " + assetId + ": Skipping adding property values to index for this Asset";
                Log.Error(ErrorUtility.GetExceptionReport(se));
            }
            catch (Exception e)
            {
                Log.Error("ERROR!  Could not get property values for Asset: " + assetId
                    + ": SQL: select compositepropertyname,componentdescription,componentvalue from vWorkStatCompCurrent$Search WITH (NOLOCK) where ws_num = @@assetId");
                _indexHandler.Status = "ERROR!  Could not get property values for Asset: " + assetId
                    + ": SQL: select compositepropertyname,componentdescription,componentvalue from vWorkStatCompCurrent$Search WITH (NOLOCK) where ws_num = @@assetId";
                Log.Error(ErrorUtility.GetExceptionReport(e));
                throw new Exception("ERROR!  Could not get property values for Asset: " + assetId
                    + ": SQL: select compositepropertyname,componentdescription,componentvalue from vWorkStatCompCurrent$Search WITH (NOLOCK) where ws_num = @@assetId", e);
            }
            return returnString.ToString();
        }


        /// <summary>
        /// Removes the temp deletion list. File.Delete does not fail for a missing file, and any
        /// other failure is only logged.
        /// </summary>
        internal void DeleteIndexDeletionFile()
        {

            if (_deletionFileName == null)
            {
                return;
            }

            try
            {

                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug("Deleting Index deletion temp file: " + _deletionFileName);
                }

                File.Delete(_deletionFileName);

            }
            catch (Exception e)
            {
                Log.Error(ErrorUtility.GetExceptionReport(e));
            }
        }

        private void SetupIndexDeletionFile()
        {

            if (Log.IsDebugLoggingEnabled)
            {
                Log.Debug("IndexDeletionFile: " + _deletionFileName);
            }

            // Append mode means later calls on this instance add lines rather than replace earlier
            // ones.
            using (FileStream fs = new FileStream(_deletionFileName, FileMode.Append, FileAccess.Write))
            {

                using (StreamWriter sw = new StreamWriter(fs))
                {

                    try
                    {
                        sw.BaseStream.Seek(0, SeekOrigin.End);

                        foreach (string deletionString in _deletions)
                        {

                            string[] parts = deletionString.Split(':');

                            if (Log.IsDebugLoggingEnabled)
                            {
                                Log.Debug("Processing:" + deletionString);
                            }

                            foreach (SearchDefinition searchDefinition in this.SearchDefinitionsConfigurationInfo.SearchDefinitions)
                            {
                                if (searchDefinition.ContainsDatabaseTable(parts[0]))
                                {
                                    var indexDeletionString = "db://" + searchDefinition.Name + "-" + parts[0] + "#" + parts[1] + "=" + parts[2];
                                    sw.WriteLine(indexDeletionString);
                                    if (Log.IsDebugLoggingEnabled)
                                    {
                                        Log.Debug("Adding to deletion index file: " + indexDeletionString);
                                    }
                                }
                            }
                        }//foreach

                    }
                    catch (IOException iox)
                    {
                        // IO errors are logged and rethrown, reaching RetrieveDataFromDB's catch,
                        // which marks the load failed.
                        Log.Error(iox.ToString());
                        throw;
                    }
                    finally
                    {
                        sw.Close();
                    }
                }//try/finally
            }
        }

        /// <summary>
        /// Loads the change log, fills one DataTable per changed search table, counts inserts,
        /// updates and deletions, and writes the deletion file. Inner errors free the data set and
        /// are rethrown to the outer catch. That catch records them in _databaseFailed and the
        /// message, so they never reach Rewind.
        /// </summary>
        private void RetrieveDataFromDB()
        {
            try
            {

                _dataSet = new DataSet();

                try
                {
                    GetAllDBChangeLogValues();

                    // Returns with an empty DataSet and untouched counters, which Rewind treats as
                    // nothing to set up.
                    if (_allDBChangeLogValues.Keys.Count == 0)
                    {

                        if (Log.IsDebugLoggingEnabled)
                        {
                            Log.Debug("RetrieveData: Found no data to index from DBChangeLog.");
                        }

                        return;
                    }

                    bool fillSuccess = true;

                    foreach (SearchDefinition searchDefinition in this.SearchDefinitionsConfigurationInfo.SearchDefinitions)
                    {

                        foreach (SearchTableDefinition searchTableDefinition in searchDefinition.SearchTableDefinitions)
                        {
                            string dbChangeLogValuesKey = null;
                            // A WORKSTAT definition matches changes in WORKSTAT or its two
                            // companion tables and always uses the key WORKSTAT. FillDataSet
                            // re-queries that table rather than reading the dictionary, so this
                            // key only marks that changes exist. Names are compared
                            // case-insensitively.
                            foreach (string key in _allDBChangeLogValues.Keys)
                            {
                                if (searchTableDefinition.TableName.Equals("WORKSTAT", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (key.Equals("WORKSTAT", StringComparison.CurrentCultureIgnoreCase)
                                        || key.Equals("WORKSTATION_AUDIT_HISTORY", StringComparison.CurrentCultureIgnoreCase)
                                        || key.Equals("WORKSTATION_STICKY_COMPONENTS", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        dbChangeLogValuesKey = "WORKSTAT";
                                        break;
                                    }
                                }
                                else
                                {
                                    if (searchTableDefinition.TableName.Equals(key, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        dbChangeLogValuesKey = key;
                                        break;
                                    }
                                }
                            }


                            //Don't attempt to process tables that have no changed records
                            if (dbChangeLogValuesKey == null)
                            {

                                if (Log.IsDebugLoggingEnabled)
                                {
                                    Log.Debug("RetrieveData: Skipping " + searchTableDefinition.TableName + ": No values found in DBChangeLog Data");
                                }

                                continue;
                            }

                            //skip tables which have already been added to the dataset (the focus tables)
                            if (_dataSet.Tables.Contains(searchTableDefinition.TableName))
                            {

                                if (Log.IsDebugLoggingEnabled)
                                {
                                    Log.Debug("Skipping " + searchDefinition.Name + ":" + searchTableDefinition.TableName + ": Data already exists");
                                }

                                continue;
                            }

                            // Every table is attempted even after a failure; fillSuccess only
                            // records that some table held an invalid row.
                            if (!FillDataSet(_dataSet, searchTableDefinition, dbChangeLogValuesKey))
                            {

                                fillSuccess = false;
                            }
                        }
                    }

                    if (!fillSuccess)
                    {
                        _databaseFailed = true;
                        _databaseFailedErrorMessage = "Found invalid rows in DBChangeLog";

                        if (_dataSet != null)
                        {
                            _dataSet.Dispose();
                            _dataSet = null;
                        }

                        return;
                    }

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug(_insertsCount + " Insert(s), " + _updatesCount + " update(s), " + _deletionsCount + " deletion(s) to index.");
                    }

                    if (Log.IsInfoLoggingEnabled)
                    {
                        if(_insertsCount > 0 || _updatesCount > 0 || _deletionsCount > 0)
                        {
                            Log.Info(_insertsCount + " Insert(s), " + _updatesCount + " update(s), " + _deletionsCount + " deletion(s) to index.");
                        }
                    }

                    // The deletion file is written only when deletions exist, so DeletionFileName
                    // may name a file that was never created.
                    if (_deletionsCount > 0)
                    {
                        SetupIndexDeletionFile();
                    }

                }
                catch (Exception e)
                {

                    if (_dataSet != null)
                    {
                        _dataSet.Dispose();
                        _dataSet = null;
                    }

                    Log.Error(ErrorUtility.GetExceptionReport(e));
                    throw e;
                }

                if (_dataSet != null)
                {

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("Index Dataset table count: " + _dataSet.Tables.Count);

                        for (int i = 0; i < _dataSet.Tables.Count; i++)
                        {
                            Log.Debug("Row count for: " + _dataSet.Tables[i].TableName + " = " + _dataSet.Tables[i].Rows.Count);
                        }
                    }

                    // A load that got this far clears any earlier failure flag.
                    _databaseFailed = false;

                    // With no tables and no deletions there is nothing to index. The data set is
                    // freed and a message set, but the failure flag stays false.
                    if (_dataSet.Tables.Count == 0 && _deletionsCount == 0)
                    {
                        _databaseFailedErrorMessage = "No data found for Search indexing";

                        if (_dataSet != null)
                        {
                            _dataSet.Dispose();
                            _dataSet = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {

                if (_dataSet != null)
                {
                    _dataSet.Dispose();
                    _dataSet = null;
                }

                // Any error from the load, including rethrown query errors, ends up here as a
                // failure flag and message instead of an exception.
                _databaseFailed = true;
                _databaseFailedErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Builds a dictionary of all of the changes to the database since we last
        /// checked for items to be indexed.
        /// Key is TableName
        /// </summary>
        private void GetAllDBChangeLogValues()
        {
            try
            {
                IDbCommand dbCommand = null;

                try
                {
                    dbCommand = Connection.CreateCommand();
                    dbCommand.CommandText =
                    DatabaseDialectHelper.NormalizeParameterizedSQL("select PkValue as SearchKey "
                    + "   ,min(InsertUpdateDeleteCode) as DIU "
                    + "   ,max(DBChangeLogId) as HighChangeLogId "
                    + "   ,PkTableName "
                    + "from vDBChangeLogValue v WITH (NOLOCK) "
                    + "where dbchangelogid > @@dbChangeLogId "
                    + "group by PkTableName, PkValue "
                    //we only get the most recent changelog value, so if it was inserted and then deleted
                    //we just want to delete it
                    + "having not (max(case when InsertUpdateDeleteCode = 'D' then 1 else 0 end) = 1 " 
                    + "and max(case when InsertUpdateDeleteCode = 'I' then 1 else 0 end) = 1) " 
                    + "order by max(DBChangeLogId) ");

                    dbCommand.CommandType = CommandType.Text;

                    IDataParameter dbChangeLogIdParameter = dbCommand.CreateParameter();
                    dbChangeLogIdParameter.ParameterName = "dbChangeLogId";
                    dbChangeLogIdParameter.Value = _lastDBChangeLogId;
                    dbChangeLogIdParameter.DbType = DbType.Int32;
                    dbCommand.Parameters.Add(dbChangeLogIdParameter);

                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each array holds the four selected columns, and FillDataSet reads
                            // the key from index 0 and the code from index 1.
                            object[] changeLogValue = new object[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                changeLogValue[i] = reader.GetValue(i);
                            }
                            // PkTableName is the last of the four columns and becomes the
                            // dictionary key; a NULL table name fails this cast and goes to the
                            // catch, which logs and rethrows.
                            string tableName = (string)changeLogValue[changeLogValue.Length - 1];
                            if (_allDBChangeLogValues.ContainsKey(tableName))
                            {
                                _allDBChangeLogValues[tableName].Add(changeLogValue);
                            }
                            else
                            {
                                ArrayList list = new ArrayList();
                                list.Add(changeLogValue);
                                _allDBChangeLogValues.Add(tableName, list);
                            }
                        }
                        reader.Close();
                    }

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("AllDBChangeValues");
                        foreach (string key in _allDBChangeLogValues.Keys)
                        {
                            IList list = _allDBChangeLogValues[key];
                            string s = "";
                            foreach (Object[] objArr in list)
                            {
                                s += "[";
                                foreach (Object o in objArr)
                                {
                                    s += o + ",";
                                }
                                s += "]";
                            }
                            Log.Debug("**" + key + ":" + s);
                        }
                    }
                }
                finally
                {
                    if (dbCommand != null)
                    {
                        dbCommand.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(ErrorUtility.GetExceptionReport(e));
                throw e;
            }
        }

        private bool FillDataSet(DataSet dataSet, SearchTableDefinition searchTableDefinition, string dbChangeLogValuesKey)
        {
            IList changeLogValues = null;


            if (Log.IsDebugLoggingEnabled)
            {
                Log.Debug("FillDataSet: table = " + searchTableDefinition.TableName);
            }

            if (searchTableDefinition.TableName.Equals("WORKSTAT", StringComparison.CurrentCultureIgnoreCase))
            {
                changeLogValues = GetDBChangeLogValues(searchTableDefinition.TableName);
            }
            else
            {
                // dbChangeLogValuesKey was taken from the dictionary's own keys in
                // RetrieveDataFromDB, so this lookup finds a list.
                changeLogValues = _allDBChangeLogValues[dbChangeLogValuesKey];

            }

            if (Log.IsDebugLoggingEnabled)
            {
                Log.Debug(changeLogValues.Count + " record(s) in " + searchTableDefinition.TableName + " to be incrementally indexed.");
            }

            // An empty list is a success with nothing to load.
            if (changeLogValues.Count == 0)
            {
                return true;
            }

            List<int> pkIndexIds = new List<int>();
            foreach (object[] changeLogValue in changeLogValues)
            {

                int pkValue = 0;
                string insertDeleteUpdateCode = "";
                bool errorsFound = false;

                try
                {
                    // Both row layouts put the key at index 0 and the code at index 1, and index 2
                    // is the change-log id in either.
                    if (changeLogValue[0].Equals(DBNull.Value) || changeLogValue[1].Equals(DBNull.Value))
                    {

                        string msg = searchTableDefinition.TableName
                            + ":PK Value " + changeLogValue[0]
                            + ":DIU Code " + changeLogValue[1];

                        if (changeLogValue.Length > 2)
                        {
                            msg += ":Change Log Id " + changeLogValue[2];
                        }

                        Log.Error("Invalid row when attempting to incrementally update index: " + msg);
                        errorsFound = true;
                    }
                    else
                    {
                        // A key that is not an integer throws here, and the catch skips that row.
                        pkValue = System.Convert.ToInt32(changeLogValue[0]);
                        insertDeleteUpdateCode = (string)changeLogValue[1];
                    }

                }
                catch (Exception format)
                {
                    Log.Error("Error parsing Change Log information");
                    Log.Error(ErrorUtility.GetExceptionReport(format));
                    continue;
                }

                // One invalid row ends processing of the whole table, and the false result fails
                // the run.
                if (errorsFound)
                {//Stop indexing if there are invalid rows in the database
                    return false;
                }


                if ("I".Equals(insertDeleteUpdateCode))
                {

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("--Adding Insert:" + pkValue);
                    }

                    pkIndexIds.Add(pkValue);
                    _insertsCount++;
                }
                else if ("U".Equals(insertDeleteUpdateCode))
                {

                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug("--Adding Update:" + pkValue);
                    }

                    pkIndexIds.Add(pkValue);
                    _updatesCount++;
                }
                else if ("D".Equals(insertDeleteUpdateCode))
                {
                    // The entry uses the table's configured key column, so SetupIndexDeletionFile
                    // can rebuild the document name.
                    string deletionInfo = searchTableDefinition.TableName + ":" + searchTableDefinition.PrimaryKeyColumnName + ":" + pkValue;
                    if (!_deletions.Contains(deletionInfo))
                    {
                        if (Log.IsDebugLoggingEnabled)
                        {
                            Log.Debug("--Adding Delete:" + deletionInfo);
                        }
                        _deletions.Add(deletionInfo);
                        _deletionsCount++;
                    }
                }

            }//foreach changelog value

            if (pkIndexIds.Count == 0)
            {
                return true;
            }

            // Sorting matters for the paging below: keys go out in ascending blocks and each query
            // returns rows ordered by the key.
            pkIndexIds.Sort();
            string lastRecord = "-1";
            // Example: keys 3,7,9,12 with block size 2 give two queries, key > -1 with IN (3,7),
            // then key > 7 with IN (9,12). innerLoopLimit caps the last block at Count. The loop
            // advances by _indexBlockSize, so that setting must be positive.
            for (int i = 0; i < pkIndexIds.Count; i += _indexBlockSize)
            {

                StringBuilder idList = new StringBuilder();
                int innerLoopLimit = ((pkIndexIds.Count <= (i + _indexBlockSize)) ? pkIndexIds.Count : (i + _indexBlockSize));
                for (int j = i; j < innerLoopLimit; j++)
                {
                    if (j != i)
                    {
                        idList.Append(",");
                    }
                    idList.Append(pkIndexIds[j].ToString());
                }

                string idString = idList.ToString();

                StringBuilder sqlCommand = BuildDialectSpecificQuery(searchTableDefinition, lastRecord, idString);

                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug("FillDataSet Query: " + sqlCommand.ToString());
                }
                // The returned rows are added to the table named after the search table, so every
                // block accumulates in one DataTable.
                int count = DataAdapterHelper.Fill(Connection, dataSet, sqlCommand.ToString(), searchTableDefinition.TableName);

                if (Log.IsDebugLoggingEnabled)
                {
                    Log.Debug(count + " Record(s) returned for: " + sqlCommand.ToString());
                }

                // lastRecord becomes the key of the table's last row, the largest loaded so far; a
                // block that returns no rows leaves it unchanged.
                if (count > 0)
                {
                    int rowsCount = dataSet.Tables[searchTableDefinition.TableName].Rows.Count;
                    lastRecord = dataSet.Tables[searchTableDefinition.TableName].Rows[rowsCount - 1][searchTableDefinition.PrimaryKeyColumnName].ToString();
                }
            }//foreach block size

            return true;
        }


        /// <summary>
        /// Constructs a query string with the given tableName and idList 
        /// </summary>
        /// <param name="tableDefinition"></param>     
        /// <param name="lastRecord"></param>
        /// <param name="idString"></param>
        /// <returns></returns>
        private StringBuilder BuildDialectSpecificQuery(SearchTableDefinition tableDefinition, string lastRecord, string idString)
        {

            // Example output for table T with key Id: SELECT * FROM T WITH (NOLOCK) WHERE Id > 7
            // AND Id IN (9,12) ORDER BY Id. Table and column names come from the search
            // definitions and are inserted as given.
            StringBuilder sqlCommand = new StringBuilder();
            sqlCommand.Append("SELECT * FROM " + tableDefinition.TableName);
            sqlCommand.Append(" WITH (NOLOCK) ");
            sqlCommand.Append(" WHERE " + tableDefinition.PrimaryKeyColumnName + " > " + lastRecord + " AND " + tableDefinition.PrimaryKeyColumnName + " IN (" + idString + ")  ORDER BY " + tableDefinition.PrimaryKeyColumnName);


            return sqlCommand;
        }

        /// <summary>
        /// Walks the definitions and their tables in configuration order, so GetNextDoc hands out
        /// documents in that order. Within a table they follow DataTable row order, which is
        /// ascending key within each loaded block.
        /// </summary>
        private void SetupIndexingStrings()
        {

            foreach (SearchDefinition searchDefinition in this.SearchDefinitionsConfigurationInfo.SearchDefinitions)
            {
                foreach (SearchTableDefinition searchTableDefinition in searchDefinition.SearchTableDefinitions)
                {
                    HandleSearchTableDefinition(searchTableDefinition);
                }
            }
        }

        /// <summary>
        /// Builds one indexing string per loaded row of this table. It holds the document name,
        /// then column&lt;tab&gt;value&lt;tab&gt; pairs for the configured columns, then localized
        /// values. For the Inventory definition's WORKSTAT table the asset property pairs follow. A
        /// failure reading localized values sets _databaseFailed and stops this table, keeping
        /// strings already added.
        /// </summary>
        private void HandleSearchTableDefinition(SearchTableDefinition searchTableDefinition)
        {

            // The prefix is shared by every row; only the key value is appended per row.
            string partialIndexString = "db://" + searchTableDefinition.Parent.Name + "-" + searchTableDefinition.TableName + "#" + searchTableDefinition.PrimaryKeyColumnName + "=";
            foreach (DataTable currentDataTable in _dataSet.Tables)
            {

                if (currentDataTable.TableName.Equals(searchTableDefinition.TableName))
                {
                    foreach (DataRow dataRow in currentDataTable.Rows)
                    {

                        string indexString = partialIndexString;
                        StringBuilder indexedColumns = new StringBuilder();

                        // Date keys and values go through DateToString, so midnight dates print
                        // without a time.
                        if (dataRow[searchTableDefinition.PrimaryKeyColumnName] is DateTime)
                        {
                            indexString += DateToString((DateTime)dataRow[searchTableDefinition.PrimaryKeyColumnName]);
                        }
                        else
                        {
                            indexString += Convert.ToString(dataRow[searchTableDefinition.PrimaryKeyColumnName]);
                        }

                        foreach (string columnName in searchTableDefinition.Columns)
                        {
                            string columnValue = null;
                            if (dataRow[columnName] is DateTime)
                            {
                                columnValue = DateToString((DateTime)dataRow[columnName]);
                            }
                            else
                            {
                                columnValue = dataRow[columnName].ToString();
                            }

                            // Tabs become spaces because tab separates column names from values in
                            // DocFields.
                            columnValue = columnValue.Replace("\t", " ");

                            indexedColumns.Append(columnName).Append("\t").Append(columnValue).Append("\t");
                        }

                        try
                        {
                            foreach (string columnName in searchTableDefinition.LocalizedColumns)
                            {
                                // The connection field is used directly here; it is already open
                                // from the constructor's max-id query.
                                indexedColumns.Append(SearchDataHandler.GetLocalizedColumnValuesString(_connection
                                    , _indexHandler
                                    , searchTableDefinition.TableName
                                    , searchTableDefinition.PrimaryKeyColumnName
                                    , columnName
                                    , Convert.ToInt32(dataRow[searchTableDefinition.PrimaryKeyColumnName])));
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "ERROR: Could not continue creating index");
                            _databaseFailed = true;
                            _databaseFailedErrorMessage = e.Message;
                            return;
                        }

                        // The definition name must equal Inventory exactly, while the table name
                        // is compared upper-cased.
                        if ("Inventory".Equals(searchTableDefinition.Parent.Name)
                            && "WORKSTAT".Equals(searchTableDefinition.TableName.ToUpper()))
                        {
                            indexedColumns.Append(GetPropertyValuesStringForAsset(Convert.ToInt32(dataRow[searchTableDefinition.PrimaryKeyColumnName])));
                        }


                        // The '|' joins name and fields in the form GetNextDoc splits.
                        _indexingStrings.Add(indexString + "|" + indexedColumns.ToString());

                    }
                }
            }

        }

        /// <summary>
        /// Midnight values drop the time part. A value at 00:00:00 prints as a short date,
        /// otherwise as full date and time, and both use the current culture's formats.
        /// </summary>
        private string DateToString(DateTime dt)
        {
            if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0)
            {
                return dt.ToShortDateString();
            }
            return dt.ToString();
        }

        /// <summary>
        /// Returns the larger of two ints, and i when they are equal.
        /// </summary>
        private int Max(int i, int j)
        {
            if (i < j)
            {
                return j;
            }
            return i;
        }

        /// <summary>
        /// Reports the counters that FillDataSet accumulated during Rewind.
        /// </summary>
        public override string ToString()
        {
            return "IncrementalIndexDataSource: "
                + _insertsCount + " insert(s), "
                + _updatesCount + " update(s), "
                + _deletionsCount + " deletion(s)";
        }

        /// <summary>
        /// Frees the data set and closes the connection, disposing it even if Close throws. It then
        /// drops the lists and configuration and marks the handler Complete. The deletion temp file
        /// is left for DeleteIndexDeletionFile.
        /// </summary>
        public void Dispose()
        {
            if (_dataSet != null)
            {
                _dataSet.Dispose();
                _dataSet = null;
            }

            if(_connection != null)
            {
                try
                {
                    _connection.Close();
                }
                finally
                {
                    _connection.Dispose();
                    _connection = null;
                }
            }

            if (_allDBChangeLogValues != null)
            {
                _allDBChangeLogValues.Clear();
                _allDBChangeLogValues = null;
            }

            _generalConfiguration = null;
            _searchDefinitionsConfiguration = null;

            if (_deletions != null)
            {
                _deletions.Clear();
                _deletions = null;
            }

            if (_indexingStrings != null)
            {
                _indexingStrings.Clear();
                _indexingStrings = null;
            }


            _dbChangeLogIdFile = null;

            if (_indexHandler != null)
            {
                _indexHandler.Complete = true;
                _indexHandler = null;
            }
        }
    }

}

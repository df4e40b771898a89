using System;
using System.Collections.Generic;
using System.Data;
using TrackIt.Core.DataAccess;
using System.Text;

using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Framework.ErrorHandling;


namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// Helper class for loading data for the full index
    /// </summary>
    public class FullIndexDataHelper : IDisposable
    {
        private const string InventorySearchName = "Inventory";
        private const string WorkStatTableName = "WORKSTAT";

        private const string GetPropertyValuesForAssetSQL = @"select compositepropertyname,componentdescription,componentvalue from vWorkStatCompCurrent$Search WITH (NOLOCK) where ws_num = @@assetId";                             

        /// <summary>
        /// One connection is opened in the constructor and held until Dispose, so every LoadData
        /// call and property lookup shares it. The helper must be disposed to close it.
        /// </summary>
        private IDbConnection _connection;
        private IndexHandler _indexHandler;
        private SearchDefinitionsConfiguration _configuration;
        private List<IndexDocument> _currentDocuments = new List<IndexDocument>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="indexHandler"></param>
        public FullIndexDataHelper(IndexHandler indexHandler, SearchDefinitionsConfiguration configuration)
        {
            _configuration = configuration;
            _indexHandler = indexHandler;
            using (DataAccess.DataAccess dataAccess = DataAccessFactory.GetInstance())
            {
                // The DataAccess instance is disposed straight away, but the connection it
                // returned is kept and opened only after that.
                _connection = dataAccess.GetConnection(indexHandler.NonOLEConnectionString);
            }
            _connection.Open();
        }

        #region Properties
        /// <summary>
        /// Returns a list of index documents which have the current document passed to the 
        /// LoadData method i.e. there will be one index document for 
        /// each current document of the passed in document definition type
        /// </summary>
        public List<IndexDocument> CurrentDocuments
        {
            get { return _currentDocuments; }
        }

        /// <summary>
        /// Returns the count of the number of current documents
        /// </summary>
        public int CurrentCount
        {
            get { return _currentDocuments.Count; }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Loads the data from the database for the given SQL statement and table name
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="tableName"></param>
        public void LoadData(string sql, string tableName)
        {
            // Each call replaces the documents from the previous call instead of adding to them.
            this.Clear();

            Log.Debug(string.Format("LoadData SQL:{0} Table:{1}", sql, tableName));
            using (DataAccess.DataAccess dataAccess = DataAccessFactory.GetInstance())
            {
                DataSet dataSet = new DataSet();
                try
                {
                    int rowsReturned = DataAdapterHelper.Fill(_connection, dataSet, sql, tableName);
                    if (Log.IsDebugLoggingEnabled)
                    {
                        Log.Debug(rowsReturned + " Record(s) returned for: " + sql);
                    }
                    _indexHandler.Status = rowsReturned + " Record(s) returned for: " + sql;

                    // A row becomes one document for every search definition that has a table
                    // definition matching a table in the DataSet (case-insensitive). The rows are
                    // taken from the first table, which is the one Fill created under tableName.
                    foreach (var searchDefinition in _configuration.SearchDefinitions)
                    {
                        foreach (var tableDefinition in searchDefinition.SearchTableDefinitions)
                        {
                            if (this.DataSetContainsTable(dataSet, tableDefinition.TableName))
                            {
                                foreach (DataRow row in dataSet.Tables[0].Rows)
                                {
                                    // LoadDataRow returns null for a row it could not build. Nulls
                                    // stay in the list and count in CurrentCount, and
                                    // FullIndexDataSource skips them.
                                    _currentDocuments.Add(LoadDataRow(row, searchDefinition, tableDefinition));
                                }
                            }
                        }
                    }



                }
                catch (Exception exception)
                {
                    // The exception is logged and rethrown. The finally block still clears and
                    // disposes the DataSet.
                    Log.Error(ErrorUtility.GetExceptionReport(exception));
                    throw exception;
                }
                finally
                {
                    if (dataSet != null)
                    {
                        dataSet.Clear();
                        dataSet.Dispose();
                        dataSet = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the property values for the Asset as tab separated key and value pairs
        /// </summary>
        /// <param name="assetId"></param>
        /// <returns></returns>
        private String GetPropertyValuesStringForAsset(int assetId)
        {
            // Builds "col0:<name>:<description>\t<value>\tcol1:..." with one pair per row. For
            // example, the rows (CPU, Speed, 2.4) and (Disk, Size, 500) give
            // "col0:CPU:Speed\t2.4\tcol1:Disk:Size\t500\t". Tabs inside values become spaces so
            // they cannot split a pair.
            var sb = new StringBuilder();
            try
            {
                using (IDbCommand command = _connection.CreateCommand())
                {
                    command.CommandText = DatabaseDialectHelper.NormalizeParameterizedSQL(GetPropertyValuesForAssetSQL);
                    Log.Debug("GetPropertyValuesStringForAsset CommandText: " + command.CommandText);
                    command.CommandType = CommandType.Text;
                    IDataParameter param = command.CreateParameter();
                    param.ParameterName = "assetId";
                    param.Value = assetId;
                    param.DbType = DbType.Int32;
                    command.Parameters.Add(param);

                    Log.Debug(String.Format("GetPropertyValuesStringForAsset AssetId: {0}", assetId));
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        int columnNumber = 0;
                        while (reader.Read())
                        {
                            Object propertyName = reader.GetValue(0);
                            Object description = reader.GetValue(1);
                            Object value = reader.GetValue(2);
                            String key = "col" + columnNumber;
                            // A database NULL arrives as DBNull, not null, so it passes these
                            // checks and is written as an empty string.
                            if (propertyName != null && description != null)
                                key += ":" + propertyName.ToString() + ":" + description.ToString();
                            if (value != null)
                                value = value.ToString().Replace("\t", " ");
                            sb.Append(key + "\t" + value + "\t");
                            columnNumber++;
                        }
                        reader.Close();
                    }
                }
                return sb.ToString();
            }
            catch (Exception exception)
            {
                Log.Error("ERROR!  Could not get property values for Asset: " + assetId + ": SQL: " + GetPropertyValuesForAssetSQL);
                _indexHandler.Status = "ERROR!  Could not get property values for Asset: " + assetId + ": SQL: " + GetPropertyValuesForAssetSQL + ":" + ErrorUtility.GetExceptionReport(exception);
                Log.Error(ErrorUtility.GetExceptionReport(exception));
                // This throws outside the try blocks in LoadDataRow, so a failure here aborts the
                // whole LoadData call rather than skipping one row.
                throw new System.Exception("ERROR!  Could not get property values for Asset: " + assetId + ": SQL: " + GetPropertyValuesForAssetSQL, exception);
            }
        }

        /// <summary>
        /// Loads the data for the given row of the data set based upon the given table definition.  The document
        /// for the given row is created in the formatted text.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="searchDefinition"></param>
        /// <param name="tableDefinition"></param>
        /// <returns></returns>
        private IndexDocument LoadDataRow(DataRow row, SearchDefinition searchDefinition, SearchTableDefinition tableDefinition)
        {
            //The name is constructed to be unique amongst all of the objects in the index
            DataColumn primaryKeyColumn = row.Table.Columns[tableDefinition.PrimaryKeyColumnName];
            string name = "db://" + searchDefinition.Name + "-" + tableDefinition.TableName + "#" + primaryKeyColumn.ColumnName + "=";
            if (row[primaryKeyColumn] is DateTime)
            {
                name += this.DateToString((DateTime)row[primaryKeyColumn]);
            }
            else
            {
                name += row[primaryKeyColumn];
            }
            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                // Fields are tab-separated column/value pairs, e.g. "NAME\tPC1\tSTATUS\tActive\t".
                // A column missing from the row makes the row return null rather than stopping the
                // load.
                foreach (string column in tableDefinition.Columns)
                {
                    string value;
                    if (row[column] is DateTime)
                    {
                        value = this.DateToString((DateTime)row[column]);
                    }
                    else
                    {
                        value = row[column].ToString();
                    }
                    value = value.Replace("\t", " ");
                    stringBuilder.Append(column).Append("\t").Append(value).Append("\t");
                }
            }
            catch (Exception exception)
            {
                Log.Error("ERROR: Could not continue creating index");
                Log.Error(ErrorUtility.GetExceptionReport(exception));
                return null;
            }
            try
            {
                foreach (string column in tableDefinition.LocalizedColumns)
                {
                    // Localized lookups need an integer primary key. A key that Convert.ToInt32
                    // rejects also makes the row return null.
                    stringBuilder.Append(SearchDataHandler.GetLocalizedColumnValuesString(_connection, _indexHandler, tableDefinition.TableName, tableDefinition.PrimaryKeyColumnName, column, Convert.ToInt32(row[primaryKeyColumn])));
                }
            }
            catch (Exception exception)
            {
                Log.Error("ERROR: Could not continue creating index");
                Log.Error(ErrorUtility.GetExceptionReport(exception));
                return null;
            }
            //Added for default inventory search
            if (InventorySearchName.Equals(searchDefinition.Name)
                && WorkStatTableName.Equals(tableDefinition.TableName, StringComparison.CurrentCultureIgnoreCase))
            {
                stringBuilder.Append(this.GetPropertyValuesStringForAsset(Convert.ToInt32(row[primaryKeyColumn])));
            }
            return new IndexDocument(name, stringBuilder.ToString());
        }

        /// <summary>
        /// Clear out the current document list
        /// </summary>
        private void Clear()
        {
            _currentDocuments.Clear();
        }

        /// <summary>
        /// Converts the datetime to a short date string if the time part is not used, i.e.
        /// Datetime(03/03/2010) is 03/03/2010 and Datetime(03/03/2010 3:22:21 PM) is 03/03/2010 3:22:21 PM
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private string DateToString(DateTime dt)
        {
            // Milliseconds are not checked, so 00:00:00.500 still prints as a short date. Both
            // formats follow the current culture. This must stay identical to
            // IncrementalIndexDataSource.DateToString, or date keys would give different document
            // names in full and incremental runs.
            if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0)
            {
                return dt.ToShortDateString();
            }
            else
            {
                return dt.ToString();
            }
        }

        /// <summary>
        /// Returns whether the given dataset contains the given table name
        /// </summary>
        /// <param name="dataSet"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private bool DataSetContainsTable(DataSet dataSet, string tableName)
        {
            foreach (DataTable dataTable in dataSet.Tables)
            {
                if (tableName.Equals(dataTable.TableName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// After Dispose, CurrentDocuments returns null and CurrentCount throws, so the helper must
        /// not be used again. A second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            _indexHandler = null;
            _configuration = null;
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
            if (_currentDocuments != null)
            {
                _currentDocuments.Clear();
                _currentDocuments = null;
            }
        }
        #endregion Methods
    }
}

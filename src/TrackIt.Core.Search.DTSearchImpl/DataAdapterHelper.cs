/*
 * Fills a named DataSet table from a SQL query for search indexing, choosing the method by the
 * configured database dialect. Only the SQL Server dialect is handled; any other dialect is logged
 * and raises a configuration DataAccessException. The SQL Server path retries a failed fill up to
 * MaxNumberOfRetries attempts in all, logging each failure, and raises a SearchException once
 * every attempt has failed.
 */
using System.Data;
using System.Data.SqlClient;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common.Logging;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// Helper class to handle DataAdapter.Fill by database dialect
    /// </summary>
    internal static class DataAdapterHelper
    {
        /// <summary>
        /// Max number of times to retry loading the data into the index
        /// </summary>
        private static int MaxNumberOfRetries = 5;

        #region Methods
        public static int Fill(IDbConnection connection, DataSet dataSet, string sql, string tableName)
        {
            if (DatabaseDialectHelper.NhibernateConfiguration.IsSQLServerDialect)
            {
                return DataAdapterHelper.FillSQLServer(connection, dataSet, sql, tableName);
            }
            Log.Error("Unsupported database dialect.");
            throw new DataAccessException(ErrorCode.ConfigurationError);
        }

        private static int FillSQLServer(IDbConnection connection, DataSet dataSet, string sql, string tableName)
        {
            int result = 0;

            // The connection must really be a SqlConnection, or this cast throws
            // InvalidCastException before any attempt is made.
            using (SqlDataAdapter dataAdapter = new SqlDataAdapter(sql, (SqlConnection)connection))
            {
                // AddWithKey adds missing columns and primary key information to the table's
                // schema.
                dataAdapter.MissingSchemaAction = System.Data.MissingSchemaAction.AddWithKey;

                int numberOfTries = 1;
                bool fillSuccessful = false;
                do
                {
                    try
                    {
                        if (numberOfTries > 1)
                            Log.InfoForce("Attempt number {0} of fill for: {1}", numberOfTries, sql);

                        // Fill returns the number of rows added or refreshed, so result is the
                        // count from the successful attempt.
                        result = dataAdapter.Fill(dataSet, tableName);

                        fillSuccessful = true;
                    }
                    catch (System.Exception exception)
                    {
                        Log.Error(exception, "Search indexing exception trying to fill DataSet: numberOfTries = {0}", numberOfTries);
                        // This increment bounds the loop: the count starts at 1, so after the
                        // fifth failure it reaches 6, exceeds MaxNumberOfRetries, and the loop
                        // stops after five attempts.
                        numberOfTries++;
                    }
                }
                while ((numberOfTries <= DataAdapterHelper.MaxNumberOfRetries) && (!fillSuccessful));

                if (!fillSuccessful)
                {
                    Log.Error("DataSet could not be filled while creating Search index: Table = {0} SQL = {1}", tableName, sql);
                    throw new SearchException(SearchErrorCode.IndexCreationDataLoadError);
                }
            }
            return result;
        }
        #endregion
    }

}

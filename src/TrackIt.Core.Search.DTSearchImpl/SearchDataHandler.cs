/*
 * Reads one record's localized values of one column from LOCALIZED_COLUMN_VALUE and joins them
 * into a single tab-separated string. GetLocalizedColumnValuesString runs the parameterized query
 * on the caller's open connection, binding each value through AddParameter.
 */
using System.Data;
using System.Text;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.Search.DTSearchImpl
{
    /// <summary>
    /// Reads the data of index documents that the indexed tables don't hold themselves.
    /// </summary>
    internal static class SearchDataHandler
    {
        /// <summary>
        /// Rows come back sorted by Culture, so the pairs in the result follow culture order.
        /// </summary>
        private const string GetLocalizedColumnValuesSQL = "select Culture, LocalizedValue from LOCALIZED_COLUMN_VALUE WITH (NOLOCK) where TableName = @@tableName and ColumnName = @@columnName and PkValue = @@pkValue order by Culture";

        #region Methods
        /// <summary>
        /// The record's localized values of the column, as tab-separated "column:culture" and value pairs.
        /// </summary>
        public static string GetLocalizedColumnValuesString(IDbConnection connection, IndexHandler indexHandler, string tableName,
            string primaryKeyColumnName, string columnName, int primaryKeyValue)
        {
            StringBuilder builder = new StringBuilder();
            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = DatabaseDialectHelper.NormalizeParameterizedSQL(GetLocalizedColumnValuesSQL);
                AddParameter(command, "tableName", DbType.String, tableName);
                AddParameter(command, "columnName", DbType.String, columnName);
                AddParameter(command, "pkValue", DbType.Int32, primaryKeyValue);
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row adds a label and a value, each ended by a tab: for column Title
                        // with rows (de, "Titel") and (fr, "Le\tTitre") the result is
                        // "Title:de\tTitel\tTitle:fr\tLe Titre\t". Tabs inside a value become
                        // spaces so they can't split it into two fields.
                        builder.Append(columnName).Append(":").Append(reader.GetValue(0)).Append("\t");
                        builder.Append(reader.GetValue(1).ToString().Replace("\t", " ")).Append("\t");
                    }
                }
            }
            // No matching rows give an empty string.
            return builder.ToString();
        }

        /// <summary>
        /// Creating the parameter from the command gives the connection provider's own parameter
        /// type.
        /// </summary>
        private static void AddParameter(IDbCommand command, string name, DbType type, object value)
        {
            IDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        #endregion
    }
}

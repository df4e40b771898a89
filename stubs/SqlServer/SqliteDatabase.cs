// Stand-in for Microsoft SQL Server: runs T-SQL on a SQLite file through Mono.Data.Sqlite, after dropping
// WITH (NOLOCK) hints and SET options (also those the client appends) and turning SELECT TOP n ... into ... LIMIT n.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// The SQLite database behind the stand-in; one statement runs at a time.
    /// </summary>
    internal class SqliteDatabase : IDisposable
    {
        public enum ColumnType { Int, DateTime, Text }

        public class Column
        {
            public string Name;
            public ColumnType Type;
        }

        /// <summary>The rows of a query, or the count of records a statement changed.</summary>
        public class Result
        {
            public List<Column> Columns;
            public List<object[]> Rows = new List<object[]>();
            public int RecordsAffected;
        }

        private static readonly Regex GoLine = new Regex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex NoLock = new Regex(@"\s*WITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex SetOption = new Regex(@"\bSET\s+\w+\s+(ON|OFF)\b", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s+(\d+)\s", RegexOptions.IgnoreCase);

        private SqliteConnection _connection;

        public SqliteDatabase(string file)
        {
            _connection = new SqliteConnection("Data Source=" + file);
            _connection.Open();
        }

        /// <summary>Runs each statement of the T-SQL text with the parameters (by name, with their @).</summary>
        public List<Result> Execute(string sql, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            // Statements from every connection run one at a time under this lock, unlike SQL
            // Server, which serves sessions concurrently.
            lock (this)
            {
                // SET options are removed and have no effect, unlike SQL Server, which applies
                // them to the session; GO lines, which SQL Server itself does not accept, end a
                // statement here.
                foreach (string statement in Split(SetOption.Replace(GoLine.Replace(sql, ";"), ";")))
                {
                    string translated = Translate(statement);
                    if (translated != null)
                    {
                        results.Add(Run(translated, parameters));
                    }
                }
            }
            return results;
        }

        /// <summary>The statement in SQLite's SQL; null for one that is skipped.</summary>
        internal static string Translate(string statement)
        {
            if (statement.Trim().Length == 0)
            {
                return null;
            }
            // NOLOCK hints are only dropped; SQL Server reads uncommitted rows under them, while
            // SQLite keeps its own isolation.
            statement = NoLock.Replace(statement, "");
            Match top = Top.Match(statement);
            if (top.Success)
            {
                // Only a numeric TOP right after the statement's first SELECT is rewritten; SQL
                // Server also takes TOP (expression) and TOP in subqueries, which reach SQLite
                // unchanged.
                statement = top.Groups[1].Value + statement.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
            }
            return statement;
        }

        /// <summary>The statements of the text, split at semicolons outside quotes and comments.</summary>
        internal static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    current.Append(c);
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    current.Append('\n');
                }
                else if (c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                    quote = c == '\'' ? '\'' : '\0';
                }
            }
            statements.Add(current.ToString());
            return statements;
        }

        private Result Run(string sql, Dictionary<string, object> parameters)
        {
            Result result = new Result();
            using (SqliteCommand command = new SqliteCommand(sql, _connection))
            {
                if (parameters != null)
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        if (sql.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
                        }
                    }
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        result.RecordsAffected = Math.Max(reader.RecordsAffected, 0);
                        return result;
                    }
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        result.Rows.Add(row);
                    }
                    result.Columns = new List<Column>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Column column = new Column();
                        column.Name = reader.GetName(i);
                        column.Type = TypeOf(reader.GetDataTypeName(i), result.Rows, i);
                        result.Columns.Add(column);
                    }
                }
            }
            return result;
        }

        /// <summary>Int or DateTime when every value is one, else Text; with no values, from the declared type.</summary>
        private static ColumnType TypeOf(string declared, List<object[]> rows, int index)
        {
            bool allInt = true;
            bool allDate = true;
            bool any = false;
            foreach (object[] row in rows)
            {
                object value = row[index];
                if (value != null)
                {
                    any = true;
                    allInt &= value is long || value is int || value is short || value is byte;
                    allDate &= value is DateTime;
                }
            }
            if (any)
            {
                // Column types come from the values read, unlike SQL Server, which reports each
                // column's declared type.
                return allInt ? ColumnType.Int : allDate ? ColumnType.DateTime : ColumnType.Text;
            }
            declared = (declared ?? "").ToUpperInvariant();
            return declared.Contains("INT") ? ColumnType.Int : declared.Contains("DATE") ? ColumnType.DateTime : ColumnType.Text;
        }

        public void Dispose()
        {
            lock (this)
            {
                _connection.Dispose();
            }
        }
    }
}

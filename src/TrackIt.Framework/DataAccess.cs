using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using TrackIt.Core.Credential;
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// Access to the product's database.
    /// </summary>
    public class DataAccess : IDisposable
    {
        /// <summary>
        /// The data access settings.
        /// </summary>
        public static class ConfigurationManager
        {
            private static ConnectionInformationConfiguration _connectionInformationConfiguration;

            /// <summary>The connection settings, read once.</summary>
            public static ConnectionInformationConfiguration ConnectionInformationConfiguration
            {
                get
                {
                    if (_connectionInformationConfiguration == null)
                    {
                        _connectionInformationConfiguration = new ConnectionInformationConfiguration();
                    }
                    return _connectionInformationConfiguration;
                }
            }
        }

        /// <summary>
        /// A new, closed connection to the database: SQL Server's client, the one dialect supported.
        /// </summary>
        public IDbConnection GetConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Runs the query on the session's connection into a DataSet holding the one named table;
        /// with withKeys the table gets the primary key the database reports.
        /// </summary>
        public DataSet ExecuteSQLQueryAsDataSet(DBSession session, string sql, string tableName, bool withKeys)
        {
            DataSet dataSet = new DataSet();
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, (SqlConnection)session.Connection))
            {
                if (withKeys)
                {
                    adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                }
                adapter.Fill(dataSet, tableName);
            }
            return dataSet;
        }

        /// <summary>Releases the data access.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Gives the data access.
    /// </summary>
    public static class DataAccessFactory
    {
        /// <summary>The data access.</summary>
        public static DataAccess GetInstance()
        {
            return new DataAccess();
        }
    }

    /// <summary>
    /// The connection settings: ConnectionString and Dialect (an NHibernate dialect class name).
    /// </summary>
    public class ConnectionInformationConfiguration
    {
        /// <summary>Reads the settings.</summary>
        public ConnectionInformationConfiguration()
        {
            ConnectionString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];
            Dialect = System.Configuration.ConfigurationManager.AppSettings["Dialect"];
        }

        /// <summary>The connection string.</summary>
        public string ConnectionString { get; set; }

        /// <summary>The NHibernate dialect class name.</summary>
        public string Dialect { get; set; }

        /// <summary>Whether the dialect is one of SQL Server's.</summary>
        public bool IsSQLServerDialect
        {
            get { return Dialect != null && Dialect.Contains(".MsSql"); }
        }
    }

    /// <summary>
    /// Turns queries into the configured dialect's.
    /// </summary>
    public static class DatabaseDialectHelper
    {
        /// <summary>The settings the dialect is read from.</summary>
        public static ConnectionInformationConfiguration NhibernateConfiguration
        {
            get { return DataAccess.ConfigurationManager.ConnectionInformationConfiguration; }
        }

        /// <summary>The query in the dialect: SQL Server's are left as they are, others lose the NOLOCK hints.</summary>
        public static string NormalizeQuery(string sql)
        {
            return NhibernateConfiguration.IsSQLServerDialect ? sql : sql.Replace(" WITH (NOLOCK)", "");
        }

        /// <summary>The parameterized query in the dialect: on SQL Server, @@name becomes @name.</summary>
        public static string NormalizeParameterizedSQL(string sql)
        {
            return NhibernateConfiguration.IsSQLServerDialect ? sql.Replace("@@", "@") : sql;
        }
    }

    /// <summary>
    /// A database session of a user: one connection.
    /// </summary>
    public class DBSession : IDisposable
    {
        private IDbConnection _connection;

        private DBSession(SecurityCredentials credentials)
        {
        }

        /// <summary>A new session of the user.</summary>
        public static DBSession OpenNew(SecurityCredentials credentials)
        {
            return new DBSession(credentials);
        }

        /// <summary>The session's connection.</summary>
        public IDbConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>Opens the session's connection.</summary>
        public DBSession Connect()
        {
            using (DataAccess dataAccess = DataAccessFactory.GetInstance())
            {
                _connection = dataAccess.GetConnection(DataAccess.ConfigurationManager.ConnectionInformationConfiguration.ConnectionString);
            }
            _connection.Open();
            return this;
        }

        /// <summary>Closes the session's connection.</summary>
        public void Close()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>Closes the session.</summary>
        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// An error of data access.
    /// </summary>
    [Serializable]
    public class DataAccessException : BaseException
    {
        /// <summary>Creates the exception.</summary>
        public DataAccessException(ErrorCode errorCode) : base(errorCode, null)
        {
        }

        /// <summary>Deserializes the exception.</summary>
        protected DataAccessException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

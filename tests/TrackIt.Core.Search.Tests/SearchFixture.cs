/*
 * Runs a TdsServer on a SQLite file inside a unique temporary folder, loads Schema.sql into it and
 * points the index location at a subfolder. Tests get Search instances through Local and run SQL
 * through Execute, each call on a new connection. Reset clears the index and tables, reloads the
 * sample data and puts the settings that tests change back to their defaults.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using Xunit;

namespace TrackIt.Core.Search.Tests
{
    /// <summary>
    /// The SQL Server stand-in in-process on a temporary SQLite file with the shipped schema, and the index in a
    /// temporary folder; Reset puts the sample records back and empties the index.
    /// </summary>
    public sealed class SearchFixture : IDisposable
    {
        /// <summary>
        /// Reset deletes from each table before reloading, so rows added by a test never reach the
        /// next one.
        /// </summary>
        public static readonly string[] Tables = { "DBChangeLog", "WORKSTAT", "WORKSTATION_AUDIT_HISTORY", "WORKSTATION_STICKY_COMPONENTS", "WORKSTATION_COMPONENT", "TASKS", "LOCALIZED_COLUMN_VALUE" };
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each fixture gets its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "search-tests-" + Guid.NewGuid().ToString("N"));
        public readonly SecurityCredentials Credentials = new SecurityCredentials("tester");
        private TdsServer _server;

        public SearchFixture()
        {
            Directory.CreateDirectory(Folder);
            string server = new SqlConnectionStringBuilder(ConnectionString).DataSource;
            // The port follows the comma in the data source, for example "localhost,14330" gives
            // 14330.
            _server = new TdsServer(int.Parse(server.Substring(server.IndexOf(',') + 1)), Path.Combine(Folder, "trackit.db"));
            _server.RunSqlFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
            _server.Start();
            Search.ConfigurationManager.General.DatabaseIndexLocation = IndexPath;
        }

        public string ConnectionString
        {
            get { return DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration.ConnectionString; }
        }

        public string IndexPath
        {
            get { return Path.Combine(Folder, "index"); }
        }

        public Search Local()
        {
            return SearchFactory.GetInstance(Credentials);
        }

        public void Reset()
        {
            if (Directory.Exists(IndexPath))
            {
                // Deleted before the tables are reloaded, so no test starts with documents from an
                // earlier run.
                Directory.Delete(IndexPath, true);
            }
            foreach (string table in Tables)
            {
                Execute("DELETE FROM " + table);
            }
            Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData.sql")));
            GeneralConfiguration general = Search.ConfigurationManager.General;
            general.FullIndexBlockSize = 500;
            general.IncrementalIndexBlockSize = 500;
            general.DevelopmentNumRowsToIndex = 0;
            // Undoes the Oracle dialect set by FullIndexRefusesADialectOtherThanSqlServer.
            DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Dialect = "NHibernate.Dialect.MsSql2008Dialect";
            using (Search search = Local())
            {
                search.EnableIndexing(true);
            }
        }

        /// <summary>
        /// One string may hold several statements separated by semicolons, as the block-size test
        /// sends.
        /// </summary>
        public void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The server is disposed first because its database file lies inside the folder being
            // deleted.
            _server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit gives every class in this collection one shared fixture and does not run those tests
    /// in parallel, so Reset between tests is enough to keep them apart.
    /// </summary>
    [CollectionDefinition("Search")]
    public class SearchCollection : ICollectionFixture<SearchFixture>
    {
    }
}

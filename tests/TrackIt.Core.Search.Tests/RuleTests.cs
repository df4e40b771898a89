/*
 * Integration tests pin the rules that the full and incremental index jobs must keep, against the
 * sample records that the shared fixture loads. Each test builds a full index first, or leaves it
 * out on purpose. It then changes rows and logs matching DBChangeLog entries, runs a job, and
 * checks search hits, document counts and the files left in the index folder. Settings changed
 * inside a test persist until the next Reset, which the constructor runs.
 */
using System;
using System.IO;
using TrackIt.Core.Search.DTSearchImpl;
using Xunit;

namespace TrackIt.Core.Search.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    [Collection("Search")]
    public class RuleTests
    {
        /// <summary>
        /// Shared by every class in the "Search" collection, so state left by one test is seen by
        /// the next unless Reset clears it.
        /// </summary>
        private readonly SearchFixture _fixture;

        public RuleTests(SearchFixture fixture)
        {
            _fixture = fixture;
            // Runs before each test, giving it the sample records, an empty index, default block
            // sizes and the SQL Server dialect.
            _fixture.Reset();
        }

        [Fact]
        public void FullIndexReadsEveryBlockUnlessRowsAreLimited()
        {
            using (Search search = _fixture.Local())
            {
                // With five sample documents, a block size of 2 needs three blocks; a count of 5
                // shows the last, partial block was read too.
                Search.ConfigurationManager.General.FullIndexBlockSize = 2;
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                Assert.Equal(5, search.GetIndexInfo().DocCount);
                Assert.Equal("1,2,3", JobTests.Ids(JobTests.Find(search, "ws_name contains *"), "WORKSTAT"));

                // Caps each table at one row, so only workstation 1 and work order 100 are
                // indexed.
                Search.ConfigurationManager.General.DevelopmentNumRowsToIndex = 1;
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                Assert.Equal("1", JobTests.Ids(JobTests.Find(search, "ws_name contains *"), "WORKSTAT"));
                Assert.Equal("100", JobTests.Ids(JobTests.Find(search, "summary contains *"), "TASKS"));
            }
        }

        [Fact]
        public void IncrementalIndexFollowsTheChangeLogRules()
        {
            using (Search search = _fixture.Local())
            {
                // A full index comes first because the incremental job waits for one, as
                // IncrementalIndexWaitsForAFullIndex shows.
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                // inserted then deleted: neither indexed nor removed
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (1, 'TASKS', 101, 'I', 'SUMMARY')");
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (2, 'TASKS', 101, 'D', 'SUMMARY')");
                // a WORKSTAT column that is not searched: not re-indexed
                _fixture.Execute("UPDATE WORKSTAT SET WS_USER = 'Zed Quinn' WHERE WS_NUM = 1");
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (3, 'WORKSTAT', 1, 'U', 'WS_PURCHASED')");
                // a new audit of an asset, and a sticky component: the asset is re-indexed with its components
                _fixture.Execute("UPDATE WORKSTATION_COMPONENT SET ComponentValue = 'OfficeJet 9' WHERE WorkstationComponentId = 2");
                _fixture.Execute("INSERT INTO WORKSTATION_AUDIT_HISTORY VALUES (8, 2, NULL)");
                // Audit row 8 belongs to asset 2, so the component value 'OfficeJet 9' must reach
                // the index through asset 2.
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (4, 'WORKSTATION_AUDIT_HISTORY', 8, 'I', NULL)");
                _fixture.Execute("UPDATE WORKSTAT SET WS_DEPT = 'Payroll' WHERE WS_NUM = 3");
                _fixture.Execute("INSERT INTO WORKSTATION_STICKY_COMPONENTS VALUES (5, 3, NULL)");
                // Sticky component row 5 points at asset 3, which carries the new 'Payroll'
                // department.
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (5, 'WORKSTATION_STICKY_COMPONENTS', 5, 'U', NULL)");
                search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);

                Assert.Equal("101", JobTests.Ids(JobTests.Find(search, "logiciel"), "TASKS"));
                Assert.Equal(0, JobTests.Find(search, "zed").Count);
                Assert.Equal("2", JobTests.Ids(JobTests.Find(search, "officejet"), "WORKSTAT"));
                Assert.Equal("3", JobTests.Ids(JobTests.Find(search, "payroll"), "WORKSTAT"));
                // The count stays 5 because re-indexed assets replace their documents and the
                // inserted-then-deleted task adds none.
                Assert.Equal(5, search.GetIndexInfo().DocCount);
            }
            // Checked after dispose: the highest processed change id is saved, and no temporary
            // files are left.
            Assert.Equal("5", File.ReadAllText(Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt")).Trim());
            Assert.Empty(Directory.GetFiles(Path.Combine(_fixture.IndexPath, "Temp")));
        }

        [Fact]
        public void IncrementalIndexReadsEveryBlockOfChangedRecords()
        {
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                // Three logged changes with a block size of 1 give three blocks, so the missing
                // work order 50 in the middle must not stop block three.
                Search.ConfigurationManager.General.IncrementalIndexBlockSize = 1;
                _fixture.Execute("UPDATE TASKS SET SUMMARY = 'Toner low' WHERE WOID = 101; INSERT INTO DBChangeLog VALUES (1, 'TASKS', 101, 'U', 'SUMMARY');"
                    // a work order gone since its change was logged
                    + "INSERT INTO DBChangeLog VALUES (2, 'TASKS', 50, 'U', 'SUMMARY');"
                    + "UPDATE TASKS SET SUMMARY = 'Scanner offline' WHERE WOID = 100; INSERT INTO DBChangeLog VALUES (3, 'TASKS', 100, 'U', 'SUMMARY')");
                search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);
                Assert.Equal("101", JobTests.Ids(JobTests.Find(search, "toner"), "TASKS"));
                Assert.Equal("100", JobTests.Ids(JobTests.Find(search, "scanner"), "TASKS"));
            }
            // Id 3 is saved, although change 2 pointed at a row that no longer exists.
            Assert.Equal("3", File.ReadAllText(Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt")).Trim());
        }

        [Fact]
        public void IncrementalIndexKeepsItsPlaceWhenTheDatabaseFails()
        {
            string idFile = Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt");
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                string lastId = File.ReadAllText(idFile);
                _fixture.Execute("UPDATE TASKS SET SUMMARY = 'Toner low' WHERE WOID = 100");
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (1, 'TASKS', 100, 'U', 'SUMMARY')");
                // the change log can't be read; the localized values of the work order can't be read
                string[][] failures =
                {
                    new string[] { "DROP VIEW vDBChangeLogValue", "CREATE VIEW vDBChangeLogValue AS SELECT DBChangeLogId, PkTableName, PkValue, InsertUpdateDeleteCode, ColumnName FROM DBChangeLog" },
                    new string[] { "ALTER TABLE LOCALIZED_COLUMN_VALUE RENAME TO LOCALIZED_COLUMN_VALUE_OFF", "ALTER TABLE LOCALIZED_COLUMN_VALUE_OFF RENAME TO LOCALIZED_COLUMN_VALUE" }
                };
                foreach (string[] failure in failures)
                {
                    _fixture.Execute(failure[0]);
                    // With no catch, the job must not throw for the test to pass; the finally
                    // restores the schema either way, so later tests and the retry see a working
                    // database.
                    try
                    {
                        search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);
                    }
                    finally
                    {
                        _fixture.Execute(failure[1]);
                    }
                    // Compared as raw text, untrimmed: a failed run must leave the saved change id
                    // exactly as it was.
                    Assert.Equal(lastId, File.ReadAllText(idFile));
                }
                // With both sources restored, the retry picks up change 1 that the failed runs
                // left pending.
                search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);
                Assert.Equal("100", JobTests.Ids(JobTests.Find(search, "toner"), "TASKS"));
            }
            Assert.Equal("1", File.ReadAllText(idFile).Trim());
        }

        [Fact]
        public void IncrementalIndexWaitsForAFullIndex()
        {
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                // Without this file the job treats the index as lacking a full build, so the
                // update and delete logged below must both be ignored.
                File.Delete(Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt"));
                _fixture.Execute("UPDATE TASKS SET SUMMARY = 'Toner low' WHERE WOID = 100");
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (1, 'TASKS', 100, 'U', 'SUMMARY')");
                _fixture.Execute("DELETE FROM TASKS WHERE WOID = 101");
                _fixture.Execute("INSERT INTO DBChangeLog VALUES (2, 'TASKS', 101, 'D', 'SUMMARY')");
                search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);
                Assert.Equal(0, JobTests.Find(search, "toner").Count);
                Assert.Equal("101", JobTests.Ids(JobTests.Find(search, "logiciel"), "TASKS"));
            }
            Assert.False(File.Exists(Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt")));
            // Neither the saved id nor the lock file may be created by a run that waited.
            Assert.False(File.Exists(Path.Combine(_fixture.IndexPath, "CurrentlyIncrementallyIndexing.lock")));
        }

        [Fact]
        public void InitializationRemovesALeftIncrementalLock()
        {
            Directory.CreateDirectory(_fixture.IndexPath);
            string lockFile = Path.Combine(_fixture.IndexPath, "CurrentlyIncrementallyIndexing.lock");
            // Simulates a lock file left by a process that stopped before clearing it.
            File.WriteAllText(lockFile, "left by a stopped service");
            new SearchServer().Reinitialize(null);
            Assert.False(File.Exists(lockFile));
        }

        [Fact]
        public void FullIndexRefusesADialectOtherThanSqlServer()
        {
            // Reset sets the SQL Server dialect again, so this change does not reach later tests.
            TrackIt.Core.DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Dialect = "NHibernate.Dialect.Oracle10gDialect";
            using (Search search = _fixture.Local())
            {
                Exception exception = Assert.ThrowsAny<Exception>(() => search.PerformIndex(new IndexHandler(_fixture.Credentials)));
                Assert.Contains("ConfigurationError", exception.Message);
                // A refused job must not stay marked as running.
                Assert.False(search.GetCurrentFullIndexJobStatus().IsRunning);
            }
        }
    }
}

/*
 * Exercises the search service end to end against the database, folders and credentials of a
 * shared fixture. Most tests index through a Search, run requests with Find and compare the
 * identifiers found per table as text built by Ids. One test runs a SearchServer on a thread of
 * its own and talks to it through SearchRemote. Two tests start the service executable under mono
 * with StartService, from an edited copy of the tests' config file, and judge it by exit code and
 * standard error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TrackIt.Core.Search.DTSearchImpl;
using Xunit;

namespace TrackIt.Core.Search.Tests
{
    /// <summary>
    /// One test per job of the Search service, through SearchFactory as the program joins the classes.
    /// </summary>
    [Collection("Search")]
    public class JobTests
    {
        /// <summary>
        /// Shared fixture giving the folder, index path, credentials, local Search and SQL
        /// execution the tests use.
        /// </summary>
        private readonly SearchFixture _fixture;

        public JobTests(SearchFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for every test method, so Reset runs before each test.
            _fixture.Reset();
        }

        /// <summary>
        /// Works with any Search, local or remote; the empty default for fileConditions is the form
        /// with no xfilter condition.
        /// </summary>
        internal static SearchResults Find(Search search, string request, string fileConditions = "")
        {
            SearchHandler handler = new SearchHandler();
            handler.SearchTerms = request;
            handler.FileConditions = fileConditions;
            return search.PerformSearch(handler);
        }

        internal static string Ids(SearchResults results, string table)
        {
            // Identifiers are sorted as numbers, so 10 and 2 give "2,10" where a text sort would
            // give "10,2". A table absent from the results gives "", and int.Parse throws on an
            // identifier that is not a whole number.
            return results.ContainsKey(table) ? string.Join(",", results[table].Identifiers.OrderBy(id => int.Parse(id))) : "";
        }

        /// <summary>
        /// Starts the service program in a folder of its own, with the tests' settings changed by the pairs given.
        /// </summary>
        private Process StartService(string name, params string[] replacements)
        {
            string folder = Path.Combine(_fixture.Folder, name);
            Directory.CreateDirectory(folder);
            foreach (string file in new string[] { "TrackIt.Search.Service.exe", "TrackIt.Core.Search.DTSearchImpl.dll", "TrackIt.Framework.dll", "dtSearch.dll", "SearchDefinitions.xml" })
            {
                // Overwrites any copy left in the folder by an earlier run.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file), true);
            }
            string config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // replacements is read as old/new pairs, so it must hold an even number of strings.
            for (int i = 0; i < replacements.Length; i += 2)
            {
                // A plain text replace changes every occurrence in the config, so "18191" to
                // "18192" moves the port wherever it appears.
                config = config.Replace(replacements[i], replacements[i + 1]);
            }
            // Written under the executable's name plus .config, the name a .NET program reads as
            // its own configuration.
            File.WriteAllText(Path.Combine(folder, "TrackIt.Search.Service.exe.config"), config);
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(folder, "TrackIt.Search.Service.exe"));
            start.UseShellExecute = false;
            // Redirected so the test can read what the service writes to standard error.
            start.RedirectStandardError = true;
            start.WorkingDirectory = folder;
            return Process.Start(start);
        }

        [Fact]
        public void ServiceServesRemoteClientsUntilStopped()
        {
            SearchServer server = new SearchServer();
            bool starterFinished = false;
            ManualResetEvent started = new ManualResetEvent(false);
            ManualResetEvent stopped = new ManualResetEvent(false);
            // The thread signals started and then blocks on stopped, so starterFinished proves
            // that it got past the wait once stopped was set.
            Thread starter = new Thread(() => { server.Start(); started.Set(); stopped.WaitOne(); starterFinished = true; });
            starter.Start();
            started.WaitOne();
            try
            {
                Assert.True(server.IsRunning);
                using (Search remote = new SearchRemote())
                {
                    remote.OnInit(_fixture.Credentials);
                    remote.PerformIndex(new IndexHandler(_fixture.Credentials));
                    SearchResults results = Find(remote, "laserjet or materiel");
                    Assert.Equal("2", Ids(results, "WORKSTAT"));
                    Assert.Equal("100", Ids(results, "TASKS"));
                    // The remote URI is made of the machine name, port 18191 and the Search
                    // endpoint.
                    Assert.Equal("tcp://" + Environment.MachineName + ":18191/Search", remote.GetInstanceInformation().Uri);
                    Assert.True(remote.IsRunning);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the starter thread is never left blocked
                // on stopped.
                server.Stop();
                stopped.Set();
            }
            starter.Join();
            Assert.True(starterFinished);
            Assert.False(server.IsRunning);
            using (Search remote = new SearchRemote())
            {
                remote.OnInit(_fixture.Credentials);
                // Once the server is stopped, a fresh remote client gets a SearchException instead
                // of an answer.
                Assert.Throws<SearchException>(() => remote.GetIndexInfo());
            }
        }

        [Fact]
        public void ServiceWithoutPortEndsWithMinusOne()
        {
            // Renaming the RemotingPort key to NoPort leaves the service with no port setting.
            using (Process process = StartService("noport", "key=\"RemotingPort\"", "key=\"NoPort\""))
            {
                // Waits up to 60 seconds and kills a service that has not ended; standard error is
                // read only after that.
                bool exited = process.WaitForExit(60000);
                if (!exited)
                {
                    process.Kill();
                }
                string errors = process.StandardError.ReadToEnd();
                Assert.True(exited);
                // An exit status on Unix keeps 8 bits, so an exit code of -1 is seen as 255 (-1 &
                // 0xFF).
                Assert.Equal(255, process.ExitCode);
                Assert.Contains("Port Number = 0", errors);
            }
        }

        [Fact]
        public void SearchFindsRecordsOfTwoTablesAndReportsBadRequests()
        {
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                // The not drops any record that has a word matching hr*, even one that matches
                // boston or printer.
                SearchResults results = Find(search, "(boston or printer) and not hr*");
                Assert.Equal("1", Ids(results, "WORKSTAT"));
                Assert.Equal("WS_NUM", results["WORKSTAT"].TableDefinition.IdentifierColumn);
                Assert.Equal("100", Ids(results, "TASKS"));
                Assert.Equal(2, results.ResultsCount);
                // The two Ids strings are joined, so together they must read exactly "1,3". The
                // xfilter pattern must match a document's whole name, with * standing for any run
                // of characters.
                Assert.Equal("1,3", Ids(Find(search, "boston or printer", "xfilter(name \"db://Inventory-*\")"), "WORKSTAT") + Ids(Find(search, "printer", "xfilter(name \"db://Inventory-*\")"), "TASKS"));
                // The field form limits the word alice to the field named ws_user.
                Assert.Equal("1", Ids(Find(search, "ws_user contains alice"), "WORKSTAT"));
                // An unclosed parenthesis is reported in Errors rather than thrown.
                Assert.NotEmpty(Find(search, "(boston").Errors);
                SearchHandler elsewhere = new SearchHandler();
                elsewhere.SearchTerms = "boston";
                // Points the search at a folder holding no index, which must give errors and no
                // results.
                elsewhere.IndexPath = Path.Combine(_fixture.Folder, "no-index");
                SearchResults unopened = search.PerformSearch(elsewhere);
                Assert.NotEmpty(unopened.Errors);
                Assert.Equal(0, unopened.Count);
            }
        }

        [Fact]
        public void FullIndexIndexesEveryTableAndWritesItsFiles()
        {
            // Adds change-log row 7 before the full index; the file checked after the run must
            // then hold 7.
            _fixture.Execute("INSERT INTO DBChangeLog VALUES (7, 'TASKS', 100, 'U', 'SUMMARY')");
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                Assert.Equal(5, search.GetIndexInfo().DocCount);
                Assert.Equal("2", Ids(Find(search, "laserjet"), "WORKSTAT"));
                Assert.Equal(0, Find(search, "deskjet").Count);
                Assert.Equal("101", Ids(Find(search, "logiciel"), "TASKS"));
                // Two quoted spellings of one date joined by or; either one finds workstation 1.
                Assert.Equal("1", Ids(Find(search, "\"3/1/2023\" or \"03/01/2023\""), "WORKSTAT"));
            }
            Assert.Equal("7", File.ReadAllText(Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(_fixture.IndexPath, "LastFullIndexStamp.txt")));
            // The lock file is gone once the full index has ended.
            Assert.False(File.Exists(Path.Combine(_fixture.IndexPath, "CurrentlyFullIndexing.lock")));
        }

        [Fact]
        public void IncrementalIndexAppliesInsertsUpdatesAndDeletes()
        {
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                // Climbs five folders up from the test output folder to reach the sample SQL, so
                // it depends on where the build puts its output.
                _fixture.Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "examples", "SearchClient", "SampleChanges.sql")));
                search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);
                Assert.Equal("102", Ids(Find(search, "cable"), "TASKS"));
                Assert.Equal("2", Ids(Find(search, "lt09"), "WORKSTAT"));
                Assert.Equal(0, Find(search, "lt07").Count);
                Assert.Equal("", Ids(Find(search, "carol"), "WORKSTAT"));
                // After the inserts, updates and deletes the index again holds 5 documents.
                Assert.Equal(5, search.GetIndexInfo().DocCount);
            }
            Assert.Equal("3", File.ReadAllText(Path.Combine(_fixture.IndexPath, "LastDBChangeLogId.txt")).Trim());
        }

        [Fact]
        public void FullIndexOnRestartRunsWhenTheServiceInitializesAgain()
        {
            // a full index that fails when the service starts leaves the service running
            Directory.CreateDirectory(Path.Combine(_fixture.Folder, "restart", "SearchIndex"));
            // The lock file is written before the service starts so that its start-up runs a full
            // index.
            File.WriteAllText(Path.Combine(_fixture.Folder, "restart", "SearchIndex", "FullIndexOnRestart.lock"), "");
            // Port 18192 keeps this service off port 18191, which the remote test uses.
            using (Process service = StartService("restart", "MsSql2008Dialect", "Oracle10gDialect", "18191", "18192"))
            {
                bool exited = service.WaitForExit(10000);
                if (!exited)
                {
                    service.Kill();
                }
                string errors = service.StandardError.ReadToEnd();
                Assert.Contains("Full indexing errors", errors);
                // The service must still be running after 10 seconds, although its full index
                // failed.
                Assert.False(exited);
            }
            using (Search search = _fixture.Local())
            {
                search.PerformFullIndexOnRestart();
                // PerformFullIndexOnRestart leaves the lock in place and indexes nothing yet.
                Assert.True(File.Exists(Path.Combine(_fixture.IndexPath, "FullIndexOnRestart.lock")));
                Assert.Equal(0, search.GetIndexInfo().DocCount);
                // Reinitializing a new server removes the lock and starts a full index that runs
                // on after the call returns.
                new SearchServer().Reinitialize(null);
                Assert.False(File.Exists(Path.Combine(_fixture.IndexPath, "FullIndexOnRestart.lock")));
                Stopwatch waited = Stopwatch.StartNew();
                // Polls every 100 ms for at most 30 seconds, until there are 5 documents and no
                // full index is running.
                while ((search.GetIndexInfo().DocCount < 5 || search.GetCurrentFullIndexJobStatus().IsRunning) && waited.Elapsed.TotalSeconds < 30)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(5, search.GetIndexInfo().DocCount);
            }
        }

        [Fact]
        public void DataSetHoldsTheRecordsOfEveryTableFound()
        {
            using (Search search = _fixture.Local())
            {
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                SearchResults results = Find(search, "boston or printer");
                DataSet all = search.GetSearchResultsAsDataSet(_fixture.Credentials, results);
                // Without definitions there is one table for each table found, named as in the
                // results.
                Assert.Equal(2, all.Tables.Count);
                Assert.Equal(2, all.Tables["WORKSTAT"].Rows.Count);
                Assert.Equal("Printer jams on tray 2", all.Tables["TASKS"].Rows[0]["SUMMARY"]);
                TableDefinitionCollection definitions = new TableDefinitionCollection();
                // The lower-case name and the single listed column set how the table and its
                // columns come back.
                definitions.Add(new TableDefinition("workstat", "WS_NUM"));
                definitions[0].Columns.Add("WS_NAME");
                // PROBLEMS has no records among the results, so no table is made for it.
                definitions.Add(new TableDefinition("PROBLEMS", "ID"));
                DataSet named = search.GetSearchResultsAsDataSet(_fixture.Credentials, results, definitions);
                Assert.Single(named.Tables);
                Assert.Equal(2, named.Tables["workstat"].Rows.Count);
                // The columns come back as the identifier first, then the listed column.
                Assert.Equal(new string[] { "WS_NUM", "WS_NAME" }, named.Tables["workstat"].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            }
        }

        [Fact]
        public void StatusTellsTheLastRunsOfBothJobs()
        {
            using (Search search = _fixture.Local())
            {
                // One second is taken off so that coarse clock resolution cannot put LastRun
                // before this time.
                DateTime before = DateTime.Now.AddSeconds(-1);
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                search.PerformIncrementalIndex(new IndexHandler(_fixture.Credentials), null);
                FullIndexJobStatus full = search.GetCurrentFullIndexJobStatus();
                IncrementalIndexJobStatus incremental = search.GetIncrementalIndexJobStatus();
                Assert.False(full.IsRunning || incremental.IsRunning);
                Assert.True(full.LastRun >= before && incremental.LastRun >= full.LastRun);
                Assert.True(full.IsIndexingEnabled && incremental.IsIndexingEnabled);
                // The stamp files hold the DateTime ticks of each job's last run, written as text.
                Assert.Equal(full.LastRun.Value.Ticks.ToString(), File.ReadAllText(Path.Combine(_fixture.IndexPath, "LastFullIndexStamp.txt")));
                Assert.Equal(incremental.LastRun.Value.Ticks.ToString(), File.ReadAllText(Path.Combine(_fixture.IndexPath, "LastIncrementalIndexStamp.txt")));
            }
        }

        [Fact]
        public void DisabledIndexingMakesFullIndexDoNothing()
        {
            using (Search search = _fixture.Local())
            {
                // While indexing is disabled, PerformIndex must leave the index empty.
                search.EnableIndexing(false);
                Assert.False(search.GetCurrentFullIndexJobStatus().IsIndexingEnabled);
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                Assert.Equal(0, search.GetIndexInfo().DocCount);
                search.EnableIndexing(true);
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                Assert.Equal(5, search.GetIndexInfo().DocCount);
            }
        }

        [Fact]
        public void IndexInfoTellsDocumentCountAndUpdateTime()
        {
            using (Search search = _fixture.Local())
            {
                DateTime before = DateTime.Now.AddSeconds(-1);
                search.PerformIndex(new IndexHandler(_fixture.Credentials));
                dtSearch.Engine.IndexInfo info = search.GetIndexInfo();
                Assert.Equal(5, info.DocCount);
                // The update time may not be earlier than the test's start, minus the one second
                // allowed for.
                Assert.True(info.UpdatedDate >= before);
            }
        }
    }
}

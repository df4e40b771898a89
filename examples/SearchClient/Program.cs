/*
 * Command-line client that runs one Search service job per invocation. It gets a Search from
 * SearchFactory for the current OS user, maps the first argument to one call, and prints the
 * result. The search and dataset commands both build their request through Find; dataset then
 * loads the found records as a DataSet, optionally limited by TABLE:IDCOLUMN:COL specs. The Search
 * is disposed once the command finishes. The exit code is 0 on success, 2 for a missing or unknown
 * command and 1 for any exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TrackIt.Core.Credential;
using TrackIt.Core.Search;

namespace SearchClient
{
    /// <summary>
    /// The example client: one command per job of the Search service, reached as the Deployment setting says.
    /// </summary>
    internal static class Program
    {
        private const string Usage = @"Usage: mono SearchClient.exe <command>
  search <request> [file conditions]         e.g. search ""printer or boston"" ""xfilter(name \""db://Inventory-*\"")""
  dataset <request> [TABLE:IDCOLUMN:COL,COL ...]   the records found, optionally only those tables and columns
  index | incremental | index-on-restart     run a full or incremental index, or a full index at the next start
  status | info | instance                   job status, index information, instance information
  enable on|off                              enable or disable indexing";

        private static int Main(string[] args)
        {
            // With no arguments the usage text goes to standard error and exit code 2 is returned
            // before any service is contacted.
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // The same credentials initialize the Search and are passed again to
            // GetSearchResultsAsDataSet.
            SecurityCredentials credentials = new SecurityCredentials(Environment.UserName);
            // Any exception is reported by its message with exit code 1, whether it comes from the
            // service or from a missing argument such as dataset with no request.
            try
            {
                using (Search search = SearchFactory.GetInstance(credentials))
                {
                    switch (args[0])
                    {
                        case "search":
                            Print(Find(search, args));
                            break;
                        case "dataset":
                            // Find takes args[2] as file conditions, so a fresh two-element array
                            // is passed to keep the table specs from args[2] on out of the
                            // request.
                            SearchResults results = Find(search, new string[] { "search", args[1] });
                            TableDefinitionCollection definitions = null;
                            if (args.Length > 2)
                            {
                                definitions = new TableDefinitionCollection();
                                for (int i = 2; i < args.Length; i++)
                                {
                                    // For example Incident:Id:Title,Status gives table Incident,
                                    // identifier column Id and columns Title and Status;
                                    // Incident:Id adds no columns, and a spec without a colon
                                    // throws on parts[1].
                                    string[] parts = args[i].Split(':');
                                    TableDefinition definition = new TableDefinition(parts[0], parts[1]);
                                    definition.Columns.AddRange(parts.Length > 2 ? parts[2].Split(',') : new string[0]);
                                    definitions.Add(definition);
                                }
                            }
                            // Without specs the overload with no table definitions is used.
                            Print(definitions == null ? search.GetSearchResultsAsDataSet(credentials, results) : search.GetSearchResultsAsDataSet(credentials, results, definitions));
                            break;
                        case "index":
                            search.PerformIndex(new IndexHandler(credentials));
                            Console.WriteLine("Full index done.");
                            break;
                        case "incremental":
                            IndexHandler handler = new IndexHandler(credentials);
                            // StoredFields is never set here, so null goes to
                            // PerformIncrementalIndex.
                            handler.IsIncremental = true;
                            search.PerformIncrementalIndex(handler, handler.StoredFields);
                            Console.WriteLine("Incremental index done.");
                            break;
                        case "index-on-restart":
                            search.PerformFullIndexOnRestart();
                            Console.WriteLine("A full index will run at the next start of the service.");
                            break;
                        case "status":
                            FullIndexJobStatus full = search.GetCurrentFullIndexJobStatus();
                            IncrementalIndexJobStatus incremental = search.GetIncrementalIndexJobStatus();
                            Console.WriteLine("Full index: running={0} last run={1} complete={2}% indexing enabled={3}", full.IsRunning, full.LastRun, full.PercentCompleteAsString, full.IsIndexingEnabled);
                            Console.WriteLine("Incremental index: running={0} last run={1} indexing enabled={2}", incremental.IsRunning, incremental.LastRun, incremental.IsIndexingEnabled);
                            break;
                        case "enable":
                            // Only the exact lowercase on enables; any other word, including On,
                            // disables.
                            search.EnableIndexing(args[1] == "on");
                            Console.WriteLine("Indexing " + (args[1] == "on" ? "enabled." : "disabled."));
                            break;
                        case "info":
                            dtSearch.Engine.IndexInfo info = search.GetIndexInfo();
                            Console.WriteLine("Documents: {0} Created: {1} Updated: {2}", info.DocCount, info.CreatedDate, info.UpdatedDate);
                            break;
                        case "instance":
                            Console.WriteLine(search.GetInstanceInformation());
                            Console.WriteLine("Running={0} Host={1} Port={2}", search.IsRunning, search.Host, search.Port);
                            break;
                        default:
                            Console.Error.WriteLine(Usage);
                            return 2;
                    }
                }
                // Reached only after the using block has disposed the Search.
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Error: " + exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Builds the request from args[1] as terms and args[2], when present, as file conditions,
        /// else an empty string; args[0], the command, is not read.
        /// </summary>
        private static SearchResults Find(Search search, string[] args)
        {
            SearchHandler handler = new SearchHandler();
            handler.SearchName = "SearchClient";
            handler.SearchTerms = args[1];
            handler.FileConditions = args.Length > 2 ? args[2] : "";
            return search.PerformSearch(handler);
        }

        /// <summary>
        /// Prints engine errors first, then the document count, then one line per table with its
        /// identifier column and comma-joined identifiers.
        /// </summary>
        private static void Print(SearchResults results)
        {
            foreach (string error in results.Errors)
            {
                Console.WriteLine("Error: " + error);
            }
            Console.WriteLine("{0} document(s) found", results.ResultsCount);
            foreach (string table in results.Keys)
            {
                Console.WriteLine("{0} ({1}): {2}", table, results[table].TableDefinition.IdentifierColumn, string.Join(", ", results[table].Identifiers));
            }
        }

        /// <summary>
        /// Prints each table's row count, then every row as space-separated column=value pairs; a
        /// DBNull value prints as nothing after the equals sign.
        /// </summary>
        private static void Print(DataSet dataSet)
        {
            foreach (DataTable table in dataSet.Tables)
            {
                Console.WriteLine("{0}: {1} row(s)", table.TableName, table.Rows.Count);
                foreach (DataRow row in table.Rows)
                {
                    List<string> values = new List<string>();
                    foreach (DataColumn column in table.Columns)
                    {
                        values.Add(column.ColumnName + "=" + row[column]);
                    }
                    Console.WriteLine("  " + string.Join(" ", values));
                }
            }
        }
    }
}

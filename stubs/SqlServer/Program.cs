// Stand-in for Microsoft SQL Server: serves TDS on 127.0.0.1 over a SQLite database file.
// Usage: mono SqlServer.exe <port> <database file> [SQL files to run at start ...]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: mono SqlServer.exe <port> <database file> [SQL files ...]");
                return 2;
            }
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                server.RunSqlFile(args[i]);
            }
            server.Start();
            Console.Error.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

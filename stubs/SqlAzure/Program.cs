// Stand-in for SQL Azure servers, run on this machine in place of *.database.windows.net: a TDS
// server on 127.0.0.1:1433 that keeps its databases in memory and runs the statements of the
// execution tool's SqlAzureAdapter, and the Import/Export service of the data center LOCAL-1 (the
// endpoint that the tool's App.config names) on localhost:14330. Every server name (its first
// label) has its own set of databases, master among them.
//
// Usage: SqlAzure.exe USER PASSWORD [SERVER/DATABASE:EDITION:MAXSIZEGB ...]
//   USER and PASSWORD are the one login that every server accepts.
using System;
using System.Threading;

namespace SqlAzure
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            for (int i = 2; i < args.Length; i++)
            {
                string[] parts = args[i].Split('/', ':');
                Databases.Create(parts[0], parts[1], parts[2], int.Parse(parts[3]), string.Format("Contents of {0}.", parts[1]));
            }

            new TdsServer(args[0], args[1]).Start(1433);
            new ImportExportService(args[0], args[1]).Start("http://localhost:14330/DACWebService.svc/");
            Console.WriteLine("SQL Azure stand-in listening on 127.0.0.1:1433 and localhost:14330.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

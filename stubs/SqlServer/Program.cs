// Stand-in for SQL Server for the Valbeto Reporting ETL's runs and tests. It is NOT SQL Server and runs no SQL.
// Usage: dotnet run --project stubs/SqlServer -- <port> <rules.json>
// Listens on 127.0.0.1:<port>, prints one line saying so, then the journal of every request; runs until killed / Ctrl+C.
using System;
using System.Globalization;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port))
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <port> <rules.json>");
                return 2;
            }
            Rules rules;
            try { rules = Rules.Load(args[1]); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SQL Server stand-in: cannot load rules " + args[1] + ": " + ex.Message);
                return 1;
            }
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            using (var server = new StandInServer(port, rules, Console.Out))
            {
                try { server.Start(); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SQL Server stand-in: cannot listen on 127.0.0.1:" + port + ": " + ex.Message);
                    return 1;
                }
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + " with rules " + args[1]);
                Console.Out.Flush();
                stop.Wait();
            }
            return 0;
        }
    }
}

using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valbeto.ReportingETL.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once in the test process on the port of the configuration, and the program as a user starts it.
    /// </summary>
    internal static class StandIn
    {
        private static readonly StringWriter _journal = new StringWriter();
        private static readonly TextWriter _writer = TextWriter.Synchronized(_journal);
        /// <summary>
        /// Started on first use, on the port of the target connection string.
        /// </summary>
        private static readonly Lazy<StandInServer> _server = new Lazy<StandInServer>(Start);

        public static string RepositoryRoot { get; } = FindRepositoryRoot();

        /// <summary>
        /// Assumes the program's build folder mirrors the tests' path with the project name
        /// swapped.
        /// </summary>
        public static string ProgramDirectory { get; } = AppContext.BaseDirectory.Replace("ReportingETL.Tests", "Valbeto.Reporting.ETL");

        /// <summary>
        /// Read anew on each access, so string edits made by one test never carry over.
        /// </summary>
        public static string DemoRules => File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "SqlServer", "demo-rules.json"));

        /// <summary>
        /// The demo rules with these rules before them.
        /// </summary>
        public static string DemoRulesWith(params string[] rules)
        {
            var demo = JsonNode.Parse(DemoRules);
            // Inserting in reverse at index 0 keeps the given order: rules A, B become A, B, then
            // the demo rules.
            foreach (var rule in rules.Reverse())
                demo["rules"].AsArray().Insert(0, JsonNode.Parse(rule));
            return demo.ToJsonString();
        }

        /// <summary>
        /// Answers from these rules from now on, with an empty journal.
        /// </summary>
        public static void Use(string rulesJson)
        {
            _server.Value.Rules = Rules.Parse(rulesJson);
            lock (_writer) _journal.GetStringBuilder().Clear();
        }

        public static string Journal
        {
            get { lock (_writer) return _journal.ToString(); }
        }

        /// <summary>
        /// Starts the program from its own build folder.
        /// </summary>
        public static Process StartProgram(params string[] args)
        {
            var directory = ProgramDirectory;
            // Shell execution is off because redirecting the output streams requires it.
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(Path.Combine(directory, "Valbeto.Reporting.ETL.dll"));
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Runs the program to its end.
        /// </summary>
        public static (int ExitCode, string Output) RunProgram(params string[] args)
        {
            using (var process = StartProgram(args))
            {
                // Draining standard error in the background while reading standard output keeps
                // either full pipe from blocking the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        private static StandInServer Start()
        {
            // The port is the text after the comma in the data source: "host,1433" gives 1433. The
            // server starts with no rules.
            var dataSource = new SqlConnectionStringBuilder(ReportingETLConfiguration.TargetConnectionString).DataSource;
            var server = new StandInServer(int.Parse(dataSource.Substring(dataSource.IndexOf(',') + 1)), Rules.Parse("{}"), _writer);
            server.Start();
            return server;
        }

        private static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until the solution file appears.
            while (!File.Exists(Path.Combine(directory.FullName, "Valbeto.Reporting.ETL.slnx")))
                directory = directory.Parent;
            return directory.FullName;
        }
    }
}

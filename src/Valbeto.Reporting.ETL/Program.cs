/*
 * Console entry point that parses the command line, sets up logging and runs ETL tasks. The static
 * constructor builds the Serilog logger before Main runs; Main prunes old log files, registers a
 * console control handler and hands the arguments to a CommandLineApplication whose commands call
 * Version, List, Test or Run. Run discovers task classes by reflection, filters them by the -t
 * names and passes them to a TaskRunner with a cancellation token that the control handler
 * cancels. Run returns 0, or -1 on cancellation, and Main returns -2 for any exception that
 * reaches it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Tasks;
using Serilog;
using Microsoft.Extensions.CommandLineUtils;
using Serilog.Core;
using Serilog.Events;
using System.Collections.Generic;
using Serilog.Formatting.Json;
using System.IO;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL
{
    internal class SimpleJsonFormatter : JsonFormatter
    {
        /// <summary>
        /// Passing true for renderMessage writes the rendered message into each JSON event, and the
        /// empty WriteMessageTemplate below drops the raw template, so file entries hold text
        /// rather than templates.
        /// </summary>
        public SimpleJsonFormatter() : base(null, true, null)
        {
        }

        [Obsolete]
        protected override void WriteMessageTemplate(string template, ref string delim, TextWriter output)
        {
         
        }
    }

    static class Program
    {
        private static CommandOption _verboseFlag = new CommandOption("-v|--verbose", CommandOptionType.NoValue);
        private static CommandOption _debugFlag = new CommandOption("-d|--debug", CommandOptionType.NoValue);
        private static readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Shared switch that the logger consults for every event, so InitialiseLogLevel can raise
        /// verbosity after the logger is built; it starts at Debug.
        /// </summary>
        private static readonly LoggingLevelSwitch _logLevel = new LoggingLevelSwitch(LogEventLevel.Debug);
        private static readonly ILogger _log;
        private static readonly string _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Logs\");
        /// <summary>
        /// Both retention limits come from the logFileSettings section through
        /// ReportingETLConfiguration and are 0 when a setting is missing or not an integer.
        /// </summary>
        private static readonly int _logFilesMaxToKeep;
        private static readonly int _logFilesDaysToKeep;

        [DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }
        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        static Program()
        {
            _logFilesMaxToKeep = ReportingETLConfiguration.GetLogFilesMaxToKeep();
            _logFilesDaysToKeep = ReportingETLConfiguration.GetLogFilesMaxDaysToKeep();

            var logFilename = Path.Combine(_logPath, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");

            _log = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(_logLevel)
                .Enrich.FromLogContext()
                .WriteTo.Console(LogEventLevel.Verbose, outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u4}] {Task} {Message:lj}{NewLine}{Exception}", theme: Serilog.Sinks.SystemConsole.Themes.SystemConsoleTheme.Literate)
                .WriteTo.File(new SimpleJsonFormatter(), logFilename)
                .CreateLogger();

            Log.Logger = _log;
        }

        static int Main(string[] args)
        {
            // The delegate is held in a local and kept alive in finally so the garbage collector
            // cannot reclaim it while native code may still call it.
            var handler = new HandlerRoutine(ConsoleCtrlCheck);

            try
            {
                CleanupLogFiles();

                SetConsoleCtrlHandler(handler, true);

                var application = InitialiseApplication();
                return application.Execute(args);
            }
            catch (Exception ex)
            {
                _log.Fatal(ex,"A fatal error occured");
                // Any exception escaping a command, including the configuration errors thrown by
                // Test, ends here and gives exit code -2.
                return -2;
            }
            finally
            {
                GC.KeepAlive(handler);
            }
        }

        private static CommandLineApplication InitialiseApplication()
        {
            var application = new CommandLineApplication(true)
            {
                Name = Process.GetCurrentProcess().ProcessName + ".exe",
                Description = "Valbeto Reporting ETL Processing",
            };
            application.Options.Add(_verboseFlag);
            application.Options.Add(_debugFlag);
            application.HelpOption("-?|-h|--help");

            application.Command("version", c =>
            {
                c.Description = "Provide version detail";
                c.OnExecute(() => Version());
            });

            application.Command("list", c =>
            {
                c.Description = "Lists available tasks";
                c.OnExecute(() => List());
            });
           
            application.Command("test", c =>
            {
                c.Description = "Tests connectivity to the community and reporting databases";
                c.OnExecute(() => Test());
            });

            // MultipleValue lets -t be repeated, e.g. -t DimActivityTypesTask -t
            // ResetFactUserActivitiesTask, and the values reach Run as a list that is empty when
            // the option is absent.
            var taskOption = application.Option("-t|--task", "Tasks to execute.  If not specified, all tasks are run", CommandOptionType.MultipleValue);

            application.OnExecute(() => Run(taskOption.Values));

            return application;
        }

        private static void InitialiseLogLevel()
        {
            // Called at the start of each command because option values exist only after parsing;
            // verbose wins when both flags are given, and with neither the switch keeps its
            // starting level.
            if (_verboseFlag.HasValue())
            {
                _logLevel.MinimumLevel = LogEventLevel.Verbose;
            }
            else if (_debugFlag.HasValue())
            {
                _logLevel.MinimumLevel = LogEventLevel.Debug;
            }
        }

        private static int Version()
        {
            InitialiseLogLevel();

            Console.WriteLine(typeof(Program).Assembly.GetName().Version);
            return 0;
        }

        private static int List()
        {
            InitialiseLogLevel();

            foreach (var t in LoadAvailableTasks().OrderBy(x => x.Name))
            {
                Console.WriteLine(t.Name);
            }
            return 0;
        }

        private static async Task<int> Run(List<string> tasks)
        {
            InitialiseLogLevel();

            // With no -t names every discovered task is passed; otherwise only tasks whose Name
            // equals one of the names, compared case-sensitively by List.Contains.
            var runner = new TaskRunner(LoadAvailableTasks().Where(x => !tasks.Any() || tasks.Contains(x.Name)));
            try
            {
                await runner.Run(_cancellationTokenSource.Token, tasks.Any()).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _log.Warning("Program canceled prematurely");
                return -1;
            }
            finally
            {
                // In finally so the summary prints on cancellation and on failure as well as on
                // success.
                ReportFinalStatus(runner.Status);
            }

            return 0;
        }

        private static void ReportFinalStatus(IReadOnlyList<TaskExecution> results)
        {
            var originalColor = Console.ForegroundColor;
            // Column width is the longest name among non-skipped results, with DefaultIfEmpty
            // giving 0 instead of throwing when none remain; a 20-character name gives a 20-wide
            // Name column and 20 dashes in the divider.
            var maxNameWidth = results.Where(x => x.Result != TaskResult.Skipped).Select(x => x.Name.Length).DefaultIfEmpty().Max();

            Console.WriteLine();
            Console.WriteLine("=================================");
            Console.WriteLine("        EXECUTION SUMMARY        ");
            Console.WriteLine("=================================");
            Console.WriteLine();

            int successCount = 0;
            int skippedCount = 0;
            int failCount = 0;

            Console.Write("Status ");
            Console.Write(" | ");
            Console.Write("Name".PadRight(maxNameWidth));
            Console.Write(" | ");
            Console.WriteLine("Duration");

            Console.Write("--------+-");
            for (int i = 0; i < maxNameWidth; i++)
            {
                Console.Write('-');
            }
            Console.WriteLine("-+-----------------");

            // Rows are printed in start order; skipped tasks are counted for the totals but get no
            // row, since continue jumps past the name and duration output.
            foreach (var result in results.OrderBy(x=>x.StartDateTime))
            {

                switch (result.Result)
                {
                    case TaskResult.Success:
                        successCount++;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.Write("Success");
                        break;
                    case TaskResult.Failed:
                        failCount++;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.Write("Fail   ");
                        break;
                    case TaskResult.Skipped:
                        skippedCount++;
                        // Skipping as we don't really want to report 
                        continue;
                }
                Console.ForegroundColor = originalColor;

                Console.Write(" | ");
                Console.Write(result.Name.PadRight(maxNameWidth));
                Console.Write(" | ");
                // The general short format omits zero days, so 65.5 seconds prints as 0:01:05.5.
                Console.Write(result.Duration.ToString("g"));
                Console.WriteLine();
            }

            Console.WriteLine();
            if (failCount> 0)
            {
                Console.WriteLine($"{failCount} tasks failed.");
            }

            if (successCount > 0)
            {
                Console.WriteLine($"{successCount} tasks completed successfully.");
            }

            if (skippedCount > 0)
            {
                Console.WriteLine($"{skippedCount} tasks were skipped. ");
            }

            Console.ForegroundColor = originalColor;
            Console.WriteLine();
        }

        private static int Test()
        {
            InitialiseLogLevel();

            // The source is checked first, so a bad source throws before the target is tried; each
            // check queries that database for an expected object, and the exception propagates to
            // Main.
            if(!ReportingETLConfiguration.IsSourceConnectionStringValid)
            {
                throw new System.Configuration.ConfigurationErrorsException("The SiteSqlServer connection string is not valid.");
            }

            if (!ReportingETLConfiguration.IsTargetConnectionStringValid)
            {
                throw new System.Configuration.ConfigurationErrorsException("The Reporting connection string is not valid.");
            }

            return 0;
        }

        private static IReadOnlyCollection<ReportingTask> LoadAvailableTasks()
        {
            // Only public, concrete classes deriving from ReportingTask with a public
            // parameterless constructor are instantiated, so declaring such a class in this
            // assembly is enough to make it a task; each call creates fresh instances.
            return typeof(Program).Assembly
                                  .DefinedTypes
                                  .Where(t => typeof(ReportingTask).IsAssignableFrom(t) && t.IsPublic && t.IsClass && !t.IsAbstract && t.DeclaredConstructors.Any(x => x.IsPublic && x.GetParameters().Length == 0))
                                  .Select(t => (ReportingTask)Activator.CreateInstance(t))
                                  .ToArray();
        }

        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _log.Information("Cancellation requested");
                _cancellationTokenSource.Cancel();
            }

            // give am opportunity to fimish up but don't await indefinitely
            if (ctrlType == CtrlTypes.CTRL_CLOSE_EVENT)
            {
                // On a close event the process ends once this handler returns, so the five-second
                // sleep gives running tasks time to observe cancellation.
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }

            // Returning true marks the event handled, so Ctrl+C or Ctrl+Break does not terminate
            // the process and cancellation runs its course instead.
            return true;
        }

        private static void CleanupLogFiles()
        {
            // Clean up files on count
            var directoryInfo = new DirectoryInfo(_logPath);
            // Keeps the newest _logFilesMaxToKeep files by last write time and deletes the rest;
            // with a limit of 10 and 12 files the two oldest go, and a limit of 0 selects every
            // file.
            var logFiles = directoryInfo.GetFiles().OrderByDescending(f => f.LastWriteTime).Skip(_logFilesMaxToKeep);
            foreach (var logFile in logFiles)
            {
                logFile.Delete();
            }

            // Clean up files on days
            var cutoffDate = DateTime.Now.AddDays(_logFilesDaysToKeep * -1);
            // The folder is listed again after the count pass; with a 30-day setting anything last
            // written more than 30 days before now is deleted.
            var filesOnDays = directoryInfo.GetFiles().Where(f => f.LastWriteTime < cutoffDate);
            foreach (var fileToDelete in filesOnDays)
            {
                fileToDelete.Delete();
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Valbeto.ReportingETL.Tests
{
    /// <summary>
    /// The program's jobs, run as a user runs them, against the SQL Server stand-in.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void HelpShowsTheOptionsAndTheCommands()
        {
            // Output joins standard output and standard error, so the check holds wherever the
            // help text is written.
            var (exitCode, output) = StandIn.RunProgram("--help");

            Assert.Equal(0, exitCode);
            foreach (var expected in new[] { "-v|--verbose", "-d|--debug", "-t|--task", "list", "test", "version" })
                Assert.Contains(expected, output);
        }

        [Fact]
        public void VersionPrintsTheAssemblyVersion()
        {
            var (exitCode, output) = StandIn.RunProgram("version");

            Assert.Equal(0, exitCode);
            // The printed version must equal that of the assembly holding
            // ReportingETLConfiguration.
            Assert.Equal(typeof(ReportingETLConfiguration).Assembly.GetName().Version.ToString(), output.Trim());
        }

        [Fact]
        public void ListPrintsEveryTaskSorted()
        {
            var lines = StandIn.RunProgram("list").Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // One line per task, 373 in all, already in sorted order.
            Assert.Equal(373, lines.Length);
            Assert.Equal(lines.OrderBy(x => x), lines);
            Assert.Contains("StageActivityTypesTask", lines);
        }

        [Fact]
        public void TestSucceedsOnlyWhenBothDatabasesAnswerTheirCheck()
        {
            StandIn.Use(StandIn.DemoRules);
            // With the demo rules both database checks pass and the exit code is 0.
            Assert.Equal(0, StandIn.RunProgram("test").ExitCode);

            // Renaming one procedure in the rules makes the site database check fail; the program
            // must name the bad connection string and exit with 254.
            StandIn.Use(StandIn.DemoRules.Replace("ta_Staging_FactContentView_Get", "not_the_community_database"));
            var (exitCode, output) = StandIn.RunProgram("test");

            Assert.Equal(254, exitCode);
            Assert.Contains("The SiteSqlServer connection string is not valid.", output);
        }

        [Fact]
        public void AFullRunExecutesEveryTaskFromBatchStartToBatchEnd()
        {
            StandIn.Use(StandIn.DemoRules);

            // No arguments runs every task.
            var (exitCode, output) = StandIn.RunProgram();
            var journal = StandIn.Journal;

            Assert.Equal(0, exitCode);
            Assert.Contains("373 tasks completed successfully.", output);
            Assert.DoesNotContain("tasks failed", output);
            Assert.DoesNotContain("tasks were skipped", output);
            Assert.Contains("INSERT INTO dbo.ReportingBatch", journal);
            // The batch row starts from the row version control value of the demo rules, and blog
            // rows are bulk copied into staging.
            Assert.Contains("@StartRowVersionId = 0x00000000000003E8", journal);
            Assert.Contains("BULK INSERT StagingBlogs", journal);
            Assert.Contains("'Release notes'", journal.Substring(journal.IndexOf("BULK INSERT StagingBlogs")));
            // The applications dimension calls its procedure once for each of the two staged rows.
            Assert.Equal(2, journal.Split("EXEC DimApplication_InsertFromStagingApplications").Length - 1);
            // The control values must be written back, and only after that is the batch ended.
            var controlValues = journal.LastIndexOf("ControlName = 'RowVersionControl', ControlValue = '0x00000000000007D0'");
            Assert.True(controlValues > 0);
            Assert.True(journal.LastIndexOf("SET EndDateUtc = @EndDateUtc") > controlValues);
        }

        [Fact]
        public void ASelectedRunExecutesOnlyTheNamedTasksInTheirOrder()
        {
            StandIn.Use(StandIn.DemoRules);

            // Tasks named out of dependency order still start in dependency order, and unselected
            // tasks such as the batch and blog staging do not run.
            var (exitCode, output) = StandIn.RunProgram("-t", "DimApplicationsTask", "-t", "StageApplicationsTask", "-t", "StageDifferencesApplicationsTask");

            Assert.Equal(0, exitCode);
            Assert.Contains("3 tasks completed successfully.", output);
            Assert.True(output.IndexOf("Starting StageApplicationsTask task") < output.IndexOf("Starting StageDifferencesApplicationsTask task"));
            Assert.True(output.IndexOf("Starting StageDifferencesApplicationsTask task") < output.IndexOf("Starting DimApplicationsTask task"));
            Assert.DoesNotContain("ReportingBatch", StandIn.Journal);
            Assert.DoesNotContain("StagingBlogs", StandIn.Journal);

            (exitCode, output) = StandIn.RunProgram("-t", "NoSuchTask");

            // An unknown task name is not an error: the summary prints but no task completes.
            Assert.Equal(0, exitCode);
            Assert.Contains("EXECUTION SUMMARY", output);
            Assert.DoesNotContain("tasks completed", output);
        }

        [Fact]
        public void AFailedBatchStartSkipsEveryOtherTaskOnce()
        {
            // The only rule fails any statement mentioning ReportingDateTimeOffset, so the batch
            // start fails and each of the other 372 tasks is reported skipped once, 373 in all.
            StandIn.Use(@"{ ""rules"": [ { ""match"": ""ReportingDateTimeOffset"", ""error"": { ""number"": 50000, ""message"": ""The batch cannot start."" } } ] }");

            var output = StandIn.RunProgram().Output;

            Assert.Contains("The batch cannot start.", output);
            Assert.Contains("1 tasks failed.", output);
            Assert.Contains("372 tasks were skipped.", output);
        }

        [Fact]
        public void VerboseLogsTheSqlOfEachQueryAndTheDefaultLevelDoesNot()
        {
            StandIn.Use(StandIn.DemoRules);
            // Part of the SQL text of the blog staging query.
            const string sql = "FROM dbo.te_Blog_Blogs b";

            // At the default level the query name is logged but not its SQL, on the console and in
            // the newest log file; -v adds the SQL to both.
            var standard = StandIn.RunProgram("-t", "StageBlogsTask").Output;
            Assert.Contains("StageBlogsTask-PopulateQuery", standard);
            Assert.DoesNotContain(sql, standard);
            Assert.DoesNotContain(sql, NewestLogFile());

            var verbose = StandIn.RunProgram("-v", "-t", "StageBlogsTask").Output;
            Assert.Contains(sql, verbose);
            Assert.Contains(sql, NewestLogFile());
        }

        [Fact]
        public void OldLogFilesAreRemovedByCountAndAge()
        {
            // Empties the program's log folder, then adds one file older than 30 days and 40
            // recent ones a minute apart, recent-0 the newest.
            var logs = Path.Combine(StandIn.ProgramDirectory, @"Logs\");
            foreach (var file in Directory.GetFiles(logs)) File.Delete(file);
            var expired = Path.Combine(logs, "expired.log");
            File.WriteAllText(expired, "{}");
            File.SetLastWriteTime(expired, DateTime.Now.AddDays(-31));
            for (var i = 0; i < 40; i++)
            {
                var file = Path.Combine(logs, $"recent-{i}.log");
                File.WriteAllText(file, "{}");
                File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-i));
            }

            // The count limit leaves 30 files, keeping the newest and dropping the oldest.
            StandIn.RunProgram("version");
            Assert.Equal(30, Directory.GetFiles(logs).Length);
            Assert.True(File.Exists(Path.Combine(logs, "recent-0.log")));
            Assert.False(File.Exists(Path.Combine(logs, "recent-39.log")));

            // With three files left the count limit is not reached, so removing the re-added old
            // file shows that age alone deletes it.
            foreach (var file in Directory.GetFiles(logs).Skip(3)) File.Delete(file);
            File.WriteAllText(expired, "{}");
            File.SetLastWriteTime(expired, DateTime.Now.AddDays(-31));

            StandIn.RunProgram("version");
            Assert.False(File.Exists(expired));
        }

        [Fact]
        public void CtrlCCancelsTheRunBeforeTheNextTasksStart()
        {
            StandIn.Use(StandIn.DemoRules);

            using (var process = StandIn.StartProgram())
            {
                // Standard error is read in the background while standard output is read here, so
                // neither full pipe can stall the program.
                var error = process.StandardError.ReadToEndAsync();
                // Waits until the first task starts before interrupting.
                while (!process.StandardOutput.ReadLine().Contains("Starting BatchStartTask task")) { }
                // Sends SIGINT, the signal Ctrl+C raises, through the kill command.
                using (var kill = System.Diagnostics.Process.Start("kill", $"-INT {process.Id}")) kill.WaitForExit();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();

                // A canceled run exits with 255, and no task starts after the cancellation
                // message.
                Assert.Equal(255, process.ExitCode);
                var afterCancellation = output.Substring(output.IndexOf("Cancellation requested"));
                Assert.Contains("Program canceled prematurely", afterCancellation);
                Assert.DoesNotMatch(@"Starting \w+ task", afterCancellation);
            }
        }

        /// <summary>
        /// Reads the log file with the latest write time.
        /// </summary>
        private static string NewestLogFile()
        {
            var newest = new DirectoryInfo(Path.Combine(StandIn.ProgramDirectory, @"Logs\")).GetFiles().OrderByDescending(f => f.LastWriteTime).First();
            return File.ReadAllText(newest.FullName);
        }
    }
}

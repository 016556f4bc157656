/*
 * Runs the batch, staging, data-load and fact-summary code against scripted SQL responses. Each
 * test installs a rule set with StandIn.Use, sometimes edited by string replacement or extended
 * with one extra rule. It then runs a batch, task or data load and checks both the resulting
 * values and the SQL text collected in StandIn.Journal. Statement order is tested by comparing
 * where substrings first appear in the journal. The tasks report through the object that
 * Batch.Instance() returns, which is why the reset test calls CreateBatch before running its task.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;
using Valbeto.ReportingETL.Tasks;
using Xunit;

namespace Valbeto.ReportingETL.Tests
{
    /// <summary>
    /// The rules that the data jobs rest on: the batch, staging, data loads and fact summaries.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// Both source loads use this query, which renames NodeId to ApplicationId.
        /// </summary>
        private const string BlogsQuery = "SELECT b.NodeId AS ApplicationId FROM dbo.te_Blog_Blogs b";

        /// <summary>
        /// Shows that CreateBatch turns each control row into a typed batch property and that
        /// CloseBatch writes the high watermarks back and ends the batch by its id.
        /// </summary>
        [Fact]
        public async Task CreateBatchReadsTheControlValuesAndCloseBatchWritesThemBack()
        {
            // Renaming one expected control to an unknown name must make CreateBatch throw, so an
            // unrecognised control name fails the batch instead of being skipped.
            StandIn.Use(StandIn.DemoRules.Replace("\"IndexPlanUserActivity\"", "\"NotAControl\""));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Batch.Instance().CreateBatch());

            // A null control value must become an empty byte array rather than a null property, as
            // the Assert.Empty check below requires.
            StandIn.Use(StandIn.DemoRules.Replace("[\"ArticleCollectionRowVersionControl\", \"0x0000000000000400\"]", "[\"ArticleCollectionRowVersionControl\", null]"));
            var batch = Batch.Instance();
            await batch.CreateBatch();

            Assert.Equal(42, batch.BatchId);
            Assert.Equal(-5, batch.DateTimeOffSet);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x07, 0xD0 }, batch.MaxRowVersionControl);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x03, 0xE8 }, batch.BlogRowVersionControl);
            Assert.Equal(new DateTime(2026, 12, 10, 6, 0, 0), batch.MaxLastUpdatedDateUtcControl);
            Assert.Empty(batch.ArticleCollectionRowVersionControl);

            await batch.CloseBatch();
            var journal = StandIn.Journal;

            // The row version is written back as a 0x-prefixed, sixteen-digit hex string that
            // matches the bytes checked above.
            Assert.Contains("ControlName = 'RowVersionControl', ControlValue = '0x00000000000007D0'", journal);
            // The date is compared through the DateTime's own default string form, so this check
            // follows the current culture.
            Assert.Contains($"ControlName = 'LastUpdatedDateUtcControl', ControlValue = '{batch.MaxLastUpdatedDateUtcControl}'", journal);
            // Searching only after the EndDateUtc update ties the batch id to the closing
            // statement and not to an earlier one.
            Assert.Contains("@BatchId = 42", journal.Substring(journal.IndexOf("SET EndDateUtc = @EndDateUtc")));
        }

        /// <summary>
        /// The extra rule answers the watermark query with one control row, and the task must store
        /// its value in the batch field named in that row.
        /// </summary>
        [Fact]
        public async Task StageTaskStagesTheRowsAndSetsTheHighWatermarkOnTheBatchFieldTheQueryNames()
        {
            StandIn.Use(StandIn.DemoRulesWith(@"{ ""match"": ""SELECT 'BlogMaxRowVersionControl'"", ""results"": [ { ""columns"": [ { ""name"": ""ControlName"", ""type"": ""nvarchar(50)"" }, { ""name"": ""ControlValue"", ""type"": ""nvarchar(50)"" } ], ""rows"": [ [ ""BlogMaxRowVersionControl"", ""0x00000000000003F8"" ] ] } ] }"));

            await new StageBlogsTask().Execute(CancellationToken.None);
            var journal = StandIn.Journal;

            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x03, 0xF8 }, Batch.Instance().BlogMaxRowVersionControl);
            var truncate = journal.IndexOf("TRUNCATE TABLE dbo.StagingBlogs");
            var bulk = journal.IndexOf("BULK INSERT StagingBlogs");
            var index = journal.IndexOf("CREATE UNIQUE CLUSTERED INDEX");
            // Staging must drop the index, truncate, bulk insert and then rebuild the unique
            // index, in that order.
            Assert.True(journal.IndexOf("DROP INDEX") < truncate && truncate < bulk && bulk < index);
            // With no index error, the duplicate cleanup never runs.
            Assert.DoesNotContain("DELETE dups", journal);
        }

        /// <summary>
        /// Every index build fails with error 1505, so the task cleans duplicates exactly once,
        /// retries, and lets the second failure propagate.
        /// </summary>
        [Fact]
        public async Task StageTaskCleansDuplicateKeysOnceAndTriesTheIndexAgain()
        {
            StandIn.Use(StandIn.DemoRulesWith(@"{ ""match"": ""CREATE UNIQUE CLUSTERED INDEX"", ""error"": { ""number"": 1505, ""message"": ""The CREATE UNIQUE INDEX statement terminated because a duplicate key was found."" } }"));

            var exception = await Assert.ThrowsAsync<SqlException>(() => new StageBlogsTask().Execute(CancellationToken.None));
            var journal = StandIn.Journal;

            Assert.Equal(1505, exception.Number);
            var statements = journal.Split('\n').Where(l => l.Contains("CREATE UNIQUE CLUSTERED INDEX") || l.Contains("DELETE dups")).Select(l => l.Contains("DELETE") ? "clean" : "index");
            Assert.Equal(new[] { "index", "clean", "index" }, statements);
            // Duplicates are found per ApplicationId.
            Assert.Contains("PARTITION BY ApplicationId", journal);
        }

        /// <summary>
        /// A load with no procedure bulk copies the query's rows into the named table.
        /// </summary>
        [Fact]
        public async Task ExecuteDataLoadBulkCopiesTheRowsIntoTheDestination()
        {
            StandIn.Use(StandIn.DemoRules);
            var provider = new SqlDataProvider();

            var load = new DataLoad(new Query("Blogs", BlogsQuery), "StagingBlogs", ReportingETLConfiguration.SourceConnectionString, ReportingETLConfiguration.TargetConnectionString);
            await provider.ExecuteDataLoad(load);

            // The demo rules give the blogs query two rows, and both arrive.
            Assert.Equal(2, load.TotalRowsInserted);
            Assert.Contains("'Engineering blog'", StandIn.Journal);

            // An unknown destination table makes SQL Server report error 208, which
            // ExecuteDataLoad wraps in an InvalidOperationException.
            var unknown = new DataLoad(new Query("Blogs", BlogsQuery), "StagingNothing", ReportingETLConfiguration.SourceConnectionString, ReportingETLConfiguration.TargetConnectionString);
            var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ExecuteDataLoad(unknown));
            Assert.Equal(208, ((SqlException)exception.InnerException).Number);

            // Reinstalling the rules here keeps text from the earlier loads out of the journal
            // check below.
            StandIn.Use(StandIn.DemoRules);
            var empty = new DataLoad(new Query("Nothing", "SELECT 1 AS Id WHERE 1 = 0"), "StagingBlogs", ReportingETLConfiguration.SourceConnectionString, ReportingETLConfiguration.TargetConnectionString);
            await provider.ExecuteDataLoad(empty);

            Assert.Equal(0, empty.TotalRowsInserted);
            // An empty result never names the destination, so nothing is copied.
            Assert.DoesNotContain("StagingBlogs", StandIn.Journal);
        }

        /// <summary>
        /// A load that names a procedure executes it once for each source row, counting failures
        /// instead of throwing.
        /// </summary>
        [Fact]
        public async Task ExecuteDataLoadCallsTheProcedureOnceARowAndCountsTheRowsThatFail()
        {
            // Only the call with ApplicationId 102 fails, with primary-key error 2627.
            StandIn.Use(StandIn.DemoRulesWith(@"{ ""match"": ""DimApplication_InsertFromStagingApplications"", ""parameters"": ""@ApplicationId = 102"", ""error"": { ""number"": 2627, ""message"": ""Violation of PRIMARY KEY constraint."" } }"));
            var applications = new Query("Applications", "SELECT * FROM dbo.StagingApplications staging LEFT OUTER JOIN dbo.DimApplicationType dat ON 1 = 1");
            var load = new DataLoad(applications, "DimApplication", ReportingETLConfiguration.TargetConnectionString, ReportingETLConfiguration.TargetConnectionString, "DimApplication_InsertFromStagingApplications");

            await new SqlDataProvider().ExecuteDataLoad(load);
            var journal = StandIn.Journal;

            Assert.Equal(1, load.TotalRowsInserted);
            Assert.Equal(1, load.TotalRowsWithErrors);
            // Two EXEC statements means one call for each of the two rows, including the one that
            // fails.
            Assert.Equal(2, journal.Split("EXEC DimApplication_InsertFromStagingApplications").Length - 1);
            // The row's column values are passed as named parameters.
            Assert.Contains("@Name = 'Engineering blog'", journal);
        }

        /// <summary>
        /// The table, constraint scripts and synonym target all come from the task's output
        /// parameters in the demo rules.
        /// </summary>
        [Fact]
        public async Task FactSummaryTaskWorksOnTheTablesAndScriptsThatItsOutputParametersName()
        {
            StandIn.Use(StandIn.DemoRules);

            await new FactBlogsTask().Execute(CancellationToken.None);
            var journal = StandIn.Journal;

            Assert.Contains("TRUNCATE TABLE [FactSummaryB]", journal);
            Assert.Contains("SQL: ALTER TABLE dbo.FactSummaryB DROP CONSTRAINT PK_FactSummaryB", journal);
            Assert.Contains("SQL: ALTER TABLE dbo.FactSummaryB ADD CONSTRAINT PK_FactSummaryB", journal);
            // The last synonym statement must point at FactSummaryA, the table not truncated.
            Assert.Contains("@CurrentTable = 'FactSummaryA'", journal.Substring(journal.LastIndexOf("@CurrentSynonym")));
        }

        /// <summary>
        /// The reset truncates only when its own row version control is zero, whatever the other
        /// controls hold.
        /// </summary>
        [Fact]
        public async Task ResetFactSummaryTaskTruncatesItsTablesOnlyWhileItsOwnControlIsUnset()
        {
            // Both runs share this earliest LastUpdatedDateUtcControl, so the date alone does not
            // decide the truncate.
            var firstBatch = StandIn.DemoRules.Replace("[\"LastUpdatedDateUtcControl\", \"2026-12-09 06:00:00.000\"]", "[\"LastUpdatedDateUtcControl\", \"1900-01-01 00:00:00.000\"]");
            StandIn.Use(firstBatch.Replace("[\"ForumThreadRowVersionControl\", \"0x0000000000000400\"]", "[\"ForumThreadRowVersionControl\", \"0x0000000000000000\"]"));
            await Batch.Instance().CreateBatch();
            await new ResetFactForumThreadsTask().Execute(CancellationToken.None);

            Assert.Contains("TRUNCATE TABLE dbo.FactForumThreadA;", StandIn.Journal);

            // Zeroing a different task's control while the forum thread control keeps its value
            // must leave FactForumThreadA untouched.
            StandIn.Use(firstBatch.Replace("[\"BlogPostRowVersionControl\", \"0x0000000000000400\"]", "[\"BlogPostRowVersionControl\", \"0x0000000000000000\"]"));
            await Batch.Instance().CreateBatch();
            await new ResetFactForumThreadsTask().Execute(CancellationToken.None);

            Assert.DoesNotContain("FactForumThreadA", StandIn.Journal);
        }
    }
}

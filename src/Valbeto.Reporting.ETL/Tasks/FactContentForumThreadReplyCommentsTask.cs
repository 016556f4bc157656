/*
 * Loads and refreshes FactContent rows for forum thread reply comments. PopulateStagingNewQuerySql
 * resolves dimension keys for staged comments that have a DimContent row but no FactContent row.
 * PopulateQuerySql then reads the error-free rows of
 * StagingNew_FactContentForumThreadReplyComments in ContentKey order, and UpdateQuerySql rewrites
 * changed facts from the differences table. The two queries that look up dates take Parameters,
 * which must supply @DateTimeOffSet. Controls hands on the comment row-version watermark read from
 * the shared Batch instance.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContentForumThreadReplyCommentsTask : FactTask
    {
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContentForumThreadReplyComments)
            BEGIN
                UPDATE dbo.FactContent
                SET ContainerKey                =    differences.ContainerKey,
                    ApplicationKey              =    differences.ApplicationKey,
                    CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ContentForumThreadReplyComments differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContentKey = FactContent.ContentKey
            END";

        /// <summary>
        /// The inner join skips comments that are not yet in DimContent, so the Dim task must have
        /// inserted them first. An unmatched application, container or user gives key 0, with users
        /// matched on MembershipId rather than a user id. NOT EXISTS limits the result to content
        /// that has no FactContent row.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  content.ContentKey,
                    ISNULL(da.ApplicationKey, 0) AS ApplicationKey,
                    ISNULL(container.ContainerKey, 0) AS ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingForumThreadReplyComments staging
            INNER JOIN dbo.DimContent content ON staging.ContentId = content.ContentId
            LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContent
                     WHERE content.ContentKey = ContentKey)";

        /// <summary>
        /// Rows flagged with HasError are left out, and the rest come back ordered by ContentKey.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContentForumThreadReplyComments staging
            WHERE HasError = 0
            ORDER BY ContentKey";

        /// <summary>
        /// Initializes a new instance of the <see cref="FactContentForumThreadReplyCommentsTask"/> class.
        /// </summary>
        public FactContentForumThreadReplyCommentsTask()
            : base(new Data.SqlDataProvider())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FactContentForumThreadReplyCommentsTask"/> class.
        /// </summary>
        /// <param name="dataProvider">The data provider.</param>
        public FactContentForumThreadReplyCommentsTask(Data.SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn => new string[] { "PostDimTask", "PreFactTask" };

        /// <inheritdoc />
        protected override string[] StagingNewKeyColumns => new string[] { "ContentKey" };

        /// <inheritdoc />
        protected override string DestinationTable => "FactContent";

        /// <inheritdoc />
        protected override string StagingNewTable => "StagingNew_FactContentForumThreadReplyComments";

        /// <inheritdoc />
        protected override Data.Query UpdateQuery => new Data.Query($"{Name}-UpdateQuery", UpdateQuerySql, Parameters);

        /// <inheritdoc />
        protected override Data.Query PopulateStagingNewQuery => new Data.Query($"{Name}-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        /// <inheritdoc />
        protected override Data.Query PopulateQuery => new Data.Query($"{Name}-PopulateQuery", PopulateQuerySql);

        /// <inheritdoc />
        protected override string Procedure => "dbo.FactContent_InsertFromStagingNew_FactContentForumThreadReplyComments";

        /// <inheritdoc />
        protected override List<Data.BatchControl> Controls => GetBatchControl();

        /// <summary>
        /// Returns one control named ForumThreadReplyCommentRowVersionControl. The max row version
        /// is used unless it is null or empty; in that case the plain row version is used, and that
        /// fallback must not be null. BitConverter.ToString gives dash-separated hex pairs, so
        /// bytes 01 and AB become "01-AB". Removing the dashes and prefixing 0x then gives the
        /// literal "0x01AB".
        /// </summary>
        private List<Data.BatchControl> GetBatchControl()
        {
            var batch = Data.Batch.Instance();

            return new List<Data.BatchControl> { new Data.BatchControl()
            {
                ControlName = "ForumThreadReplyCommentRowVersionControl",
                ControlValue = "0x" + System.BitConverter.ToString(batch.ForumThreadReplyCommentMaxRowVersionControl == null || batch.ForumThreadReplyCommentMaxRowVersionControl.Length == 0 ? batch.ForumThreadReplyCommentRowVersionControl : batch.ForumThreadReplyCommentMaxRowVersionControl).Replace("-", "")
            } };
        }
    }
}

/*
 * Loads helpfulness ratings into FactHelpfulness the same way articles are loaded. Changed rows
 * come from StagingDifferences_Helpfulness and overwrite existing facts by HelpfulnessKey. Ratings
 * not yet in the fact table are staged into StagingNew_FactHelpfulness and read back for the
 * insert procedure. The source HelpfulnessId is used directly as HelpfulnessKey, so no key lookup
 * is needed. Unlike the article task, this one also returns a batch control holding a row-version
 * value as a hex string.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactHelpfulnessTask : FactTask
    {
        /// <summary>
        /// Runs only when differences exist. ContentKey is not in the SET list, so an existing fact
        /// keeps its content link. Date and time keys use the same lookup and fallback as the
        /// staging query.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 
                        FROM dbo.StagingDifferences_Helpfulness)
            BEGIN
                UPDATE  dbo.FactHelpfulness
                SET     IsHelpful                     =       differences.IsHelpful,
                        CreatedDateUtc                =       differences.CreatedDateUtc,
                        CreatedDateKey                =       ISNULL(dd.DateKey,19000101),
                        CreatedTimeOfDayKey           =       CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END,
                        CreatedUserKey                =       differences.CreatedUserKey,
                        IsResolved                    =       differences.IsResolved,
                        IsIgnored                     =       differences.IsIgnored
                FROM    dbo.StagingDifferences_Helpfulness  differences                
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE   differences.HelpfulnessKey   =       FactHelpfulness.HelpfulnessKey
            END";

        /// <summary>
        /// Ratings whose content is missing from DimContent are dropped by the inner join, and an
        /// unmatched user gives CreatedUserKey 0. NOT EXISTS keeps only HelpfulnessIds not yet in
        /// FactHelpfulness.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  staging.HelpfulnessId       AS HelpfulnessKey,
                    dc.ContentKey               AS ContentKey,
                    staging.CreatedDateUtc      AS CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE 
                        WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0)
                    END                        AS CreatedTimeOfDayKey,
                    ISNULL(du.UserKey,0)       AS CreatedUserKey,
                    IsHelpful,
                    IsResolved,
                    IsIgnored
            FROM    dbo.StagingHelpfulness     staging
            INNER JOIN dbo.DimContent dc ON staging.ContentId = dc.ContentId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            LEFT OUTER JOIN dbo.DimUser du ON staging.UserId = du.MembershipId
            WHERE NOT EXISTS
                    (SELECT 1 
                     FROM dbo.FactHelpfulness fh
                     WHERE staging.HelpfulnessId = fh.HelpfulnessKey)";

        /// <summary>
        /// Reads back error-free staged rows in HelpfulnessKey order.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  HelpfulnessKey,
                    ContentKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey,
                    CreatedUserKey,
                    IsHelpful,
                    IsResolved,
                    IsIgnored
            FROM    dbo.StagingNew_FactHelpfulness staging
            WHERE HasError = 0
            ORDER BY HelpfulnessKey";

        public FactHelpfulnessTask()
            : base(new SqlDataProvider())
        {
        }

        public FactHelpfulnessTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// StageDifferencesHelpfulnessTask is listed because the update query reads
        /// StagingDifferences_Helpfulness, the table that task names as its destination.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask", "StageDifferencesHelpfulnessTask" };

        protected override string[] StagingNewKeyColumns => new[] { "HelpfulnessKey" };

        protected override string DestinationTable => "FactHelpfulness";

        protected override string StagingNewTable => "StagingNew_FactHelpfulness";

        protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Query PopulateStagingNewQuery => new Query(Name + "-PopulateStagingNewQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactHelpfulness_InsertFromStagingNew_FactHelpfulness";

        protected override List<BatchControl> Controls => GetBatchControl();

        /// <summary>
        /// Uses HelpfulnessMaxRowVersionControl when it holds at least one byte, and otherwise
        /// falls back to HelpfulnessRowVersionControl.
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            var batch = Batch.Instance();

            return new List<BatchControl>
            {
                new BatchControl
                {
                    // BitConverter.ToString gives dash-separated pairs, so bytes 00 1A FF become
                    // 00-1A-FF. Removing the dashes gives 001AFF, and the prefix makes 0x001AFF.
                    ControlName = "HelpfulnessRowVersionControl",
                    ControlValue = "0x" + BitConverter.ToString(batch.HelpfulnessMaxRowVersionControl == null || batch.HelpfulnessMaxRowVersionControl.Length == 0 ? batch.HelpfulnessRowVersionControl : batch.HelpfulnessMaxRowVersionControl).Replace("-", "")
                }
            };
        }
    }
}

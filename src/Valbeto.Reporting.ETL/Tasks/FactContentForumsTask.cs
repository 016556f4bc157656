/*
 * Loads forum applications into FactContent, keyed by the ContentKey of each forum's DimContent
 * row. New forums are resolved from StagingForums into StagingNew_FactContentForums and read back,
 * without error rows, in ContentKey order. Existing fact rows are updated from
 * StagingDifferences_ContentForums, which StageDifferencesContentForumsTask fills. The task also
 * reports a forum row-version control value taken from Batch.Instance().
 */
using System;
using System.Collections.Generic;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactContentForumsTask : FactTask
    {
        #region StagingNew - Update - Query
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContentForums)
            BEGIN
                UPDATE dbo.FactContent
                SET ContainerKey                =    differences.ContainerKey,
                    ApplicationKey              =    differences.ApplicationKey,
                    CreatedUserKey              =    differences.CreatedUserKey,
                    CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_ContentForums differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.ContentKey = FactContent.ContentKey
            END";
        #endregion

        #region StagingNew Populate Key - Query
        /// <summary>
        /// Only the DimContent join is INNER, so a forum must already exist as content. Missing
        /// application, container or user matches give key 0. A missing DimDate match gives date
        /// key 19000101 and time key 0. Forums whose ContentKey already has a FactContent row are
        /// left out.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  content.ContentKey,
                    ISNULL(da.ApplicationKey, 0) AS ApplicationKey,
                    ISNULL(container.ContainerKey, 0) AS ContainerKey,
                    ISNULL(du.UserKey, 0) AS CreatedUserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingForums staging
            INNER JOIN dbo.DimContent content ON staging.ApplicationId = content.ContentId
            LEFT OUTER JOIN dbo.DimApplication da ON staging.ApplicationId = da.ApplicationId
            LEFT OUTER JOIN dbo.DimContainer container ON staging.ContainerId = container.ContainerId
            LEFT OUTER JOIN dbo.DimUser du ON staging.CreatedUserId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactContent
                     WHERE content.ContentKey = ContentKey)";
        #endregion

        #region Populate - Query
        /// <summary>
        /// Rows flagged with HasError are skipped.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentKey,
                    ApplicationKey,
                    ContainerKey,
                    CreatedUserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactContentForums staging
            WHERE HasError = 0
            ORDER BY ContentKey";
        #endregion

        #region Constructors
        public FactContentForumsTask() : base(new Data.SqlDataProvider())
        {
        }

        public FactContentForumsTask(Data.SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        #endregion

        public override IReadOnlyCollection<string> DependsOn => new[] { "PostDimTask", "PreFactTask" };

        #region Properties
        protected override string[] StagingNewKeyColumns => new string[] { "ContentKey" };

        protected override string DestinationTable => "FactContent";
        protected override string StagingNewTable => "StagingNew_FactContentForums";

        protected override Valbeto.ReportingETL.Data.Query UpdateQuery =>
                new Valbeto.ReportingETL.Data.Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);

        protected override Valbeto.ReportingETL.Data.Query PopulateStagingNewQuery =>
            new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters);

        protected override Valbeto.ReportingETL.Data.Query PopulateQuery =>
          new Valbeto.ReportingETL.Data.Query(Name + "-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "dbo.FactContent_InsertFromStagingNew_FactContentForums";

        /// <summary>
        /// Built again on each read from the values Batch.Instance() holds at that moment.
        /// </summary>
        protected override List<Valbeto.ReportingETL.Data.BatchControl> Controls => GetBatchControl();
        #endregion

        #region FactContentForums - Methods
        /// <summary>
        /// Produces one control named ForumRowVersionControl, holding the hex text of
        /// ForumMaxRowVersionControl, or of ForumRowVersionControl when the max value is null or
        /// empty. BitConverter.ToString writes dash-separated hex pairs, so removing the dashes and
        /// prefixing 0x gives a SQL binary literal: bytes 00 00 00 00 00 01 2A FF become
        /// 0x0000000000012AFF. The fallback array must not be null, since BitConverter.ToString
        /// throws on null.
        /// </summary>
        private List<Valbeto.ReportingETL.Data.BatchControl> GetBatchControl()
        {
            var batch = Valbeto.ReportingETL.Data.Batch.Instance();
            return new List<Valbeto.ReportingETL.Data.BatchControl>
                {
                    new Valbeto.ReportingETL.Data.BatchControl
                        {
                            ControlName = "ForumRowVersionControl",
                            ControlValue = "0x" + BitConverter.ToString(batch.ForumMaxRowVersionControl == null ||
                                batch.ForumMaxRowVersionControl.Length == 0 ? batch.ForumRowVersionControl : batch.ForumMaxRowVersionControl).Replace("-", "")
                        }
                };
        }
        #endregion
    }
}

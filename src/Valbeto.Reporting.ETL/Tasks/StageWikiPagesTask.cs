/*
 * Stages wiki pages from the source database into StagingWikiPages, keyed by ContentId, through
 * the StageTask base. The populate query selects pages whose own RowVersionId, or whose wiki's
 * RowVersionId, lies in a window built from the shared Batch instance, so editing a wiki restages
 * all its pages. GetMaxControlValuesQuery then reports the highest staged RowVersionId as
 * WikiPageMaxRowVersionControl. Parameters is rebuilt on every read, so the bounds reflect Batch
 * at that moment.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageWikiPagesTask : StageTask
    {
        #region Sql

        /// <summary>
        /// Name comes from the wiki and Subject from the page title. IsPublished drives IsApproved,
        /// IsActive and Status together: 1 gives Active, while 0 or NULL gives InActive. Inner
        /// joins drop pages whose wiki or group row is missing, and the outer join to users keeps
        /// pages with no matching author. The RowVersionId staged is always the page's, even when
        /// only the wiki's version fell in the window.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  wp.ContentID AS ContentId,
                    w.[Name] AS [Name],
                    wp.[Title] AS [Subject],
                    CAST('6B577B8C-0470-4E20-9D29-B6772BF67243' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    wp.CreatedUtcDate AS CreatedDateUtc,
                    wp.IsPublished AS IsApproved,
                    wp.IsPublished AS IsActive,
                    CASE wp.IsPublished WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    w.NodeId AS ApplicationId,
                    wp.RowVersionId
            FROM dbo.cs_Wiki_Pages wp
            INNER JOIN dbo.cs_Wiki_Wikis w ON wp.WikiId = w.WikiId
            INNER JOIN dbo.cs_Groups g ON w.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON wp.UserId = u.UserID
            WHERE (wp.RowVersionId >= @StartWikiPageRowVersionId AND wp.RowVersionId <= @EndWikiPageRowVersionId)
                OR (w.RowVersionId >= @StartWikiRowVersionId AND w.RowVersionId <= @EndWikiRowVersionId)";

        /// <summary>
        /// CONVERT style 1 gives a 0x-prefixed hex string, such as 0x00000000000001A0. If
        /// StagingWikiPages is empty, MAX is NULL, so ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'WikiPageMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingWikiPages";
        #endregion

        public StageWikiPagesTask() : base(new SqlDataProvider())
        {
        }

        public StageWikiPagesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingWikiPages";
        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query($"{Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// These are four Binary(8) bounds, the width of a SQL Server rowversion. For example, with
        /// a page start of 0x0000000000000100 and MaxRowVersionControl 0x0000000000000200, a page
        /// at 0x00000000000001A0 is selected. A page at 0x0000000000000100 is selected too, because
        /// the bounds are inclusive.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
                                                        {
                                                            new SqlParameter("@StartWikiPageRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                // The page and wiki start bounds are read
                                                                // separately, so each table can resume from its own
                                                                // last mark while both share the same end bound.
                                                                Value = Batch.Instance().WikiPageRowVersionControl
                                                            },
                                                            new SqlParameter("@EndWikiPageRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().MaxRowVersionControl
                                                            },
                                                            new SqlParameter("@StartWikiRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().WikiRowVersionControl
                                                            },
                                                            new SqlParameter("@EndWikiRowVersionId", System.Data.SqlDbType.Binary, 8)
                                                            {
                                                                Value = Batch.Instance().MaxRowVersionControl
                                                            }
                                                        };
    }
}

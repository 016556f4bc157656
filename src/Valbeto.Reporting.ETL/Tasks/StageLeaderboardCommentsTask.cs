/*
 * Copies comments on leaderboards from the source database into StagingLeaderboardComments, one
 * row per CommentId stored as ContentId. PopulateQuerySql reads a row-version window taken from
 * the shared Batch instance. GetMaxControlValuesQuerySql reports the highest RowVersionId staged,
 * under a control name matching the Batch property FactContentLeaderboardCommentsTask reads. Each
 * comment is shaped as a content item: the leaderboard is its parent, its type is a fixed content
 * type id, and its Status comes from the leaderboard's content row.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageLeaderboardCommentsTask : StageTask
    {
        #region Properties

        protected override string DestinationTable => "StagingLeaderboardComments";

        protected override string[] KeyColumns => new[]
        {
            "ContentId"
        };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;


        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Binds the four row-version bounds from Parameters that the WHERE clause of
        /// PopulateQuerySql uses.
        /// </summary>
        protected override Query PopulateQuery => new Query(
            Name + "-PopulateQuery",
            PopulateQuerySql,
            Parameters);

        protected override Query GetMaxControlValuesQuery => new Query(
            Name + "-GetMaxControlValuesQuery",
            GetMaxControlValuesQuerySql);

        /// <summary>
        /// Defines two inclusive windows that both end at the batch's MaxRowVersionControl.
        /// Comments start from LeaderboardCommentRowVersionControl, and leaderboards start from
        /// LeaderboardRowVersionControl. All four parameters are binary(8), the size of a SQL
        /// Server rowversion. A new list is built on every read, so the Batch values are taken at
        /// that moment.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter> {
                    new SqlParameter("@StartCommentRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().LeaderboardCommentRowVersionControl
                    },
                    new SqlParameter("@EndCommentRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    },
                    new SqlParameter("@StartLeaderboardRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().LeaderboardRowVersionControl
                    },
                    new SqlParameter("@EndLeaderboardRowVersionId", SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    }
                };
            }
        }

        #endregion

        public StageLeaderboardCommentsTask() : base(new SqlDataProvider()) { }
        public StageLeaderboardCommentsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        #region SQL

        /// <summary>
        /// Runs under READ UNCOMMITTED. The WHERE clause ORs the two windows, so a changed
        /// leaderboard re-stages every comment on it. IsApproved is 1 only for a comment that is
        /// approved and not hidden. IsActive is 1 when the display start is null or past and the
        /// display end is null or future. A leaderboard container missing from cs_Groups falls back
        /// to the first group with ParentGroupID = -1. ContentSubType uses the content type's
        /// InternalName, then the application type's, then 'Unknown'. The INNER JOINs drop comments
        /// whose leaderboard lacks content, type or application rows.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId,
                    c.ContentId AS ParentContentId,
                    cc.ContentTypeId AS ParentContentTypeId,
                    'Comment on ' + l.[Name] AS [Name],
                    '' AS [Subject],
                    CAST('9262536B-49A3-4494-802F-04DFF10424ED' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    c.CreatedUtcDate AS CreatedDateUtc,
                    CAST(CASE WHEN c.IsHidden = 0 AND c.IsApproved = 1 THEN 1 ELSE 0 END AS BIT) AS IsApproved,
                    CAST(CASE WHEN l.StartDisplayUtcDate IS NULL AND l.EndDisplayUtcDate IS NULL THEN 1 
                    WHEN l.StartDisplayUtcDate IS NULL AND l.EndDisplayUtcDate > GETUTCDATE() THEN 1 
                    WHEN l.StartDisplayUtcDate < GETUTCDATE() AND l.EndDisplayUtcDate IS NULL THEN 1 
                    WHEN l.StartDisplayUtcDate < GETUTCDATE() AND l.EndDisplayUtcDate > GETUTCDATE() THEN 1 ELSE 0 END AS BIT) AS IsActive,
                    CASE cc.IsEnabled WHEN 1 THEN 'Active' ELSE 'InActive' END AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    ISNULL(g.NodeId, (SELECT TOP 1 NodeId FROM dbo.cs_Groups WHERE ParentGroupID = -1)) AS ContainerId,
                    l.ContentId AS ApplicationId,
                    COALESCE(ct.InternalName, cat.InternalName, 'Unknown') AS ContentSubType,
                    c.RowVersionId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Leaderboard_Leaderboards l ON c.ContentId = l.ContentId
            LEFT OUTER JOIN dbo.cs_Groups g ON l.ContainerId = g.NodeId
            INNER JOIN dbo.te_Content_Contents cc ON l.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_ContentTypes ct ON cc.ContentTypeId = ct.ContentTypeId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId
            INNER JOIN dbo.te_Content_ApplicationTypes cat ON ca.ApplicationTypeId = cat.ApplicationTypeId
            LEFT OUTER JOIN dbo.cs_Users u ON c.CreatedUserId = u.UserID
            WHERE (c.RowVersionId >= @StartCommentRowVersionId AND c.RowVersionId <= @EndCommentRowVersionId)
                OR (l.RowVersionId >= @StartLeaderboardRowVersionId AND l.RowVersionId <= @EndLeaderboardRowVersionId)";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as '0x' followed by hex digits, the same form
        /// the fact task builds for its control value. On an empty staging table, MAX returns NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'LeaderboardCommentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingLeaderboardComments";

        #endregion

    }
}

/*
 * Copies ideas from the source database into StagingIdeas, keyed by ContentId, selecting only
 * those that changed within the current row-version window. The ranges come from the shared Batch
 * instance through Parameters. GetMaxControlValuesQuery then reports the highest RowVersionId that
 * reached StagingIdeas under the control name IdeaMaxRowVersionControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageIdeasTask : StageTask
    {
        /// <summary>
        /// An idea is picked when its own RowVersionId is in range or when its challenge's is, so a
        /// change to a challenge restages all of its ideas. Both bounds are inclusive. Name is the
        /// challenge name and Subject is the idea name. IsApproved is 0 only when
        /// IsSuspectedAbusive is 1, missing status history gives 'UnKnown', and an author with no
        /// match gives a constant GUID. The inner join to cs_Groups drops ideas whose challenge
        /// group is missing.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  i.Id AS ContentId,
                    c.[Name] AS [Name],
                    i.[Name] AS [Subject],
                    CAST('FB5D84B1-0A57-4544-8A7A-45DAFC1FAA43' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    i.CreatedDateUtc AS CreatedDateUtc,
                    CAST(CASE i.IsSuspectedAbusive WHEN 1 THEN 0 ELSE 1 END AS BIT) AS IsApproved,
                    i.IsEnabled AS IsActive,
                    ISNULL(istatus.[Name], 'UnKnown') AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    c.Id AS ApplicationId,
                    i.RowVersionId
            FROM dbo.valbeto_Ideas_Ideas i
            INNER JOIN dbo.valbeto_Ideas_Challenges c ON i.ChallengeId = c.Id
            LEFT OUTER JOIN dbo.valbeto_Ideas_IdeaStatusHistory ish ON i.CurrentStatusId = ish.[Id]
            LEFT OUTER JOIN dbo.valbeto_Ideas_Status istatus ON ish.Status = istatus.[Key]
            INNER JOIN dbo.cs_Groups g ON c.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON i.AuthorUserId = u.UserID
            WHERE (i.RowVersionId >= @StartRowVersionId AND i.RowVersionId <= @EndRowVersionId)
                OR (c.RowVersionId >= @StartIdeationRowVersionId AND c.RowVersionId <= @EndIdeationRowVersionId)";

        /// <summary>
        /// CONVERT style 1 returns the binary maximum as a '0x'-prefixed hex string. When
        /// StagingIdeas is empty, MAX is NULL and so is the control value.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'IdeaMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingIdeas";

        public StageIdeasTask() : base(new SqlDataProvider())
        {
        }

        public StageIdeasTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingIdeas";

        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// Rebuilt on each read from Batch.Instance(). Each bound is an 8-byte binary, and both
        /// upper bounds use the same MaxRowVersionControl.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
        {
            new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().IdeaRowVersionControl
            },
            new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl
            },
            new SqlParameter("@StartIdeationRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().IdeationRowVersionControl
            },
            new SqlParameter("@EndIdeationRowVersionId", SqlDbType.Binary, 8)
            {
                Value = Batch.Instance().MaxRowVersionControl
            }
        };
    }
}

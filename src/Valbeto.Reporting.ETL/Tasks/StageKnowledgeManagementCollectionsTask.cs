/*
 * Copies knowledge-management collections from the source database into a staging table, limited
 * to rows whose RowVersionId lies inside the batch's window. Each row is given fixed values for
 * type, approval and status, and its creating user and group are turned into membership and node
 * ids.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageKnowledgeManagementCollectionsTask : StageTask
    {
        /// <summary>
        /// Built fresh on each access from Batch. Binary(8) matches the 8-byte rowversion. Both
        /// bounds are inclusive in the query, so a row whose RowVersionId equals the start value is
        /// read again.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
            {
                new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().KnowledgeManagementCollectionRowVersionControl},
                new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8) { Value = Batch.Instance().MaxRowVersionControl},
            };

        /// <summary>
        /// READ UNCOMMITTED lets the read skip waiting on locks, at the cost of possibly reading
        /// uncommitted rows. The inner join to cs_Groups drops collections with no matching group.
        /// A creator with no cs_Users match gets a fixed placeholder id instead of NULL.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  kma.Id AS ApplicationId,
                    kma.[Name],
                    CAST('146B2FE3-48EE-4A87-9085-F95EE9254BEE' AS UNIQUEIDENTIFIER) AS ApplicationTypeId,
                    kma.CreateDateUtc AS CreatedDateUtc,
                    CAST('True' AS BIT) AS IsApproved,
                    'Active' AS [Status],
                    CAST(ISNULL(u.MembershipID,'00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    kma.RowVersionId
            FROM dbo.te_KnowledgeManagement_Application kma
            INNER JOIN dbo.cs_Groups g ON kma.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON kma.CreatedByUser = u.UserID
            WHERE kma.RowVersionId >= @StartRowVersionId 
                AND kma.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// Returns one named control row. Style 1 renders the maximum RowVersionId as a
        /// "0x"-prefixed hex string, and MAX over an empty staging table gives NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'KnowledgeManagementCollectionMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingKnowledgeManagementCollections";

        public StageKnowledgeManagementCollectionsTask()
            : base(new SqlDataProvider())
        { }

        public StageKnowledgeManagementCollectionsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        protected override string DestinationTable => "StagingKnowledgeManagementCollections";
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql, Parameters);
    }
}

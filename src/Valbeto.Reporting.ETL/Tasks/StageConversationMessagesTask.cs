using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// ETL Task for the StageConversationMessagesTask
    /// </summary>
    public class StageConversationMessagesTask : StageTask
    {
        #region Private Methods/Variables used with in Query and bating control

        /// <summary>
        /// READ UNCOMMITTED reads without shared locks, so rows from transactions still in progress
        /// can be staged. Both row-version bounds are inclusive. The content type GUID must match
        /// the literal in the delete task, or staged messages would be picked up for deletion. The
        /// container and application both take the NodeId of the root group (ParentGroupID = -1)
        /// with the lowest GroupID. If there is no such group, they are NULL and later map to key
        /// 0.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  cm.MessageId AS ContentId,
                    'Private Message' AS [Name],
                    'Private Message' AS [Subject],
                    CAST('BDA1B85B-D6A0-42DC-84E5-9DAF1EA18FA3' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    cm.CreatedDateUtc AS CreatedDateUtc,
                    CAST(1 AS BIT) AS IsApproved,
                    CAST(1 AS BIT) AS IsActive,
                    'Active' AS [Status],
                    CAST(ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UNIQUEIDENTIFIER) AS CreatedUserId,
                    (SELECT TOP 1 NodeId FROM dbo.cs_Groups WHERE ParentGroupID = -1 ORDER BY GroupID) AS ContainerId,
                    (SELECT TOP 1 NodeId FROM dbo.cs_Groups WHERE ParentGroupID = -1 ORDER BY GroupID) AS ApplicationId,
                    cm.RowVersionId
            FROM dbo.te_ConversationMessages cm
            LEFT OUTER JOIN dbo.cs_Users u ON cm.AuthorId = u.UserID
            WHERE cm.RowVersionId >= @StartConversationMessageRowVersionId AND cm.RowVersionId <= @EndConversationMessageRowVersionId";

        /// <summary>
        /// Style 1 converts the binary to "0x"-prefixed hex text, the same shape the fact task
        /// writes back. An empty staging table makes MAX return NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql =
            @"
            SELECT 'ConversationMessageMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingConversationMessages";

        #endregion

        /// <summary>
        /// Construct with default <see cref="SqlDataProvider"/>
        /// </summary>
        public StageConversationMessagesTask()
            : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Construct with custom <see cref="SqlDataProvider"/>
        /// </summary>
        public StageConversationMessagesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// User facing name of the table being populated
        /// </summary>
        protected override string DestinationTable => "StagingConversationMessages";

        /// <summary>
        /// Primary keys that make a row unique
        /// </summary>
        protected override string[] KeyColumns => new[] { "ContentId" };

        /// <summary>
        /// The connection string with the target database
        /// </summary>
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        /// <summary>
        /// The connection string with the source database to read from and populate a bulk insert from a sql data reader
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// The query used to populate the temp table
        /// </summary>
        protected override Query PopulateQuery => new Query($"{base.Name}-PopulateQuery", PopulateQuerySql, Parameters);

        /// <summary>
        /// The <see cref="Query"/> used to get the MAX rowVersion Controls
        /// </summary>
        protected override Query GetMaxControlValuesQuery => new Query($"{base.Name}-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// The parameters are rebuilt from the Batch instance on every access. Binary size 8
        /// matches the 8-byte row version compared in the query.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                var batch = Batch.Instance();

                return new List<SqlParameter>
                {
                    new SqlParameter("@StartConversationMessageRowVersionId", SqlDbType.Binary, 8) { Value = batch.ConversationMessageRowVersionControl },
                    new SqlParameter("@EndConversationMessageRowVersionId", SqlDbType.Binary, 8) { Value = batch.MaxRowVersionControl }
                };
            }
        }
    }
}

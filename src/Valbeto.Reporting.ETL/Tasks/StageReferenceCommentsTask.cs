/*
 * Lists the id of every source comment whose parent content and application rows exist, writing
 * them to StagingReference_Comments keyed by ContentId. There is no row-version filter and there
 * are no parameters, so each run reads the full set, under READ UNCOMMITTED so that it does not
 * wait on source locks.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceCommentsTask : StageTask
    {
        public StageReferenceCommentsTask() : base(new SqlDataProvider()) { }

        public StageReferenceCommentsTask (SqlDataProvider dataProvider) : base (dataProvider) { }

        protected override string DestinationTable { get { return "StagingReference_Comments"; } }

        protected override string[] KeyColumns { get { return new[] { "ContentId" }; } }

        protected override string TargetConnectionString { get { return ReportingETLConfiguration.TargetConnectionString; } }

        protected override string SourceConnectionString { get { return ReportingETLConfiguration.SourceConnectionString; } }

        protected override Query PopulateQuery { get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); } }

        #region Private

        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  c.CommentId AS ContentId
            FROM dbo.te_Comment_Comments c
            INNER JOIN dbo.te_Content_Contents cc ON c.ContentId = cc.ContentId
            INNER JOIN dbo.te_Content_Applications ca ON cc.ApplicationId = ca.ApplicationId";

        #endregion
    }
}

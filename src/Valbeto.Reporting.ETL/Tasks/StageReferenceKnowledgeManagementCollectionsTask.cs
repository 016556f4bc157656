/*
 * Copies the id of every knowledge-management collection in the source into a reference staging
 * table, without a rowversion window.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceKnowledgeManagementCollectionsTask : StageTask
    {
        /// <summary>
        /// Unlike the incremental stage task, there is no RowVersionId filter here, so each run
        /// copies the full set of ids.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  Id AS ApplicationId
            FROM dbo.te_KnowledgeManagement_Application";

        public StageReferenceKnowledgeManagementCollectionsTask()
            : base(new SqlDataProvider())
        { }

        public StageReferenceKnowledgeManagementCollectionsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }

        protected override string DestinationTable => "StagingReference_KnowledgeManagementCollections";
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}

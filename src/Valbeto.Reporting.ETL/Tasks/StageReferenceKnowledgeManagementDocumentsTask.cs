/*
 * Copies into StagingReference_KnowledgeManagementDocuments the ContentId of every
 * knowledge-management document that belongs to an existing application. There is no row-version
 * filter, so the table lists all such documents in the source, not only recent changes.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceKnowledgeManagementDocumentsTask : StageTask
    {
        /// <summary>
        /// The INNER JOIN drops documents whose ApplicationId has no matching application row.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  kmac.ContentId AS ContentId
            FROM dbo.te_KnowledgeManagement_Application_Content kmac
            INNER JOIN dbo.te_KnowledgeManagement_Application kma ON kmac.ApplicationId = kma.Id";

        public StageReferenceKnowledgeManagementDocumentsTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceKnowledgeManagementDocumentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_KnowledgeManagementDocuments";

        protected override string[] KeyColumns => new[]
                                                  {
                                                      "ContentId"
                                                  };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}

/*
 * Extracts knowledge-management documents changed within the batch's row-version window into
 * StagingKnowledgeManagementDocuments, one row per ContentId. A document is picked up when its own
 * row or its collection's row has a RowVersionId between the stored start control and the batch's
 * MaxRowVersionControl. The highest staged RowVersionId is then reported as a control value.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageKnowledgeManagementDocumentsTask : StageTask
    {
        /// <summary>
        /// CreatedDateUtc is the earliest DatePublishedUtc among the document's content versions,
        /// truncated to whole seconds by DATETIME2(0); documents with no such rows are dropped by
        /// the INNER JOIN. The creator is the author of the first content row, ordered by
        /// LastLocalUpdateDateUtc, that has a cs_Users match, falling back to a fixed GUID.
        /// IsHidden 1 gives IsApproved 0 and Status 'InActive'. The collection name becomes Name
        /// and the KMContentId becomes Subject.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  kmac.ContentId,
                    kma.[Name] AS [Name],
                    kmac.KMContentId AS [Subject],
                    CAST('AB51A545-F7A4-4570-8125-283B303F9082' AS UNIQUEIDENTIFIER) AS ContentTypeId,
                    CAST(kmcd.DateCreatedUtc AS DATETIME2(0)) AS CreatedDateUtc,
                    CAST(CASE kmac.IsHidden WHEN 1 THEN 0 ELSE 1 END AS BIT) AS IsApproved,
                    CAST(1 AS BIT) AS IsActive,
                    CASE kmac.IsHidden WHEN 0 THEN 'Active' ELSE 'InActive' END AS [Status],
                    ISNULL((SELECT TOP 1 u.MembershipID FROM dbo.te_KnowledgeManagement_Content kmc INNER JOIN dbo.cs_Users u ON kmc.AuthorId = u.UserID WHERE kmc.KMContentId = kmac.KMContentId ORDER BY LastLocalUpdateDateUtc), '00000000-0000-0000-0000-000000000000') AS CreatedUserId,
                    g.NodeId AS ContainerId,
                    kma.Id AS ApplicationId,
                    kmac.RowVersionId
            FROM dbo.te_KnowledgeManagement_Application_Content kmac
            INNER JOIN dbo.te_KnowledgeManagement_Application kma ON kmac.ApplicationId = kma.Id
            INNER JOIN dbo.cs_Groups g ON kma.GroupId = g.GroupID
            INNER JOIN (SELECT KMContentId, MIN(DatePublishedUtc) AS DateCreatedUtc
                        FROM dbo.te_KnowledgeManagement_Content_Contents
                        GROUP BY KMContentId) kmcd ON kmac.KMContentId = kmcd.KMContentId
            WHERE (kmac.RowVersionId >= @StartRowVersionId AND kmac.RowVersionId <= @EndRowVersionId)
                OR (kma.RowVersionId >= @StartKnowledgeManagementCollectionRowVersionId AND kma.RowVersionId <= @EndKnowledgeManagementCollectionRowVersionId)";

        /// <summary>
        /// Reported under the name KnowledgeManagementDocumentMaxRowVersionControl as a 0x hex
        /// string, or NULL when nothing was staged.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'KnowledgeManagementDocumentMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingKnowledgeManagementDocuments";

        public StageKnowledgeManagementDocumentsTask() : base(new SqlDataProvider())
        {
        }

        public StageKnowledgeManagementDocumentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingKnowledgeManagementDocuments";

        protected override string[] KeyColumns => new[]
                                                  {
                                                      "ContentId"
                                                  };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// The document window and the collection window share MaxRowVersionControl as their upper
        /// bound. Values are 8-byte binary to match rowversion, and the list is rebuilt on every
        /// read.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                       {
                           new SqlParameter("@StartRowVersionId", SqlDbType.Binary, 8){Value = Batch.Instance().KnowledgeManagementDocumentRowVersionControl},
                           new SqlParameter("@EndRowVersionId", SqlDbType.Binary, 8){Value = Batch.Instance().MaxRowVersionControl},
                           new SqlParameter("@StartKnowledgeManagementCollectionRowVersionId", SqlDbType.Binary, 8){Value = Batch.Instance().KnowledgeManagementCollectionRowVersionControl},
                           new SqlParameter("@EndKnowledgeManagementCollectionRowVersionId", SqlDbType.Binary, 8){Value = Batch.Instance().MaxRowVersionControl}
                       };
            }
        }
    }
}

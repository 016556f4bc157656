/*
 * Finds knowledge-management documents that are still in DimContent but no longer appear in the
 * reference staging table, and writes their ContentKeys into
 * StagingDelete_KnowledgeManagementDocuments. It then hands the DeleteTask base a script that
 * clears those documents and their direct children from the fact and dimension tables. For each
 * table, the script deletes rows of child content, found through DimContent.ParentContentKey,
 * before rows of the documents themselves. DimContent is cleared last, because every earlier step
 * finds children by joining through it.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Task to remove deleted Knowledge Management Documents from FactContentView, FactUserActivity, FactRating, FactVote, FactForumThreadReply, FactContent, DimContent tables
    /// </summary>
    public class StageDeleteContentKnowledgeManagementDocumentsTask: DeleteTask
    {
        /// <summary>
        /// Limits candidates to DimContent rows whose content type has the fixed ContentTypeId,
        /// then keeps those whose ContentId is absent from
        /// StagingReference_KnowledgeManagementDocuments. An empty reference table therefore marks
        /// every such document for deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql =
            @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'AB51A545-F7A4-4570-8125-283B303F9082'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_KnowledgeManagementDocuments
                                WHERE c.ContentId = ContentId)";
            


        public StageDeleteContentKnowledgeManagementDocumentsTask() : base(new SqlDataProvider())
        {
        }

        public StageDeleteContentKnowledgeManagementDocumentsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// The reference staging table is filled by this dependency; read before that, the NOT
        /// EXISTS test would match every document.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageReferenceKnowledgeManagementDocumentsTask" };
        protected override string DeleteTable => "StagingDelete_KnowledgeManagementDocuments";
        /// <summary>
        /// ContentKey is the delete table's only key column, and every statement in the delete
        /// script joins on it.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] {"ContentKey"};

        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        /// <summary>
        /// Built on each access from DeleteQuerySql, whose text depends on DeleteTable.
        /// </summary>
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Must be a property rather than a constant, because the text splices in the DeleteTable
        /// name, which is itself a property. The IF EXISTS guard skips every statement when the
        /// delete table is empty. FactUserActivity is cleared by both PrimaryContentKey and
        /// SecondaryContentKey. Children are matched one level deep only: content whose
        /// ParentContentKey is a listed key. For example, with document key 10 and a comment whose
        /// ParentContentKey is 10, each fact table loses the comment's rows, then the document's.
        /// Finally DimContent drops the comment row, then the document row.
        /// </summary>
        private string DeleteQuerySql =>
            @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE cv.ContentKey = c.ContentKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.PrimaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.SecondaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE r.ContentKey = c.ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE v.ContentKey = c.ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ftr.ContentKey = c.ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE fc
                FROM dbo.FactContent fc
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE fc.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ContentKey = ContentKey);

                DELETE child
                FROM dbo.DimContent child
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE child.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE c.ContentKey = ContentKey);
            END";
    }
}

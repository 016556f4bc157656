/*
 * Removes knowledge management content whose id no longer appears in staging. The populate query
 * puts the ContentKey of each DimContent row with the listed content type id and no matching
 * ApplicationId in StagingReference_KnowledgeManagementCollections into
 * StagingDelete_ContentKnowledgeManagementCollections. The delete query then removes facts keyed
 * by those content keys, then FactContent, then DimContent. It depends on the staging reference
 * task, and the application delete task names it as its own dependency.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentKnowledgeManagementCollectionsTask : DeleteTask
    {
        #region Constructor
        public StageDeleteContentKnowledgeManagementCollectionsTask() 
            : base(new SqlDataProvider())
        {

        }
        public StageDeleteContentKnowledgeManagementCollectionsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {

        }
        #endregion
        #region Private Constants

        /// <summary>
        /// Content is matched by comparing ContentId with the staging ApplicationId; an empty
        /// staging reference selects every content row of that type.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '146B2FE3-48EE-4A87-9085-F95EE9254BEE'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_KnowledgeManagementCollections
                                WHERE c.ContentId = ApplicationId)";
        #endregion

        #region Protected properties
        /// <summary>
        /// A string literal naming the prerequisite task; it does not follow a class rename.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] {"StageReferenceKnowledgeManagementCollectionsTask"};
        protected override string DeleteTable => "StagingDelete_ContentKnowledgeManagementCollections";
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };
        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);
        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);
        #endregion

        #region Private properties
        /// <summary>
        /// Guarded by IF EXISTS; each DELETE filters directly on ContentKey, with dependent facts
        /// first, FactContent next and DimContent last. The unqualified ContentKey in each subquery
        /// binds to the delete table, so that table must keep a ContentKey column.
        /// </summary>
        private string DeleteQuerySql => $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContentKey = ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE c.ContentKey = ContentKey);
            END";
        #endregion
    }
}

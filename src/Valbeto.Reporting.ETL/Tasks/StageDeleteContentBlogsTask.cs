/*
 * Removes content rows whose identifiers are absent from StagingReference_Blogs.
 * DeleteTablePopulateQuery picks the ContentKey of each DimContent row of the given content type
 * whose ContentId matches no ApplicationId there. DeleteQuery then deletes the facts that
 * reference those keys, then FactContent, then DimContent.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

// ReSharper disable once CheckNamespace
namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentBlogsTask : DeleteTask
    {
        #region constructors

        public StageDeleteContentBlogsTask() : base(new SqlDataProvider()) { }

        public StageDeleteContentBlogsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        #endregion

        #region overriddenProperties

        /// <summary>
        /// Ordering only: this task runs after StageReferenceBlogsTask.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] {"StageReferenceBlogsTask"}; }
        }

        protected override string DeleteTable
        {
            get { return "StagingDelete_ContentBlogs"; }
        }

        /// <summary>
        /// One key column, ContentKey, which is what every DELETE in DeleteQuerySql compares
        /// against.
        /// </summary>
        protected override string[] DeleteTableKeyColumn
        {
            get { return new []{"ContentKey"}; }
        }

        protected override Query DeleteTablePopulateQuery
        {
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }

        protected override Query DeleteQuery
        {
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); }
        }

        #endregion

        #region queryMembers

        /// <summary>
        /// Every dependent table here carries ContentKey itself, so each DELETE matches the staged
        /// keys directly, without going through FactContent as the application-level delete does.
        /// The unqualified ContentKey in each subquery binds to the delete table. The guard skips
        /// all statements when nothing is staged, and DimContent is deleted last, after every fact
        /// row for the key.
        /// </summary>
        private string DeleteQuerySql
        {
            get
            {
                return
@"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ContentKey = ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE c.ContentKey = ContentKey);
            END";
            }
        }

        /// <summary>
        /// Compares ContentId with the ApplicationId column of the reference table. With an empty
        /// reference table, every content row of the given type is staged for deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql =
@"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'CA0E7C80-8686-4D2F-A5A8-63B9E212E922'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Blogs
                                WHERE c.ContentId = ApplicationId)";

        #endregion
    }
}

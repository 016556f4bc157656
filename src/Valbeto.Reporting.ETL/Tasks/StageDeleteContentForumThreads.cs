/*
 * Removes DimContent rows with the content type id that FactForumThreadsTask populates from, where
 * the ContentId is absent from dbo.StagingReference_ForumThreads, along with their direct child
 * content. The populate query selects the keys, and the delete query works from the table named by
 * DeleteTable. It clears fact rows for the children and for the keys, including the three
 * FactForumThread tables, then FactContent, and DimContent last.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Follows the same steps as the replies delete task, but queues nothing in
    /// dbo.StagingFactForumThreads; the thread fact rows themselves are deleted instead.
    /// </summary>
    public class StageDeleteContentForumThreadsTask : DeleteTask
    {
        public StageDeleteContentForumThreadsTask() : base(new SqlDataProvider())
        { }
        public StageDeleteContentForumThreadsTask(SqlDataProvider dataProvider) : base(dataProvider)
        { }

        /// <summary>
        /// Names one task as this task's dependency; the populate query reads
        /// dbo.StagingReference_ForumThreads.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new string[] { "StageReferenceForumThreadsTask" };

        protected override string DeleteTable => "StagingDelete_ForumThreads";

        /// <summary>
        /// Single key column ContentKey, matched by every step of the delete query.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new string[] { "ContentKey" };

        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        /// <summary>
        /// Example: staging holds ContentIds A and B, and DimContent holds A, B and C of this type,
        /// so only C's key is selected. An empty staging table selects every row of the type.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_ForumThreads
                                WHERE c.ContentId = ContentId)";

        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Skipped entirely when the delete table has no rows. The FactForumThreadA,
        /// FactForumThreadB and FactForumThread deletes match only the deleted keys, not their
        /// children. Child-level deletes find children through DimContent.ParentContentKey, so the
        /// DimContent deletes run last. Example: removing thread T with replies R1 and R2 clears R1
        /// and R2 from the fact tables, FactContent and DimContent, and clears T from all three
        /// thread tables as well. Grandchildren of T are not reached.
        /// </summary>
        private string DeleteQuerySql => $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE cv.ContentKey = c.ContentKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.PrimaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.SecondaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE r.ContentKey = c.ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE v.ContentKey = c.ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE ftr.ContentKey = c.ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ContentKey = ContentKey);

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ContentKey = ContentKey);

                DELETE ft
                FROM dbo.FactForumThread ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ContentKey = ContentKey);

                DELETE fc
                FROM dbo.FactContent fc
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE fc.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContentKey = ContentKey);

                DELETE child
                FROM dbo.DimContent child
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo.{DeleteTable} d ON c.ParentContentKey = d.ContentKey
                              WHERE child.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE c.ContentKey = ContentKey);
            END";

    }
}

/*
 * Removes wiki pages that no longer exist in the source. DeleteTablePopulateQuery fills
 * StagingDelete_WikiPages with the DimContent keys of one content type that are absent from
 * StagingReference_WikiPages. DeleteQuery then clears every fact and dimension row tied to those
 * keys or to their direct child content. Because absence from the reference table is what marks a
 * page for deletion, that table has to be loaded before this task runs.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentWikiPagesTask : DeleteTask
    {
        public StageDeleteContentWikiPagesTask() : base(new SqlDataProvider()) { }

        public StageDeleteContentWikiPagesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn =>
            new []
            {
                "StageReferenceWikiPagesTask"
            };

        /// <summary>
        /// This name is interpolated into every statement of DeleteQuerySql under the dbo schema.
        /// </summary>
        protected override string DeleteTable => "StagingDelete_WikiPages";
        

        /// <summary>
        /// Selects pages by a fixed ContentTypeId. If StagingReference_WikiPages is empty, every
        /// DimContent row of that type is selected for deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql =
            @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '6B577B8C-0470-4E20-9D29-B6772BF67243'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_WikiPages
                                WHERE c.ContentId = ContentId)";


        /// <summary>
        /// The populate query yields only ContentKey, which is the column each DELETE below matches
        /// against.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };

        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery",DeleteTablePopulateQuerySql);

        /// <summary>
        /// For each table, the rows of child content go first, then the rows of the pages
        /// themselves. Every child lookup joins DimContent on ParentContentKey, so the DimContent
        /// deletes must come last; removing child dimension rows earlier would leave their facts
        /// unmatched. FactUserActivity is cleared through both PrimaryContentKey and
        /// SecondaryContentKey. Children are found only one level deep, through their own
        /// ParentContentKey. The whole block is skipped when the delete table is empty.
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

                SELECT @@ROWCOUNT;
            END";

        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);
    }
}

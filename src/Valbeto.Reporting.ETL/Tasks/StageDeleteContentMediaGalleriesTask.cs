/*
 * Removes DimContent rows of one fixed content type whose ContentId is not found in
 * dbo.StagingReference_MediaGalleries, together with the fact rows that use their keys. The
 * populate query collects those ContentKey values into StagingDelete_ContentMediaGalleries. The
 * delete script reads that table, clears each content fact table and then the dimension rows. The
 * task runs after StageReferenceMediaGalleriesTask.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentMediaGalleriesTask : DeleteTask
    {
        public StageDeleteContentMediaGalleriesTask() : base(new SqlDataProvider())
        {
        }

        public StageDeleteContentMediaGalleriesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { nameof(StageReferenceMediaGalleriesTask) };

        /// <summary>
        /// ContentId is compared with the reference table's ApplicationId column. An empty
        /// reference table selects every content row of this type.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'A0753CFB-923B-4975-AD2A-42E5282A6D5D'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_MediaGalleries
                                WHERE c.ContentId = ApplicationId)";

        protected override string DeleteTable => "StagingDelete_ContentMediaGalleries";

        /// <summary>
        /// A single key column, matching the ContentKey the populate query returns.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };

        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new
            Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// The script does nothing when the delete table is empty. Each fact table is matched
        /// directly on its content key against the delete table. FactUserActivity is cleared twice,
        /// because a row can name the content as its primary or its secondary key. DimContent is
        /// deleted last, after every fact row that holds one of its keys.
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
    }
}

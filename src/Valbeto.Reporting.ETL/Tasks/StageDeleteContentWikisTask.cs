/*
 * Removes wiki content that no longer exists in the source from the reporting tables. The populate
 * query finds DimContent rows of one fixed content type whose ContentId is absent from
 * StagingReference_Wikis, and writes their ContentKey values into StagingDelete_ContentWikis. The
 * delete script then removes every fact row that refers to those keys, followed by the DimContent
 * rows themselves. The reference table is filled by StageReferenceWikisTask, and that task is
 * named as the dependency.
 */
using System;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentWikisTask : DeleteTask
    {
        public StageDeleteContentWikisTask() : base(new SqlDataProvider()) { }

        public StageDeleteContentWikisTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn => new List<string>()
        {
            nameof(StageReferenceWikisTask)
        };

        protected override string DeleteTable => "StagingDelete_ContentWikis";
        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };

        /// <summary>
        /// The type id literal is the same value StageWikisTask assigns as ApplicationTypeId. A
        /// wiki that is still listed in the reference table is never selected, so an empty
        /// reference table would select every content row of this type.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '393E7426-CE8B-4921-9949-0C0B60CB1F1E'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Wikis
                                WHERE c.ContentId = ApplicationId)";

        protected override Query DeleteTablePopulateQuery
            => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// This is a computed property, not a const, because DeleteTable is concatenated into the
        /// text. The statements remove view, activity (under both the primary and the secondary
        /// content key), rating, vote, forum reply and FactContent rows before DimContent, so no
        /// fact row is left pointing at a removed dimension row. The whole block is skipped when
        /// the delete table is empty.
        /// </summary>
        private string DeleteQuerySql => @"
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

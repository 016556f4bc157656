/*
 * Removes DimContent rows of one content type whose ContentId has no matching ApplicationId in
 * StagingReference_Calendars, along with the facts tied to them. DeleteTablePopulateQuery supplies
 * those ContentKey values for the StagingDelete_ContentCalendars table. DeleteQuery deletes
 * matching rows from the content-keyed fact tables, then from FactContent, and then from
 * DimContent. StageDeleteApplicationCalendarsTask declares a dependency on this task, so content
 * goes before whole applications.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentCalendarsTask : DeleteTask
    {
        public StageDeleteContentCalendarsTask()
            : base(new SqlDataProvider())
        {
        }

        public StageDeleteContentCalendarsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {}

        public override IReadOnlyCollection<string> DependsOn => new []{"StageReferenceCalendarsTask"};

        protected override string DeleteTable => "StagingDelete_ContentCalendars";

        protected override string[] DeleteTableKeyColumn => new[] { "ContentKey" };

        /// <summary>
        /// Compares DimContent.ContentId with the reference table's ApplicationId column and
        /// selects content whose id is absent there. An empty reference table therefore selects all
        /// content of this type.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '6FC9D96C-E904-4CA9-8BEE-910640D4ECD3'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Calendars
                                WHERE c.ContentId = ApplicationId)";

        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);

        private string DeleteQuerySql
        {
            get
            {
                // Nothing runs when the staging table is empty. Each fact table is matched
                // directly on ContentKey, and FactUserActivity is checked on both primary and
                // secondary content keys. DimContent comes last, after the fact rows this batch
                // deletes for those keys are gone.
                return @"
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
    }
}

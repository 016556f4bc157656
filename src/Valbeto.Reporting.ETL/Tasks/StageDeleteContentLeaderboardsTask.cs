/*
 * Removes leaderboard content rows from the reporting warehouse once their ids drop out of the
 * source. DeleteTablePopulateQuery picks the ContentKey of each leaderboard-type DimContent row
 * with no match in StagingReference_Leaderboards. DeleteQuery reads those keys from
 * StagingDelete_ContentLeaderboards and clears the content facts, FactContent and finally
 * DimContent.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentLeaderboardsTask : DeleteTask
    {
        public StageDeleteContentLeaderboardsTask()
            : base(new SqlDataProvider())
        {
        }
        public StageDeleteContentLeaderboardsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// The populate query's NOT EXISTS reads StagingReference_Leaderboards, so the task that
        /// fills that table must run first.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] { "StageReferenceLeaderboardsTask" }; }
        }
        protected override string DeleteTable
        {
            get { return "StagingDelete_ContentLeaderboards"; }
        }
        protected override string[] DeleteTableKeyColumn
        {
            get { return new[] { "ContentKey" }; }
        }
        protected override Query DeleteTablePopulateQuery
        {
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }
        protected override Query DeleteQuery
        {
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); }
        }

        /// <summary>
        /// Each fact table is matched directly on ContentKey from the delete table, so here no
        /// lookup depends on FactContent still existing. FactUserActivity is cleared twice to catch
        /// rows linked by either its primary or secondary content key. DimContent is removed last,
        /// after every fact keyed on the same ContentKey. IF EXISTS skips the whole batch when the
        /// delete table is empty.
        /// </summary>
        private string DeleteQuerySql
        {
            get
            {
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

        /// <summary>
        /// DimContent.ContentId is compared with the reference table's ApplicationId because
        /// StageReferenceLeaderboardsTask stores the source ContentId under that name, so one id
        /// serves as both content id and application id. The ContentTypeId filter uses the same
        /// literal the application delete task applies to ApplicationTypeId.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Leaderboards
                                WHERE c.ContentId = ApplicationId)";
    }
}

/*
 * Stages and deletes content items. The populate query picks DimContent keys of one fixed content
 * type whose ContentId has no matching MembershipId in StagingReference_Users. DeleteTask loads
 * those keys into StagingDelete_ContentUsers and then runs the script here. The script deletes
 * fact rows keyed directly on those content keys, then the FactContent and DimContent rows. The
 * task is declared to run after StageReferenceUsersTask, whose name suggests it produces the
 * StagingReference_Users table read here.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContentUsersTask : DeleteTask
    {
        /// <summary>
        /// Content whose ContentId appears as a MembershipId is kept, and only unmatched content of
        /// this one type is staged for deletion.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'E9ED4118-60ED-4F2B-A026-5705B8793D05'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Users
                                WHERE c.ContentId = MembershipId)";

        public StageDeleteContentUsersTask() : base(new SqlDataProvider())
        { }

        public StageDeleteContentUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn
        {
            // The application and container delete tasks list this task's name in their own
            // DependsOn, so renaming it means updating those entries too.
            get { return new[] {"StageReferenceUsersTask"}; }
        }

        protected override string DeleteTable { get { return "StagingDelete_ContentUsers"; } }
        protected override string[] DeleteTableKeyColumn { get { return new[] { "ContentKey" }; } }

        protected override Query DeleteTablePopulateQuery
        {
            get { return new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }

        protected override Query DeleteQuery
        {
            get
            {
                return new Query($"{Name}-DeleteQuery", DeleteQuerySql);
            }
        }

        private string DeleteQuerySql
        {
            // The batch is skipped when nothing was staged. Unlike the application and container
            // scripts, each statement matches directly on ContentKey, with FactUserActivity
            // checked once by primary and once by secondary key. For that reason the order among
            // the fact deletes does not affect which rows match. FactContent and DimContent come
            // after the other tables, and DimContent is deleted last.
            get { return $@"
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

                DELETE ft
                FROM dbo.FactForumThread ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ft.ContentKey = ContentKey);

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
    }
}

/*
 * Stages and deletes applications. The populate query picks DimApplication keys of one fixed
 * application type whose ApplicationId has no matching MembershipId in StagingReference_Users.
 * DeleteTask loads those keys into StagingDelete_ApplicationUsers, indexes them, and then runs the
 * script here. The script clears the listed fact tables of rows tied to those applications and
 * removes the DimApplication rows last. The task is declared to depend on
 * StageDeleteContentUsersTask.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteApplicationUsersTask : DeleteTask
    {
        /// <summary>
        /// Only ApplicationKey is selected, because the staging table and its unique index are
        /// keyed on that single column. The type id literal is the same one the content and
        /// container tasks filter on.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = 'E9ED4118-60ED-4F2B-A026-5705B8793D05'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Users
                                WHERE a.ApplicationId = MembershipId)";

        public StageDeleteApplicationUsersTask() : base(new SqlDataProvider())
        { }

        public StageDeleteApplicationUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn
        {
            // Dependencies are given as task-name strings, so renaming StageDeleteContentUsersTask
            // means updating this entry to match.
            get { return new[] { "StageDeleteContentUsersTask" }; }
        }

        protected override string DeleteTable { get { return "StagingDelete_ApplicationUsers"; } }
        protected override string[] DeleteTableKeyColumn { get { return new[] { "ApplicationKey" }; } }

        protected override Query DeleteTablePopulateQuery
        {
            // Each access builds a new Query, named after the task, over the constant SQL.
            get { return new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }

        protected override Query DeleteQuery
        {
            get
            {
                // DeleteQuerySql is evaluated on each access, so DeleteTable is interpolated into
                // the script at that moment.
                return new Query($"{Name}-DeleteQuery", DeleteQuerySql);
            }
        }

        /// <summary>
        /// Every statement in the script matches rows by EXISTS against the staging table, so only
        /// the keys loaded in the populate phase are affected.
        /// </summary>
        private string DeleteQuerySql
        {
            get
            {
                // The whole batch runs only when the staging table has rows. FactContentView,
                // FactUserActivity (once by primary and once by secondary content key),
                // FactRating, FactVote and FactForumThreadReply are matched through FactContent,
                // so they are deleted before FactContent. Deleting FactContent earlier would leave
                // those rows behind, because their EXISTS would find no content row. After that,
                // FactSearch, FactContent, FactPermission and FactApplication are cleared by
                // ApplicationKey, and DimApplication goes last.
                return $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ApplicationKey = ApplicationKey));

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ApplicationKey = ApplicationKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ApplicationKey = ApplicationKey);

                DELETE p
                FROM dbo.FactPermission p
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE p.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.DimApplication a
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE a.ApplicationKey = ApplicationKey);
            END";
            }
        }
    }
}

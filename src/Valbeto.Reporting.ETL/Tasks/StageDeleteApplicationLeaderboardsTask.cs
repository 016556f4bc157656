/*
 * Brings leaderboard applications that no longer exist in the source out of the reporting
 * warehouse. DeleteTablePopulateQuery selects the ApplicationKey of each leaderboard-type
 * application whose id is missing from StagingReference_Leaderboards. DeleteQuery reads keys from
 * the StagingDelete_ApplicationLeaderboards table and deletes every fact row tied to those
 * applications before their DimApplication rows. DependsOn names
 * StageDeleteContentLeaderboardsTask, which in turn names StageReferenceLeaderboardsTask, so the
 * reference list is staged and content-level deletes come ahead of this task.
 */
using System.Collections.Generic;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteApplicationLeaderboardsTask : DeleteTask
    {
        /// <summary>
        /// The parameterless constructor creates its own SqlDataProvider; the other takes a
        /// provider from the caller, so both paths reach the same base DeleteTask.
        /// </summary>
        public StageDeleteApplicationLeaderboardsTask()
            : base(new SqlDataProvider())
        {
        }
        public StageDeleteApplicationLeaderboardsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        /// <summary>
        /// Content deletes keyed by ContentKey are listed as a prerequisite, so any run that
        /// follows DependsOn clears leaderboard content rows before these ApplicationKey-based
        /// deletes.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] { "StageDeleteContentLeaderboardsTask" }; }
        }
        protected override string DeleteTable
        {
            get { return "StagingDelete_ApplicationLeaderboards"; }
        }
        /// <summary>
        /// The one key column matches both the column the populate query returns and the column
        /// that every inner EXISTS in DeleteQuerySql compares against.
        /// </summary>
        protected override string[] DeleteTableKeyColumn
        {
            get { return new[] { "ApplicationKey" }; }
        }
        /// <summary>
        /// Query names join the task Name with a fixed suffix; a Name of X gives
        /// "X-DeleteTablePopulateQuery", which tells this query apart from "X-DeleteQuery".
        /// </summary>
        protected override Query DeleteTablePopulateQuery
        {
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }
        protected override Query DeleteQuery
        {
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); }
        }

        /// <summary>
        /// The SQL is rebuilt on each get by splicing DeleteTable into every statement, and the
        /// whole batch sits inside IF EXISTS, so an empty delete table runs no DELETE at all.
        /// </summary>
        private string DeleteQuerySql
        {
            get
            {
                // Order matters: the six ContentKey-based fact deletes find their rows through
                // FactContent.ApplicationKey, so they must run while FactContent still holds those
                // rows, because deleting FactContent first would leave the lookups empty and the
                // rows in place. FactUserActivity is cleared twice, once by PrimaryContentKey and
                // once by SecondaryContentKey. The unqualified ApplicationKey in each innermost
                // EXISTS binds to the delete table, its nearest scope. Tables keyed directly by
                // ApplicationKey follow, and DimApplication goes last.
                return @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo." + DeleteTable + @" 
                                            WHERE c.ApplicationKey = ApplicationKey));

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ApplicationKey = ApplicationKey);

                DELETE p
                FROM dbo.FactPermission p
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE p.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactBlogA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactBlogB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ApplicationKey = ApplicationKey);

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE f.ApplicationKey = ApplicationKey);

                DELETE t
				FROM dbo.FactTopSearchA t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactTopSearchB t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsA t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

				DELETE t
				FROM dbo.FactSearchesWithNoResultsB t
				WHERE EXISTS (SELECT 1 
								FROM dbo." + DeleteTable + @" 
								WHERE t.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE a.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.DimApplication a
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE a.ApplicationKey = ApplicationKey);
            END";
            }
        }

        /// <summary>
        /// Only applications whose type id equals the literal that StageLeaderboardsTask writes as
        /// ApplicationTypeId are considered. The ApplicationId is compared with the full id list in
        /// the reference table: if DimApplication holds A and B but the reference holds only A,
        /// only B's ApplicationKey is returned.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Leaderboards
                                WHERE a.ApplicationId = ApplicationId)";
    }
}

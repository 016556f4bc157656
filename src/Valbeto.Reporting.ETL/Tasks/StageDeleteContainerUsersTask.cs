/*
 * Stages and deletes containers. The populate query picks DimContainer keys of one fixed container
 * type whose ContainerId has no matching MembershipId in StagingReference_Users. DeleteTask loads
 * those keys into StagingDelete_ContainerUsers and then runs the script here. The script removes
 * fact rows reachable from those containers by several join paths, then the applications, the
 * container facts and the DimContainer rows. Its declared dependencies place it after both the
 * application and content delete tasks.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteContainerUsersTask : DeleteTask
    {
        /// <summary>
        /// The query returns the single ContainerKey column named by DeleteTableKeyColumn, and the
        /// unique clustered index is built on that column after the load. Two DimContainer rows
        /// sharing a key would make that index build fail. The type id literal matches the one used
        /// by the application and content tasks.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContainerKey
            FROM dbo.DimContainer container
            INNER JOIN dbo.DimContainerType ct ON container.ContainerTypeKey = ct.ContainerTypeKey
            WHERE ct.ContainerTypeId = 'E9ED4118-60ED-4F2B-A026-5705B8793D05'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Users
                                WHERE container.ContainerId = MembershipId)";

        /// <summary>
        /// The parameterless constructor creates its own SqlDataProvider. The other constructor
        /// takes a provider from the caller.
        /// </summary>
        public StageDeleteContainerUsersTask() : base(new SqlDataProvider())
        { }

        public StageDeleteContainerUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn
        {
            // Both names must match other tasks' names exactly, because they are plain strings.
            // The delete script relies on the rows it joins through, FactContent and
            // FactApplication, still being present for the keys it targets.
            get { return new[] { "StageDeleteApplicationUsersTask", "StageDeleteContentUsersTask" }; }
        }

        /// <summary>
        /// The staging table name is interpolated both into the index statements in DeleteTask and
        /// into every statement of the script below.
        /// </summary>
        protected override string DeleteTable { get { return "StagingDelete_ContainerUsers"; } }
        /// <summary>
        /// Because this array has one entry, the constraint name becomes
        /// UCIX_StagingDelete_ContainerUsers_ContainerKey before validation, and the index has one
        /// column.
        /// </summary>
        protected override string[] DeleteTableKeyColumn { get { return new[] { "ContainerKey" }; } }

        protected override Query DeleteTablePopulateQuery
        {
            // The query is named from the task Name, so its log entries can be told apart from the
            // delete query's.
            get { return new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }

        protected override Query DeleteQuery
        {
            get
            {
                // A new Query is returned on each read, carrying the script as it is built at that
                // moment.
                return new Query($"{Name}-DeleteQuery", DeleteQuerySql);
            }
        }

        /// <summary>
        /// After FactRole is cleared directly by ContainerKey, the six content-based tables are
        /// each cleared three times. The first pass finds FactContent rows whose own ContainerKey
        /// is staged. The second finds content of FactApplication rows whose ContainerKey is
        /// staged. The third reaches those applications through a join on FactContainer, so it
        /// matches only when a FactContainer row exists for the key. FactUserActivity gets all
        /// three passes for both its primary and its secondary content key, six deletes in total.
        /// </summary>
        private string DeleteQuerySql
        {
            // Every pass joins through FactContent and, in the second and third pass, through
            // FactApplication. Those rows therefore have to outlive all of the passes, which is
            // why FactContent and FactApplication are deleted only near the end of the script.
            get
            {
                // The batch runs only when the staging table has rows. Content is removed first by
                // its own ContainerKey and then by joining to FactApplication. FactSearch is
                // cleared next, first through FactApplication and then by its own ContainerKey.
                // The FactApplication join in both of those deletes requires FactApplication to
                // still be present, so FactApplication is deleted only afterwards. FactContainer
                // follows, after the third-pass deletes that join it, and DimContainer is deleted
                // last.
                return $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE r
                FROM dbo.FactRole r
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE r.ContainerKey = ContainerKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey)); 

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.ContainerKey = ContainerKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.ContainerKey = ContainerKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.ContainerKey = ContainerKey));

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.ContainerKey = ContainerKey);

                DELETE c
                FROM dbo.FactContent c
                INNER JOIN dbo.FactApplication a ON c.ApplicationKey = a.ApplicationKey
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.ContainerKey = ContainerKey);

				DELETE f
				FROM dbo.FactSearch f
				INNER JOIN dbo.FactApplication a ON f.ApplicationKey = a.ApplicationKey
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE a.ContainerKey = ContainerKey);

				DELETE f
				FROM dbo.FactSearch f
				WHERE EXISTS (SELECT 1 
								FROM dbo.{DeleteTable} 
								WHERE f.ContainerKey = ContainerKey);

                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.ContainerKey = ContainerKey);

                DELETE container
                FROM dbo.FactContainer container
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE container.ContainerKey = ContainerKey);

                DELETE container
                FROM dbo.DimContainer container
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE container.ContainerKey = ContainerKey);
            END";
            }
        }
    }
}

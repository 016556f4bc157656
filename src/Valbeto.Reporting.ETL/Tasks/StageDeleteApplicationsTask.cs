/*
 * Finds applications that have disappeared from the staged source data and removes them, and
 * everything hanging off them, from the reporting warehouse. The populate query picks application
 * keys to stage in StagingDelete_Applications, and the delete query then clears the dependent fact
 * rows, FactApplication and DimApplication for those keys. Both queries are exposed as overrides
 * for the DeleteTask base, which receives the SqlDataProvider through its constructor.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Populates StagingDelete_Applications then deletes records from DimApplication and FactApplication
    /// </summary>
    public class StageDeleteApplicationsTask : DeleteTask
    {
        /// <summary>
        /// Parameterless form builds its own SqlDataProvider; the other constructor lets a caller
        /// pass one in.
        /// </summary>
        public StageDeleteApplicationsTask() : base(new SqlDataProvider()) { }

        public StageDeleteApplicationsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// Names StageApplicationsTask as a prerequisite, because the populate query reads
        /// StagingReference_Applications to decide what still exists.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "StageApplicationsTask" };

        protected override string DeleteTable => "StagingDelete_Applications";

        /// <summary>
        /// ApplicationKey is the single key column staged per row, matching the one column the
        /// populate query selects.
        /// </summary>
        protected override string[] DeleteTableKeyColumn => new[]{"ApplicationKey"};

        /// <summary>
        /// A DimApplication row is staged for deletion only when all three conditions hold: its key
        /// is not 0, its type id is not in the fixed exclusion list, and its ApplicationId has no
        /// match in StagingReference_Applications. For example, a row whose type is in the list is
        /// kept even if its ApplicationId is gone from the reference table.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication dApplication
            INNER JOIN dbo.DimApplicationType dApplicationType ON dApplication.ApplicationTypeKey = dApplicationType.ApplicationTypeKey
            WHERE dApplication.ApplicationKey <> 0
                AND dApplicationType.ApplicationTypeId NOT IN 
                (
                    '00000000-0000-0000-0000-000000000000', -- Root
                    '393E7426-CE8B-4921-9949-0C0B60CB1F1E', -- Wikis
                    '3D64F7EA-7F9A-4950-B4B5-29D104474601', -- Ideations
                    '48F9BAD6-9756-4845-AB98-382808C7BCED', -- Forums
                    'A0753CFB-923B-4975-AD2A-42E5282A6D5D', -- Media Galleries
                    'E9ED4118-60ED-4F2B-A026-5705B8793D05', -- Users
                    'CA0E7C80-8686-4D2F-A5A8-63B9E212E922', -- Blogs
                    '6FC9D96C-E904-4CA9-8BEE-910640D4ECD3', -- Calendars
                    '23B05A61-C3E5-4451-90D9-BFA00453BCE4', -- Groups
                    '81AA61EB-CCB9-409B-BC6F-E2F9E7BDDA1D', -- Leaderboards
                    '14AF87D6-FACF-409C-9CED-EED564875DAA', -- OAuth Applications
                    '146B2FE3-48EE-4A87-9085-F95EE9254BEE', -- Knowledge Management Collection
                    '3EBF0D38-BB20-4BCA-BF65-88981D550E67'  -- Article Collections
                )
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Applications
                                WHERE dApplication.ApplicationId = ApplicationId)";
        /// <summary>
        /// The query name is prefixed with the task's Name, so it reads as this task's
        /// DeleteTablePopulateQuery.
        /// </summary>
        protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

        /// <summary>
        /// Built as a property rather than a constant because it concatenates DeleteTable into
        /// every statement. The IF EXISTS guard skips the whole batch when nothing was staged. Rows
        /// that reach an application only through FactContent (views, primary and secondary user
        /// activity, ratings, votes, helpfulness) are deleted before FactContent itself, because
        /// once content rows are gone those rows can no longer be matched. Search facts keyed
        /// directly on ApplicationKey follow, then FactApplication, and DimApplication last, so no
        /// fact row is left pointing at a removed application key.
        /// </summary>
        private string DeleteQuerySql => @"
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

				DELETE h
				FROM dbo.FactHelpfulness h
                WHERE EXISTS (SELECT 1
							  FROM dbo.FactContent c
							  WHERE h.ContentKey = c.ContentKey
								AND EXISTS (SELECT 1
											FROM dbo." + DeleteTable + @"
											WHERE c.ApplicationKey = ApplicationKey));

                DELETE c
				FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1
							  FROM dbo." + DeleteTable + @"
							  WHERE c.ApplicationKey = ApplicationKey);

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

                DELETE
                FROM dbo.FactApplication
                WHERE ApplicationKey IN (SELECT ApplicationKey
                                         FROM dbo." + DeleteTable + @");

                DELETE
                FROM dbo.DimApplication
                WHERE ApplicationKey IN (SELECT ApplicationKey
                                         FROM dbo." + DeleteTable + @");
            END";
    }
}

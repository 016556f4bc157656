/*
 * Defines four staged delete tasks, each built on DeleteTask. Each task supplies a delete table
 * name, its key column, a query selecting the keys to remove, and a batch that removes those keys
 * from fact and dimension tables. Each populate query picks dimension rows of one fixed type id
 * whose id no longer appears in the matching StagingReference table. Each delete batch is wrapped
 * in IF EXISTS on its delete table and clears dependent fact rows before the dimension rows they
 * reference. The application ideations task lists the content ideations task as its dependency, so
 * content-level and application-level removal are separate steps.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Removes group content: DimContent rows of one content type whose ContentId has no matching
    /// ContainerId in StagingReference_Groups, together with every fact row keyed by them.
    /// </summary>
    public class StageDeleteContentGroupsTask : DeleteTask
    {
        /// <summary>
        /// The staging table is matched on ContainerId, not ContentId. If StagingReference_Groups
        /// is empty, NOT EXISTS is true for every row, so every DimContent row of this content type
        /// is selected.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
                SELECT ContentKey
                FROM dbo.DimContent c
                INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
                WHERE ct.ContentTypeId = '23B05A61-C3E5-4451-90D9-BFA00453BCE4'
                    AND NOT EXISTS (SELECT 1
                                    FROM dbo.StagingReference_Groups
                                    WHERE c.ContentId = ContainerId)";
                
        /// <summary>
        /// The parameterless constructor creates its own SqlDataProvider; the other hands a
        /// supplied provider to DeleteTask.
        /// </summary>
        public StageDeleteContentGroupsTask() : base(new SqlDataProvider()) { }
        public StageDeleteContentGroupsTask(SqlDataProvider dataProvider) : base(dataProvider) { }
		
		/// <summary>
		/// A new array on each access, with StageReferenceGroupsTask as the only dependency.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn { get { return new []{"StageReferenceGroupsTask"}; } }
        protected override string DeleteTable 
        { 
			get { return "StagingDelete_ContentGroups"; } 
		}
        /// <summary>
        /// One entry here. It must name the column the populate query selects and the ContentKey
        /// column that every delete statement joins on.
        /// </summary>
        protected override string[] DeleteTableKeyColumn 
        { 
			get { return new []{"ContentKey"}; } 
		}
        protected override Query DeleteTablePopulateQuery	
        { 
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); } 
		}

        /// <summary>
        /// A property rather than a const because DeleteTable is concatenated into the text, so
        /// each access yields the full statement with the table name filled in.
        /// </summary>
        private string DeleteQuerySql
        {
            get
            {
                // IF EXISTS makes the batch do nothing when the delete table has no rows.
                // FactUserActivity is cleared twice, once by PrimaryContentKey and once by
                // SecondaryContentKey, so an activity row that refers to a removed item in either
                // slot is removed. DimContent comes last, after every fact table keyed by
                // ContentKey, so no fact row is left pointing at a removed key.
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
                
                DELETE f
                FROM dbo.FactArticleSummaryA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ContentKey = ContentKey);

                DELETE f
                FROM dbo.FactArticleSummaryB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ContentKey = ContentKey);

                DELETE f
                FROM dbo.FactArticle f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ContentKey = ContentKey);

                DELETE f
                FROM dbo.FactForumThreadA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ContentKey = ContentKey);

                DELETE f
                FROM dbo.FactForumThreadB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ContentKey = ContentKey);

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
        /// A new Query on each access, named with the task's Name plus a suffix, in the same way as
        /// the populate query.
        /// </summary>
        protected override Query DeleteQuery
        { 
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); } 
		}
    }

    /// <summary>
    /// Removes idea content whose ContentId is missing from StagingReference_Ideas. It also removes
    /// the DimContent rows one level beneath that content and the facts of both.
    /// </summary>
    public class StageDeleteContentIdeasTask : DeleteTask
    {
        /// <summary>
        /// Unlike the group task, the staging table is matched on ContentId. The selected column,
        /// ContentKey, matches DeleteTableKeyColumn.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = 'FB5D84B1-0A57-4544-8A7A-45DAFC1FAA43'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Ideas
                                WHERE c.ContentId = ContentId)";

        /// <summary>
        /// The constructors work as in the group task; only the provider passed to DeleteTask
        /// differs.
        /// </summary>
        public StageDeleteContentIdeasTask() : base(new SqlDataProvider()) { }
        public StageDeleteContentIdeasTask(SqlDataProvider dataProvider) : base(dataProvider) { }
		
		/// <summary>
		/// StageReferenceIdeasTask is the only dependency listed.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn { get { return new []{"StageReferenceIdeasTask"}; } }
        protected override string DeleteTable 
        { 
			// The name is spliced into every statement of the delete batch below, so it must be a
			// plain table name in dbo.
			get { return "StagingDelete_Ideas"; } 
		}
        protected override string[] DeleteTableKeyColumn 
        { 
			get { return new []{"ContentKey"}; } 
		}
        protected override Query DeleteTablePopulateQuery	
        { 
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); } 
		}

        private string DeleteQuerySql
        {
            get
            {
                // Every fact table is cleared in two passes. The first removes rows for direct
                // children, meaning DimContent rows whose ParentContentKey is a listed key; the
                // second removes rows for the listed keys themselves. Children are found by
                // joining DimContent, so the child DimContent rows are deleted only after all fact
                // passes; deleting them earlier would leave the child passes nothing to match.
                // Example: with key 10 listed and row 11 having ParentContentKey 10, facts for 11
                // and for 10 are removed, then DimContent 11, then DimContent 10. A grandchild
                // whose parent is 11 is not reached.
                return @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE cv.ContentKey = c.ContentKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE cv.ContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.PrimaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.PrimaryContentKey = ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ua.SecondaryContentKey = c.ContentKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ua.SecondaryContentKey = ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE r.ContentKey = c.ContentKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE r.ContentKey = ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE v.ContentKey = c.ContentKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE v.ContentKey = ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE ftr.ContentKey = c.ContentKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE ftr.ContentKey = ContentKey);

                DELETE fc
                FROM dbo.FactContent fc
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE fc.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE c.ContentKey = ContentKey);

                DELETE child
                FROM dbo.DimContent child
                WHERE EXISTS (SELECT 1 
                              FROM dbo.DimContent c
                              INNER JOIN dbo." + DeleteTable + @" d ON c.ParentContentKey = d.ContentKey
                              WHERE child.ContentKey = c.ContentKey);

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS (SELECT 1
                              FROM dbo." + DeleteTable + @"
                              WHERE c.ContentKey = ContentKey);
            END";
            }
        }

        /// <summary>
        /// Built per access from DeleteQuerySql, so the SQL always uses the current DeleteTable
        /// value.
        /// </summary>
        protected override Query DeleteQuery
        { 
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); } 
		}
    }

    /// <summary>
    /// Removes whole applications of one application type whose ApplicationId is missing from
    /// StagingReference_Ideations. It also removes every fact tied to their content and every fact
    /// keyed by ApplicationKey.
    /// </summary>
    public class StageDeleteApplicationIdeationsTask : DeleteTask
    {
        /// <summary>
        /// Selects ApplicationKey rather than ContentKey, matching DeleteTableKeyColumn below and
        /// the ApplicationKey joins in the delete batch.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ApplicationKey
            FROM dbo.DimApplication a
            INNER JOIN dbo.DimApplicationType dat ON a.ApplicationTypeKey = dat.ApplicationTypeKey
            WHERE dat.ApplicationTypeId = '3D64F7EA-7F9A-4950-B4B5-29D104474601'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Ideations
                                WHERE a.ApplicationId = ApplicationId)";

        public StageDeleteApplicationIdeationsTask() : base(new SqlDataProvider()) { }
        public StageDeleteApplicationIdeationsTask(SqlDataProvider dataProvider) : base(dataProvider) { }
		
		/// <summary>
		/// The dependency is StageDeleteContentIdeationsTask, the task that removes DimContent rows
		/// whose type id is the same string as this task's application type id.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn { get { return new []{"StageDeleteContentIdeationsTask"}; } }
        protected override string DeleteTable 
        { 
			get { return "StagingDelete_ApplicationIdeations"; } 
		}
        protected override string[] DeleteTableKeyColumn 
        { 
			// The key column differs from the other three tasks; the delete batch relies on it
			// being ApplicationKey.
			get { return new []{"ApplicationKey"}; } 
		}
        protected override Query DeleteTablePopulateQuery	
        { 
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); } 
		}

        private string DeleteQuerySql
        {
            get
            {
                // Content-level facts are found through FactContent.ApplicationKey, so those
                // passes must run before FactContent itself is cleared; otherwise the nested
                // EXISTS would find no content and those rows would stay. After FactContent, each
                // table is matched on ApplicationKey directly, ending with FactApplication and
                // then DimApplication. Example: with application key 5 listed and FactContent
                // holding content 40 and 41 under ApplicationKey 5, the views, activity, ratings,
                // votes and replies for 40 and 41 are removed first. Then those FactContent rows
                // go, followed by the permission, ideation and search facts for 5, and finally the
                // application rows.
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
                FROM dbo.FactIdeationA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @" 
                              WHERE f.ApplicationKey = ApplicationKey);

                DELETE f
                FROM dbo.FactIdeationB f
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
        /// Built on each access, so the DeleteTable name in the text always matches the override.
        /// </summary>
        protected override Query DeleteQuery
        { 
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); } 
		}
    }

    /// <summary>
    /// Removes DimContent rows of the type id used by the application task, comparing ContentId
    /// with StagingReference_Ideations.ApplicationId. A content row is kept as long as a staged
    /// application with the same id exists.
    /// </summary>
    public class StageDeleteContentIdeationsTask : DeleteTask
    {
        /// <summary>
        /// The selected column, ContentKey, matches DeleteTableKeyColumn. If the reference table is
        /// empty, every DimContent row of this type is selected.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT ContentKey
            FROM dbo.DimContent c
            INNER JOIN dbo.DimContentType ct ON c.ContentTypeKey = ct.ContentTypeKey
            WHERE ct.ContentTypeId = '3D64F7EA-7F9A-4950-B4B5-29D104474601'
                AND NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Ideations
                                WHERE c.ContentId = ApplicationId)";

        public StageDeleteContentIdeationsTask() : base(new SqlDataProvider()) { }
        public StageDeleteContentIdeationsTask(SqlDataProvider dataProvider) : base(dataProvider) { }
		
		/// <summary>
		/// StageReferenceIdeationsTask is the only dependency listed. This task is itself listed as
		/// the dependency of StageDeleteApplicationIdeationsTask.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn { get { return new []{"StageReferenceIdeationsTask"}; } }
        protected override string DeleteTable 
        { 
			// A separate table from StagingDelete_ApplicationIdeations, so content keys and
			// application keys are staged apart.
			get { return "StagingDelete_ContentIdeations"; } 
		}
        protected override string[] DeleteTableKeyColumn 
        { 
			get { return new []{"ContentKey"}; } 
		}
        protected override Query DeleteTablePopulateQuery	
        { 
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); } 
		}

        private string DeleteQuerySql
        {
            get
            {
                // Single-level removal like the group task, over fewer fact tables. Both
                // FactUserActivity slots are cleared, the other facts keyed by ContentKey follow,
                // and the DimContent rows are deleted last. IF EXISTS skips everything when no
                // keys were staged.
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
        /// A new Query on each access, following the same naming pattern as the other delete tasks.
        /// </summary>
        protected override Query DeleteQuery
        { 
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); } 
		}
    }
}

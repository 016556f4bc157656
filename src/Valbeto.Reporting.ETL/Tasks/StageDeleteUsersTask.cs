/*
 * Removes users who are no longer in the reference feed from the reporting warehouse, along with
 * everything that hangs off them. A populate query finds the surrogate keys of DimUser rows whose
 * MembershipId is absent from dbo.StagingReference_Users, and those keys fill the
 * StagingDelete_Users table named by DeleteTable. A delete script then joins every affected fact
 * and dimension table against that staged key list. It removes dependent rows before the rows they
 * point to and ends with FactUser and DimUser. The populate query must have filled the staging
 * table before the delete script runs, because the script acts only on keys already staged.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	/// <summary>
	/// This task supplies no execution logic of its own: every member overrides a DeleteTask
	/// property, so the base class decides when and how the two queries run. A change here only
	/// alters the SQL text, the staging table name, the key column and the declared dependencies.
	/// DeleteTableKeyColumn and DeleteTable are both read back inside the script text, so they must
	/// stay consistent with it. The populate query's selected column, UserKey, has to line up with
	/// the single key column declared below, and with the UserKey column the delete script compares
	/// against in every EXISTS subquery.
	/// </summary>
	public class StageDeleteUsersTask : DeleteTask
	{
		/// <summary>
		/// The outer IF EXISTS stops the query from returning anything when
		/// dbo.StagingReference_Users is empty. Without it, NOT EXISTS would be true for every
		/// user, and every non-zero DimUser row would be staged for deletion. UserKey 0 is excluded
		/// outright, since the delete script later writes 0 into forum reply answer-user columns
		/// and that row must survive. If u.MembershipId is NULL, the equality never matches, so NOT
		/// EXISTS holds and the row is selected. Example: DimUser keys 0/5/7 with MembershipIds
		/// A/B/C and a reference table holding A and B yields only key 7.
		/// </summary>
		private const string DeleteTablePopulateQuerySql = @"
            IF EXISTS (SELECT 1 FROM dbo.StagingReference_Users)
            BEGIN
                SELECT UserKey
                FROM dbo.DimUser u
                WHERE UserKey <> 0 
                    AND NOT EXISTS (SELECT 1 
                                    FROM dbo.StagingReference_Users 
                                    WHERE u.MembershipId = MembershipId);
            END";

		/// <summary>
		/// Creates its own SqlDataProvider and hands it to the base constructor, so callers that
		/// need no special data access can build the task with no arguments. Each instance made
		/// this way gets a separate provider object; nothing is shared between tasks through this
		/// constructor.
		/// </summary>
		public StageDeleteUsersTask() : base(new SqlDataProvider())
		{ }

		/// <summary>
		/// Passes the caller's SqlDataProvider straight to DeleteTask without inspecting it. This
		/// lets several tasks share one provider, or lets a caller substitute a provider configured
		/// elsewhere. Whatever the base class does with a null argument applies unchanged here,
		/// because this constructor adds no checks.
		/// </summary>
		public StageDeleteUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
		{ }

		/// <summary>
		/// Returns the three task names as a new array on every read, so callers cannot mutate a
		/// shared instance. The names are plain strings, not type references, so renaming one of
		/// those task classes will not update this list. The strings must be kept in step by hand
		/// with whatever Name those tasks report. Each listed task deletes a different category of
		/// user-related data, and this task declares that it comes after all three.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn => new []
		{
			"StageDeleteContainerUsersTask",
			"StageDeleteApplicationUsersTask",
			"StageDeleteContentUsersTask"
		};

		/// <summary>
		/// Every statement in DeleteQuerySql interpolates this name as dbo.{DeleteTable}, so
		/// renaming it here retargets the whole script at once. The populate query is a constant
		/// and does not read this property. If the table is empty, the script's outer IF EXISTS
		/// skips all statements, and a run with nothing staged changes no rows.
		/// </summary>
		protected override string DeleteTable => "StagingDelete_Users";

		/// <summary>
		/// There is exactly one key column, and it is the same UserKey that the populate query
		/// selects. The delete script also matches this column in each subquery with the form WHERE
		/// x.SomeUserKey = UserKey, where the unqualified UserKey resolves to the staging table's
		/// column. Adding a second column here would not change the script, which compares only
		/// this one. A fresh array is created on every read.
		/// </summary>
		protected override string[] DeleteTableKeyColumn => new[]
		{
			"UserKey"
		};

		/// <summary>
		/// Wraps the constant SQL in a Query whose label is the task's Name followed by a fixed
		/// suffix. This gives the populate step a distinct identifier from the delete step built
		/// below. A new Query object is constructed on each property read, so no instance is cached
		/// or shared between calls.
		/// </summary>
		protected override Query DeleteTablePopulateQuery => new Query($"{Name}-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

		/// <summary>
		/// Like the populate query, this builds a new Query on each read, labelled with Name plus
		/// its own suffix. Unlike the populate SQL, DeleteQuerySql is a computed property. The
		/// script text is therefore re-interpolated with the current DeleteTable value every time
		/// this Query is produced.
		/// </summary>
		protected override Query DeleteQuery => new Query($"{Name}-DeleteQuery", DeleteQuerySql);

		private string DeleteQuerySql => $@"
            IF EXISTS (SELECT 1 FROM dbo.{DeleteTable})
            BEGIN
                DELETE r
                FROM dbo.FactRole r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.UserKey = UserKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE cv.ViewUserKey = UserKey);

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE cv.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE cv
                FROM dbo.FactContentView cv 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE cv.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ua.ActivityUserKey = UserKey);

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.PrimaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ua
                FROM dbo.FactUserActivity ua 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ua.SecondaryContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE r
                FROM dbo.FactRating r
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE r.RatingUserKey = UserKey);

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE r.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE r
                FROM dbo.FactRating r 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE r.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE v
                FROM dbo.FactVote v
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE v.VoteUserKey = UserKey);

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE v.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE v
                FROM dbo.FactVote v 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE v.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                UPDATE ftr
                SET SuggestedAnswerUserKey = 0
                FROM dbo.FactForumThreadReply ftr
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.SuggestedAnswerUserKey = UserKey);

                UPDATE ftr
                SET VerifiedAnswerUserKey = 0
                FROM dbo.FactForumThreadReply ftr
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE ftr.VerifiedAnswerUserKey = UserKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE ftr.CreatedUserKey = UserKey);

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ftr.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ftr
                FROM dbo.FactForumThreadReply ftr 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ftr.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE ft.CreatedUserKey = UserKey);

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE ft.CreatedUserKey = UserKey);

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ft.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE ft.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadA ft
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ft.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadB ft
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ft.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadA ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE ft.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadB ft 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE ft.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadA ft
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ft.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ft
                FROM dbo.FactForumThreadB ft
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ft.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactForumA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactForumB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactForumA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactForumB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactBlogA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactBlogB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactBlogA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactBlogB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey)); 

                DELETE f
                FROM dbo.FactWikiA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactWikiB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactWikiA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactWikiB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));  

                DELETE f
                FROM dbo.FactMediaGalleryA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactMediaGalleryB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactMediaGalleryA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactMediaGalleryB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactIdeationA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactIdeationB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactIdeationA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactIdeationB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactCalendarA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactCalendarB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactCalendarA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactCalendarB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactKnowledgeManagementCollectionA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactKnowledgeManagementCollectionB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactKnowledgeManagementCollectionA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactKnowledgeManagementCollectionB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

				DELETE h
				FROM dbo.FactHelpfulness h
				WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE h.CreatedUserKey = UserKey);

				DELETE h
				FROM dbo.FactHelpfulness h
				WHERE EXISTS (SELECT 1 
							  FROM dbo.FactArticle a
							  WHERE h.ContentKey = a.ContentKey
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE a.CreatedUserKey = UserKey));

				DELETE h
				FROM dbo.FactHelpfulness h
				WHERE EXISTS (SELECT 1 
							  FROM dbo.FactContent c
							  WHERE h.ContentKey = c.ContentKey
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

				DELETE h
				FROM dbo.FactHelpfulness h
				WHERE EXISTS (SELECT 1 
							  FROM dbo.FactApplication a
							  INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
							  WHERE h.ContentKey = c.ContentKey
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE a.CreatedUserKey = UserKey));

				DELETE h
				FROM dbo.FactHelpfulness h
				WHERE EXISTS (SELECT 1 
							  FROM dbo.FactContainer container
							  INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
							  WHERE h.ContentKey = c.ContentKey
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE container.CreatedUserKey = UserKey));

				DELETE h
				FROM dbo.FactHelpfulness h
				WHERE EXISTS (SELECT 1 
							  FROM dbo.FactContainer container
							  INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey
							  INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
							  WHERE h.ContentKey = c.ContentKey
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE container.CreatedUserKey = UserKey));
				
				DELETE a
                FROM dbo.FactArticle a 
                WHERE EXISTS (SELECT 1 
                                FROM dbo.{DeleteTable} 
                                WHERE a.CreatedUserKey = UserKey);

                DELETE a
                FROM dbo.FactArticle a 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContent c 
                              WHERE a.ContentKey = c.ContentKey 
                                AND EXISTS (SELECT 1 
                                            FROM dbo.{DeleteTable} 
                                            WHERE c.CreatedUserKey = UserKey));

                DELETE ar
                FROM dbo.FactArticle ar
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ar.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE a
                FROM dbo.FactArticle a 
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container 
                              INNER JOIN dbo.FactContent c ON container.ContainerKey = c.ContainerKey
                              WHERE a.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE ar
                FROM dbo.FactArticle ar
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              INNER JOIN dbo.FactContent c ON a.ApplicationKey = c.ApplicationKey
                              WHERE ar.ContentKey = c.ContentKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactArticleCollectionA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactArticleCollectionB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactApplication a
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE a.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactArticleCollectionA f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE f
                FROM dbo.FactArticleCollectionB f
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              INNER JOIN dbo.FactApplication a ON container.ContainerKey = a.ContainerKey 
                              WHERE f.ApplicationKey = a.ApplicationKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE g
                FROM dbo.FactGroupA g
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              WHERE g.ContainerKey = container.ContainerKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

                DELETE g
                FROM dbo.FactGroupB g
                WHERE EXISTS (SELECT 1 
                              FROM dbo.FactContainer container
                              WHERE g.ContainerKey = container.ContainerKey 
                                    AND EXISTS (SELECT 1 
                                                FROM dbo.{DeleteTable} 
                                                WHERE container.CreatedUserKey = UserKey));

				DELETE fs
				FROM dbo.FactSearch fs 
				WHERE EXISTS 
						(SELECT 1
						FROM dbo.{DeleteTable}
						WHERE fs.UserKey = UserKey)

				DELETE fs
				FROM dbo.FactTopSearchA fs 
				WHERE EXISTS 
						(SELECT 1
						FROM dbo.{DeleteTable}
						WHERE fs.UserKey = UserKey)

				DELETE fs
				FROM dbo.FactTopSearchB fs 
				WHERE EXISTS 
						(SELECT 1
						FROM dbo.{DeleteTable}
						WHERE fs.UserKey = UserKey)

				DELETE fs
				FROM dbo.FactSearchesWithNoResultsA fs 
				WHERE EXISTS 
						(SELECT 1
						FROM dbo.{DeleteTable}
						WHERE fs.UserKey = UserKey)

				DELETE fs
				FROM dbo.FactSearchesWithNoResultsB fs 
				WHERE EXISTS 
						(SELECT 1
						FROM dbo.{DeleteTable}
						WHERE fs.UserKey = UserKey)

                DECLARE @DeletedContent TABLE (ContentKey BIGINT NOT NULL PRIMARY KEY)

                INSERT INTO @DeletedContent (ContentKey)
                SELECT c.ContentKey
                FROM dbo.FactContent c
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE c.CreatedUserKey = UserKey)

                UNION

                SELECT c.ContentKey
                FROM dbo.FactContent c
                INNER JOIN dbo.FactApplication a ON c.ApplicationKey = a.ApplicationKey
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.CreatedUserKey = UserKey)

                UNION

                SELECT c.ContentKey
                FROM dbo.FactContent c
                INNER JOIN dbo.FactContainer container ON c.ContainerKey = container.ContainerKey
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE container.CreatedUserKey = UserKey)

                UNION

                SELECT c.ContentKey
                FROM dbo.FactContent c
                INNER JOIN dbo.FactApplication a ON c.ApplicationKey = a.ApplicationKey
                INNER JOIN dbo.FactContainer container ON a.ContainerKey = container.ContainerKey
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE container.CreatedUserKey = UserKey)
                
                DELETE c
                FROM dbo.FactContent c
                WHERE EXISTS
                        (SELECT 1
                         FROM @DeletedContent 
                         WHERE c.ContentKey = ContentKey)

                DELETE c
                FROM dbo.DimContent c
                WHERE EXISTS
                        (SELECT 1
                         FROM @DeletedContent 
                         WHERE c.ContentKey = ContentKey)

                DECLARE @DeletedApplications TABLE (ApplicationKey BIGINT NOT NULL PRIMARY KEY)

                INSERT INTO @DeletedApplications (ApplicationKey)
                SELECT a.ApplicationKey
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE a.CreatedUserKey = UserKey)

                UNION

                SELECT a.ApplicationKey
                FROM dbo.FactApplication a
                INNER JOIN dbo.FactContainer container ON a.ContainerKey = container.ContainerKey
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable} 
                              WHERE container.CreatedUserKey = UserKey)


                DELETE a
                FROM dbo.FactApplication a
                WHERE EXISTS (SELECT 1 
                              FROM @DeletedApplications
                              WHERE a.ApplicationKey = ApplicationKey);

                DELETE a
                FROM dbo.DimApplication a
                WHERE EXISTS (SELECT 1 
                              FROM @DeletedApplications
                              WHERE a.ApplicationKey = ApplicationKey);

                DELETE fGroup
                FROM dbo.FactGroup fGroup
                WHERE EXISTS (SELECT 1 
                              FROM dbo.{DeleteTable}
                              WHERE fGroup.CreatedUserKey = UserKey);

                DECLARE @DeletedContainers TABLE (ContainerKey BIGINT NOT NULL PRIMARY KEY)
                
                INSERT INTO @DeletedContainers
                
                SELECT c.ContainerKey
                FROM dbo.FactContainer c
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE c.CreatedUserKey = UserKey);

                DELETE c
                FROM dbo.FactContainer c
                WHERE EXISTS (SELECT 1
                              FROM @DeletedContainers
                              WHERE c.ContainerKey = ContainerKey)

                DELETE c
                FROM dbo.DimContainer c
                WHERE EXISTS (SELECT 1
                              FROM @DeletedContainers
                              WHERE c.ContainerKey = ContainerKey)

                DELETE fForumThread
                FROM dbo.FactForumThreadA fForumThread
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fForumThread.CreatedUserKey = UserKey)

                DELETE fForumThread
                FROM dbo.FactForumThreadB fForumThread
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fForumThread.CreatedUserKey = UserKey)

                DELETE fForum
                FROM dbo.FactForumA fForum
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fForum.CreatedUserKey = UserKey)

                DELETE fForum
                FROM dbo.FactForumB fForum
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fForum.CreatedUserKey = UserKey)

                DELETE fBlog
                FROM dbo.FactBlogA fBlog
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fBlog.CreatedUserKey = UserKey)

                DELETE fBlog
                FROM dbo.FactBlogB fBlog
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fBlog.CreatedUserKey = UserKey)

                DELETE fWiki
                FROM dbo.FactWikiA fWiki
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fWiki.CreatedUserKey = UserKey)

                DELETE fWiki
                FROM dbo.FactWikiB fWiki
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fWiki.CreatedUserKey = UserKey)

                DELETE fMediaGallery
                FROM dbo.FactMediaGalleryA fMediaGallery
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fMediaGallery.CreatedUserKey = UserKey)

                DELETE fMediaGallery
                FROM dbo.FactMediaGalleryB fMediaGallery
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fMediaGallery.CreatedUserKey = UserKey)

                DELETE fIdeation
                FROM dbo.FactIdeationA fIdeation
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fIdeation.CreatedUserKey = UserKey)

                DELETE fIdeation
                FROM dbo.FactIdeationB fIdeation
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fIdeation.CreatedUserKey = UserKey)

                DELETE fCalendar
                FROM dbo.FactCalendarA fCalendar
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fCalendar.CreatedUserKey = UserKey)

                DELETE fCalendar
                FROM dbo.FactCalendarB fCalendar
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fCalendar.CreatedUserKey = UserKey)

                DELETE fKnowledgeManagementCollection
                FROM dbo.FactKnowledgeManagementCollectionA fKnowledgeManagementCollection
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fKnowledgeManagementCollection.CreatedUserKey = UserKey)

                DELETE fKnowledgeManagementCollection
                FROM dbo.FactKnowledgeManagementCollectionB fKnowledgeManagementCollection
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fKnowledgeManagementCollection.CreatedUserKey = UserKey)

                DELETE fGroup
                FROM dbo.FactGroupA fGroup
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fGroup.CreatedUserKey = UserKey)

                DELETE fGroup
                FROM dbo.FactGroupB fGroup
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable}
                              WHERE fGroup.CreatedUserKey = UserKey)

                DELETE u
                FROM dbo.FactUser u
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable} 
                              WHERE u.UserKey = UserKey);

                DELETE u
                FROM dbo.DimUser u
                WHERE EXISTS (SELECT 1
                              FROM dbo.{DeleteTable} 
                              WHERE u.UserKey = UserKey);
            END";
	}
}

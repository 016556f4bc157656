/*
 * Stages a fixed catalogue of 51 activity types by overriding the members its StageTask base
 * declares: the destination table, the key column, both connection strings and the populate query.
 * The SQL builds every row from literals and reads no table, so the rows it returns never depend
 * on data in the source database. Its first statement sets the session isolation level to READ
 * UNCOMMITTED before the SELECT runs, and because that SELECT touches no table, the rows are the
 * same under any level. Each property is expression-bodied, so every read builds a fresh string
 * array or Query object. Adding or changing an activity type means editing only the SQL text.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will populate the StagingActivityTypes table that is used to ETL
    /// activity types into the DimActivityType table.
    /// </summary>
    public class StageActivityTypesTask : StageTask
    {
        /// <summary>
        /// Each of the 51 SELECT branches emits exactly one row, and ActivityTypeId runs from 1 to
        /// 51 with no gaps. The branches are joined by UNION ALL, which keeps every row without
        /// merging duplicates. UNION ALL matches columns by position and takes their names from the
        /// first branch, so a new column must go into all 51 branches at the same place, or later
        /// rows would shift under the wrong names. The CASTs fix the types: a bare 0 or 1 would
        /// come back as INT, whereas CAST(... AS BIT) makes every flag a BIT. The N prefix keeps
        /// names and descriptions as Unicode strings.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  CAST(1 AS INT) AS ActivityTypeId,
                    N'Blog Post' AS ActivityType,
                    N'A user publishes a new post in a blog.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(2 AS INT) AS ActivityTypeId,
                    N'Forum Post' AS ActivityType,
                    N'A user starts a new thread in a forum.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(3 AS INT) AS ActivityTypeId,
                    N'Media Post' AS ActivityType,
                    N'A user uploads a new file to a media gallery.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(4 AS INT) AS ActivityTypeId,
                    N'Wiki Page' AS ActivityType,
                    N'A user creates a new page in a wiki.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(5 AS INT) AS ActivityTypeId,
                    N'New Status Message' AS ActivityType,
                    N'A user posts a new status message to the activity stream.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(6 AS INT) AS ActivityTypeId,
                    N'Calendar Event' AS ActivityType,
                    N'A user creates a new event in a group calendar.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(7 AS INT) AS ActivityTypeId,
                    N'Idea' AS ActivityType,
                    N'A user submits a new idea to an ideation challenge.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(8 AS INT) AS ActivityTypeId,
                    N'Forum Reply' AS ActivityType,
                    N'A user posts a reply to a forum thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(1 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(9 AS INT) AS ActivityTypeId,
                    N'Comment' AS ActivityType,
                    N'A user posts a comment on a piece of content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(1 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(10 AS INT) AS ActivityTypeId,
                    N'Wiki Page Revision' AS ActivityType,
                    N'A user saves a new revision of an existing wiki page.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(1 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(11 AS INT) AS ActivityTypeId,
                    N'Rating' AS ActivityType,
                    N'A user rates a piece of content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(12 AS INT) AS ActivityTypeId,
                    N'Add Tag' AS ActivityType,
                    N'A user adds a tag to a piece of content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(13 AS INT) AS ActivityTypeId,
                    N'Vote on a Poll' AS ActivityType,
                    N'A user votes on a poll embedded in a piece of content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(14 AS INT) AS ActivityTypeId,
                    N'Suggested Answer' AS ActivityType,
                    N'A user suggests a forum reply as an answer to its thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(1 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(15 AS INT) AS ActivityTypeId,
                    N'Verified Answer' AS ActivityType,
                    N'A user verifies a forum reply as the answer to its thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(1 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(1 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(16 AS INT) AS ActivityTypeId,
                    N'Daily Subscriptions' AS ActivityType,
                    N'A user subscribes to the daily email digest of a group.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(17 AS INT) AS ActivityTypeId,
                    N'Weekly Subscriptions' AS ActivityType,
                    N'A user subscribes to the weekly email digest of a group.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(18 AS INT) AS ActivityTypeId,
                    N'Bookmarking/Favoriting' AS ActivityType,
                    N'A user bookmarks a piece of content as a favorite.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(19 AS INT) AS ActivityTypeId,
                    N'Private Conversations' AS ActivityType,
                    N'A user sends a message in a private conversation.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(20 AS INT) AS ActivityTypeId,
                    N'Requesting friendship' AS ActivityType,
                    N'A user sends a friend request to another user.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(21 AS INT) AS ActivityTypeId,
                    N'Invite a user to a group' AS ActivityType,
                    N'A user invites someone to join a group.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(1 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(22 AS INT) AS ActivityTypeId,
                    N'Accepting a friend request' AS ActivityType,
                    N'A user accepts a friend request from another user.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(23 AS INT) AS ActivityTypeId,
                    N'File download' AS ActivityType,
                    N'A user downloads a file from a media gallery.' AS [Description],
                    CAST(0 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(1 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(24 AS INT) AS ActivityTypeId,
                    N'Like' AS ActivityType,
                    N'A user likes a piece of content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(25 AS INT) AS ActivityTypeId,
                    N'Follow a user' AS ActivityType,
                    N'A user starts following another user.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(26 AS INT) AS ActivityTypeId,
                    N'Create a group' AS ActivityType,
                    N'A user creates a new group.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(1 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(1 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(27 AS INT) AS ActivityTypeId,
                    N'Create an application' AS ActivityType,
                    N'A user creates a new application, such as a blog, forum, media gallery, wiki, calendar, ideation, knowledge collection or article collection, in a group.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(1 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(1 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(28 AS INT) AS ActivityTypeId,
                    N'Register for the community' AS ActivityType,
                    N'A user registers a new account in the community.' AS [Description],
                    CAST(0 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(1 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(29 AS INT) AS ActivityTypeId,
                    N'Log into the community' AS ActivityType,
                    N'A user signs in to the community.' AS [Description],
                    CAST(0 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(1 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(30 AS INT) AS ActivityTypeId,
                    N'Report abuse' AS ActivityType,
                    N'A user reports a piece of content as abusive.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(1 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(31 AS INT) AS ActivityTypeId,
                    N'Appeal abuse' AS ActivityType,
                    N'The author of content flagged as abusive appeals the abuse decision.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(1 AS BIT) AS IsOwnerActivity,
                    CAST(1 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(32 AS INT) AS ActivityTypeId,
                    N'Edit a thread' AS ActivityType,
                    N'A moderator edits a forum thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(1 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(33 AS INT) AS ActivityTypeId,
                    N'Move a post or thread' AS ActivityType,
                    N'A moderator moves a forum post or thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(1 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(34 AS INT) AS ActivityTypeId,
                    N'Split or merge threads' AS ActivityType,
                    N'A moderator splits a forum thread or merges forum threads.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(1 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(35 AS INT) AS ActivityTypeId,
                    N'Delete or ban a user' AS ActivityType,
                    N'A user account is deleted or banned by a moderator.' AS [Description],
                    CAST(0 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(1 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(36 AS INT) AS ActivityTypeId,
                    N'Mention' AS ActivityType,
                    N'A user mentions another user or a piece of content in their content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(37 AS INT) AS ActivityTypeId,
                    N'New Application Subscription' AS ActivityType,
                    N'A user subscribes to an application, such as a blog or forum.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(38 AS INT) AS ActivityTypeId,
                    N'New Content Subscription' AS ActivityType,
                    N'A user subscribes to a piece of content.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(39 AS INT) AS ActivityTypeId,
                    N'Content Quality Vote' AS ActivityType,
                    N'A user casts a quality vote on a forum thread, forum reply or comment.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(40 AS INT) AS ActivityTypeId,
                    N'Interest Vote' AS ActivityType,
                    N'A user casts an interest vote on a forum thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(41 AS INT) AS ActivityTypeId,
                    N'Answer Verification Vote' AS ActivityType,
                    N'A user votes that a forum reply answers its thread.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(42 AS INT) AS ActivityTypeId,
                    N'Idea Vote' AS ActivityType,
                    N'A user votes on an idea.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(43 AS INT) AS ActivityTypeId,
                    N'Calendar event registration' AS ActivityType,
                    N'A user registers to attend a calendar event.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(44 AS INT) AS ActivityTypeId,
                    N'Added user to group' AS ActivityType,
                    N'A user is added as a member of a group.' AS [Description],
                    CAST(0 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(1 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(45 AS INT) AS ActivityTypeId,
                    N'Added role to group' AS ActivityType,
                    N'A role is added as a member of a group.' AS [Description],
                    CAST(0 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(1 AS BIT) AS IsAdminActivity,
                    CAST(0 AS BIT) AS IsActiveGroupActivity,
                    CAST(0 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(46 AS INT) AS ActivityTypeId,
                    N'Knowledge Management Document' AS ActivityType,
                    N'A user publishes a new document to a knowledge management collection.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(47 AS INT) AS ActivityTypeId,
                    N'Created Leaderboard' AS ActivityType,
                    N'A new leaderboard is created.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(1 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(48 AS INT) AS ActivityTypeId,
                    N'Create Article' AS ActivityType,
                    N'A user publishes a new article in an article collection.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(1 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(49 AS INT) AS ActivityTypeId,
                    N'Edit Article' AS ActivityType,
                    N'A user publishes a new version of an existing article.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(1 AS BIT) AS IsContributorActivity,
                    CAST(0 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(0 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(50 AS INT) AS ActivityTypeId,
                    N'Helpful Article Vote' AS ActivityType,
                    N'A user marks an article as helpful.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity

            UNION ALL

            SELECT  CAST(51 AS INT) AS ActivityTypeId,
                    N'Unhelpful Article Vote' AS ActivityType,
                    N'A user marks an article as not helpful.' AS [Description],
                    CAST(1 AS BIT) AS IsActiveActivity,
                    CAST(0 AS BIT) AS IsOriginatorActivity,
                    CAST(0 AS BIT) AS IsContributorActivity,
                    CAST(1 AS BIT) AS IsEngagerActivity,
                    CAST(0 AS BIT) AS IsViewerActivity,
                    CAST(0 AS BIT) AS IsOwnerActivity,
                    CAST(0 AS BIT) AS IsModeratorActivity,
                    CAST(0 AS BIT) AS IsAdminActivity,
                    CAST(1 AS BIT) AS IsActiveGroupActivity,
                    CAST(1 AS BIT) AS IsActiveContentActivity,
                    CAST(1 AS BIT) AS IsInteractionActivity";

        /// <summary>
        /// The parameterless form creates a new SqlDataProvider for each task instance and passes
        /// it to StageTask. Otherwise it behaves like the overload below, which takes a provider
        /// from the caller instead.
        /// </summary>
        public StageActivityTypesTask() : base(new SqlDataProvider())
        {
        }

        /// <summary>
        /// Passes the given provider straight to the base constructor. This constructor does no
        /// null check or other validation of its own, so whatever the caller supplies is exactly
        /// what StageTask receives.
        /// </summary>
        public StageActivityTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        /// <summary>
        /// A fixed literal names the destination, so renaming the staging table means changing this
        /// string as well. The column names the rows carry are the aliases in PopulateQuerySql,
        /// from ActivityTypeId through IsInteractionActivity, and nothing in this class maps them
        /// to other names.
        /// </summary>
        protected override string DestinationTable => "StagingActivityTypes";

        /// <summary>
        /// ActivityTypeId is the only key column, and it must match the alias in PopulateQuerySql
        /// exactly, including its spelling. All 51 literal ids are distinct, so each key value
        /// picks out one row. A new branch that reused an id, say a second 51, would yield two rows
        /// with the same key value. A new array is built on every read, so changing one returned
        /// array leaves later reads unaffected.
        /// </summary>
        protected override string[] KeyColumns => new[] { "ActivityTypeId" };

        /// <summary>
        /// The connection string is read from ReportingETLConfiguration on every access and is not
        /// cached in this class.
        /// </summary>
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        /// <summary>
        /// Also read from ReportingETLConfiguration on every access. Since the populate query reads
        /// only literals, the rows it returns are the same whichever database this string points
        /// to.
        /// </summary>
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        /// <summary>
        /// Every read wraps PopulateQuerySql in a new Query whose name is the task's Name with
        /// "-PopulateQuery" appended; for a Name of "Stage", that gives "Stage-PopulateQuery". The
        /// role flags in the returned rows are not exclusive. Row 15, Verified Answer, sets both
        /// IsContributorActivity and IsOwnerActivity. Row 26, Create a group, sets
        /// IsOriginatorActivity, IsOwnerActivity and IsAdminActivity. IsActiveActivity is 0 in six
        /// rows (23, 28, 29, 35, 44 and 45), and IsViewerActivity is 1 only in rows 23, 28 and 29.
        /// Rows 16 and 17 set IsActiveGroupActivity but not IsActiveContentActivity.
        /// </summary>
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}

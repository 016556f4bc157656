/*
 * Builds the SQL for a per-thread summary fact. The populate query selects one row per content
 * item of a fixed content type id, with every Has flag set to 0 and every seconds column set to
 * NULL. Six update queries then fill those columns on dbo.FactForumThreadOld, each from the
 * earliest qualifying child content of the thread. Each update writes its own pair of columns and
 * reads only the thread's ContentKey and CreatedDateUtc, so no update depends on another's output.
 * Table names, the index plan and both query sets reach the FactSummaryTask base through the
 * overrides below.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// Sealed, and only overrides base members; the six update texts come from private methods that
    /// differ only in which child rows they count.
    /// </summary>
    public sealed class FactForumThreadsTask : FactSummaryTask
    {
        /// <summary>
        /// Creates its own SqlDataProvider and chains to the other constructor, so both paths build
        /// the same update list.
        /// </summary>
        public FactForumThreadsTask() : this(new SqlDataProvider())
        {

        }

        /// <summary>
        /// The list is built once here, so the getter-only UpdateQueries returns the same list
        /// instance on every read.
        /// </summary>
        public FactForumThreadsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
            // Each Query is named with the task's Name as a prefix and gets an empty parameter
            // list, since none of the SQL uses parameters. The order follows the column groups in
            // the populate query: replies, suggested answers and verified answers, then the same
            // three limited to children created by someone other than the parent's creator.
            UpdateQueries = new List<Query>()
            {
                new Query($"{Name}-UpdateSecondsToFirstReplyQuery", UpdateSecondsToFirstReplyQuery(), new List<SqlParameter>()),
                new Query($"{Name}-UpdateSecondsToFirstSuggestedAnswerQuery", UpdateSecondsToFirstSuggestedAnswerQuery(), new List<SqlParameter>()),
                new Query($"{Name}-UpdateSecondsToFirstAnswerQuery", UpdateSecondsToFirstAnswerQuery(), new List<SqlParameter>()),
                new Query($"{Name}-UpdateSecondsToFirstNonOriginatorReplyQuery", UpdateSecondsToFirstNonOriginatorReplyQuery(), new List<SqlParameter>()),
                new Query($"{Name}-UpdateSecondsToFirstNonOriginatorSuggestedAnswerQuery", UpdateSecondsToFirstNonOriginatorSuggestedAnswerQuery(), new List<SqlParameter>()),
                new Query($"{Name}-UpdateSecondsToFirstNonOriginatorAnswerQuery", UpdateSecondsToFirstNonOriginatorAnswerQuery(), new List<SqlParameter>())
            };
        }

        /// <summary>
        /// Read from the shared Batch instance on every access, not cached in this task.
        /// </summary>
        protected override short IndexPlan => Batch.Instance().IndexPlan;

        protected override string CurrentSynonym { get { return "FactForumThread"; } }

        /// <summary>
        /// The same name that every update query below writes to as dbo.FactForumThreadOld.
        /// </summary>
        protected override string OldSynonym { get { return "FactForumThreadOld"; } }

        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// A new Query is built from the constant below on each read.
        /// </summary>
        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        /// <summary>
        /// Inner joins drop any content without a FactContent row or a DimContentType match. The
        /// CASTs fix the column types, BIT for flags and INT for seconds, and supply the starting
        /// values 0 and NULL that the update queries later overwrite.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT dContent.ContentKey,
                   fContent.ApplicationKey,
                   fContent.CreatedUserKey,
                   fContent.CreatedDateUtc,
                   fContent.CreatedDateKey,
                   fContent.CreatedTimeOfDayKey,
                   CAST(0 AS BIT) AS HasReply,
                   CAST(NULL AS INT) AS SecondsToFirstReply,
                   CAST(0 AS BIT) AS HasSuggestedAnswer,
                   CAST(NULL AS INT) AS SecondsToFirstSuggestedAnswer,
                   CAST(0 AS BIT) AS HasVerifiedAnswer,
                   CAST(NULL AS INT) AS SecondsToFirstVerifiedAnswer,
                   CAST(0 AS BIT) AS HasNonOriginatorReply,
                   CAST(NULL AS INT) AS SecondsToFirstNonOriginatorReply,
                   CAST(0 AS BIT) AS HasNonOriginatorSuggestedAnswer,
                   CAST(NULL AS INT) AS SecondsToFirstNonOriginatorSuggestedAnswer,
                   CAST(0 AS BIT) AS HasNonOriginatorVerifiedAnswer,
                   CAST(NULL AS INT) AS SecondsToFirstNonOriginatorVerifiedAnswer
            FROM dbo.DimContent dContent
            INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
            INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
            WHERE dContentType.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'";

        /// <summary>
        /// Sets HasReply and SecondsToFirstReply. The subquery takes the earliest CreatedDateUtc
        /// per ParentContentKey among content with the child type id, without checking the parent's
        /// type or FactForumThreadReply. Example: a thread created at 10:00:00 whose earliest child
        /// was created at 10:05:30 gets HasReply 1 and 330 seconds.
        /// </summary>
        private string UpdateSecondsToFirstReplyQuery()
        {
            // With the LEFT join, a thread that has no children gets a NULL ParentContentKey, so
            // its flag becomes 0 and DATEDIFF returns NULL. NULLIF turns an earliest date of
            // exactly 1900-01-01 into NULL, which gives flag 1 with NULL seconds. A NULL thread
            // date is read as 1900-01-01.
            return
                @"
                UPDATE fForumThread
                SET HasReply = CASE WHEN fContentChild.ParentContentKey IS NOT NULL THEN 1 ELSE 0 END,
                    SecondsToFirstReply = DATEDIFF(SECOND,ISNULL(fForumThread.CreatedDateUtc,'1900-01-01 00:00:00'), fContentChild.CreatedDateUtc)
                FROM dbo.FactForumThreadOld fForumThread
                INNER JOIN dbo.DimContent dContent ON fForumThread.ContentKey = dContent.ContentKey
                LEFT OUTER JOIN (SELECT dContent.ParentContentKey, NULLIF(MIN(fContent.CreatedDateUtc),'1900-01-01 00:00:00') CreatedDateUtc
                                 FROM dbo.DimContent dContent
                                 INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                 INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                                 WHERE dContentType.ContentTypeId = 'F586769B-0822-468A-B7F3-A94D480ED9B0'
                                 GROUP BY dContent.ParentContentKey) fContentChild ON fForumThread.ContentKey = fContentChild.ParentContentKey";
        }

        /// <summary>
        /// Same shape as the reply query, but only children with a FactForumThreadReply row where
        /// IsSuggestedAnswer = 1 count. Their parent must also have the content type id that the
        /// populate query selects. The inner joins to the parent's DimContent, DimContentType and
        /// FactContent rows drop any child whose parent lacks one of them.
        /// </summary>
        private string UpdateSecondsToFirstSuggestedAnswerQuery()
        {
            // Every thread row with a DimContent row is rewritten, so a thread with no qualifying
            // child is set back to 0 and NULL rather than keeping an earlier value. GROUP BY
            // ParentContentKey keeps the join at one row per thread.
            return
                @"
                UPDATE fForumThread
                SET HasSuggestedAnswer = CASE WHEN fContentChild.ParentContentKey IS NOT NULL THEN 1 ELSE 0 END,
                    SecondsToFirstSuggestedAnswer = DATEDIFF(SECOND,ISNULL(fForumThread.CreatedDateUtc,'1900-01-01 00:00:00'), fContentChild.CreatedDateUtc)
                FROM dbo.FactForumThreadOld fForumThread
                INNER JOIN dbo.DimContent dContent ON fForumThread.ContentKey = dContent.ContentKey
                LEFT OUTER JOIN (SELECT dContent.ParentContentKey, NULLIF(MIN(fContent.CreatedDateUtc),'1900-01-01 00:00:00') CreatedDateUtc
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                INNER JOIN dbo.DimContent dContentParent ON dContent.ParentContentKey = dContentParent.ContentKey
                INNER JOIN dbo.DimContentType dContentTypeParent ON dContentParent.ContentTypeKey = dContentTypeParent.ContentTypeKey
                INNER JOIN dbo.FactContent fContentParent ON dContentParent.ContentKey = fContentParent.ContentKey
                INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON dContent.ContentKey = fForumThreadReply.ContentKey
                WHERE dContentType.ContentTypeId = 'F586769B-0822-468A-B7F3-A94D480ED9B0'
                    AND dContentTypeParent.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'
                    AND fForumThreadReply.IsSuggestedAnswer = 1
                GROUP BY dContent.ParentContentKey) fContentChild ON fForumThread.ContentKey = fContentChild.ParentContentKey";
        }

        /// <summary>
        /// Identical to the suggested-answer query except that it filters on IsVerifiedAnswer = 1
        /// and writes the VerifiedAnswer pair. A reply flagged both ways counts toward both.
        /// </summary>
        private string UpdateSecondsToFirstAnswerQuery()
        {
            // Example: on a thread created at 10:00, a suggested answer at 10:02 and a verified
            // answer at 10:20 give 120 seconds in the previous query and 1200 here.
            return
                @"
                UPDATE fForumThread
                SET HasVerifiedAnswer = CASE WHEN fContentChild.ParentContentKey IS NOT NULL THEN 1 ELSE 0 END,
                    SecondsToFirstVerifiedAnswer = DATEDIFF(SECOND,ISNULL(fForumThread.CreatedDateUtc,'1900-01-01 00:00:00'), fContentChild.CreatedDateUtc)
                FROM dbo.FactForumThreadOld fForumThread
                INNER JOIN dbo.DimContent dContent ON fForumThread.ContentKey = dContent.ContentKey
                LEFT OUTER JOIN (SELECT dContent.ParentContentKey, NULLIF(MIN(fContent.CreatedDateUtc),'1900-01-01 00:00:00') CreatedDateUtc
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                INNER JOIN dbo.DimContent dContentParent ON dContent.ParentContentKey = dContentParent.ContentKey
                INNER JOIN dbo.DimContentType dContentTypeParent ON dContentParent.ContentTypeKey = dContentTypeParent.ContentTypeKey
                INNER JOIN dbo.FactContent fContentParent ON dContentParent.ContentKey = fContentParent.ContentKey
                INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON dContent.ContentKey = fForumThreadReply.ContentKey
                WHERE dContentType.ContentTypeId = 'F586769B-0822-468A-B7F3-A94D480ED9B0'
                    AND dContentTypeParent.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'
                    AND fForumThreadReply.IsVerifiedAnswer = 1
                GROUP BY dContent.ParentContentKey) fContentChild ON fForumThread.ContentKey = fContentChild.ParentContentKey";
        }

        /// <summary>
        /// Counts any child with the child type id, as the reply query does, but requires the
        /// parent to have the thread type id and the child's CreatedUserKey to differ from the
        /// parent's. It does not join FactForumThreadReply.
        /// </summary>
        private string UpdateSecondsToFirstNonOriginatorReplyQuery()
        {
            // If either CreatedUserKey is NULL, the <> test is unknown and that child is not
            // counted. Example: on a 10:00 thread, the creator replies at 10:01 and another user
            // at 10:04, so SecondsToFirstReply is 60 but SecondsToFirstNonOriginatorReply is 240.
            return
                @"
                UPDATE fForumThread
                SET HasNonOriginatorReply = CASE WHEN fContentChild.ParentContentKey IS NOT NULL THEN 1 ELSE 0 END,
                    SecondsToFirstNonOriginatorReply = DATEDIFF(SECOND,ISNULL(fForumThread.CreatedDateUtc,'1900-01-01 00:00:00'), fContentChild.CreatedDateUtc)
                FROM dbo.FactForumThreadOld fForumThread
                INNER JOIN dbo.DimContent dContent ON fForumThread.ContentKey = dContent.ContentKey
                LEFT OUTER JOIN (SELECT dContent.ParentContentKey, NULLIF(MIN(fContent.CreatedDateUtc),'1900-01-01 00:00:00') CreatedDateUtc
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                INNER JOIN dbo.DimContent dContentParent ON dContent.ParentContentKey = dContentParent.ContentKey
                INNER JOIN dbo.DimContentType dContentTypeParent ON dContentParent.ContentTypeKey = dContentTypeParent.ContentTypeKey
                INNER JOIN dbo.FactContent fContentParent ON dContentParent.ContentKey = fContentParent.ContentKey
                WHERE dContentType.ContentTypeId = 'F586769B-0822-468A-B7F3-A94D480ED9B0'
                    AND dContentTypeParent.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'
                    AND fContent.CreatedUserKey <> fContentParent.CreatedUserKey
                GROUP BY dContent.ParentContentKey) fContentChild ON fForumThread.ContentKey = fContentChild.ParentContentKey";
        }

        /// <summary>
        /// Combines the suggested-answer filter with the different-creator filter. A suggested
        /// answer posted by the parent's own creator is skipped here but still counted by the plain
        /// suggested-answer query.
        /// </summary>
        private string UpdateSecondsToFirstNonOriginatorSuggestedAnswerQuery()
        {
            // HasNonOriginatorSuggestedAnswer can therefore be 0 while HasSuggestedAnswer is 1 for
            // the same thread.
            return
                @"
                UPDATE fForumThread
                SET HasNonOriginatorSuggestedAnswer = CASE WHEN fContentChild.ParentContentKey IS NOT NULL THEN 1 ELSE 0 END,
                    SecondsToFirstNonOriginatorSuggestedAnswer = DATEDIFF(SECOND,ISNULL(fForumThread.CreatedDateUtc,'1900-01-01 00:00:00'), fContentChild.CreatedDateUtc)
                FROM dbo.FactForumThreadOld fForumThread
                INNER JOIN dbo.DimContent dContent ON fForumThread.ContentKey = dContent.ContentKey
                LEFT OUTER JOIN (SELECT dContent.ParentContentKey, NULLIF(MIN(fContent.CreatedDateUtc),'1900-01-01 00:00:00') CreatedDateUtc
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                INNER JOIN dbo.DimContent dContentParent ON dContent.ParentContentKey = dContentParent.ContentKey
                INNER JOIN dbo.DimContentType dContentTypeParent ON dContentParent.ContentTypeKey = dContentTypeParent.ContentTypeKey
                INNER JOIN dbo.FactContent fContentParent ON dContentParent.ContentKey = fContentParent.ContentKey
                INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON dContent.ContentKey = fForumThreadReply.ContentKey
                WHERE dContentType.ContentTypeId = 'F586769B-0822-468A-B7F3-A94D480ED9B0'
                    AND dContentTypeParent.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'
                    AND fForumThreadReply.IsSuggestedAnswer = 1
                    AND fContent.CreatedUserKey <> fContentParent.CreatedUserKey
                GROUP BY dContent.ParentContentKey) fContentChild ON fForumThread.ContentKey = fContentChild.ParentContentKey";
        }

        /// <summary>
        /// Verified-answer counterpart of the query above: it needs IsVerifiedAnswer = 1 and a
        /// child creator different from the parent's.
        /// </summary>
        private string UpdateSecondsToFirstNonOriginatorAnswerQuery()
        {
            // The children counted here are a subset of those the verified-answer query counts, so
            // this flag is 1 only where HasVerifiedAnswer is also 1.
            return
                @"
                UPDATE fForumThread
                SET HasNonOriginatorVerifiedAnswer = CASE WHEN fContentChild.ParentContentKey IS NOT NULL THEN 1 ELSE 0 END,
                    SecondsToFirstNonOriginatorVerifiedAnswer = DATEDIFF(SECOND,ISNULL(fForumThread.CreatedDateUtc,'1900-01-01 00:00:00'), fContentChild.CreatedDateUtc)
                FROM dbo.FactForumThreadOld fForumThread
                INNER JOIN dbo.DimContent dContent ON fForumThread.ContentKey = dContent.ContentKey
                LEFT OUTER JOIN (SELECT dContent.ParentContentKey, NULLIF(MIN(fContent.CreatedDateUtc),'1900-01-01 00:00:00') CreatedDateUtc
                FROM dbo.DimContent dContent
                INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                INNER JOIN dbo.FactContent fContent ON dContent.ContentKey = fContent.ContentKey
                INNER JOIN dbo.DimContent dContentParent ON dContent.ParentContentKey = dContentParent.ContentKey
                INNER JOIN dbo.DimContentType dContentTypeParent ON dContentParent.ContentTypeKey = dContentTypeParent.ContentTypeKey
                INNER JOIN dbo.FactContent fContentParent ON dContentParent.ContentKey = fContentParent.ContentKey
                INNER JOIN dbo.FactForumThreadReply fForumThreadReply ON dContent.ContentKey = fForumThreadReply.ContentKey
                WHERE dContentType.ContentTypeId = 'F586769B-0822-468A-B7F3-A94D480ED9B0'
                    AND dContentTypeParent.ContentTypeId = '46448885-D0E6-4133-BBFB-F0CD7B0FD6F7'
                    AND fForumThreadReply.IsVerifiedAnswer = 1
                    AND fContent.CreatedUserKey <> fContentParent.CreatedUserKey
                GROUP BY dContent.ParentContentKey) fContentChild ON fForumThread.ContentKey = fContentChild.ParentContentKey";
        }
    }
}

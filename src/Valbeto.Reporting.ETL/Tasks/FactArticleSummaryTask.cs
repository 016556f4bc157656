/*
 * Builds a per-article summary table. A populate query seeds one row per DimContent row of a
 * single content type, with all four counters at zero. Four update queries then fill
 * TotalCommentCount, TotalHelpfulVotes, TotalFeedback and TotalResolvedFeedback from the content
 * and helpfulness facts. The update SQL names the OldSynonym, so it changes the table behind
 * FactArticleSummaryOld and not the one behind FactArticleSummary. Each update sets one column
 * from tables it does not write, so the four can run in any order and give the same counts.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public sealed class FactArticleSummaryTask : FactSummaryTask
    {
        public FactArticleSummaryTask()
            : this(new SqlDataProvider())
        {
        }

        /// <summary>
        /// UpdateQueries is built once per instance. Each query name is prefixed with the task's
        /// Name, and each SQL string already has OldSynonym spliced in, so the parameter lists stay
        /// empty.
        /// </summary>
        public FactArticleSummaryTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
            UpdateQueries = new List<Query> {
                new Query(Name + "-UpdateTotalCommentCountQuery", UpdateTotalCommentCountQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalHelpfulVotesQuery", UpdateTotalHelpfulVotesQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalFeedbackQuery", UpdateTotalFeedbackQuery(), new List<SqlParameter>()),
                new Query(Name + "-UpdateTotalResolvedFeedbackQuery", UpdateTotalResolvedFeedbackQuery(), new List<SqlParameter>())
            };
        }

        /// <summary>
        /// FactForumThreadsTask is the one task named as a prerequisite here, and a new array is
        /// made on each read.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn => new[] { "FactForumThreadsTask" };

        /// <summary>
        /// Evaluated on every read, so it returns whatever IndexPlan the Batch instance holds at
        /// that moment.
        /// </summary>
        protected override short IndexPlan => Batch.Instance().IndexPlan;

        protected override string CurrentSynonym => "FactArticleSummary";

        protected override string OldSynonym => "FactArticleSummaryOld";

        protected sealed override IList<Query> UpdateQueries { get; }

        /// <summary>
        /// The populate query takes no parameters, and a new Query object is built each time the
        /// property is read.
        /// </summary>
        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateTableQuery, new List<SqlParameter>());

        /// <summary>
        /// Counts approved content rows of one content type whose ParentContentKey is the summary
        /// row's ContentKey. For example, three approved children and one unapproved child give 3,
        /// and an article with no children gets 0.
        /// </summary>
        private string UpdateTotalCommentCountQuery() => @"
            UPDATE fArticle
            SET TotalCommentCount = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactContent fContent
                                    INNER JOIN dbo.DimContent dContent ON fContent.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = '9262536B-49A3-4494-802F-04DFF10424ED'
                                        AND dContent.ParentContentKey = fArticle.ContentKey), 0)
            FROM dbo." + OldSynonym + @" fArticle
                                    ";

        /// <summary>
        /// Counts FactHelpfulness rows with IsHelpful = 1 for the row's own content, and only when
        /// that content is approved and of the type the populate query uses. The inner join to
        /// FactContent means an article with no FactContent row stays at 0.
        /// </summary>
        private string UpdateTotalHelpfulVotesQuery() => @"
            UPDATE fArticle
            SET TotalHelpfulVotes = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactHelpfulness fHelpfulness
                                    INNER JOIN dbo.DimContent dContent ON fHelpfulness.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    INNER JOIN dbo.FactContent fContent ON fHelpfulness.ContentKey = fContent.ContentKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = 'D6391DAB-5520-42D8-95A6-6E62D1C6394E'
                                        AND fHelpfulness.IsHelpful = 1
                                        AND fContent.ContentKey = fArticle.ContentKey), 0)
            FROM dbo." + OldSynonym + @" fArticle
                                    ";

        /// <summary>
        /// Same shape as the helpful-vote count but with IsHelpful = 0. For one article, the two
        /// totals together cover every helpfulness row whose IsHelpful is 0 or 1.
        /// </summary>
        private string UpdateTotalFeedbackQuery() => @"
            UPDATE fArticle
            SET TotalFeedback = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactHelpfulness fHelpfulness
                                    INNER JOIN dbo.DimContent dContent ON fHelpfulness.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    INNER JOIN dbo.FactContent fContent ON fHelpfulness.ContentKey = fContent.ContentKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = 'D6391DAB-5520-42D8-95A6-6E62D1C6394E'
                                        AND fHelpfulness.IsHelpful = 0
                                        AND fContent.ContentKey = fArticle.ContentKey), 0)
            FROM dbo." + OldSynonym + @" fArticle
                                    ";

        /// <summary>
        /// Counts rows flagged resolved or ignored, whatever their IsHelpful value. A row that is
        /// both is counted once, so rows (resolved), (ignored) and (both) give 3.
        /// </summary>
        private string UpdateTotalResolvedFeedbackQuery() => @"
            UPDATE fArticle
            SET TotalResolvedFeedback = ISNULL((SELECT COUNT(*)
                                    FROM dbo.FactHelpfulness fHelpfulness
                                    INNER JOIN dbo.DimContent dContent ON fHelpfulness.ContentKey = dContent.ContentKey
                                    INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
                                    INNER JOIN dbo.FactContent fContent ON fHelpfulness.ContentKey = fContent.ContentKey
                                    WHERE dContent.IsApproved = 1 AND dContentType.ContentTypeId = 'D6391DAB-5520-42D8-95A6-6E62D1C6394E'
                                        AND (fHelpfulness.IsResolved = 1 OR fHelpfulness.IsIgnored = 1)
                                        AND fContent.ContentKey = fArticle.ContentKey), 0)
            FROM dbo." + OldSynonym + @" fArticle
                                    ";

        /// <summary>
        /// Static because it splices in no instance value. It does not filter on IsApproved, so
        /// unapproved articles still get a row and keep zero counters after the updates.
        /// </summary>
        private static readonly string PopulateTableQuery = @"
            SELECT dContent.ContentKey,
                   0 AS TotalCommentCount,
                   0 AS TotalHelpfulVotes,
                   0 AS TotalFeedback,
                   0 AS TotalResolvedFeedback
            FROM dbo.DimContent dContent
            INNER JOIN dbo.DimContentType dContentType ON dContent.ContentTypeKey = dContentType.ContentTypeKey
            WHERE dContentType.ContentTypeId = 'D6391DAB-5520-42D8-95A6-6E62D1C6394E'";
    }
}

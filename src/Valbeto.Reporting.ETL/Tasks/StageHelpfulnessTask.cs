/*
 * Copies helpfulness ratings from the source database into StagingHelpfulness. A rating is picked
 * when its own row, its article, its collection or its response row changed inside row-version
 * windows taken from the Batch instance. Each window runs from a per-table start value to the
 * shared MaxRowVersionControl, inclusive at both ends. GetMaxControlValuesQuery then reports the
 * highest staged RowVersionId under the name HelpfulnessMaxRowVersionControl, which is also the
 * Batch property FactHelpfulnessTask prefers for its control value.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageHelpfulnessTask : StageTask
    {
        /// <summary>
        /// READ UNCOMMITTED makes the read take no shared locks, so it may also see uncommitted
        /// source rows. Ratings on deleted articles or collections are not staged. IsResolved is 1
        /// only when a response row exists and has a ResolvedVersionId. IsIgnored is 0 when no
        /// response exists, because the NULL value fails the = 1 test.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT
					rating.Id AS HelpfulnessId,
					a.ArticleId AS ContentId,
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-000000000000') AS UserId,
                    rating.CreateDateUtc AS CreatedDateUtc,
                    rating.IsHelpful,
					CASE WHEN response.Id IS NULL OR response.ResolvedVersionId IS NULL THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS IsResolved,
					CASE WHEN response.IsIgnored = 1 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS IsIgnored,
                    rating.RowVersionId
            FROM dbo.te_Article_HelpfulnessRating rating
            INNER JOIN dbo.te_Article a ON rating.ArticleId = a.ArticleId
            INNER JOIN dbo.te_Article_Collection ac ON a.CollectionId = ac.CollectionId
            INNER JOIN dbo.cs_Groups g ON ac.GroupId = g.GroupID
            LEFT OUTER JOIN dbo.cs_Users u ON rating.UserId = u.UserID
			LEFT OUTER JOIN dbo.te_Article_HelpfulnessResponse response ON rating.Id = response.Id
            WHERE a.IsDeleted = 0
				AND ac.IsDeleted = 0
				AND ((rating.RowVersionId >= @StartRatingRowVersionId
                AND rating.RowVersionId <= @EndRatingRowVersionId)
				OR  (a.RowVersionId >= @StartArticleRowVersionId
				AND  a.RowVersionId <= @EndArticleRowVersionId)
				OR  (ac.RowVersionId >= @StartCollectionRowVersionId
				AND  ac.RowVersionId <= @EndCollectionRowVersionId)
				OR EXISTS (SELECT 1 FROM dbo.te_Article_HelpfulnessResponse WHERE rating.Id = Id AND RowVersionId >= @StartRatingRowVersionId AND RowVersionId <= @EndRatingRowVersionId))";

        /// <summary>
        /// CONVERT style 1 renders the binary maximum as a 0x-prefixed hex string. On an empty
        /// staging table MAX returns NULL, so ControlValue is NULL.
        /// </summary>
        private const string GetMaxControlValuesQuerySql = @"
            SELECT 'HelpfulnessMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingHelpfulness";

        public StageHelpfulnessTask()
            : base(new SqlDataProvider())
        {
        }

        public StageHelpfulnessTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingHelpfulness";

        protected override string[] KeyColumns => new[] { "HelpfulnessId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters);

        protected override Query GetMaxControlValuesQuery => new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql);

        /// <summary>
        /// Built anew on each read, with Binary length 8 to match an 8-byte row version. The three
        /// end bounds share MaxRowVersionControl, while each start bound has its own Batch value.
        /// </summary>
        private static List<SqlParameter> Parameters => new List<SqlParameter>
            {
                new SqlParameter("@StartRatingRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().HelpfulnessRowVersionControl},
                new SqlParameter("@EndRatingRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
                new SqlParameter("@StartArticleRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ArticleRowVersionControl},
                new SqlParameter("@EndArticleRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl},
                new SqlParameter("@StartCollectionRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().ArticleCollectionRowVersionControl},
                new SqlParameter("@EndCollectionRowVersionId", SqlDbType.Binary, 8) {Value = Batch.Instance().MaxRowVersionControl}
            };
    }
}

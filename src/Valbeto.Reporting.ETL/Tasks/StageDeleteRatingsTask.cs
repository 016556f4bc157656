/*
 * Finds FactRating rows whose content and user pair no longer appears in StagingReference_Ratings,
 * records their RatingKey in StagingDelete_Ratings, and deletes the matching fact rows. The delete
 * statement is built from DeleteTable, so it stays tied to the same table the populate step
 * targets.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteRatingsTask:DeleteTask
    {
		/// <summary>
		/// Ratings are compared only by ContentId and MembershipId, not by rating type. The INNER
		/// JOINs also leave out ratings whose content, user or rating type has no dimension row, so
		/// those are never selected.
		/// </summary>
		private const string DeleteTablePopulateQuerySql
			= @"
            SELECT RatingKey
            FROM dbo.FactRating r
            INNER JOIN dbo.DimContent c ON r.ContentKey = c.ContentKey
            INNER JOIN dbo.DimUser u ON r.RatingUserKey = u.UserKey
            INNER JOIN dbo.DimRatingType rt ON r.RatingTypeKey = rt.RatingTypeKey
            WHERE NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Ratings
                                WHERE c.ContentId = ContentId
                                    AND u.MembershipId = UserId)";

        public StageDeleteRatingsTask()
            : base(new SqlDataProvider())
        {
		}

        public StageDeleteRatingsTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
		}

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new[] { "StageReferenceRatingsTask" };
            }
        }

        protected override string DeleteTable
        {
            get { return "StagingDelete_Ratings"; }
        }

        protected override string[] DeleteTableKeyColumn
        {
            get { return new[] { "RatingKey" }; }
        }

        protected override Query DeleteTablePopulateQuery
        {
            get { return new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql); }
        }

        protected override Query DeleteQuery
        {
            get { return new Query(Name + "-DeleteQuery", DeleteQuerySql); }
        }

        /// <summary>
        /// Built from DeleteTable on each get. The IF EXISTS guard skips the DELETE when nothing
        /// was staged.
        /// </summary>
        private string DeleteQuerySql
        {
			get
            {
				return @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE r
                FROM dbo.FactRating r
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @"
                              WHERE r.RatingKey = RatingKey)
            END";
			}
		}
	}
}

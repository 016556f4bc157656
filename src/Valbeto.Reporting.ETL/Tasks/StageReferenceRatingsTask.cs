/*
 * Stages the full set of rating keys from the source into `StagingReference_Ratings`, with no
 * row-version filter. This gives a complete snapshot of which ratings currently exist, keyed the
 * same way as `StageRatingsTask`.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceRatingsTask : StageTask
    {
        /// <summary>
        /// Left join keeps ratings whose creator has no `cs_Users` row, giving them the fixed
        /// fallback `UserId`. Every row is read, not just recent changes.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  r.ContentId,
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-0000000000000') AS UserId,
                    r.RatingTypeId
            FROM dbo.te_Content_ContentUserRatings r
            LEFT OUTER JOIN dbo.cs_Users u ON r.CreatedUserId = u.UserID";

        public StageReferenceRatingsTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceRatingsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        protected override string DestinationTable
        {
            get { return "StagingReference_Ratings"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContentId", "UserId", "RatingTypeId" }; }
        }

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.SourceConnectionString; }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }
    }
}

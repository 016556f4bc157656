/*
 * Stages ratings changed within the current row-version window from the source ratings table into
 * `StagingRatings`. The window bounds come from the shared `Batch` instance. A second query
 * reports the highest row version now staged, under the control name `RatingMaxRowVersionControl`.
 * Users are mapped to their membership IDs through `cs_Users`.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageRatingsTask : StageTask
    {
        /// <summary>
        /// Both bounds are inclusive, so a row whose `RowVersionId` equals either bound is staged.
        /// A rating whose creator has no `cs_Users` row is kept through the left join and gets the
        /// fixed fallback `UserId`.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  ur.ContentId                        AS ContentId,
                    ISNULL(u.MembershipID, '00000000-0000-0000-0000-0000000000000')    AS UserId,
                    ur.CreatedUtcDate                   AS RatingDateUtc,
                    ur.RatingTypeId                     AS RatingTypeId,
                    ur.Rating                           AS Rating,
                    ur.RowVersionId
            FROM    dbo.te_Content_ContentUserRatings ur
            LEFT OUTER JOIN dbo.cs_Users u ON ur.CreatedUserId = u.UserID
            WHERE   ur.RowVersionId >= @StartRowVersionId
                AND ur.RowVersionId <= @EndRowVersionId";

        /// <summary>
        /// `CONVERT` style 1 renders the binary maximum as hex text with a `0x` prefix. When
        /// `StagingRatings` is empty, `MAX` yields `NULL`.
        /// </summary>
        private const string GetMaxControlValuesQuerySql =
            @"
            SELECT 'RatingMaxRowVersionControl' AS ControlName,
                    CONVERT(NVARCHAR(50), MAX(RowVersionId), 1) AS ControlValue
            FROM dbo.StagingRatings";

        public StageRatingsTask() : base(new SqlDataProvider())
        {
        }

        public StageRatingsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable
        {
            get { return "StagingRatings"; }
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
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql, Parameters); }
        }

        protected override Query GetMaxControlValuesQuery
        {
            get { return new Query(Name + "-GetMaxControlValuesQuery", GetMaxControlValuesQuerySql); }
        }

        /// <summary>
        /// Both values are read from `Batch.Instance()` on each access. They are typed as 8-byte
        /// binary, the size of a SQL Server `rowversion`.
        /// </summary>
        private static List<SqlParameter> Parameters
        {
            get
            {
                return new List<SqlParameter>
                {
                    new SqlParameter("@StartRowVersionId", System.Data.SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().RatingRowVersionControl
                    },
                    new SqlParameter("@EndRowVersionId", System.Data.SqlDbType.Binary, 8)
                    {
                        Value = Batch.Instance().MaxRowVersionControl
                    },
                };
            }
        }
    }
}

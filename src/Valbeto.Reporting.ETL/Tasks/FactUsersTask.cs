/*
 * Loads and refreshes the FactUser fact table from staged users. New users are first gathered into
 * StagingNew_FactUsers with their creation date and time-of-day keys. Rows with HasError = 0 are
 * then read back in UserKey order for the insert procedure. Existing rows are corrected from
 * StagingDifferences_Users. Both date-key queries shift CreatedDateUtc by @DateTimeOffSet minutes
 * before looking up DimDate and DimTimeOfDay, and the batch control carries the user row version
 * forward.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class FactUsersTask : FactTask
    {
        /// <summary>
        /// A missing DimDate match falls back to DateKey 19000101 and forces the time key to 0,
        /// even if a time-of-day row exists. CONVERT style 120 yields 'yyyy-mm-dd hh:mi:ss', and
        /// SUBSTRING from position 12 keeps the clock part, e.g. 13:05:09, to match
        /// DimTimeOfDay.TimeOfDay.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_Users)
            BEGIN
                UPDATE dbo.FactUser
                SET CreatedDateUtc              =    differences.CreatedDateUtc,
                    CreatedDateKey              =    ISNULL(dd.DateKey,19000101),
                    CreatedTimeOfDayKey         =    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END
                FROM dbo.StagingDifferences_Users differences
                LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc) AS DATE) = dd.FullDate
                LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,differences.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
                WHERE differences.UserKey = FactUser.UserKey
            END";

        /// <summary>
        /// The INNER JOIN to DimUser skips staged users without a dimension row, and NOT EXISTS
        /// skips users already in FactUser. Only the fact rows that are still missing get staged.
        /// </summary>
        private const string PopulateStagingNewQuerySql = @"
            SELECT  du.UserKey,
                    staging.CreatedDateUtc,
                    ISNULL(dd.DateKey,19000101) AS CreatedDateKey,
                    CASE WHEN dd.DateKey IS NULL THEN 0 ELSE ISNULL(dtod.TimeOfDayKey,0) END AS CreatedTimeOfDayKey
            FROM     dbo.StagingUsers staging
            INNER JOIN dbo.DimUser du ON staging.MembershipId = du.MembershipId
            LEFT OUTER JOIN dbo.DimDate dd ON CAST(DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc) AS DATE) = dd.FullDate
            LEFT OUTER JOIN dbo.DimTimeOfDay dtod ON SUBSTRING(CONVERT(NVARCHAR(20),DATEADD(mi,@DateTimeOffSet,staging.CreatedDateUtc),120),12,20) = dtod.TimeOfDay
            WHERE   NOT EXISTS
                    (SELECT 1
                     FROM dbo.FactUser
                     WHERE du.UserKey = UserKey)";

        private const string PopulateQuerySql = @"
            SELECT  UserKey,
                    CreatedDateUtc,
                    CreatedDateKey,
                    CreatedTimeOfDayKey
            FROM    dbo.StagingNew_FactUsers staging
            WHERE HasError = 0
            ORDER BY UserKey";

        public FactUsersTask()
            : base(new SqlDataProvider())
        { }

        public FactUsersTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {}

        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new[]{"PostDimTask",  "PreFactTask", "FactContentUsersTask"};
            }
        }

        protected override string[] StagingNewKeyColumns
        {
            get
            {
                return new[] {"UserKey"};
            }
        }

        protected override string DestinationTable
        {
            get { return "FactUser"; }
        }

        protected override string StagingNewTable
        {
            get { return "StagingNew_FactUsers"; }
        }

        protected override Query UpdateQuery
        {
            get
            {
                // Parameters comes from the base task and has to carry @DateTimeOffSet, which both
                // date-key queries reference. PopulateQuery is built without it.
                return new Query(Name + "-UpdateQuery", UpdateQuerySql, Parameters);
            }
        }

        protected override Query PopulateStagingNewQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateStagingNewQuerySql, Parameters); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override string Procedure
        {
            get { return "dbo.FactUser_InsertFromStagingNew_FactUsers"; }
        }

        protected override List<BatchControl> Controls
        {
            get { return GetBatchControl(); }
        }

        /// <summary>
        /// Uses UserMaxRowVersionControl when it has bytes and otherwise UserRowVersionControl,
        /// then renders the value as a 0x-prefixed hex literal. For example, bytes 00 1A FF become
        /// 00-1A-FF from BitConverter and 0x001AFF once the dashes are removed. If both values are
        /// null, BitConverter.ToString throws ArgumentNullException.
        /// </summary>
        private List<BatchControl> GetBatchControl()
        {
            var batch = Batch.Instance();

            var maxUserControlValue = batch.UserMaxRowVersionControl == null || batch.UserMaxRowVersionControl.Length == 0 
                ? batch.UserRowVersionControl 
                : batch.UserMaxRowVersionControl;

            return new List<BatchControl>
            {
                new BatchControl
                {
                    ControlName = "UserRowVersionControl",
                    ControlValue = "0x" + System.BitConverter.ToString(maxUserControlValue).Replace("-", "")
                }
            };
        }
    }
}

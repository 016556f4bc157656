/*
 * Gives ResetFactTask the FactUser table name, the user row-version value held on the shared Batch
 * instance, and an insert that seeds FactUser with the DimUser row whose UserKey is 0.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactUsersTask : ResetFactTask
    {
        public ResetFactUsersTask() : base(new SqlDataProvider())
        {}

        public ResetFactUsersTask(SqlDataProvider dataProvider) : base(dataProvider)
        {}
        
        protected override string Table
        {
            get { return "FactUser"; }
        }

        protected override byte[] RowVersionControl
        {
            get { return Batch.Instance().UserRowVersionControl; }
        }

        protected override string PopulateSql
        {
            get
            {
                // CreatedDateKey is a yyyymmdd integer computed as year*10000 + month*100 + day.
                // The time-of-day key is fixed at 0, and CreatedDateUtc is cut to midnight by
                // casting it to DATE and back to DATETIME.
                return @"
        INSERT INTO dbo.FactUser
        (
            UserKey,
            CreatedDateKey,
            CreatedTimeOfDayKey,
            CreatedDateUtc
        )
        SELECT  UserKey,
                DATEPART(YEAR, CreatedDateUtc) * 10000 + DATEPART(MONTH, CreatedDateUtc) * 100 + DATEPART(DAY, CreatedDateUtc) AS CreatedDateKey,
                0 AS CreatedTimeOfDayKey,
                CAST(CAST(CreatedDateUtc AS DATE) AS DATETIME) AS CreatedDateUtc
        FROM	dbo.DimUser
        WHERE	UserKey = 0";
            }
        }
    }
}

/*
 * Rebuilds the FactApplication row for ApplicationKey 0 from DimApplication, using the batch's
 * general RowVersionControl rather than the application-specific one.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactApplicationsTask : ResetFactTask
    {
        public ResetFactApplicationsTask() : base(new SqlDataProvider()) { }

        public ResetFactApplicationsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "FactApplication";

        protected override byte[] RowVersionControl => Batch.Instance().RowVersionControl;

        /// <summary>
        /// Container, user and time-of-day keys are fixed at 0, and the creation time is cut to
        /// midnight. The date key is year*10000 + month*100 + day, so month 3, day 5 contributes
        /// 305.
        /// </summary>
        protected override string PopulateSql => @"
        INSERT INTO  dbo.FactApplication
        (
            ApplicationKey,
            ContainerKey,
            CreatedUserKey,
            CreatedDateUtc,
            CreatedDateKey,
            CreatedTimeOfDayKey
        )
        SELECT  ApplicationKey,
                0 AS ContainerKey,
                0 AS CreatedUserKey,
                CAST(CAST(CreatedDateUtc AS DATE) AS DATETIME) AS CreatedDateUtc,
                DATEPART(YEAR, CreatedDateUtc) * 10000 + DATEPART(MONTH, CreatedDateUtc) * 100 + DATEPART(DAY, CreatedDateUtc) AS CreatedDateKey,
                0 AS CreatedTimeOfDayKey
        FROM    dbo.DimApplication
        WHERE   ApplicationKey = 0";
    }
}

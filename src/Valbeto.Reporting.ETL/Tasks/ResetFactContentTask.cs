/*
 * Gives the ResetFactTask base the FactContent table, the batch's general RowVersionControl, and
 * an INSERT that rebuilds the FactContent row for DimContent's ContentKey 0.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactContentTask : ResetFactTask
    {
        public ResetFactContentTask() : this(new SqlDataProvider())
        {
        }

        public ResetFactContentTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string Table => "FactContent";

        /// <summary>
        /// Reads Batch.RowVersionControl, not the content-specific values that FactContentTask
        /// reports.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().RowVersionControl;

        /// <summary>
        /// All foreign keys are written as 0. CreatedDateUtc is truncated to midnight, and
        /// CreatedDateKey is year*10000 + month*100 + day, so month 3, day 7 of year Y gives Y0307.
        /// </summary>
        protected override string PopulateSql => @"
        INSERT INTO  dbo.FactContent
        (
            ContentKey,
            ApplicationKey,
            ContainerKey,
            CreatedUserKey,
            CreatedDateUtc,
            CreatedDateKey,
            CreatedTimeOfDayKey
        )
        SELECT  ContentKey,
                0 AS ApplicationKey,
                0 AS ContainerKey,
                0 AS CreatedUserKey,
                CAST(CAST(CreatedDateUtc AS DATE) AS DATETIME) AS CreatedDateUtc,
                DATEPART(YEAR, CreatedDateUtc) * 10000 + DATEPART(MONTH, CreatedDateUtc) * 100 + DATEPART(DAY, CreatedDateUtc) AS CreatedDateKey,
                0 AS CreatedTimeOfDayKey
        FROM    dbo.DimContent
        WHERE   ContentKey = 0";
    }
}

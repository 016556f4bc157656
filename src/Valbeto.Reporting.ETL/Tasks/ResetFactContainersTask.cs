/*
 * Supplies ResetFactTask with the FactContainer table name, the batch row version, and SQL that
 * inserts a FactContainer row for the DimContainer row with ContainerKey 0, using zero user and
 * time keys.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactContainersTask : ResetFactTask
    {

        public ResetFactContainersTask() : base(new SqlDataProvider())
        { }

        public ResetFactContainersTask(SqlDataProvider dataProvider) : base(dataProvider)
        { }

        protected override string Table => "FactContainer";

        /// <summary>
        /// Read from the Batch singleton on each access rather than cached.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().RowVersionControl;

        protected override string PopulateSql
        {
            get
            {
                // CreatedDateUtc is cut to midnight. CreatedDateKey is built as year*10000 +
                // month*100 + day, so year 1900, month 1, day 1 gives 19000101. Only the
                // DimContainer row with key 0 is copied.
                return @"
        INSERT INTO  dbo.FactContainer 
        (
            ContainerKey,
            CreatedUserKey,
            CreatedDateUtc,
            CreatedDateKey,
            CreatedTimeOfDayKey
        )
        SELECT  ContainerKey,
                0 AS CreatedUserKey,
                CAST(CAST(CreatedDateUtc AS DATE) AS DATETIME) AS CreatedDateUtc,
                DATEPART(YEAR, CreatedDateUtc) * 10000 + DATEPART(MONTH, CreatedDateUtc) * 100 + DATEPART(DAY, CreatedDateUtc) AS CreatedDateKey,
                0 AS CreatedTimeOfDayKey
        FROM    dbo.DimContainer
        WHERE   ContainerKey = 0";
            }
        }
    }
}

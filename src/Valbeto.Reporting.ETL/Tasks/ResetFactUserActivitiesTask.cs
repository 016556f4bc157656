/*
 * Configures the reset of the FactUserActivity table for its ResetFactTask base.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactUserActivitiesTask : ResetFactTask
    {
        public ResetFactUserActivitiesTask() : this(new SqlDataProvider())
        {
        }
        public ResetFactUserActivitiesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }
        protected override string Table { get { return "FactUserActivity"; } }

        /// <summary>
        /// Read from the shared Batch instance on each access rather than stored.
        /// </summary>
        protected override byte[] RowVersionControl { get { return Batch.Instance().ActivityRowVersionControl; } }

        protected override string PopulateSql { get { return ""; } }
    }
}

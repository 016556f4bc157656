/*
 * Points the fact reset step at the FactContentView table and at the content view row version held
 * by the shared Batch instance.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
   	/// This task resets the content views held in the FactContentView table.
   	/// </summary>
    public class ResetContentViewsTask : ResetFactTask
    {
        #region Constructors

        public ResetContentViewsTask() : this(new SqlDataProvider())
        {

        }

        public ResetContentViewsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Main Overrides

        protected override string Table
        {
            get { return "FactContentView"; }
        }

        /// <summary>
        /// Read from Batch.Instance() on each access rather than stored in the task, so it returns
        /// whatever value the batch holds at that moment.
        /// </summary>
        protected override byte[] RowVersionControl
        {
            get { return Batch.Instance().ContentViewRowVersionControl; }
        }

        protected override string PopulateSql
        {
            get { return ""; }
        }

        #endregion Main Overrides
    }
}

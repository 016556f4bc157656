/*
 * Points the ResetFactSummaryTask base at the FactCalendarA and FactCalendarB tables, supplying
 * the calendar row-version control and the shared last-updated date control from the Batch
 * singleton.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactCalendarsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        public ResetFactCalendarsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactCalendarsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactCalendarA";

        protected override string TableB => "FactCalendarB";

        /// <summary>
        /// Expression-bodied, so Batch.Instance() is read on each access and the base sees the
        /// batch value current at that moment.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().CalendarRowVersionControl;

        protected override DateTime LastUpdatedDateUtcControl => Batch.Instance().LastUpdatedDateUtcControl;

        #endregion

        #region Private Methods

        #endregion

        #region Protected Methods

        #endregion

        #region Public Methods

        #endregion
    }
}

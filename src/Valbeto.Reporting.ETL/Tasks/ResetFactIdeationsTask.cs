/*
 * Points the ResetFactSummaryTask base at the FactIdeationA and FactIdeationB tables, supplying
 * the ideation row-version control and the shared last-updated date control from the Batch
 * singleton.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactIdeationsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        public ResetFactIdeationsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactIdeationsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactIdeationA";

        protected override string TableB => "FactIdeationB";

        /// <summary>
        /// Expression-bodied, so Batch.Instance() is read on each access and the base sees the
        /// batch value current at that moment.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().IdeationRowVersionControl;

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

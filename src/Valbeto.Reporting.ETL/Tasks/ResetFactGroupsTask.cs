/*
 * Points the ResetFactSummaryTask base at the FactGroupA and FactGroupB tables, supplying the
 * group row-version control and the shared last-updated date control from the Batch singleton.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactGroupsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        public ResetFactGroupsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactGroupsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactGroupA";

        protected override string TableB => "FactGroupB";

        /// <summary>
        /// Expression-bodied, so Batch.Instance() is read on each access and the base sees the
        /// batch value current at that moment.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().GroupRowVersionControl;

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

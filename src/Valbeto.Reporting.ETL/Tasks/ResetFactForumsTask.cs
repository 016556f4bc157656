/*
 * Points the ResetFactSummaryTask base at the FactForumA and FactForumB tables, supplying the
 * forum row-version control and the shared last-updated date control from the Batch singleton.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactForumsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        public ResetFactForumsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactForumsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactForumA";

        protected override string TableB => "FactForumB";

        /// <summary>
        /// Expression-bodied, so Batch.Instance() is read on each access and the base sees the
        /// batch value current at that moment.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().ForumRowVersionControl;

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

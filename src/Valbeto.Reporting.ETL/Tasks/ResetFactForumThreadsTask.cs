/*
 * Names the two forum-thread fact tables and reads its row-version and last-updated controls from
 * the shared Batch instance, so the inherited ResetFactSummaryTask logic can reset forum-thread
 * facts.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactForumThreadsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        /// <summary>
        /// Creates its own SqlDataProvider; use the other constructor to pass in an existing
        /// provider.
        /// </summary>
        public ResetFactForumThreadsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactForumThreadsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactForumThreadA";

        protected override string TableB => "FactForumThreadB";

        /// <summary>
        /// Read from Batch.Instance() on every access rather than cached here.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().ForumThreadRowVersionControl;

        /// <summary>
        /// Uses the batch-wide last-updated control, whereas the row version above is specific to
        /// forum threads.
        /// </summary>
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

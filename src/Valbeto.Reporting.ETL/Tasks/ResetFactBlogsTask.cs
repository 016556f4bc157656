/*
 * Points the ResetFactSummaryTask base at the FactBlogA and FactBlogB tables, supplying the blog
 * row-version control and the shared last-updated date control from the Batch singleton.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactBlogsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        public ResetFactBlogsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactBlogsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactBlogA";

        protected override string TableB => "FactBlogB";

        /// <summary>
        /// Expression-bodied, so Batch.Instance() is read on each access and the base sees the
        /// batch value current at that moment.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().BlogRowVersionControl;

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

/*
 * Points the ResetFactSummaryTask base at the FactKnowledgeManagementCollectionA and
 * FactKnowledgeManagementCollectionB tables, supplying the knowledge management collection
 * row-version control and the shared last-updated date control from the Batch singleton.
 */
using System;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactKnowledgeManagementCollectionsTask : ResetFactSummaryTask
    {
        #region Constants

        #endregion

        #region Constructors

        public ResetFactKnowledgeManagementCollectionsTask():
            base(new SqlDataProvider())
        {
        }

        public ResetFactKnowledgeManagementCollectionsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string TableA => "FactKnowledgeManagementCollectionA";

        protected override string TableB => "FactKnowledgeManagementCollectionB";

        /// <summary>
        /// Expression-bodied, so Batch.Instance() is read on each access and the base sees the
        /// batch value current at that moment.
        /// </summary>
        protected override byte[] RowVersionControl => Batch.Instance().KnowledgeManagementCollectionRowVersionControl;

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

/*
 * Stages the ids of article collections not marked deleted into
 * StagingReference_ArticleCollections, renaming each CollectionId to ApplicationId, which is also
 * the key column.
 */
using System;
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceArticleCollectionsTask : StageTask
    {
        #region Constants

        /// <summary>
        /// Reads at READ UNCOMMITTED, so it can see uncommitted rows, and has no window or
        /// parameters, so each run selects every collection with IsDeleted = 0.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  CollectionId AS ApplicationId
            FROM dbo.te_Article_Collection
            WHERE IsDeleted = 0";

        #endregion

        #region Constructors

        public StageReferenceArticleCollectionsTask():
            base(new SqlDataProvider())
        {
        }

        public StageReferenceArticleCollectionsTask(
            SqlDataProvider dataProvider):
            base(dataProvider)
        {
        }

        #endregion

        #region Private Properties

        #endregion

        #region Protected Properties

        protected override string DestinationTable => "StagingReference_ArticleCollections";

        /// <summary>
        /// Must match the ApplicationId alias in the query, because the source column is
        /// CollectionId and is renamed there.
        /// </summary>
        protected override string[] KeyColumns => new[]
        {
            "ApplicationId"
        };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

        #endregion

        #region Private Methods

        #endregion

        #region Protected Methods

        #endregion

        #region Public Methods

        #endregion
    }
}

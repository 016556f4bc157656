/*
 * Finds staged content types whose names or flags differ from the DimContentType row with the same
 * ContentTypeId and ParentContentTypeId. Those rows are written to StagingDifferences_ContentTypes
 * with the dimension's ContentTypeKey. DimContentTypesTask then applies them to the dimension by
 * that key.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This task will identify any updated content types.
    /// </summary>
    public class StageDifferencesContentTypesTask : StageDifferencesTask
    {
        #region Constructors

        public StageDifferencesContentTypesTask() : this(new SqlDataProvider())
        {

        }

        public StageDifferencesContentTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Task Properties

        /// <summary>
        /// The name matches the class StageContentTypesTask, which fills StagingContentTypes, the
        /// table compared here.
        /// </summary>
        public override IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new List<string>
				{
					"StageContentTypesTask"
				};
            }
        }

        #endregion Task Properties

        #region Difference Task Main Overrides

        protected override string DestinationTable
        {
            get { return "StagingDifferences_ContentTypes"; }
        }

        protected override string[] KeyColumns
        {
            get { return new[] { "ContentTypeKey" }; }
        }

        #endregion Difference Task Main Overrides

        #region Stage Task Implementation Overrides

        protected override string TargetConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        /// <summary>
        /// The source is the target connection, because both StagingContentTypes and DimContentType
        /// are read from the reporting database.
        /// </summary>
        protected override string SourceConnectionString
        {
            get { return ReportingETLConfiguration.TargetConnectionString; }
        }

        #endregion Stage Task Implementation Overrides

        #region Property Queries

        protected override Query PopulateQuery
        {
            // look for changes and return the changed rows
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        #endregion Property Queries

        #region SQL

        /// <summary>
        /// The join uses both ID columns, so each staged (type, parent) pair is compared only with
        /// its own dimension row. Pairs with no dimension row are not output; DimContentTypesTask
        /// inserts those instead. Any one of the seven columns differing is enough to select a row.
        /// For example, a parent type renamed in the source changes ParentName on each comment row
        /// under it.
        /// </summary>
        private const string PopulateQuerySql = @"
            --DimContentType StagingContentTypes Differences
            SELECT c.ContentTypeKey,
                    staging.ContentTypeId,
                    staging.ParentContentTypeId,
                    staging.[Name],
                    staging.ParentName,
                    staging.AggregateName,
                    staging.IsEnabled,
                    staging.IsContainer,
                    staging.IsApplication,
                    staging.IsContent
            FROM dbo.StagingContentTypes staging
            INNER JOIN dbo.DimContentType c ON staging.ContentTypeId = c.ContentTypeId AND staging.ParentContentTypeId = c.ParentContentTypeId
            WHERE c.[Name]                      <>    staging.[Name]
                OR c.ParentName                 <>    staging.ParentName
                OR c.AggregateName              <>    staging.AggregateName
                OR c.IsEnabled                  <>    staging.IsEnabled
                OR c.IsContainer                <>    staging.IsContainer
                OR c.IsApplication              <>    staging.IsApplication
                OR c.IsContent                  <>    staging.IsContent";

        #endregion SQL
    }
}

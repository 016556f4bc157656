/*
 * Supplies the content type dimension step with its destination table, its dependency, its SQL and
 * a stored procedure name. UpdateQuerySql copies seven descriptive columns from
 * StagingDifferences_ContentTypes onto DimContentType rows that match by ContentTypeKey.
 * PopulateQuerySql selects staged rows whose (ContentTypeId, ParentContentTypeId) pair is not yet
 * in DimContentType. Its input comes from StageDifferencesContentTypesTask, which works from the
 * rows StageContentTypesTask stages.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    /// <summary>
    /// This dimension task handles ETL of content types. The task will first determine whether
    /// StagingDifferences_ContentTypes requires updates or new additions. If differences need to
    /// be processed, then update the changed rows. If stageNeedsProcessing was determined, then call
    /// DimContentType_InsertFromStagingContentTypes for new additions.
    /// </summary>
    public class DimContentTypesTask : DimTask
    {
        #region Constructors

        public DimContentTypesTask() : this(new SqlDataProvider())
        {

        }

        public DimContentTypesTask(SqlDataProvider dataProvider) : base(dataProvider)
        {

        }

        #endregion Constructors

        #region Task Properties

        /// <summary>
        /// A fresh list is returned on each read. The single name matches the class
        /// StageDifferencesContentTypesTask, whose output table is the source of UpdateQuerySql.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyCollection<string> DependsOn
        {
            get
            {
                return new System.Collections.Generic.List<string>
				{
					"StageDifferencesContentTypesTask"
				};
            }
        }

        #endregion Task Properties

        #region Main Overrides

        protected override string DestinationTable
        {
            get { return "DimContentType"; }
        }

        protected override Query UpdateQuery
        {
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override string Procedure
        {
            get { return "DimContentType_InsertFromStagingContentTypes"; }
        }

        #endregion Main Overrides

        #region SQL

        /// <summary>
        /// The IF EXISTS guard makes this a no-op when no differences were staged. The two
        /// identifying columns, ContentTypeId and ParentContentTypeId, are not in the SET list, so
        /// an existing row keeps its identity and only its names and four flags change.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS(SELECT 1 FROM dbo.StagingDifferences_ContentTypes)
            BEGIN
                UPDATE dbo.DimContentType
                SET [Name]                      =    differences.[Name],
                    ParentName                  =    differences.ParentName,
                    AggregateName               =    differences.AggregateName,
                    IsEnabled                   =    differences.IsEnabled,
                    IsContainer                 =    differences.IsContainer,
                    IsApplication               =    differences.IsApplication,
                    IsContent                   =    differences.IsContent
                FROM dbo.StagingDifferences_ContentTypes differences
                WHERE differences.ContentTypeKey = DimContentType.ContentTypeKey
            END";

        /// <summary>
        /// The NOT EXISTS test matches on both ContentTypeId and ParentContentTypeId. For example,
        /// if a content type is already stored under parent A, a staged row for that type under a
        /// new parent B still counts as new and is selected. A second copy with parent A is
        /// skipped.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT  ContentTypeId,
                    ParentContentTypeId,
                    [Name],
                    ParentName,
                    AggregateName,
                    IsEnabled,
                    IsContainer,
                    IsApplication,
                    IsContent
            FROM    dbo.StagingContentTypes staging
            WHERE   NOT EXISTS
                        (SELECT  1
                         FROM dbo.DimContentType
                         WHERE staging.ContentTypeId = ContentTypeId AND staging.ParentContentTypeId = ParentContentTypeId)";

        #endregion SQL
    }
}

/*
 * Supplies the SQL that keeps calendar event comment rows in DimContent current. An update copies
 * changed attributes from the differences staging table onto existing rows, matched by ContentKey.
 * A select finds staged comments that have no DimContent row yet. The task also names the stored
 * procedure to run for the insert.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

// ReSharper disable once CheckNamespace
namespace Valbeto.ReportingETL.Tasks
{
    public class DimContentCalendarEventCommentsTask : DimTask
    {
        #region constructors

        public DimContentCalendarEventCommentsTask() : base(new SqlDataProvider()){}

        public DimContentCalendarEventCommentsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        #endregion

        #region overriddenProperties
        
        /// <summary>
        /// Ordering only: this task runs after the task that fills
        /// StagingDifferences_ContentCalendarEventComments, the table UpdateQuerySql reads.
        /// </summary>
        public override IReadOnlyCollection<String> DependsOn
        {
            get { return new[] {"StageDifferencesContentCalendarEventCommentsTask"}; }
        }

        protected override string DestinationTable
        {
            get { return "DimContent"; }
        }

        protected override Query UpdateQuery
        {
            get { return new Query(Name + "-UpdateQuery", UpdateQuerySql); }
        }

        protected override Query PopulateQuery
        {
            get { return new Query(Name + "-PopulateQuery", PopulateQuerySql); }
        }

        protected override String Procedure
        {
            get { return "DimContent_InsertFromStagingCalendarEventComments"; }
        }

        #endregion 

        #region queryMembers

        /// <summary>
        /// Rows are matched on ContentKey, so a staged difference whose key has no DimContent row
        /// changes nothing. The IF EXISTS guard skips the whole statement when the differences
        /// table is empty.
        /// </summary>
        private const string UpdateQuerySql =
            @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ContentCalendarEventComments)
            BEGIN
                UPDATE dbo.DimContent
                SET ParentContentId = differences.ParentContentId,
                    [Name] = differences.[Name],
                    [Subject] = differences.[Subject],
                    ContentTypeKey = differences.ContentTypeKey,
                    IsApproved = differences.IsApproved,
                    [Status] = differences.[Status],
                    CreatedDateUtc = differences.CreatedDateUtc,
                    ContentSubType = differences.ContentSubType,
                    ParentContentKey = differences.ParentContentKey
                FROM dbo.StagingDifferences_ContentCalendarEventComments differences
                WHERE differences.ContentKey = DimContent.ContentKey
            END";

        /// <summary>
        /// Picks staged comments whose ContentId is not yet in DimContent. A comment with no
        /// matching content type gets ContentTypeKey 0; both the type id and the parent type id
        /// must agree for a match. A comment whose parent is not yet in DimContent gets
        /// ParentContentKey 0. The parent lookup expects at most one DimContent row per ContentId,
        /// because a scalar subquery that returns more than one row raises an error.
        /// </summary>
        private const string PopulateQuerySql =
            @"
            SELECT staging.ContentId AS ContentId,
                   staging.ParentContentId,
                   staging.[Name],
                   staging.[Subject],
                   ISNULL(ct.ContentTypeKey, 0) AS ContentTypeKey,
                   staging.IsApproved,
                   staging.[Status],
                   staging.CreatedDateUtc,
                   staging.ContentSubType,
                   ISNULL((SELECT ContentKey FROM dbo.DimContent WHERE ContentId = staging.ParentContentId), 0) AS ParentContentKey
            FROM dbo.StagingCalendarEventComments staging
            LEFT OUTER JOIN dbo.DimContentType ct ON staging.ContentTypeId = ct.ContentTypeId AND staging.ParentContentTypeId = ct.ParentContentTypeId
            WHERE NOT EXISTS
                    (SELECT 1
                        FROM dbo.DimContent WITH (NOLOCK)
                        WHERE ContentId = staging.ContentId)";

        #endregion
    }
}

/*
 * Keeps the DimApplication dimension in step with the media gallery staging tables through SQL the
 * task base runs. The update statement copies changed attributes from
 * StagingDifferences_ApplicationMediaGalleries onto existing rows matched by ApplicationKey. The
 * populate query picks staged galleries that have no DimApplication row yet, and these are handed
 * to the named insert procedure. The only ordering link the code states is its dependency on the
 * media gallery differences task.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimApplicationMediaGalleriesTask : DimTask
    {
        public DimApplicationMediaGalleriesTask() : base(new SqlDataProvider()) { }

        public DimApplicationMediaGalleriesTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        public override IReadOnlyCollection<string> DependsOn => new List<string>()
        {
            nameof(StageDifferencesApplicationMediaGalleriesTask)
        };

        protected override string DestinationTable => "DimApplication";

        /// <summary>
        /// The IF EXISTS guard skips the UPDATE when the differences table is empty, and rows are
        /// matched on the surrogate ApplicationKey, so only rows that already exist are touched.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationMediaGalleries)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationMediaGalleries differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";

        protected override Query UpdateQuery => new Query($"{Name}-UpdateQuery", UpdateQuerySql);

        /// <summary>
        /// NOT EXISTS on ApplicationId keeps reruns from inserting duplicates. The LEFT JOIN keeps
        /// a gallery whose type has no DimApplicationType row, and ISNULL gives it
        /// ApplicationTypeKey 0 rather than dropping it.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingMediaGalleries staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ApplicationId = ApplicationId)";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);

        protected override string Procedure => "DimApplication_InsertFromStagingMediaGalleries";
    }
}

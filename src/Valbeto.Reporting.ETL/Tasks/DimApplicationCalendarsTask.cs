/*
 * Builds the SQL that loads calendar rows from StagingCalendars into DimApplication and names the
 * stored procedure used for the insert. Two queries are involved. The update query copies changed
 * columns from StagingDifferences_ApplicationCalendars onto DimApplication rows with the same
 * ApplicationKey. The populate query selects calendars that have no DimApplication row yet. The
 * DimTask base class reads these through the overridden properties. Each property read creates a
 * new Query labelled with the task's Name plus a suffix.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class DimApplicationCalendarsTask : DimTask
    {
        /// <summary>
        /// The IF EXISTS guard skips the UPDATE entirely when the differences table is empty. When
        /// it does run, only DimApplication rows whose ApplicationKey appears in that table are
        /// changed.
        /// </summary>
        private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationCalendars)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationCalendars differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";

        /// <summary>
        /// The LEFT JOIN keeps calendars whose ApplicationTypeId has no DimApplicationType row, and
        /// ISNULL gives them ApplicationTypeKey 0. NOT EXISTS on ApplicationId means a rerun
        /// selects nothing for applications that are already in DimApplication.
        /// </summary>
        private const string PopulateQuerySql = @"
            SELECT staging.ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingCalendars staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ApplicationId = ApplicationId)";

        public DimApplicationCalendarsTask() : base(new SqlDataProvider())
        {
        }

        public DimApplicationCalendarsTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn
        {
            get { return new[] { "StageDifferencesApplicationCalendarsTask" }; }
        }

        protected override string DestinationTable
        {
            get { return "DimApplication"; }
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
            get { return "DimApplication_InsertFromStagingCalendars"; }
        }
    }
}

/*
 * Loads forum applications into the DimApplication dimension in two passes. The first is an update
 * that copies staged values from StagingDifferences_ApplicationForums onto existing rows matched
 * by ApplicationKey. The second is a populate query that selects forum staging rows whose
 * ApplicationId is not yet in DimApplication. Both SQL texts are wrapped in Query objects named
 * after the task and handed to the DimTask base through overridden properties, along with a
 * destination table and a procedure name.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class DimApplicationForumsTask : DimTask
	{
		public DimApplicationForumsTask() : base(new SqlDataProvider()) { }

		public DimApplicationForumsTask(SqlDataProvider dataProvider) : base(dataProvider) { }

		public override IReadOnlyCollection<string> DependsOn => new[] { "StageDifferencesApplicationForumsTask" };

		protected override string DestinationTable => "DimApplication";

		/// <summary>
		/// The IF EXISTS guard skips the UPDATE entirely when the differences table is empty.
		/// Otherwise every DimApplication row whose ApplicationKey appears there takes all four
		/// staged columns.
		/// </summary>
		private const string UpdateQuerySql = @"
            IF EXISTS  (SELECT 1 FROM dbo.StagingDifferences_ApplicationForums)
            BEGIN
                UPDATE dbo.DimApplication
                SET [Name]                 =    differences.[Name],
                    ApplicationTypeKey     =    differences.ApplicationTypeKey,
                    CreatedDateUtc         =    differences.CreatedDateUtc,
                    [Status]               =    differences.[Status]
                FROM dbo.StagingDifferences_ApplicationForums differences
                WHERE differences.ApplicationKey = DimApplication.ApplicationKey
            END";
		protected override Query UpdateQuery => new Query(Name + "-UpdateQuery", UpdateQuerySql);

		/// <summary>
		/// Forum applications with no matching application type still load, because the LEFT OUTER
		/// JOIN keeps them and ISNULL gives them ApplicationTypeKey 0. NOT EXISTS leaves out ids
		/// already in DimApplication, so a rerun selects only new ones.
		/// </summary>
		private const string PopulateQuerySql = @"
            SELECT staging.ApplicationId,
                   staging.[Name],
                   ISNULL(dat.ApplicationTypeKey, 0) AS ApplicationTypeKey,
                   staging.CreatedDateUtc,
                   staging.[Status]
            FROM dbo.StagingForums staging
            LEFT OUTER JOIN dbo.DimApplicationType dat ON staging.ApplicationTypeId = dat.ApplicationTypeId
            WHERE  NOT EXISTS
                        (SELECT 1
                         FROM dbo.DimApplication
                         WHERE staging.ApplicationId = ApplicationId)";
		protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);

		protected override string Procedure => "DimApplication_InsertFromStagingForums";
	}
}

/*
 * Copies the ContentId of every idea that belongs to an existing challenge into
 * StagingReference_Ideas, keyed by ContentId, reading the source at READ UNCOMMITTED isolation. It
 * has no row-version filter, so each run lists the full current set of ideas.
 */
using System.Data.SqlClient;

using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceIdeasTask : StageTask
    {
        /// <summary>
        /// The inner join leaves out ideas whose ChallengeId matches no challenge.
        /// </summary>
        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  i.Id AS ContentId
            FROM dbo.valbeto_Ideas_Ideas i
            INNER JOIN dbo.valbeto_Ideas_Challenges c ON i.ChallengeId = c.Id";

        public StageReferenceIdeasTask() : base(new SqlDataProvider())
        {
        }

        public StageReferenceIdeasTask(SqlDataProvider dataProvider) : base(dataProvider)
        {
        }

        protected override string DestinationTable => "StagingReference_Ideas";

        protected override string[] KeyColumns => new[] { "ContentId" };

        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;

        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        protected override Query PopulateQuery => new Query(Name + "-PopulateQuery", PopulateQuerySql);
    }
}

/*
 * Copies the id of every wiki in the source, with no row version filter, into
 * StagingReference_Wikis under READ UNCOMMITTED. This full list is what
 * StageDeleteContentWikisTask checks to find content whose wiki is gone, so it must cover all
 * current wikis and not just the changed ones.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageReferenceWikisTask : StageTask
    {
        public StageReferenceWikisTask() : base(new SqlDataProvider()) { }

        public StageReferenceWikisTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        protected override string DestinationTable => "StagingReference_Wikis";
        protected override string[] KeyColumns => new[] { "ApplicationId" };
        protected override string TargetConnectionString => ReportingETLConfiguration.TargetConnectionString;
        protected override string SourceConnectionString => ReportingETLConfiguration.SourceConnectionString;

        private const string PopulateQuerySql = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

            SELECT  NodeId AS ApplicationId
            FROM dbo.cs_Wiki_Wikis";

        protected override Query PopulateQuery => new Query($"{Name}-PopulateQuery", PopulateQuerySql);
    }
}

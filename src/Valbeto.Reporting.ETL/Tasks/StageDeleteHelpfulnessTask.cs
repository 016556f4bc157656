/*
 * Removes helpfulness facts whose source rating no longer exists. The populate query collects into
 * StagingDelete_Helpfulness each HelpfulnessKey in FactHelpfulness that has no matching
 * HelpfulnessId in StagingReference_Helpfulness. The delete query then removes those keys from
 * FactHelpfulness.
 */
using System.Collections.Generic;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class StageDeleteHelpfulnessTask : DeleteTask
    {
        /// <summary>
        /// If StagingReference_Helpfulness is empty, every FactHelpfulness key is selected.
        /// </summary>
        private const string DeleteTablePopulateQuerySql = @"
            SELECT HelpfulnessKey
            FROM dbo.FactHelpfulness h
            WHERE NOT EXISTS (SELECT 1
                                FROM dbo.StagingReference_Helpfulness
                                WHERE h.HelpfulnessKey = HelpfulnessId)";

        public StageDeleteHelpfulnessTask()
            : base(new SqlDataProvider())
        {
        }

        public StageDeleteHelpfulnessTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        {
        }

        public override IReadOnlyCollection<string> DependsOn => new[] { "StageReferenceVotesTask" };

        protected override string DeleteTable => "StagingDelete_Helpfulness";

        protected override string[] DeleteTableKeyColumn => new[] { "HelpfulnessKey" };

        protected override Query DeleteTablePopulateQuery => new Query(Name + "-DeleteTablePopulateQuery", DeleteTablePopulateQuerySql);

        protected override Query DeleteQuery => new Query(Name + "-DeleteQuery", DeleteQuerySql);


        /// <summary>
        /// Built from DeleteTable, so the delete reads the same table the populate step fills. The
        /// IF EXISTS guard makes it a no-op when nothing was staged.
        /// </summary>
        private string DeleteQuerySql => @"
            IF EXISTS (SELECT 1 FROM dbo." + DeleteTable + @")
            BEGIN
                DELETE h
                FROM dbo.FactHelpfulness h
                WHERE EXISTS (SELECT 1 
                              FROM dbo." + DeleteTable + @"
                              WHERE h.HelpfulnessKey = HelpfulnessKey)
            END";
    }
}

/*
 * Gives the ResetFactSummaryTask base the wiki table pair FactWikiA and FactWikiB, plus the wiki
 * row-version and last-updated controls, which are read from the shared Batch instance on each
 * access.
 */
using System;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public class ResetFactWikisTask : ResetFactSummaryTask
    {
        public ResetFactWikisTask() : base(new SqlDataProvider()) { }

        public ResetFactWikisTask(SqlDataProvider dataProvider) : base(dataProvider) { }

        override protected string TableA => "FactWikiA";
        override protected string TableB => "FactWikiB";
        override protected byte[] RowVersionControl => Batch.Instance().WikiRowVersionControl;
        override protected DateTime LastUpdatedDateUtcControl => Batch.Instance().LastUpdatedDateUtcControl;
    }
} 

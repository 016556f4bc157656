/*
 * Abstract base that places the differences tasks under StageTask, forwarding only the data
 * provider.
 */
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
    public abstract class StageDifferencesTask : StageTask
    {
        protected StageDifferencesTask(SqlDataProvider dataProvider)
            : base(dataProvider)
        { }
    }
}

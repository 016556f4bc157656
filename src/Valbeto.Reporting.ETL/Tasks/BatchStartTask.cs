/*
 * Opens a new batch on the shared Batch instance and hands back the task from CreateBatch.
 */
using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class BatchStartTask : ReportingTask
	{
		public override Task Execute(CancellationToken cancellationToken)
		{
			return Batch.Instance().CreateBatch();
		}
	}
}

using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class BatchStartTask : ReportingTask
	{
		private static Batch _batch;

		public override Task Execute(CancellationToken cancellationToken)
		{
			_batch = Batch.Instance();
			return _batch.CreateBatch();
		}
	}
}

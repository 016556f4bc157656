/*
 * Closes the shared batch once the fact summary tasks it depends on have run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Data;

namespace Valbeto.ReportingETL.Tasks
{
	public class BatchEndTask : ReportingTask
	{
		/// <summary>
		/// Built by reflection over this assembly: only types whose direct base type is
		/// FactSummaryTask are listed, so deeper subclasses add no dependency.
		/// </summary>
		public override IReadOnlyCollection<string> DependsOn => Assembly.GetExecutingAssembly().GetTypes().Where(t => t.BaseType == typeof(FactSummaryTask)).Select(t => t.Name).ToArray();

		public override Task Execute(CancellationToken cancellationToken)
		{
			return Batch.Instance().CloseBatch();
		}
	}
}

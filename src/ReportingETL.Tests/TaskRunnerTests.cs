/*
 * Checks that TaskRunner orders tasks by their dependencies, skips tasks behind a failure, and
 * handles a selection whose dependencies are not all present. TestTask's trailing arguments name
 * the tasks it depends on, and, as the status asserts show, a third argument of true makes it
 * fail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valbeto.ReportingETL.Tasks;
using Valbeto.ReportingETL.Tasks.Test;
using Xunit;

namespace Valbeto.ReportingETL.Tests
{
    public class TaskRunnerTests
    {
        [Fact]
        public async Task TasksRunAfterTheTasksTheyDependOn()
        {
            var runner = new TaskRunner(new ReportingTask[]
            {
                new TestTask("Fact", 0, false, "Dim", "Stage"),
                new TestTask("Dim", 0, false, "Stage"),
                new TestTask("Stage", 0),
                new TestTask("Other", 0)
            });
            var completed = new List<string>();
            // The list is locked in case completion events arrive at the same time.
            runner.TaskCompleted += (sender, args) => { lock (completed) completed.Add(args.Task.Name); };

            await runner.Run();

            // Stage must precede Dim and Dim must precede Fact; Other may come anywhere.
            Assert.Equal(4, completed.Count);
            Assert.True(completed.IndexOf("Stage") < completed.IndexOf("Dim"));
            Assert.True(completed.IndexOf("Dim") < completed.IndexOf("Fact"));
            Assert.All(runner.Status, s => Assert.Equal(TaskResult.Success, s.Result));
        }

        [Fact]
        public async Task AFailedTaskSkipsEachTaskThatDependsOnItOnce()
        {
            var runner = new TaskRunner(new ReportingTask[]
            {
                new TestTask("BatchStart", 0, true),
                new TestTask("Stage", 0, false, "BatchStart"),
                new TestTask("Dim", 0, false, "BatchStart", "Stage"),
                new TestTask("Fact", 0, false, "Stage", "Dim"),
                new TestTask("Independent", 0)
            });
            var skipped = new List<string>();
            runner.TaskSkipped += (sender, args) => skipped.Add(args.Task.Name);

            await runner.Run();

            // Dim and Fact depend on more than one failed or skipped task, yet each is skipped
            // once, and every task has exactly one status entry.
            Assert.Equal(new[] { "Dim", "Fact", "Stage" }, skipped.OrderBy(x => x));
            Assert.Equal(5, runner.Status.Select(s => s.Name).Distinct().Count());
            Assert.Equal(5, runner.Status.Count);
            Assert.Equal(TaskResult.Failed, runner.Status.Single(s => s.Name == "BatchStart").Result);
            Assert.Equal(TaskResult.Success, runner.Status.Single(s => s.Name == "Independent").Result);
        }

        [Fact]
        public async Task ASelectionRunsInItsOwnOrderPastDependenciesThatAreNotSelected()
        {
            var selection = new ReportingTask[]
            {
                new TestTask("Dim", 0, false, "Stage", "BatchStart"),
                new TestTask("Stage", 0, false, "Reset", "BatchStart")
            };
            var runner = new TaskRunner(selection);
            var completed = new List<string>();
            runner.TaskCompleted += (sender, args) => completed.Add(args.Task.Name);

            // With true as the second argument, the absent dependencies Reset and BatchStart are
            // passed over and the selection runs in dependency order.
            await runner.Run(default, true);

            Assert.Equal(new[] { "Stage", "Dim" }, completed);

            // Without it, the same selection cannot complete and Run throws.
            var exception = await Assert.ThrowsAsync<System.InvalidOperationException>(() => new TaskRunner(selection).Run());
            Assert.Contains("Some tasks failed to be executed", exception.Message);
        }
    }
}

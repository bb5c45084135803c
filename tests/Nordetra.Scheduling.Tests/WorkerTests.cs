namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Collections.Concurrent;
  using System.Linq;
  using System.Threading;
  using Nordetra.Scheduling.Data;
  using Xunit;
  using Task = Nordetra.Scheduling.Data.Task;

  public class RecordingWorker : Worker
  {
    public readonly ConcurrentQueue<Guid> Executed = new ConcurrentQueue<Guid>();

    public RecordingWorker(Scheduler scheduler, string queueName)
      : base(scheduler, queueName, 1)
    {
    }

    public override void ExecuteTask(Task task, TaskRun run)
    {
      Executed.Enqueue(task.Id);
      if (task.Name == "throws")
      {
        throw new InvalidOperationException("task failed on purpose");
      }
    }
  }

  public class WorkerTests
  {
    /// <summary>Runs the worker's timer loop until the given task has a finished run, then cancels it.</summary>
    private static void runNonQueuedPass(Worker worker, Guid lastTask)
    {
      using (var cancel = new CancellationTokenSource())
      {
        var loop = System.Threading.Tasks.Task.Run(() => worker.ExecuteNonQueuedTasks(cancel.Token));
        Backends.WaitUntil(() => worker.Scheduler.GetTaskHistory(lastTask).Any(r => r.Status != TaskRunStatus.InProgress));
        cancel.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => loop.GetAwaiter().GetResult());
      }
    }

    [Theory]
    [MemberData(nameof(Backends.All), MemberType = typeof(Backends))]
    public void NonQueuedTasksRunOnTheTimerAndRecordTheirRuns(string backend)
    {
      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(Backends.NewDatabase(backend)), null, null);
      var start = DateTime.UtcNow.AddMinutes(-90);
      var periodic = new Task(Guid.NewGuid(), "periodic", 1, start, TimeSpan.FromHours(1), false);
      var oneTime = new Task(Guid.NewGuid(), "once", 1, start, TimeSpan.Zero, false);
      var throws = new Task(Guid.NewGuid(), "throws", 1, start, TimeSpan.FromHours(1), false);
      var queued = new Task(Guid.NewGuid(), "queued", 1, start, TimeSpan.FromHours(1), true);
      foreach (var task in new[] { periodic, oneTime, throws, queued })
      {
        scheduler.Schedule(task);
      }

      var worker = new RecordingWorker(scheduler, "unused");
      runNonQueuedPass(worker, throws.Id);
      var later = new Task(Guid.NewGuid(), "later", 1, start, TimeSpan.Zero, false);
      scheduler.Schedule(later);
      runNonQueuedPass(worker, later.Id);

      Assert.Equal(new[] { periodic.Id, oneTime.Id, throws.Id, later.Id }.OrderBy(id => id), worker.Executed.OrderBy(id => id));
      var run = scheduler.GetTaskHistory(periodic.Id).Single();
      Assert.Equal((TaskRunStatus.Succeeded, Environment.MachineName), (run.Status, run.NodeName));
      Assert.NotNull(run.TimeCompleted);
      Assert.True(scheduler.GetTask(periodic.Id).NextScheduledTime > DateTime.UtcNow);
      Assert.False(scheduler.GetTask(oneTime.Id).Enabled);
      run = scheduler.GetTaskHistory(throws.Id).Single();
      Assert.Equal(TaskRunStatus.Failed, run.Status);
      Assert.Contains("task failed on purpose", run.StatusText);
      Assert.Empty(scheduler.GetTaskHistory(queued.Id));
    }
  }
}

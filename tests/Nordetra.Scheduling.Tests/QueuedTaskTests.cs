namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Linq;
  using System.Threading;
  using Nordetra.Scheduling.Data;
  using RabbitMQ.Client;
  using Xunit;
  using Task = Nordetra.Scheduling.Data.Task;

  /// <summary>Queued tasks through RabbitMQ on localhost and the SQL Server stand-in.</summary>
  public class QueuedTaskTests
  {
    private const string QueueUrl = "amqp://localhost/";

    private class QueueMapping : ITaskTypeQueueMapping
    {
      public readonly string Queue = "test-" + Guid.NewGuid().ToString("N");

      public string[] GetQueueNames()
      {
        return new[] { Queue };
      }

      public string GetQueueNameFromType(int taskType)
      {
        return Queue;
      }
    }

    /// <summary>Runs the worker's queue loop until the condition holds, checks that cancelling ends it, then drops the queue and says how many messages were left on it.</summary>
    private static uint runQueuedTaskLoop(Worker worker, Func<bool> condition)
    {
      using (var cancel = new CancellationTokenSource())
      {
        var loop = System.Threading.Tasks.Task.Run(() => worker.ExecuteQueuedTaskLoop(cancel.Token));
        Backends.WaitUntil(condition);
        cancel.Cancel();
        Assert.True(loop.Wait(TimeSpan.FromSeconds(10)));
      }

      using (var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection())
      using (var channel = connection.CreateModel())
      {
        var left = channel.QueueDeclarePassive(worker.QueueName).MessageCount;
        channel.QueueDelete(worker.QueueName);
        return left;
      }
    }

    [Fact]
    public void DueQueuedTasksAreQueuedOnceAndRunByAWorker()
    {
      var mapping = new QueueMapping();
      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(Backends.NewDatabase("sqlserver")), QueueUrl, mapping);
      var start = DateTime.UtcNow.AddMinutes(-90);
      var periodic = new Task(Guid.NewGuid(), "periodic", 1, start, TimeSpan.FromHours(1), true);
      var oneTime = new Task(Guid.NewGuid(), "once", 1, start, TimeSpan.Zero, true);
      var throws = new Task(Guid.NewGuid(), "throws", 1, start, TimeSpan.Zero, true);
      var timer = new Task(Guid.NewGuid(), "timer", 1, start, TimeSpan.Zero, false);
      foreach (var task in new[] { periodic, oneTime, throws, timer })
      {
        scheduler.Schedule(task);
      }

      scheduler.ScheduleTasks();
      scheduler.ScheduleTasks();

      foreach (var task in new[] { periodic, oneTime, throws })
      {
        Assert.Equal(TaskRunStatus.InProgress, scheduler.GetTaskHistory(task.Id).Single().Status);
      }
      Assert.Empty(scheduler.GetTaskHistory(timer.Id));
      Assert.False(scheduler.GetTask(oneTime.Id).Enabled);
      Assert.True(scheduler.GetTask(periodic.Id).NextScheduledTime > DateTime.UtcNow);

      var worker = new RecordingWorker(scheduler, mapping.Queue);
      Assert.Equal(0u, runQueuedTaskLoop(worker, () => scheduler.GetTaskHistory().All(r => r.Status != TaskRunStatus.InProgress)));

      Assert.Equal(3, worker.Executed.Count);
      foreach (var task in new[] { periodic, oneTime })
      {
        var run = scheduler.GetTaskHistory(task.Id).Single();
        Assert.Equal((TaskRunStatus.Succeeded, Environment.MachineName), (run.Status, run.NodeName));
        Assert.True(run.TimeStarted <= run.TimeCompleted);
      }
      var failed = scheduler.GetTaskHistory(throws.Id).Single();
      Assert.Equal(TaskRunStatus.Failed, failed.Status);
      Assert.Contains("task failed on purpose", failed.StatusText);
    }

    [Fact]
    public void MessageOfATaskWhoseLockIsHeldIsAckedAndNotRun()
    {
      var mapping = new QueueMapping();
      var database = SchedulingDatabaseFactory.Create(Backends.NewDatabase("sqlserver"));
      var scheduler = new Scheduler(database, QueueUrl, mapping);
      var locked = new Task(Guid.NewGuid(), "locked", 1, DateTime.UtcNow.AddMinutes(-1), TimeSpan.Zero, true);
      var free = new Task(Guid.NewGuid(), "free", 1, DateTime.UtcNow.AddMinutes(-1), TimeSpan.Zero, true);
      SqlTaskLock taskLock;
      Assert.Equal(SqlTaskLockResult.Success, database.AcquireTaskLock(locked.Id, out taskLock));
      using (taskLock)
      {
        scheduler.Schedule(locked);
        scheduler.ScheduleTasks();
        scheduler.Schedule(free);
        scheduler.ScheduleTasks();

        // The worker takes one message at a time: the free task's comes only once the locked task's is acked.
        var worker = new RecordingWorker(scheduler, mapping.Queue);
        Assert.Equal(0u, runQueuedTaskLoop(worker, () => scheduler.GetTaskHistory(free.Id).Single().Status == TaskRunStatus.Succeeded));

        Assert.Equal(new[] { free.Id }, worker.Executed);
        Assert.Equal(TaskRunStatus.InProgress, scheduler.GetTaskHistory(locked.Id).Single().Status);
      }
    }
  }
}

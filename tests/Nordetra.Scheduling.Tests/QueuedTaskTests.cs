namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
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

    private static IConnection queueConnection()
    {
      return new ConnectionFactory { HostName = "localhost" }.CreateConnection();
    }

    /// <summary>Runs the workers' queue loops, each started once the one before consumes, until the condition holds, checks that cancelling ends them, then drops the queue and says how many messages were left on it.</summary>
    private static uint runQueuedTaskLoop(Func<bool> condition, params Worker[] workers)
    {
      var queueName = workers[0].QueueName;
      using (var cancel = new CancellationTokenSource())
      {
        var loops = new List<System.Threading.Tasks.Task>();
        foreach (var worker in workers)
        {
          if (loops.Count != 0)
          {
            using (var connection = queueConnection())
            using (var channel = connection.CreateModel())
            {
              Backends.WaitUntil(() => channel.QueueDeclarePassive(queueName).ConsumerCount == loops.Count);
            }
          }
          loops.Add(System.Threading.Tasks.Task.Run(() => worker.ExecuteQueuedTaskLoop(cancel.Token)));
        }
        Backends.WaitUntil(condition);
        cancel.Cancel();
        Assert.True(System.Threading.Tasks.Task.WaitAll(loops.ToArray(), TimeSpan.FromSeconds(10)));
      }

      using (var connection = queueConnection())
      using (var channel = connection.CreateModel())
      {
        var left = channel.QueueDeclarePassive(queueName).MessageCount;
        channel.QueueDelete(queueName);
        return left;
      }
    }

    private static void rabbitmqctl(string command)
    {
      using (var process = Process.Start("rabbitmqctl", command))
      {
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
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
      Assert.Equal(0u, runQueuedTaskLoop(() => scheduler.GetTaskHistory().All(r => r.Status != TaskRunStatus.InProgress), worker));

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
        Assert.Equal(0u, runQueuedTaskLoop(() => scheduler.GetTaskHistory(free.Id).Single().Status == TaskRunStatus.Succeeded, worker));

        Assert.Equal(new[] { free.Id }, worker.Executed);
        Assert.Equal(TaskRunStatus.InProgress, scheduler.GetTaskHistory(locked.Id).Single().Status);
      }
    }

    [Fact]
    public void AWorkerThatCannotReachSqlHandsItsMessagesBackToTheQueue()
    {
      var mapping = new QueueMapping();
      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(Backends.NewDatabase("sqlserver")), QueueUrl, mapping);
      var task = new Task(Guid.NewGuid(), "task", 1, DateTime.UtcNow.AddMinutes(-1), TimeSpan.Zero, true);
      scheduler.Schedule(task);
      scheduler.ScheduleTasks();

      // The first worker takes the message but cannot lock its task; the second, started after it, runs it.
      var unreachable = new Scheduler(SchedulingDatabaseFactory.Create(Backends.UnreachableSqlConnectionString()), QueueUrl, mapping);
      var stranded = new RecordingWorker(unreachable, mapping.Queue);
      var worker = new RecordingWorker(scheduler, mapping.Queue);
      Assert.Equal(0u, runQueuedTaskLoop(() => scheduler.GetTaskHistory(task.Id).Single().Status == TaskRunStatus.Succeeded, stranded, worker));
      Assert.Empty(stranded.Executed);
    }

    [Fact]
    public void TheQueueLoopWaitsForABrokerThatIsDownWhenItStarts()
    {
      var mapping = new QueueMapping();
      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(Backends.NewDatabase("sqlserver")), QueueUrl, mapping);
      var task = new Task(Guid.NewGuid(), "task", 1, DateTime.UtcNow.AddMinutes(-1), TimeSpan.Zero, true);
      scheduler.Schedule(task);
      scheduler.ScheduleTasks();

      // While the broker is down, the test stands on its port and refuses the loop's first connection.
      rabbitmqctl("stop_app");
      var brokerPort = new TcpListener(IPAddress.IPv6Any, 5672);
      try
      {
        brokerPort.Server.DualMode = true;
        brokerPort.Start();
        var firstAttempt = brokerPort.AcceptTcpClientAsync();
        Assert.Equal(0u, runQueuedTaskLoop(() =>
        {
          if (firstAttempt != null && firstAttempt.IsCompleted)
          {
            firstAttempt.Result.Dispose();
            brokerPort.Stop();
            rabbitmqctl("start_app");
            firstAttempt = null;
          }
          return scheduler.GetTaskHistory(task.Id).Single().Status == TaskRunStatus.Succeeded;
        }, new RecordingWorker(scheduler, mapping.Queue)));
      }
      finally
      {
        brokerPort.Stop();
        rabbitmqctl("start_app");
      }
    }
  }
}

/*
 * Runs the scheduler end to end against the SQL Server database and RabbitMQ URL given on the
 * command line. It creates the scheduling database when it is missing, then schedules two tasks
 * that started a second ago. It runs a worker's queued and non-queued loops side by side until a
 * five-second timeout cancels them, then prints each task's run history. QueueMapping names one
 * queue for every task type, and PrintingWorker is built for that same queue.
 */
namespace Nordetra.Scheduling.Example
{
  using System;
  using System.Threading;
  using Nordetra.Scheduling.Data;
  using Task = Nordetra.Scheduling.Data.Task;

  /// <summary>
  /// Joins the library as a caller does: a queue mapping, a worker, one queued and one non-queued task.
  /// Usage: dotnet run -- "SQL connection string" amqp://host/
  /// </summary>
  public static class Program
  {
    private const string ExampleQueue = "example";

    private class QueueMapping : ITaskTypeQueueMapping
    {
      public string[] GetQueueNames()
      {
        return new[] { ExampleQueue };
      }

      public string GetQueueNameFromType(int taskType)
      {
        return ExampleQueue;
      }
    }

    private class PrintingWorker : Worker
    {
      public PrintingWorker(Scheduler scheduler)
        : base(scheduler, ExampleQueue, 4)
      {
      }

      public override void ExecuteTask(Task task, TaskRun run)
      {
        Console.WriteLine("Running task '{0}' (queued: {1})", task.Name, task.QueuedTask);
      }
    }

    public static void Main(string[] args)
    {
      if (args.Length != 2)
      {
        Console.WriteLine("Usage: Nordetra.Scheduling.Example <SQL connection string> <RabbitMQ URL>");
        return;
      }

      var connectionString = args[0];
      if (!SchedulingDatabaseFactory.Exists(connectionString))
      {
        Console.WriteLine("Creating the scheduling database");
        SchedulingDatabaseFactory.CreateDb(connectionString);
      }

      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(connectionString), args[1], new QueueMapping());
      // Starting one second in the past means both tasks are already past their start when
      // ScheduleTasks runs a few lines later.
      var start = DateTime.UtcNow.AddSeconds(-1);
      // The final flag is what sets the two tasks apart; the worker echoes it back through
      // task.QueuedTask.
      var queued = new Task(Guid.NewGuid(), "nightly report", 1, start, TimeSpan.FromDays(1), true);
      var timer = new Task(Guid.NewGuid(), "cache refresh", 2, start, TimeSpan.FromHours(1), false);
      scheduler.Schedule(queued);
      scheduler.Schedule(timer);
      scheduler.ScheduleTasks();

      var worker = new PrintingWorker(scheduler);
      // Both loops share this token, which cancels itself after five seconds.
      using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
      {
        var queuedLoop = System.Threading.Tasks.Task.Run(() => worker.ExecuteQueuedTaskLoop(cancel.Token));
        var timerLoop = System.Threading.Tasks.Task.Run(() => worker.ExecuteNonQueuedTasks(cancel.Token));
        // Only the non-queued loop's wait is guarded, so an exception from the queued loop leaves
        // Main through this Wait.
        queuedLoop.Wait();
        try
        {
          timerLoop.Wait();
        }
        catch (AggregateException)
        {
          // ExecuteNonQueuedTasks ends by throwing OperationCanceledException
        }
      }

      foreach (var task in new[] { queued, timer })
      {
        Console.WriteLine("Run history of '{0}':", task.Name);
        // History is read only after both loops have ended, so it holds whatever runs they
        // recorded in those five seconds.
        foreach (var run in scheduler.GetTaskHistory(task.Id))
        {
          Console.WriteLine("  scheduled {0:u}: {1} on {2}, {3}", run.TimeScheduled, run.Status, run.NodeName, run.StatusText);
        }
      }
    }
  }
}

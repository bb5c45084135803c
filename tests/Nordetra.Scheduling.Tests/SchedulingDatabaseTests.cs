namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Linq;
  using Nordetra.Scheduling.Data;
  using Xunit;
  using Task = Nordetra.Scheduling.Data.Task;

  public class SchedulingDatabaseTests
  {
    private static readonly DateTime Now = DateTime.UtcNow;

    private static TaskRun run(Task task, DateTime scheduled, TaskRunStatus status, string node = "node1")
    {
      var completed = status == TaskRunStatus.InProgress ? (DateTime?)null : scheduled.AddMinutes(1);
      return new TaskRun(Guid.NewGuid(), task.Id, scheduled, scheduled, completed, node, status, status.ToString());
    }

    [Theory]
    [MemberData(nameof(Backends.All), MemberType = typeof(Backends))]
    public void TasksAreKeptUpdatedAndUnscheduledWithTheirRuns(string backend)
    {
      var connectionString = Backends.NewDatabase(backend);
      var database = SchedulingDatabaseFactory.Create(connectionString);
      var scheduler = new Scheduler(database, null, null);
      var queued = new Task(Guid.NewGuid(), "queued", 1, Now.AddHours(-1), TimeSpan.FromHours(1), true);
      var timer = new Task(Guid.NewGuid(), "timer", 2, Now.AddHours(-1), TimeSpan.Zero, false);
      scheduler.Schedule(queued);
      scheduler.Schedule(timer);

      var read = SchedulingDatabaseFactory.Create(connectionString).GetTask(queued.Id);
      Assert.Equal(("queued", 1, true, true, TimeSpan.FromHours(1)), (read.Name, read.TaskType, read.Enabled, read.QueuedTask, read.Period));
      Assert.Equal(timer.Id, scheduler.GetTasks(2).Single().Id);
      Assert.Equal(timer.Id, scheduler.GetTasksByQueuedTask(false).Single().Id);
      Assert.Equal(2, scheduler.GetTasks().Count());
      Assert.Equal(queued.Id, database.GetTasksToSchedule(Now).Single().Id);

      var next = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
      scheduler.UpdateTaskPeriod(queued.Id, TimeSpan.FromMinutes(5));
      scheduler.UpdateTaskNextScheduledTime(queued.Id, next);
      scheduler.UpdateTaskEnabled(queued.Id, false);
      read = scheduler.GetTask(queued.Id);
      Assert.Equal((TimeSpan.FromMinutes(5), next, false), (read.Period, read.NextScheduledTime, read.Enabled));
      Assert.Empty(database.GetTasksToSchedule(Now));

      scheduler.CreateScheduledTaskRun(run(queued, Now, TaskRunStatus.InProgress));
      Assert.True(database.TaskAlreadyRunning(queued.Id));
      scheduler.Unschedule(queued);
      Assert.Null(scheduler.GetTask(queued.Id));
      Assert.Empty(scheduler.GetTaskHistory(queued.Id));
      Assert.False(database.TaskAlreadyRunning(queued.Id));
      Assert.NotNull(scheduler.GetTask(timer.Id));
    }

    [Theory]
    [MemberData(nameof(Backends.All), MemberType = typeof(Backends))]
    public void RunHistoryIsNewestFirstAndFindsLastRuns(string backend)
    {
      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(Backends.NewDatabase(backend)), null, null);
      var task = new Task(Guid.NewGuid(), "task", 1, Now, TimeSpan.FromHours(1), false);
      scheduler.Schedule(task);
      var first = run(task, Now.AddHours(-3), TaskRunStatus.Succeeded);
      var second = run(task, Now.AddHours(-2), TaskRunStatus.Succeeded, "node2");
      var third = run(task, Now.AddHours(-1), TaskRunStatus.InProgress);
      foreach (var r in new[] { first, third, second })
      {
        scheduler.CreateScheduledTaskRun(r);
      }

      third.Status = TaskRunStatus.Failed;
      third.StatusText = new string('x', 5000);
      third.TimeCompleted = Now;
      scheduler.UpdateTaskRun(third);

      Assert.Equal(new[] { third.Id, second.Id, first.Id }, scheduler.GetTaskHistory(task.Id).Select(r => r.Id));
      var updated = scheduler.GetTaskHistory(task.Id).First();
      Assert.Equal((TaskRunStatus.Failed, third.StatusText, "node1"), (updated.Status, updated.StatusText, updated.NodeName));
      Assert.Equal(3, scheduler.GetTaskHistory().Count());
      Assert.Equal(second.Id, scheduler.GetLastSuccessfulRun(task.Id).Id);
      Assert.Equal(third.Id, scheduler.GetLastRunOnMachine(task.Id, "node1").Id);
      Assert.Null(scheduler.GetLastRunOnMachine(task.Id, "node3"));
    }

    [Theory]
    [MemberData(nameof(Backends.All), MemberType = typeof(Backends))]
    public void CleanupRemovesOldCompletedRunsAndTheirOneTimeTasks(string backend)
    {
      var scheduler = new Scheduler(SchedulingDatabaseFactory.Create(Backends.NewDatabase(backend)), null, null);
      var oneTime = new Task(Guid.NewGuid(), "once", 1, Now, TimeSpan.Zero, false);
      var periodic = new Task(Guid.NewGuid(), "periodic", 1, Now, TimeSpan.FromHours(1), false);
      var pending = new Task(Guid.NewGuid(), "pending", 1, Now, TimeSpan.Zero, false);
      scheduler.Schedule(oneTime);
      scheduler.Schedule(periodic);
      scheduler.Schedule(pending);
      scheduler.CreateScheduledTaskRun(run(oneTime, Now.AddDays(-2), TaskRunStatus.Succeeded));
      scheduler.CreateScheduledTaskRun(run(periodic, Now.AddDays(-2), TaskRunStatus.Failed));
      var recent = run(periodic, Now, TaskRunStatus.Succeeded);
      scheduler.CreateScheduledTaskRun(recent);
      var inProgress = run(pending, Now.AddDays(-2), TaskRunStatus.InProgress);
      scheduler.CreateScheduledTaskRun(inProgress);

      scheduler.CleanupScheduledTaskRuns(Now.AddDays(-1));

      Assert.Null(scheduler.GetTask(oneTime.Id));
      Assert.Equal(recent.Id, scheduler.GetTaskHistory(periodic.Id).Single().Id);
      Assert.Equal(inProgress.Id, scheduler.GetTaskHistory(pending.Id).Single().Id);
      Assert.NotNull(scheduler.GetTask(pending.Id));
    }

    [Theory]
    [MemberData(nameof(Backends.All), MemberType = typeof(Backends))]
    public void CancelPreviousRunsCancelsOnlyEarlierInProgressRunsOfTheTask(string backend)
    {
      var database = SchedulingDatabaseFactory.Create(Backends.NewDatabase(backend));
      var task = new Task(Guid.NewGuid(), "task", 1, Now, TimeSpan.FromHours(1), true);
      var other = new Task(Guid.NewGuid(), "other", 1, Now, TimeSpan.FromHours(1), true);
      database.CreateScheduledTask(task);
      database.CreateScheduledTask(other);
      var stale1 = run(task, Now.AddHours(-2), TaskRunStatus.InProgress);
      var stale2 = run(task, Now.AddHours(-1), TaskRunStatus.InProgress);
      var done = run(task, Now.AddHours(-1), TaskRunStatus.Succeeded);
      var current = run(task, Now.AddMinutes(-1), TaskRunStatus.InProgress);
      var later = run(task, Now.AddMinutes(1), TaskRunStatus.InProgress);
      var otherTask = run(other, Now.AddHours(-1), TaskRunStatus.InProgress);
      foreach (var r in new[] { stale1, stale2, done, current, later, otherTask })
      {
        database.CreateScheduledTaskRun(r);
      }

      Assert.Equal(2, database.CancelPreviousRuns(task.Id, current.Id, Now));

      Assert.Equal(TaskRunStatus.Cancelled, database.GetScheduledTaskRun(stale1.Id).Status);
      Assert.NotNull(database.GetScheduledTaskRun(stale2.Id).TimeCompleted);
      Assert.Equal(TaskRunStatus.Succeeded, database.GetScheduledTaskRun(done.Id).Status);
      Assert.Equal(TaskRunStatus.InProgress, database.GetScheduledTaskRun(current.Id).Status);
      Assert.Equal(TaskRunStatus.InProgress, database.GetScheduledTaskRun(later.Id).Status);
      Assert.Equal(TaskRunStatus.InProgress, database.GetScheduledTaskRun(otherTask.Id).Status);
    }
  }
}

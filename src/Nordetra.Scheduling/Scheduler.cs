/*
 * Coordinates scheduled tasks between a scheduling database and RabbitMQ queues. ScheduleTasks
 * finds due tasks, publishes a TaskQueueMessage to the queue mapped from each task type while
 * recording an InProgress TaskRun, and then advances or disables the task. ExecuteQueuedTaskLoop
 * polls a worker's queue and takes a database lock per task. It runs ExecuteTask on the thread
 * pool, and FinishTask then releases the lock, acks the delivery and stores the final run status.
 * Most public members forward directly to the database.
 */
namespace Nordetra.Scheduling
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Threading;
  using System.Threading.Tasks;
  using Nordetra.Data;
  using Nordetra.Scheduling.Data;
  using Nordetra.Scheduling.Diagnostics;
  using RabbitMQ.Client;
  using RabbitMQ.Client.Events;
  using RabbitMQ.Client.Exceptions;
  using Task = Nordetra.Scheduling.Data.Task;

  public class Scheduler
  {
    private ISchedulingDatabase _database;
    private ITaskTypeQueueMapping _taskQueueMapping;
    private RabbitMQUrlBuilder _rabbitMQUrl;

    /// <summary>
    /// queueConnectionString may be null; then only the database-backed members work, and every
    /// queue operation throws ArgumentException from getRabbitMQChannel.
    /// </summary>
    public Scheduler(ISchedulingDatabase database, string queueConnectionString, ITaskTypeQueueMapping taskQueueMapping)
    {
      _database = database;
      _taskQueueMapping = taskQueueMapping;

      if (queueConnectionString != null)
      {
        _rabbitMQUrl = new RabbitMQUrlBuilder(queueConnectionString);
      }
      else
      {
        _rabbitMQUrl = null;
      }
    }

    public void CreateScheduledTaskRun(TaskRun run)
    {
      _database.CreateScheduledTaskRun(run);
    }

    public void UpdateTaskRun(TaskRun run)
    {
      _database.UpdateScheduledTaskRun(run);
    }

    public Task GetTask(Guid id)
    {
      return _database.GetTask(id);
    }

    public IEnumerable<Task> GetTasks(int taskType)
    {
      return _database.GetTasksByType(taskType);
    }

    public IEnumerable<Task> GetTasks()
    {
      return _database.GetTasks();
    }

    public IEnumerable<Task> GetTasksByQueuedTask(bool queuedTask)
    {
      return _database.GetTasksByQueuedTask(queuedTask);
    }

    public IEnumerable<TaskRun> GetTaskHistory(Guid taskId)
    {
      return _database.GetScheduledTaskRuns(taskId);
    }

    public IEnumerable<TaskRun> GetTaskHistory()
    {
      return _database.GetScheduledTaskRuns();
    }

    public TaskRun GetLastSuccessfulRun(Guid taskId)
    {
      return _database.GetLastSuccessfulRun(taskId);
    }

    public TaskRun GetLastRunOnMachine(Guid taskId, string machine)
    {
      return _database.GetLastRunOnMachine(taskId, machine);
    }

    public void UpdateTaskPeriod(Guid taskId, TimeSpan period)
    {
      _database.UpdateTaskPeriod(taskId, period);
    }

    public void UpdateTaskNextScheduledTime(Guid taskId, DateTime nextScheduledTime)
    {
      _database.UpdateTaskNextScheduledTime(taskId, nextScheduledTime);
    }

    public void UpdateTaskEnabled(Guid taskId, bool enabled)
    {
      _database.UpdateTaskEnabled(taskId, enabled);
    }

    public void Schedule(Task task)
    {
      _database.CreateScheduledTask(task);
    }

    public void Unschedule(Task task)
    {
      _database.DeleteScheduledTask(task.Id);
    }

    public void CleanupScheduledTaskRuns(DateTime deleteTaskRunsBefore)
    {
      _database.CleanupScheduledTaskRuns(deleteTaskRunsBefore);
    }

    #region RabbitMQ helpers

    /// <summary>
    /// Opens a fresh connection and channel on each call and declares the queue durable,
    /// non-exclusive and not auto-deleted, so callers can publish or consume without prior setup;
    /// redeclaring an existing queue with the same arguments has no effect.
    /// </summary>
    private IModel getRabbitMQChannel(string queueName)
    {
      if (_rabbitMQUrl == null)
      {
        throw new ArgumentException("No queue connection string specified");
      }

      var factory = new ConnectionFactory();
      factory.Protocol = Protocols.DefaultProtocol;
      // Recovery is off, so a lost connection surfaces as an exception that innerQueuedTaskLoop
      // answers by reconnecting.
      factory.AutomaticRecoveryEnabled = false;
      factory.HostName = _rabbitMQUrl.Host;

      factory.RequestedHeartbeat = 10;

      if (_rabbitMQUrl.Username != null)
      {
        factory.UserName = _rabbitMQUrl.Username;
      }

      if (_rabbitMQUrl.Password != null)
      {
        factory.Password = _rabbitMQUrl.Password;
      }

      var connection = factory.CreateConnection();
      var channel = connection.CreateModel();
      // With AutoClose set, closing the last channel closes the connection, so disposing the
      // returned channel releases the whole connection.
      connection.AutoClose = true;

      var arguments = new Dictionary<string, object>();
      // The x-ha-policy argument is added only for XHaPolicy.All; otherwise the queue is declared
      // with an empty argument table.
      if (_rabbitMQUrl.XHaPolicy == XHaPolicy.All)
      {
        arguments["x-ha-policy"] = "all";
      }

      channel.QueueDeclare(queueName, true, false, false, arguments);

      return channel;
    }

    internal void DropQueue(string queueName)
    {
      using (var channel = getRabbitMQChannel(queueName))
      {
        channel.QueueDelete(queueName);
      }
    }

    /// <summary>
    /// Publishes the message and inserts the run inside one channel transaction: the publish
    /// reaches the queue only at TxCommit, so if the database insert throws, the rollback discards
    /// the message and no worker receives a run that was never recorded.
    /// </summary>
    internal void Enqueue(TaskQueueMessage message, TaskRun run, string queueName)
    {
      using (var channel = getRabbitMQChannel(queueName))
      {
        var basicProperties = channel.CreateBasicProperties();
        basicProperties.SetPersistent(true);

        channel.TxSelect();

        try
        {
          channel.BasicPublish(String.Empty, queueName, true, basicProperties, message.ToByteArray());
          _database.CreateScheduledTaskRun(run);
          channel.TxCommit();
        }

        catch
        {
          channel.TxRollback();
          throw;
        }
      }
    }

    #endregion

    /// <summary>
    /// Uses one UTC snapshot for both the database query and the in-memory check, so both judge
    /// whether a task is due against the same instant.
    /// </summary>
    public void ScheduleTasks()
    {
      DateTime now = DateTime.UtcNow;

      IList<Task> tasksToSchedule = _database.GetTasksToSchedule(now);

      foreach (Task task in tasksToSchedule)
      {
        String queueName = _taskQueueMapping.GetQueueNameFromType(task.TaskType);

        // Re-checks the fetched task: only queued, enabled tasks whose start and next scheduled
        // times are at or before now are enqueued.
        if (task.QueuedTask && task.StartTime <= now && task.Enabled && task.NextScheduledTime <= now)
        {
          // An in-progress run only produces a warning; the new run is still enqueued, and
          // ExecuteTask later asks the database to cancel the older runs.
          if (_database.TaskAlreadyRunning(task.Id))
          {
            Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.TaskAlreadyRunningAtScheduleTasks, task.Id, null, "Scheduled task, but there already exist in-progress runs for this task.");
          }

          TaskRun run = new TaskRun(Guid.NewGuid(), task.Id, DateTime.UtcNow, null, null, null, TaskRunStatus.InProgress, "");
          TaskQueueMessage message = new TaskQueueMessage(task.Id, run.Id);
          // If Enqueue throws, the exception ends the loop, so this task's schedule is left
          // unchanged and the remaining tasks wait for the next call.
          Enqueue(message, run, queueName);

          if (task.Period == TimeSpan.Zero)
          {
            // run once task. disable after run has been "scheduled"
            task.Enabled = false;
            _database.UpdateTaskEnabled(task.Id, false);
          }
          else
          {
            // Recomputes NextScheduledTime in memory and persists it; without the update the same
            // task would be due again on the next call.
            task.CalculateNextScheduledTime();
            _database.UpdateTaskNextScheduledTime(task.Id, task.NextScheduledTime);
          }
        }
      }
    }

    /// <summary>
    /// Carries everything the thread-pool task and its continuation need: the delivery to ack, the
    /// channel it came on, the lock to release and the cancellation token.
    /// </summary>
    internal class ExecuteTaskParams
    {
      public BasicDeliverEventArgs BasicDeliverEventArgs { get; private set; }
      public IModel Channel { get; private set; }
      public Worker Worker { get; private set; }
      public CancellationToken Cancel { get; private set; }
      public string ConsumerTag { get; private set; }
      public SqlTaskLock AppLock { get; private set; }
      public TaskQueueMessage Message { get; private set; }

      public ExecuteTaskParams(BasicDeliverEventArgs eventArgs, TaskQueueMessage message, IModel channel, Worker worker, CancellationToken cancel, string consumerTag, SqlTaskLock appLock)
      {
        this.BasicDeliverEventArgs = eventArgs;
        this.Message = message;
        this.Channel = channel;
        this.Worker = worker;
        this.Cancel = cancel;
        this.ConsumerTag = consumerTag;
        this.AppLock = appLock;
      }
    }

    /// <summary>
    /// Runs on the thread pool with an ExecuteTaskParams state object. Its early returns still
    /// finish as RanToCompletion, so FinishTask acks the delivery and, when the run row exists,
    /// marks it Succeeded.
    /// </summary>
    internal void ExecuteTask(Object obj)
    {
      var param = (ExecuteTaskParams)obj;
      Task scheduledTask = _database.GetTask(param.Message.ScheduledTaskId);
      TaskRun taskRun = _database.GetScheduledTaskRun(param.Message.ScheduledTaskRunId);

      if (taskRun == null || scheduledTask == null)
      {
        // A DB compaction job has presumably deleted old scheduled tasks and task runs. Return and ack.
        return;
      }

      if (taskRun.Status != TaskRunStatus.InProgress)
      {
        // Task run has already completed. Just return and ack.
        return;
      }

      // The current run's id and time are passed so the database can cancel the task's other runs;
      // a positive count is traced as an error.
      int cancelledRunCount = _database.CancelPreviousRuns(scheduledTask.Id, taskRun.Id, DateTime.UtcNow);

      if (cancelledRunCount > 0)
      {
        Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.TaskQueueDequeueCancelledRuns, scheduledTask.Id, taskRun.Id, "TaskQueue.Dequeue() cancelled {0} previous runs.", cancelledRunCount);
      }

      taskRun.TimeStarted = DateTime.UtcNow;
      taskRun.NodeName = Environment.MachineName;
      _database.UpdateScheduledTaskRun(taskRun);

      // Throwing with the same token that was given to StartNew ends the task as Canceled rather
      // than Faulted. FinishTask then takes its unexpected-status branch and records the run as
      // Failed.
      param.Cancel.ThrowIfCancellationRequested();
      param.Worker.ExecuteTask(scheduledTask, taskRun);
    }

    /// <summary>
    /// Continuation for every outcome of ExecuteTask; each branch that has ExecuteTaskParams state
    /// goes through ackAndSaveRun, which releases the lock and acks the delivery so the prefetch
    /// slot frees up.
    /// </summary>
    internal void FinishTask(System.Threading.Tasks.Task task)
    {
      if (task.Status == TaskStatus.RanToCompletion)
      {
        var param = (ExecuteTaskParams)task.AsyncState;
        // Write the node name to the run first.
        // If you ack before writing the run with the node name,
        // you will experience a failed lock warning message
        // due to the status change before ack.
        ackAndSaveRun(param, task, TaskRunStatus.Succeeded, "Completed successfully.");
      }
      else if (task.Status == TaskStatus.Faulted)
      {
        var param = (ExecuteTaskParams)task.AsyncState;
        ackAndSaveRun(param, task, TaskRunStatus.Failed, task.Exception.ToString());
      }
      else
      {
        string message = String.Format("Scheduler.ExecuteTask() called with unexpected Task status {0}.", task.Status);

        // A task cancelled before it started still carries its state, so the run is still closed
        // out and the message is still acked.
        if (task.AsyncState is ExecuteTaskParams)
        {
          var param = (ExecuteTaskParams)task.AsyncState;
          ackAndSaveRun(param, task, TaskRunStatus.Failed, message);
        }

        Diag.Utility.Trace(TraceEventType.Verbose, (int)Diag.TraceIds.FinishTaskCalledWithUnexpectedTaskStatus, task.Exception, (IDictionary<string, string>)null, null, message);
      }
    }

    /// <summary>
    /// Re-reads the task and the run from the database because ExecuteTaskParams holds neither. The
    /// order is: release the lock, ack, then save the run; if the ack is interrupted, the method
    /// returns early and the run keeps its previous status.
    /// </summary>
    private void ackAndSaveRun(ExecuteTaskParams param, System.Threading.Tasks.Task task, TaskRunStatus status, string statusText)
    {
      var scheduledTask = _database.GetTask(param.Message.ScheduledTaskId);
      var taskRun = _database.GetScheduledTaskRun(param.Message.ScheduledTaskRunId);

      if (status == TaskRunStatus.Failed)
      {
        Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.TaskCompletedWithException, task.Exception, scheduledTask != null ? scheduledTask.Id : (Guid?)null, taskRun != null ? taskRun.Id : (Guid?)null, "Task completed with exception.");
      }

      try
      {
        param.AppLock.Dispose();
      }
      catch (Exception e)
      {
        Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.ReleaseAppLock, e, param.Message.ScheduledTaskId, param.Message.ScheduledTaskRunId, "Exception releasing the application lock");
      }

      try
      {
        Diag.Utility.Trace(TraceEventType.Verbose, (int)Diag.TraceIds.AckMessage, null, null, "ACK message with DeliveryTag = {0}", param.BasicDeliverEventArgs.DeliveryTag);
        param.Channel.BasicAck(param.BasicDeliverEventArgs.DeliveryTag, false);
      }
      catch (OperationInterruptedException e)
      {
        Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.AckInterrupted, e, param.Message.ScheduledTaskId, param.Message.ScheduledTaskRunId, "ACK interrupted with exception");
        return;
      }

      // A run deleted in the meantime is skipped; the ack has already removed the message from the
      // queue.
      if (taskRun != null)
      {
        taskRun.Status = status;
        taskRun.StatusText = statusText;
        taskRun.TimeCompleted = DateTime.UtcNow;
        _database.UpdateScheduledTaskRun(taskRun);
      }
    }

    /// <summary>
    /// Blocks until cancellation. innerQueuedTaskLoop returns false after a lost connection or
    /// after a one-second wait that ended without cancellation, and true once cancellation is seen.
    /// </summary>
    public void ExecuteQueuedTaskLoop(Worker worker, CancellationToken ct)
    {
      while (!innerQueuedTaskLoop(worker, ct))
      {
        // keep trying until a connection to the queue is made
      }
    }

    private bool innerQueuedTaskLoop(Worker worker, CancellationToken ct)
    {
      IModel channel;
      try
      {
        channel = getRabbitMQChannel(worker.QueueName);
      }
      catch (BrokerUnreachableException e)
      {
        Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.LostConnectionToQueue, e, null, null, "Could not connect to queue server. Retrying.");
        // WaitOne returns true if the token is cancelled during the one-second pause, which stops
        // the outer loop; false leads to another connect attempt.
        return ct.WaitHandle.WaitOne(1000);
      }

      using (channel)
      {
        if (ct.IsCancellationRequested)
        {
          return true;
        }

        var consumer = new QueueingBasicConsumer(channel);
        // A prefetch count of MaxRequests caps unacknowledged deliveries; since successful lock
        // paths ack only in ackAndSaveRun, it also caps how many tasks this worker runs at once.
        channel.BasicQos(0, (ushort)worker.MaxRequests, false);

        // With manual acknowledgement, a delivery stays unacked until ackAndSaveRun or one of the
        // lock-failure branches settles it.
        string consumerTag = channel.BasicConsume(worker.QueueName, false, consumer);

        while (!ct.IsCancellationRequested)
        {
          BasicDeliverEventArgs e;
          bool dequeued;
          try
          {
            // A zero timeout makes this a non-blocking poll, so cancellation is checked between
            // attempts, with 10 ms sleeps when nothing arrives.
            dequeued = consumer.Queue.Dequeue(0, out e);
          }
          catch (EndOfStreamException)
          {
            // The connection to the queue server was lost
            // We will re-establish and continue
            Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.LostConnectionToQueue, null, null, "Lost connection to queue server. Retrying.");
            return false;
          }

          if (dequeued)
          {
            // if an item was dequeued, handle the message
            var message = TaskQueueMessage.FromByteArray(e.Body);
            SqlTaskLock appLock;
            // Asks the database for a lock on the scheduled task; on Success the lock travels in
            // ExecuteTaskParams and is released in ackAndSaveRun.
            var result = _database.AcquireTaskLock(message.ScheduledTaskId, out appLock);
            if (result == SqlTaskLockResult.FailedToAcquireLock)
            {
              // Ack the message to remove it from the queue so that we don't have
              // to wait for a new message to run this loop.
              // Without this an expensive query will exist inside this method if
              // multiple workers exist trying to acquire a lock.
              channel.BasicAck(e.DeliveryTag, false);
              Thread.Sleep(10);
            }
            else if (result == SqlTaskLockResult.FailedToConnectToSql)
            {
              // Hand the message back to the queue for this or another worker to take later.
              channel.BasicReject(e.DeliveryTag, true);
              Thread.Sleep(10);
            }
            else if (result == SqlTaskLockResult.Success)
            {
              var param = new ExecuteTaskParams(e, message, channel, worker, ct, consumerTag, appLock);
              Diag.Utility.Trace(TraceEventType.Verbose, (int)Diag.TraceIds.DequeuedMessage, null, null, "Dequeued message with DeliveryTag = {0}, starting task", e.DeliveryTag);
              // Passing ct to StartNew lets a cancelled token keep ExecuteTask from starting; the
              // continuation still runs on any outcome and settles the lock and the delivery.
              System.Threading.Tasks.Task.Factory.StartNew(this.ExecuteTask, param, ct).ContinueWith(this.FinishTask);
            }
            else
            {
              throw new Exception(String.Format("unknown SqlTaskLockResult value {0}", result));
            }
          }
          else
          {
            // if one wasn't dequeued, wait 10 ms to try again
            Thread.Sleep(10);
          }
        }
      }

      return true;
    }
  }
}

using System;
using System.Diagnostics;
using System.Threading;
using Nordetra.Scheduling.Data;

namespace Nordetra.Scheduling
{
	/// <summary>
	/// Exposes tasks within the <see cref="Scheduler"/> framework in a way that supports high-availability and load balancing. <seealso cref="Task"/> can be queued or not queued. All tasks queued on the same queue (<see cref="QueueName"/>) are executed against this worker. Queued tasks are part of load balancing - execute this once on each node that hosts the <see cref="Scheduler"/> framework. I.e. if you have 4 nodes, run this on all 4. For tasks that are not queued, this worker will execute <see cref="ExecuteTask"/> on a timer to load balance execution of the timer across the configured MongoDB cluster.
	/// </summary>
	public abstract class Worker
	{
		public abstract void ExecuteTask(Task task, TaskRun run);

		public Scheduler Scheduler { get; private set; }

		/// <summary>
		/// Indicates the queue this worker is looking at.
		/// </summary>
		public string QueueName { get; private set; }

		/// <summary>
		/// Maximum requests to concurrently run.
		/// </summary>
		public int MaxRequests { get; private set; }

		public Worker(Scheduler scheduler, string queueName, int maxRequests)
		{
			Scheduler = scheduler;
			QueueName = queueName;
			MaxRequests = maxRequests;
		}

		public void ExecuteQueuedTaskLoop(CancellationToken ct)
		{
			// The constructor accepts a null scheduler, so this is checked when called.
			if (Scheduler == null)
				throw new NotSupportedException(string.Format("Must set Scheduler on worker of type '{0}' before calling ExecuteQueuedTaskLoop()", GetType().Name));

			Scheduler.ExecuteQueuedTaskLoop(this, ct);
		}

		public void ExecuteNonQueuedTasks(CancellationToken ct)
		{
			if (Scheduler == null)
				throw new NotSupportedException(string.Format("Must set Scheduler on worker of type '{0}' before calling ExecuteNonQueuedTasks()", GetType().Name));

			// This loop never returns normally. It ends only by an exception, including
			// OperationCanceledException from the token.
			while (true)
			{
				ct.ThrowIfCancellationRequested();

				// find tasks that are scheduled and due at this time
				var dueTasks = Scheduler.GetTasksByQueuedTask(false);
				foreach (var scheduledTask in dueTasks)
				{
					ct.ThrowIfCancellationRequested();

					// create a "run" but ONLY if there isn't already one in progress on this machine
					var lastRun = Scheduler.GetLastRunOnMachine(scheduledTask.Id, Environment.MachineName);
					// A run left InProgress on this machine blocks a new one here. Runs recorded
					// by other machines do not block it.
					if (lastRun == null || lastRun.Status != TaskRunStatus.InProgress)
					{
						// NextScheduledTime is compared against UTC, so it must be stored as UTC.
						// A task is due only once that time has strictly passed.
						if (scheduledTask.Enabled && scheduledTask.NextScheduledTime < DateTime.UtcNow)
						{
							var start = DateTime.UtcNow;
							// The InProgress run is stored before ExecuteTask so that the check
							// above sees it while the task is running.
							var run = new TaskRun(Guid.NewGuid(), scheduledTask.Id, start, start, null, Environment.MachineName, TaskRunStatus.InProgress, null);
							Scheduler.CreateScheduledTaskRun(run);

							try
							{
								ExecuteTask(scheduledTask, run);
							}
							catch (Exception ex)
							{
								run.TimeCompleted = DateTime.UtcNow;
								run.Status = TaskRunStatus.Failed;
								run.StatusText = ex.ToString();
								Scheduler.UpdateTaskRun(run);

								// update scheduling
								if (scheduledTask.Period == TimeSpan.Zero)
								{
									scheduledTask.Enabled = false;
									Scheduler.UpdateTaskEnabled(scheduledTask.Id, false);
								}
								else
								{
									scheduledTask.CalculateNextScheduledTime();
									Scheduler.UpdateTaskNextScheduledTime(scheduledTask.Id, scheduledTask.NextScheduledTime);
								}

								Diag.Utility.Trace(TraceEventType.Warning, (int)Diag.TraceIds.WorkerNonQueuedTasks, ex, run.ScheduledTaskId, run.Id, "Encountered exception executing scheduled task run with Id = {0}.", run.Id);
								// Skips the success bookkeeping below, since scheduling was
								// already advanced above.
								continue;
							}
							run.TimeCompleted = DateTime.UtcNow;
							run.Status = TaskRunStatus.Succeeded;
							run.StatusText = "Completed successfully.";
							Scheduler.UpdateTaskRun(run);

							// update scheduling
							if (scheduledTask.Period == TimeSpan.Zero)
							{
								scheduledTask.Enabled = false;
								Scheduler.UpdateTaskEnabled(scheduledTask.Id, false);
							}
							else
							{
								scheduledTask.CalculateNextScheduledTime();
								Scheduler.UpdateTaskNextScheduledTime(scheduledTask.Id, scheduledTask.NextScheduledTime);
							}
						}
					}
				}

				// wait for 60 seconds
				for (int i = 0; i < 60; i++)
				{
					ct.ThrowIfCancellationRequested();
					Thread.Sleep(1000);
				}
			}
		}
	}
}

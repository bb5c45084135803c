/*
 * Declares the storage contract for scheduled tasks and their runs: creating, updating, reading
 * and deleting task definitions, taking a per-task lock, and recording, reading and pruning run
 * records. SchedulingDatabaseType names two backing stores, Sql and Mongo.
 */
using System;
using System.Collections.Generic;

namespace Nordetra.Scheduling.Data
{
	public interface ISchedulingDatabase
	{
		void CreateScheduledTask(Task create);

		void UpdateTaskPeriod(Guid id, TimeSpan period);
		void UpdateTaskNextScheduledTime(Guid id, DateTime nextScheduledTime);
		void UpdateTaskEnabled(Guid id, bool enabled);

		Task GetTask(Guid id);

		IList<Task> GetTasks();
		IList<Task> GetTasksByType(int taskType);
		IList<Task> GetTasksByQueuedTask(bool queuedTask);

		IList<Task> GetTasksToSchedule(DateTime scanTime);

		void DeleteScheduledTask(Guid id);

		bool TaskAlreadyRunning(Guid taskId);
		/// <summary>
		/// The outcome comes back as the enum value and the lock arrives through taskLock, which C#
		/// requires every implementation to assign before returning, even when the lock is not
		/// taken.
		/// </summary>
		SqlTaskLockResult AcquireTaskLock(Guid taskId, out SqlTaskLock taskLock);

		void CreateScheduledTaskRun(TaskRun create);
		void UpdateScheduledTaskRun(TaskRun row);

		void DeleteScheduledTaskRun(Guid id);

		TaskRun GetLastSuccessfulRun(Guid scheduledTaskId);
		TaskRun GetLastRunOnMachine(Guid scheduledTaskId, string node);
		TaskRun GetScheduledTaskRun(Guid scheduledTaskRunId);

		IList<TaskRun> GetScheduledTaskRuns(Guid scheduledTaskId);
		IList<TaskRun> GetScheduledTaskRuns();

		void CleanupScheduledTaskRuns(DateTime deleteTaskRunsBefore);
		int CancelPreviousRuns(Guid scheduledTaskId, Guid currentTaskRunId, DateTime previousToUtc);
	}

	public enum SchedulingDatabaseType
	{
		Sql,
		Mongo
	}
}

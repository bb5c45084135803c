/*
 * Provides the scheduling library's shared trace utility, a fixed set of numeric event ids, and
 * extension overloads that attach a scheduled task id and run id to each trace. The overload
 * without an exception forwards to the one with it. That overload packs the ids into a
 * NordetraSchedulingTraceData and passes its dictionary form to the utility's own Trace method, so
 * the ids travel as string key/value pairs.
 */
namespace Nordetra.Scheduling
{
  using System;
  using System.Diagnostics;
  using Nordetra.Diagnostics;
  using Nordetra.Scheduling.Diagnostics;

  internal class Diag
  {
    /// <summary>
    /// Created once, when Diag is first used. A source level of Error lets the TraceSource switch
    /// pass only Error and Critical events.
    /// </summary>
    private static DiagnosticUtility _utility = new DiagnosticUtility(new TraceSource("Nordetra.Scheduling", SourceLevels.Error));
    public static DiagnosticUtility Utility
    {
      get { return _utility; }
    }

    /// <summary>
    /// Ids are grouped by area and run from 301 to 313 without gaps.
    /// </summary>
    public enum TraceIds
    {
      // Worker diagnostics
      WorkerNonQueuedTasks = 301,

      // Task diagnostics
      TaskCompletedWithException = 302,

      // Scheduler diagnostics
      TaskAlreadyRunningAtScheduleTasks = 303,
      TaskQueueDequeueCancelledRuns = 304,
      FinishTaskCalledWithUnexpectedTaskStatus = 305,
      ExecuteQueuedTaskLoopException = 306,

      AckMessage = 307,
      AckInterrupted = 308,
      DequeuedMessage = 309,
      LostConnectionToQueue = 310,
      CouldNotGetAppLockForTask = 311,
      ReleaseAppLock = 312,
      ConnectionFailedTaskLock = 313,
    }
  }

  internal static class DiagnosticsUtilityExtensions
  {
    /// <summary>
    /// Forwards with a null exception, so traces made through this overload carry no exception.
    /// </summary>
    public static void Trace(this DiagnosticUtility util, TraceEventType eventType, int id, Guid? scheduledTaskId, Guid? scheduledTaskRunId, string format, params object[] args)
    {
      //add the tracedata for this trace point
      util.Trace(eventType, id, null, scheduledTaskId, scheduledTaskRunId, format, args);
    }

    public static void Trace(this DiagnosticUtility util, TraceEventType eventType, int id, Exception ex, Guid? scheduledTaskId, Guid? scheduledTaskRunId, string format, params object[] args)
    {
      //add the tracedata for this trace point
      var traceData = new NordetraSchedulingTraceData()
      {
        ScheduledTaskId = scheduledTaskId,
        ScheduledTaskRunId = scheduledTaskRunId,
      };

      // Ids that are null are left out of the dictionary by ToDictionary.
      util.Trace(eventType, id, ex, traceData.ToDictionary(), format, args);
    }
  }
}

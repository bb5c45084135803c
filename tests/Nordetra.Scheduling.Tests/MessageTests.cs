namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Collections.Generic;
  using Nordetra.Scheduling.Data;
  using Nordetra.Scheduling.Diagnostics;
  using Xunit;
  using Task = Nordetra.Scheduling.Data.Task;

  public class MessageTests
  {
    [Fact]
    public void NextScheduledTimeIsTheFirstPeriodBoundaryAfterNow()
    {
      var start = DateTime.UtcNow.AddMinutes(-150);
      var periodic = new Task(Guid.NewGuid(), "periodic", 1, start, TimeSpan.FromHours(1), true);
      periodic.CalculateNextScheduledTime();
      Assert.Equal(start.AddHours(3), periodic.NextScheduledTime);

      var oneTime = new Task(Guid.NewGuid(), "once", 1, start, TimeSpan.Zero, true);
      oneTime.CalculateNextScheduledTime();
      Assert.Equal(start, oneTime.NextScheduledTime);
    }

    [Fact]
    public void TaskQueueMessageRoundTrips()
    {
      var message = new TaskQueueMessage(Guid.NewGuid(), Guid.NewGuid());
      var read = TaskQueueMessage.FromByteArray(message.ToByteArray());
      Assert.Equal((message.ScheduledTaskId, message.ScheduledTaskRunId), (read.ScheduledTaskId, read.ScheduledTaskRunId));
    }

    [Fact]
    public void TraceDataRoundTripsAndLeavesOutMissingIds()
    {
      var data = new NordetraSchedulingTraceData { ScheduledTaskId = Guid.NewGuid(), ScheduledTaskRunId = Guid.NewGuid() };
      var read = NordetraSchedulingTraceData.FromDictionary(data.ToDictionary());
      Assert.Equal((data.ScheduledTaskId, data.ScheduledTaskRunId), (read.ScheduledTaskId, read.ScheduledTaskRunId));

      read = NordetraSchedulingTraceData.FromDictionary(new NordetraSchedulingTraceData().ToDictionary());
      Assert.Equal((null, null), (read.ScheduledTaskId, read.ScheduledTaskRunId));
      Assert.Null(NordetraSchedulingTraceData.FromDictionary(null).ScheduledTaskId);
    }
  }
}

/*
 * Packs the two ids of a queued run into a 32-byte message body. ToByteArray writes
 * ScheduledTaskId and then ScheduledTaskRunId as 16-byte Guid arrays, and FromByteArray reads them
 * back in that same order.
 */
namespace Nordetra.Scheduling.Data
{
  using System;
  using System.IO;

  [Serializable]
  public class TaskQueueMessage
  {
    public Guid ScheduledTaskId { get; set; }
    public Guid ScheduledTaskRunId { get; set; }

    public TaskQueueMessage(Guid scheduledTaskId, Guid scheduledTaskRunId)
    {
      this.ScheduledTaskId = scheduledTaskId;
      this.ScheduledTaskRunId = scheduledTaskRunId;
    }

    public byte[] ToByteArray()
    {
      using (var stream = new MemoryStream())
      using (var writer = new BinaryWriter(stream))
      {
        writer.Write(this.ScheduledTaskId.ToByteArray());
        writer.Write(this.ScheduledTaskRunId.ToByteArray());
        writer.Flush();
        return stream.ToArray();
      }
    }

    public static TaskQueueMessage FromByteArray(byte[] buffer)
    {
      using (var stream = new MemoryStream(buffer, false))
      using (var reader = new BinaryReader(stream))
      {
        // If fewer than 16 bytes remain, ReadBytes returns a short array and the Guid constructor
        // throws ArgumentException; any bytes past the first 32 are ignored.
        var scheduledTaskId = new Guid(reader.ReadBytes(16));
        var scheduledTaskRunId = new Guid(reader.ReadBytes(16));
        return new TaskQueueMessage(scheduledTaskId, scheduledTaskRunId);
      }
    }
  }
}

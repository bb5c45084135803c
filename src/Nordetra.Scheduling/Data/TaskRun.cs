/*
 * Holds one execution record of a scheduled task, stored in MongoDB under the camel-case element
 * names from the attributes and keyed by Id through BsonId. Scheduler creates each run InProgress
 * with TimeStarted, TimeCompleted and NodeName null, fills the start fields when a worker picks it
 * up, and sets the completion time with the final status.
 */
namespace Nordetra.Scheduling.Data
{
  using System;
  using MongoDB.Bson.Serialization.Attributes;

  public class TaskRun
  {
    [BsonId]
    public Guid Id { get; set; }

    [BsonElement("scheduledTaskId")]
    public Guid ScheduledTaskId { get; set; }

    [BsonElement("timeScheduled")]
    public DateTime TimeScheduled { get; set; }

    [BsonElement("timeStarted")]
    public DateTime? TimeStarted { get; set; }

    [BsonElement("timeCompleted")]
    public DateTime? TimeCompleted { get; set; }

    [BsonElement("nodeName")]
    public string NodeName { get; set; }

    [BsonElement("status")]
    public TaskRunStatus Status { get; set; }

    [BsonElement("statusText")]
    public string StatusText { get; set; }

    public TaskRun(Guid id, Guid scheduledTaskId, DateTime timeScheduled, DateTime? timeStarted, DateTime? timeCompleted, string nodeName, TaskRunStatus status, string statusText)
    {
      Id = id;
      ScheduledTaskId = scheduledTaskId;
      TimeScheduled = timeScheduled;
      TimeStarted = timeStarted;
      TimeCompleted = timeCompleted;
      NodeName = nodeName;
      Status = status;
      StatusText = statusText;
    }
  }
}

/*
 * Holds a scheduled task id and a run id as trace metadata, and converts them to and from a string
 * dictionary under fixed namespaced keys. ToDictionary writes only the ids that are set, and
 * FromDictionary reads back only the keys that are present, so a null id stays null after a round
 * trip.
 */
namespace Nordetra.Scheduling.Diagnostics
{
  using System;
  using System.Collections.Generic;

  public class NordetraSchedulingTraceData
  {
    private const string scheduledTaskIdKey = "Nordetra.Scheduling.Diagnostics.ScheduledTaskId";
    private const string scheduledTaskRunIdKey = "Nordetra.Scheduling.Diagnostics.ScheduledTaskRunId";

    public Guid? ScheduledTaskId { get; set; }
    public Guid? ScheduledTaskRunId { get; set; }

    public static NordetraSchedulingTraceData FromDictionary(IDictionary<string, string> dictionary)
    {
      var traceData = new NordetraSchedulingTraceData();

      // A null dictionary yields trace data with both ids null.
      if (dictionary != null)
      {
        if (dictionary.ContainsKey(scheduledTaskIdKey))
        {
          // Guid.Parse throws a FormatException if the stored string is not a valid Guid.
          traceData.ScheduledTaskId = Guid.Parse(dictionary[scheduledTaskIdKey]);
        }
        
        if (dictionary.ContainsKey(scheduledTaskRunIdKey))
        {
          traceData.ScheduledTaskRunId = Guid.Parse(dictionary[scheduledTaskRunIdKey]);
        }
      }

      return traceData;
    }

    public IDictionary<string, string> ToDictionary()
    {
      var dict = new Dictionary<string, string>();
      if (ScheduledTaskId != null)
      {
        // A set Guid? formats in the default hyphenated form, which Guid.Parse in FromDictionary
        // accepts.
        dict[scheduledTaskIdKey] = ScheduledTaskId.ToString();
      }

      if (ScheduledTaskRunId != null)
      {
        dict[scheduledTaskRunIdKey] = ScheduledTaskRunId.ToString();
      }

      return dict;
    }
  }
}

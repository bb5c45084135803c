/*
 * Holds one scheduled task: its id, enabled flag, name, integer type code, start time, next run
 * time, repeat period, queued flag and a map of named extension ids. The shorter constructors
 * chain to the full one and pass a new empty extension map. The shortest constructor also sets
 * Enabled to true and sets NextScheduledTime equal to StartTime. CalculateNextScheduledTime moves
 * NextScheduledTime onto the period grid anchored at StartTime.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Nordetra.Scheduling;

namespace Nordetra.Scheduling.Data
{
    public class Task
    {
        public Task(Guid id, bool enabled, string name, int taskType, DateTime startTime, DateTime nextScheduledTime, TimeSpan period, bool queuedTask, IDictionary<string, Guid> extensionIds)
        {
            Id = id;
            Enabled = enabled;
            Name = name;
            TaskType = taskType;
            StartTime = startTime;
            NextScheduledTime = nextScheduledTime;
            Period = period;
            QueuedTask = queuedTask;
            ExtensionIds = extensionIds;
        }

        public Task(Guid id, bool enabled, string name, int taskType, DateTime startTime, DateTime nextScheduledTime, TimeSpan period, bool queuedTask)
            : this(id, enabled, name, taskType, startTime, nextScheduledTime, period, queuedTask, new Dictionary<string, Guid>()) { }

        public Task(Guid id, string name, int taskType, DateTime startTime, TimeSpan period, bool queuedTask)
            : this(id, true, name, taskType, startTime, startTime, period, queuedTask, new Dictionary<string, Guid>()) { }

        public Guid Id { get; set; }

        public bool Enabled { get; set; }

        public string Name { get; set; }

        public int TaskType { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime NextScheduledTime { get; set; }

        public TimeSpan Period { get; set; }

        public bool QueuedTask { get; set; }

        /// <summary>
        /// The setter is private, so the map can only be supplied through a constructor, which
        /// stores the reference it receives.
        /// </summary>
        public IDictionary<string, Guid> ExtensionIds { get; private set; }

        public BsonDocument CatchAll { get; set; }

        /// <summary>
        /// Example: StartTime 10:00 with a 15-minute Period and current time 10:40 gives 40/15 =
        /// 2.67, which rounds up to 3, so the next run is 10:45. If the current time is 9:40,
        /// -20/15 rounds up to -1, which gives 9:45.
        /// </summary>
        public void CalculateNextScheduledTime()
        {
            // A zero Period leaves NextScheduledTime unchanged and keeps the division below from
            // dividing by zero.
            if (Period != TimeSpan.Zero)
            {
                var now = DateTime.UtcNow;
                // DateTime subtraction ignores Kind, so StartTime is measured against the UTC
                // clock.
                var elapsed = now.Subtract(StartTime);
                // Rounding up picks the first grid point at or after now. A time that falls
                // exactly on a boundary gives a whole number, so NextScheduledTime becomes that
                // time itself.
                var totalPeriods = Math.Ceiling(elapsed.TotalMilliseconds / Period.TotalMilliseconds);
                NextScheduledTime = StartTime.AddMilliseconds(Period.TotalMilliseconds * totalPeriods);
            }
        }
    }
}

/*
 * Stores scheduled tasks and their runs in two MongoDB collections, "scheduledTask" and
 * "scheduledTaskRun", with each run pointing to its task through its scheduledTaskId field. The
 * static helpers parse a connection string, blank out the database name so they connect to the
 * server alone, and then drop that database or check whether it exists. An instance connects once
 * in its constructor and reaches both collections through properties that fetch them on each
 * access. Before any typed read, the constructor registers a custom serializer for Task, only once
 * per process. Deleting a task and cleaning up old runs each touch both collections within one
 * driver request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Scheduling.Data;

namespace Nordetra.Scheduling.Data
{
    public class MongoSchedulingDatabase : ISchedulingDatabase
    {
        #region Creation of the database and access methods

        /// <summary>
        /// Connected in the constructor and shared by every instance method.
        /// </summary>
        MongoServer _server;
        MongoDatabase _database;

        string _dbConnectionString = null;

        /// <summary>
        /// Extends an existing database to include the table definitions 
        /// required for maintaining scheduled tasks.
        /// </summary>
        /// <param name="dbConnectionString">Connection string to create database in</param>
        public static void Extend(string dbConnectionString)
        {
        }

        /// <summary>
        /// Deletes an existing database if it exists
        /// </summary>
        /// <param name="dbConnectionString">Connection string to create database in</param>
        public static void Delete(string dbConnectionString)
        {
            var urlBuilder = new MongoUrlBuilder(dbConnectionString);
            var databaseName = urlBuilder.DatabaseName;
            // The name is read first and then blanked, so the server is reached without opening
            // the database that is about to be dropped by name.
            urlBuilder.DatabaseName = "";
            var server = MongoServer.Create(urlBuilder.ToString());
            server.Connect();

            server.DropDatabase(databaseName);
        }

        /// <summary>
        /// Connects to the server the same way Delete does, and reports whether a database with the
        /// connection string's name is present on it.
        /// </summary>
        public static bool Exists(string dbConnectionString) 
        {
            var urlBuilder = new MongoUrlBuilder(dbConnectionString);
            var databaseName = urlBuilder.DatabaseName;
            urlBuilder.DatabaseName = "";
            var server = MongoServer.Create(urlBuilder.ToString());
            server.Connect();

            return server.DatabaseExists(databaseName);
        }

        /// <summary>
        /// Creates a new databse
        /// </summary>
        /// <param name="dbConnectionString">Connection string to create database in</param>
        public static void Create(string dbConnectionString)
        {
        }

        /// <summary>
        /// Registers the serializers before anything else, so that Task documents read through this
        /// instance are decoded by the custom serializer; connects at once and picks the database
        /// named in the connection string.
        /// </summary>
        internal MongoSchedulingDatabase(string dbConnectionString)
        {
            registerSerializers();
            this._dbConnectionString = dbConnectionString;
            _server = MongoServer.Create(dbConnectionString);
            _server.Connect();
            _database = _server.GetDatabase(GetDatabase(dbConnectionString));
        }

               
        /// <summary>
        /// Guards the flag, so constructors running on several threads at once perform the
        /// registration only a single time.
        /// </summary>
        private static readonly object _registerSerializersLock = new object();
        private static bool _serializersRegistered;

        // The driver takes one serializer per type for the life of the process: register it once.
        private static void registerSerializers()
        {
            lock (_registerSerializersLock)
            {
                if (!_serializersRegistered)
                {
                    BsonSerializer.RegisterSerializer(typeof(Task), new ScheduledTaskRowSerializer());
                    _serializersRegistered = true;
                }
            }
        }

        public static string GetDatabase(string connectionString)
        {
            MongoUrlBuilder builder = new MongoUrlBuilder(connectionString);
            return builder.DatabaseName;
        }

        #endregion

        #region Accessors and Utility Methods
        /// <summary>
        /// Fetched again on every access rather than cached.
        /// </summary>
        MongoCollection<Task> ScheduledTaskCollection
        {
            get { return _database.GetCollection<Task>("scheduledTask"); }
        }

        MongoCollection<TaskRun> ScheduledTaskRunCollection
        {
            get { return _database.GetCollection<TaskRun>("scheduledTaskRun"); }
        }
        #endregion

        #region Data Write Operations

        public void CreateScheduledTask(Task create)
        {
            ScheduledTaskCollection.Insert(create); 
        }

        public void CreateScheduledTaskRun(TaskRun row)
        {
            ScheduledTaskRunCollection.Insert(row);
        }

        public void DeleteScheduledTaskRun(Guid id)
        {
            ScheduledTaskRunCollection.Remove(Query.EQ("_id", id));
        }

        /// <summary>
        /// The period is stored as whole milliseconds, e.g. five minutes becomes 300000, and only
        /// that field is changed; the sort has no effect because at most one document matches an
        /// _id.
        /// </summary>
        public void UpdateTaskPeriod(Guid id, TimeSpan period)
        {
            ScheduledTaskCollection.FindAndModify(Query.EQ("_id", id), 
                                                  SortBy.Ascending("_id"), 
                                                  Update.Set("period", (long)period.TotalMilliseconds ));
        }

        /// <summary>
        /// Sets a single field on the task with that _id, as UpdateTaskPeriod does; if no task
        /// matches, nothing changes.
        /// </summary>
        public void UpdateTaskNextScheduledTime(Guid id, DateTime nextScheduledTime)
        {
            ScheduledTaskCollection.FindAndModify(Query.EQ("_id", id), 
                                                  SortBy.Ascending("_id"),
                                                  Update.Set("nextScheduledTime", nextScheduledTime));
        }

        public void UpdateTaskEnabled(Guid id, bool enabled)
        {
            ScheduledTaskCollection.FindAndModify(Query.EQ("_id", id), 
                                                  SortBy.Ascending("_id"), 
                                                  Update.Set("enabled", enabled));
        }

        public void DeleteScheduledTask(Guid id)
        {
            // Both removes run over the same server connection; a task's runs are removed before
            // the task itself.
            using (_database.RequestStart())
            {
                this.ScheduledTaskRunCollection.Remove(Query.EQ("scheduledTaskId", id));
                this.ScheduledTaskCollection.Remove(Query.EQ("_id", id));
            }
        }

        #endregion

        #region Data Read Operations

        public Task GetTask(Guid id)
        {
            return ScheduledTaskCollection.FindOne(Query.EQ("_id", id));
        }


        public IList<Task> GetTasks()
        {
            return ScheduledTaskCollection.FindAll().ToList();
        }

        public IList<Task> GetTasksToSchedule(DateTime scanTime)
        {
            
            // A task is returned only when all five conditions hold. E.g. with a scanTime of
            // 10:00, an enabled queued task that started earlier and is next due at 09:59 is
            // returned, while one due at 10:01 or with a null next time is not.
            return ScheduledTaskCollection.Find(
                Query.And(
                    Query.EQ("queuedTask", true),
                    Query.EQ("enabled", true),
                    Query.LTE("startTime", scanTime),
                    Query.NE("nextScheduledTime", BsonNull.Value),
                    Query.LTE("nextScheduledTime", scanTime)
                )
            ).ToList();        
        }

        public IList<Task> GetTasksByQueuedTask(bool queuedTask)
        {
            return ScheduledTaskCollection.Find(Query.EQ("queuedTask", queuedTask)).ToList();
        }

        public IList<Task> GetTasksByType(int taskType)
        {
            return ScheduledTaskCollection.Find(Query.EQ("taskType", taskType)).ToList();
        }

        /// <summary>
        /// True when at least one run of the task is still InProgress.
        /// </summary>
        public bool TaskAlreadyRunning(Guid taskId)
        {
            return
                ScheduledTaskRunCollection.Find(Query.And(
                    Query.EQ("scheduledTaskId", taskId),
                    Query.EQ("status", TaskRunStatus.InProgress))).Count() > 0;
        }


        public TaskRun GetLastRunOnMachine(Guid scheduledTaskId, string node)
        {
            var recents = ScheduledTaskRunCollection.Find(Query.And(
                Query.EQ("scheduledTaskId", scheduledTaskId),
                Query.EQ("nodeName", node)
                ));

            // Sorting by timeCompleted descending and limiting to one gives the most recently
            // completed run on that node, or null when the node has none.
            return recents.SetSortOrder(SortBy.Descending("timeCompleted")).SetLimit(1).SingleOrDefault();
        }

        public TaskRun GetLastSuccessfulRun(Guid scheduledTaskId)
        {
            var recents = ScheduledTaskRunCollection.Find(Query.And(
                Query.EQ("scheduledTaskId", scheduledTaskId),
                Query.EQ("status", TaskRunStatus.Succeeded)
                ));

            return recents.SetSortOrder(SortBy.Descending("timeCompleted")).SetLimit(1).SingleOrDefault();
        }
             

        public IList<TaskRun> GetScheduledTaskRuns()
        {
            return ScheduledTaskRunCollection.FindAll().ToList();
        }

        public IList<TaskRun> GetScheduledTaskRuns(Guid scheduledTaskId)
        {
            // Newest scheduled run first.
            return ScheduledTaskRunCollection.Find(Query.EQ("scheduledTaskId", scheduledTaskId)).SetSortOrder(SortBy.Descending("timeScheduled")).ToList();
        }

        public TaskRun GetScheduledTaskRun(Guid scheduledTaskRunId)
        {
            return ScheduledTaskRunCollection.FindOne(Query.EQ("_id", scheduledTaskRunId));
        }

        public void UpdateScheduledTaskRun(TaskRun row)
        {
            // Save replaces the run document with the same _id, or inserts it when none exists.
            ScheduledTaskRunCollection.Save(row);
        }

        public void CleanupScheduledTaskRuns(DateTime deleteTaskRunsBefore)
        {
            // Delete Task runs that are complete and older than deleteAfter
            // It is also possible that the scheduled task is complete becase it was a one time
            // task and the only run of the task was already completed.
            var cleanupRuns = Query.And(
                    Query.NE("timeCompleted", BsonNull.Value),
                    Query.LT("timeCompleted", deleteTaskRunsBefore));

            // Because period is stored in milliseconds, 0 marks a task that never repeats.
            var oneTimeTasks = Query.EQ("period", 0);

            using (_database.RequestStart())
            {
                var runsInfo = ScheduledTaskRunCollection.Find(cleanupRuns);
                var oneTimeScheduledTasks = ScheduledTaskCollection.Find(oneTimeTasks);

                // A one-time task is deleted when any of its runs falls in the cleanup set. This
                // must happen before the runs are removed at the end, since that removal empties
                // the set that this check reads.
                foreach (var task in oneTimeScheduledTasks)
                {
                    if (runsInfo.Any(x => x.ScheduledTaskId == task.Id))
                    {
                        ScheduledTaskCollection.Remove(Query.EQ("_id", task.Id));
                    }
                }

                ScheduledTaskRunCollection.Remove(cleanupRuns);
            }
        }

        public int CancelPreviousRuns(Guid scheduledTaskId, Guid currentScheduledTaskRunId, DateTime previousToUtc)
        {
            // Every matched run gets the same completion time, cancelled status and explanation
            // text.
            var update = Update.Set("timeCompleted", DateTime.UtcNow);
            update = update.Set("status", TaskRunStatus.Cancelled);
            update = update.Set("statusText", "Run was cancelled because a later run started executing.");

            // Update all task runs prior to this on to be cancelled
            // Only update if not complete.
            SafeModeResult result = ScheduledTaskRunCollection.Update(
                Query.And(
                    Query.NE("_id", currentScheduledTaskRunId),
                    Query.EQ("scheduledTaskId", scheduledTaskId),
                    Query.EQ("status", TaskRunStatus.InProgress),
                    Query.LT("timeScheduled", previousToUtc)), update, UpdateFlags.Multi, SafeMode.True);
            // UpdateFlags.Multi updates every match instead of only the first; SafeMode.True waits
            // for the server's reply, which supplies this count, e.g. 2 when two stale runs were
            // still in progress.
            return (int)result.DocumentsAffected;
        }


        public SqlTaskLockResult AcquireTaskLock(Guid taskId, out SqlTaskLock taskLock)
        {
            // Throws on every call, so callers get no lock from this store.
            throw new NotSupportedException();
        }
        #endregion
    }
}

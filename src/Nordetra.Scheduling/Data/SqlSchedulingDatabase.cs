/*
 * Stores and reads scheduled tasks and their runs in a SQL Server database, and creates, checks,
 * extends or drops that database. Instance methods each open their own connection from the stored
 * connection string, call one stored procedure, map rows through getTask or getTaskRun, and
 * dispose the connection before returning. The static Create, Delete and Exists methods connect
 * without a database name so they work whether or not the target exists, while Extend reruns the
 * creation script against the named database. Every path that catches SqlException rethrows it
 * through wrap, so callers see DatabaseException or DuplicateKeyException. AcquireTaskLock instead
 * keeps a dedicated connection and transaction open and hands them to the caller inside an
 * SqlTaskLock.
 */
using Nordetra.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
namespace Nordetra.Scheduling.Data
{
    /// <summary>
    /// SQL Server implementation of ISchedulingDatabase; instances hold no open connection between
    /// calls, so one instance can serve successive calls without any setup beyond construction.
    /// </summary>
    public class SqlSchedulingDatabase : ISchedulingDatabase
    {
        /// <summary>
        /// Full connection string including the database name; every instance method builds its
        /// connection from it, and the task-lock path copies it with a shorter connect timeout.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Only stores the string; nothing is opened or validated here, so a bad string first fails
        /// on the first database call.
        /// </summary>
        internal SqlSchedulingDatabase(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Drops the database named in the connection string, throwing DatabaseException if no name
        /// is given; SQL errors are converted by wrap.
        /// </summary>
        internal static void Delete(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                if (String.IsNullOrEmpty(builder.InitialCatalog))
                {
                    throw new DatabaseException("The database name was not specified in the connection string");
                }
                // Doubling any closing bracket keeps the name valid inside the [..] quoting used
                // in the commands below, so a name like a]b becomes [a]]b].
                var database = builder.InitialCatalog.Replace("]", "]]");
                // Clearing the catalog makes the connection open on the server's default database,
                // since a session cannot drop the database it is using.
                builder.InitialCatalog = "";
                using (var connection = new SqlConnection(builder.ToString()))
                {
                    // Releases this process's pooled connections first so none of them still hold
                    // a session in the database being dropped.
                    SqlConnection.ClearAllPools();
                    connection.Open();
                    // Single-user mode with immediate rollback ends other sessions and rolls back
                    // their open work before the drop is attempted.
                    using (var command = new SqlCommand("ALTER DATABASE [" + database + "] SET Single_USER WITH ROLLBACK IMMEDIATE;", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    // The database is returned to multi-user mode before the drop, so these three
                    // statements must keep this order.
                    using (var command = new SqlCommand("ALTER DATABASE [" + database + "] SET Multi_USER WITH ROLLBACK IMMEDIATE;", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    using (var command = new SqlCommand("DROP DATABASE [" + database + "]", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Creates the named database and then runs the embedded creation script inside it; fails
        /// with DatabaseException when no database name is given.
        /// </summary>
        internal static void Create(string connectionString)
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(connectionString);
                if (String.IsNullOrEmpty(builder.InitialCatalog))
                {
                    throw new DatabaseException("The database name was not specified in the connection string");
                }
                // Same bracket escaping as Delete, so the name can be embedded in the CREATE and
                // USE statements.
                var database = builder.InitialCatalog.Replace("]", "]]");
                builder.InitialCatalog = "";
                using (var connection = new SqlConnection(builder.ToString()))
                {
                    connection.Open();
                    using (var command = new SqlCommand("CREATE DATABASE [" + database + "]", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    // Switches this connection to the new database so the script's objects are
                    // created there and not in the server's default database.
                    using (var command = new SqlCommand("USE [" + database + "]", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    executeScript(connection, Resources.CreateDatabase);
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Reports whether the named database exists on the server; unlike Create and Delete it
        /// throws InvalidOperationException for a missing name and lets SqlException propagate
        /// unwrapped.
        /// </summary>
        internal static bool Exists(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (String.IsNullOrEmpty(builder.InitialCatalog))
            {
                throw new InvalidOperationException("The database name was not specified in the connection string");
            }
            // The raw name is used here without bracket escaping because it is passed as a schema
            // restriction value, not embedded in SQL text.
            var database = builder.InitialCatalog;
            builder.InitialCatalog = "";
            using (var connection = new SqlConnection(builder.ToString()))
            {
                connection.Open();
                // The second argument restricts the Databases schema collection to the given name,
                // so the table has a row only when that database exists.
                var databasesTable = connection.GetSchema("Databases", new[] { database });
                return databasesTable.Rows.Count != 0;
            }
        }

        /// <summary>
        /// Reruns the full creation script against the database already named in the connection
        /// string, without creating the database; any SqlException reaches the caller unwrapped.
        /// </summary>
        public static void Extend(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                executeScript(connection, Resources.CreateDatabase);
            }
        }

        /// <summary>
        /// Runs a multi-batch script one batch at a time on an already open connection, because GO
        /// is a batch separator of client tools and is not understood by the server.
        /// </summary>
        private static void executeScript(SqlConnection connection, string script)
        {
            // Only a GO that touches a CRLF acts as a separator; for "A\r\nGO\r\nB" the "\r\nGO"
            // separator matches after A, giving the pieces "A" and "\r\nB".
            var commands = script.Split(new[] { "GO\r\n", "\r\nGO" }, StringSplitOptions.None);
            foreach (var command in commands)
            {
                // Splitting leaves empty or whitespace-only pieces, for example around consecutive
                // separators, and these are skipped rather than sent to the server.
                if (!String.IsNullOrWhiteSpace(command))
                {
                    using (var sqlCommand = new SqlCommand(command, connection))
                    {
                        // Each batch may run up to 600 seconds, far above the default command
                        // timeout, to allow long schema changes.
                        sqlCommand.CommandTimeout = 600;
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and disposes it through a using
        /// block.
        /// </summary>
        private SqlConnection getConnection()
        {
            var connection = new SqlConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Maps a SqlException to the exception type callers expect, passing it through
        /// Diag.Utility.HelpThrow at Error level and returning the result for the caller to throw.
        /// </summary>
        private static DatabaseException wrap(SqlException exception)
        {
            // For error 1801 the server's own message is kept as the message of the
            // DatabaseException.
            if (exception.Number == 1801)
            {
                return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error, new DatabaseException(exception.Message, exception));
            }
            // Error 2627 becomes a DuplicateKeyException, the only case with a more specific type;
            // every other number gets a generic message.
            if (exception.Number == 2627)
            {
                return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error, new DuplicateKeyException("An item with the same key already exists", exception));
            }
            return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error, new DatabaseException("An database error occured.", exception));
        }

        /// <summary>
        /// Builds a Task from the current reader row; every column outside the eight fixed ones is
        /// treated as an extension id, collected by column name.
        /// </summary>
        private Task getTask(SqlDataReader reader)
        {
            var extensions = new Dictionary<string, Guid>();
            for (int i = 0; i < reader.FieldCount; i += 1)
            {
                var columnName = reader.GetName(i);
                // The IsDBNull check sits inside the same condition, so extension columns that are
                // NULL for this row are left out of the dictionary instead of being stored.
                if (columnName != "Id" &&
                    columnName != "Enabled" &&
                    columnName != "Name" &&
                    columnName != "TaskType" &&
                    columnName != "StartTime" &&
                    columnName != "NextScheduledTime" &&
                    columnName != "Period" &&
                    columnName != "QueuedTask" &&
                    !reader.IsDBNull(i))
                {
                    // A non-null extension column of any type other than uniqueidentifier stops
                    // the mapping with a plain Exception naming the column.
                    if (reader.GetFieldType(i) != typeof(Guid))
                    {
                        throw new Exception("Extension columns in the ScheduledTask table must be of type uniqueidentifier (" + columnName + ")");
                    }
                    extensions[columnName] = reader.GetGuid(i);
                }
            }
            // Period is stored in milliseconds and converted via double so any numeric column type
            // is accepted; a stored 90000 gives a period of 1.5 minutes.
            return new Task(
                (Guid)reader["Id"],
                (bool)reader["enabled"],
                (string)reader["Name"],
                (int)reader["TaskType"],
                (DateTime)reader["StartTime"],
                (DateTime)reader["NextScheduledTime"],
                TimeSpan.FromMilliseconds(Convert.ToDouble(reader["Period"])),
                (bool)reader["QueuedTask"],
                extensions);
        }

        /// <summary>
        /// Builds a TaskRun from the current row; TimeStarted, TimeCompleted, NodeName and
        /// StatusText may be NULL and become null, while the other columns must be present.
        /// </summary>
        private TaskRun getTaskRun(SqlDataReader reader)
        {
            return new TaskRun(
                (Guid)reader["Id"],
                (Guid)reader["ScheduledTaskId"],
                (DateTime)reader["TimeScheduled"],
                reader.GetValueOrDefault<DateTime?>("TimeStarted"),
                reader.GetValueOrDefault<DateTime?>("TimeCompleted"),
                reader["NodeName"] == DBNull.Value ? null : (string)reader["NodeName"],
                (TaskRunStatus)reader["Status"],
                reader.GetValueOrDefault<string>("StatusText")
                );
        }

        /// <summary>
        /// Inserts a task through ScheduledTask_Create; Enabled and NextScheduledTime are not sent,
        /// so their initial values come from the procedure or table.
        /// </summary>
        public void CreateScheduledTask(Task create)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_Create", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.AddWithValue("@id", create.Id);
                        command.Parameters.AddWithValue("@name", create.Name);
                        command.Parameters.AddWithValue("@taskType", create.TaskType);
                        command.Parameters.AddWithValue("@startTime", create.StartTime);
                        // The period is written as whole milliseconds; the cast truncates, so a
                        // period of 1.7 ms is stored as 1.
                        command.Parameters.AddWithValue("@period", (long)create.Period.TotalMilliseconds);
                        command.Parameters.AddWithValue("@queuedTask", create.QueuedTask);
                        // Each extension id is sent as a parameter named after its key, so every
                        // key must match a parameter of ScheduledTask_Create or the call fails.
                        foreach (var extension in create.ExtensionIds)
                        {
                            command.Parameters.AddWithValue("@" + extension.Key, extension.Value);
                        }

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Changes only the period of one task, stored in whole milliseconds like
        /// CreateScheduledTask.
        /// </summary>
        public void UpdateTaskPeriod(Guid id, TimeSpan period)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_UpdatePeriod", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@period", (long)period.TotalMilliseconds);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Writes the time at which the task should next be picked up for scheduling.
        /// </summary>
        public void UpdateTaskNextScheduledTime(Guid id, DateTime nextScheduledTime)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_UpdateNextScheduledTime", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@nextScheduledTime", nextScheduledTime);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Turns a task on or off by id; the flag is read back as the Enabled column by getTask.
        /// </summary>
        public void UpdateTaskEnabled(Guid id, bool enabled)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_UpdateEnabled", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@enabled", enabled);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Removes one task by id; what happens to its runs is decided by the stored procedure.
        /// </summary>
        public void DeleteScheduledTask(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_Delete", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns the task with the given id, or null when the procedure returns no row.
        /// </summary>
        public Task GetTask(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_Get", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // The same procedure as GetTasks is used, here with the @Id parameter
                        // supplied.
                        command.Parameters.AddWithValue("@Id", id);
                        // SingleRow tells the provider only the first row is wanted, and only that
                        // row is mapped.
                        var reader = command.ExecuteReader(CommandBehavior.SingleRow);
                        if (reader.Read())
                        {
                            return getTask(reader);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        public IList<Task> GetTasks()
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_Get", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        var results = command.ExecuteReader();
                        IList<Task> tasks = new List<Task>();
                        while (results.Read())
                        {
                            tasks.Add(getTask(results));
                        }
                        return tasks;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }


        /// <summary>
        /// Returns the tasks the procedure selects for the given scan time, mapped through getTask;
        /// an empty list when none qualify.
        /// </summary>
        public IList<Task> GetTasksToSchedule(DateTime scanTime)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_GetTasksToSchedule", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@scanTime", scanTime);
                        var results = command.ExecuteReader();
                        IList<Task> tasks = new List<Task>();
                        while (results.Read())
                        {
                            tasks.Add(getTask(results));
                        }
                        return tasks;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns every task whose type matches the given integer, as a new list that may be
        /// empty.
        /// </summary>
        public IList<Task> GetTasksByType(int taskType)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_GetByType", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@taskType", taskType);
                        var results = command.ExecuteReader();
                        IList<Task> tasks = new List<Task>();
                        while (results.Read())
                        {
                            tasks.Add(getTask(results));
                        }
                        return tasks;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns tasks filtered on the QueuedTask flag by the stored procedure.
        /// </summary>
        public IList<Task> GetTasksByQueuedTask(bool queuedTask)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_GetByQueuedTask", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@queuedTask", queuedTask);

                        var results = command.ExecuteReader();
                        IList<Task> tasks = new List<Task>();
                        while (results.Read())
                        {
                            tasks.Add(getTask(results));
                        }
                        return tasks;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Inserts one run record; every nullable property is converted to DBNull, since a null
        /// parameter value would not be sent as SQL NULL.
        /// </summary>
        public void CreateScheduledTaskRun(TaskRun row)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_Create", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@id", row.Id);
                        command.Parameters.AddWithValue("@scheduledTaskId", row.ScheduledTaskId);
                        command.Parameters.AddWithValue("@timeScheduled", row.TimeScheduled);
                        //we store an internal directive of TimeStarted as null until something has started running
                        command.Parameters.AddWithValue("@timeStarted", (object)row.TimeStarted ?? DBNull.Value);
                        command.Parameters.AddWithValue("@timeCompleted", (object)row.TimeCompleted ?? DBNull.Value);
                        command.Parameters.AddWithValue("@nodeName", (object)row.NodeName ?? DBNull.Value);
                        // Status is passed as the enum value itself, and getTaskRun casts the
                        // stored column straight back to TaskRunStatus.
                        command.Parameters.AddWithValue("@status", row.Status);
                        command.Parameters.AddWithValue("@statusText", (object)row.StatusText ?? DBNull.Value);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Updates the mutable fields of an existing run by id; ScheduledTaskId and TimeScheduled
        /// are not sent, so they cannot be changed here.
        /// </summary>
        public void UpdateScheduledTaskRun(TaskRun row)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_Update", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@id", row.Id);
                        command.Parameters.AddWithValue("@timeCompleted", (object)row.TimeCompleted ?? DBNull.Value);
                        command.Parameters.AddWithValue("@timeStarted", (object)row.TimeStarted ?? DBNull.Value);
                        command.Parameters.AddWithValue("@nodeName", (object)row.NodeName ?? DBNull.Value);
                        command.Parameters.AddWithValue("@status", row.Status);
                        command.Parameters.AddWithValue("@statusText", (object)row.StatusText ?? DBNull.Value);

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Deletes one run record by its id.
        /// </summary>
        public void DeleteScheduledTaskRun(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_Delete", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Asks ScheduledTaskRun_CancelPrevious to cancel earlier runs of a task other than the
        /// current one, before the given UTC time, and returns the row count ExecuteNonQuery
        /// reports.
        /// </summary>
        public int CancelPreviousRuns(Guid scheduledTaskId, Guid currentScheduledTaskRunId, DateTime previousToUtc)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_CancelPrevious", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@scheduledTaskId", scheduledTaskId);
                        command.Parameters.AddWithValue("@currentScheduledTaskRunId", currentScheduledTaskRunId);
                        command.Parameters.AddWithValue("@previousToUtc", previousToUtc);

                        return command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns the last run of a task for the given node name as chosen by the procedure, or
        /// null when there is none.
        /// </summary>
        public TaskRun GetLastRunOnMachine(Guid scheduledTaskId, string node)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_GetLast", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@scheduledTaskId", scheduledTaskId);
                        command.Parameters.AddWithValue("@node", node);

                        var results = command.ExecuteReader();
                        if (results.Read())
                        {
                            return getTaskRun(results);
                        }
                        return null;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns the most recent successful run of a task, or null when the procedure returns no
        /// row.
        /// </summary>
        public TaskRun GetLastSuccessfulRun(Guid scheduledTaskId)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_GetLastSuccessful", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@scheduledTaskId", scheduledTaskId);

                        var results = command.ExecuteReader();
                        if (results.Read())
                        {
                            return getTaskRun(results);
                        }
                        return null;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Looks up a single run by its own id; null when not found.
        /// </summary>
        public TaskRun GetScheduledTaskRun(Guid scheduledTaskRunId)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_Get", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@scheduledTaskRunId", scheduledTaskRunId);
                        var results = command.ExecuteReader();
                        if (results.Read())
                        {
                            return getTaskRun(results);
                        }
                        return null;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists all runs of one task as a new list, empty when the task has none.
        /// </summary>
        public IList<TaskRun> GetScheduledTaskRuns(Guid scheduledTaskId)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_GetByTaskId", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@scheduledTaskId", scheduledTaskId);
                        var results = command.ExecuteReader();
                        IList<TaskRun> rows = new List<TaskRun>();
                        while (results.Read())
                        {
                            rows.Add(getTaskRun(results));
                        }
                        return rows;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists the runs returned by ScheduledTaskRuns_List with no filter parameters.
        /// </summary>
        public IList<TaskRun> GetScheduledTaskRuns()
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRuns_List", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        var results = command.ExecuteReader();
                        var tasks = new List<TaskRun>();
                        while (results.Read())
                        {
                            tasks.Add(getTaskRun(results));
                        }
                        return tasks;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Deletes runs older than the given time; the five-minute command timeout allows large
        /// deletions that would exceed the default timeout.
        /// </summary>
        public void CleanupScheduledTaskRuns(DateTime deleteTaskRunsBefore)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTaskRun_Cleanup", connection))
                    {
                        command.CommandTimeout = (int)TimeSpan.FromMinutes(5).TotalSeconds;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@deleteTaskRunsBefore", deleteTaskRunsBefore);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns true when ScheduledTask_IsRunning yields a count above zero; the scalar is cast
        /// to int, so the procedure must return an integer.
        /// </summary>
        public bool TaskAlreadyRunning(Guid taskId)
        {
            try
            {
                using (var connection = getConnection())
                {
                    using (var command = new SqlCommand("ScheduledTask_IsRunning", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@Id", taskId);
                        return (int)command.ExecuteScalar() > 0;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Opens a separate connection for task locks with a 2-second connect timeout, so a lock
        /// attempt fails fast when SQL Server is unreachable.
        /// </summary>
        private SqlConnection getTaskLockConnection(){
            var connString = new SqlConnectionStringBuilder(_connectionString){ ConnectTimeout = 2 };
            var conn = new SqlConnection(connString.ToString());//a new connection needs to be opened and kept. do not pull from the pool

            try
            {
                conn.Open();
            }
            catch (Exception e) when (e is InvalidOperationException || e is SqlException)
            {
                Diag.Utility.Trace(TraceEventType.Verbose, (int)Diag.TraceIds.ConnectionFailedTaskLock, e, null, "Failed to open connection to SQL");
                return null;
            }
            return conn;
        }

        /// <summary>
        /// Tries to take an application lock for one task; on Success the out parameter holds an
        /// SqlTaskLock that owns the open connection and transaction, and the caller must dispose
        /// it to release the lock.
        /// </summary>
        public SqlTaskLockResult AcquireTaskLock(Guid taskId, out SqlTaskLock taskLock)
        {
            // The out value stays null on every path except success, and the finally block relies
            // on that to decide whether to close the connection.
            taskLock = null;
            SqlConnection connection = null;
            try
            {
                connection = getTaskLockConnection();
                    if (connection == null)
                    {
                        return SqlTaskLockResult.FailedToConnectToSql;
                    }
                // The lock is requested inside this transaction, so the lock stays held only as
                // long as the transaction stays open.
                var transaction = connection.BeginTransaction();
                // The lock name is derived from the task id, so two callers asking for the same
                // task compete for the same resource.
                var tempTaskLock = new SqlTaskLock(connection, transaction, String.Format("TaskId-{0}", taskId));
                
                using (var command = new SqlCommand("ScheduledTask_AquireAppLock", connection, tempTaskLock.Transaction))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@Resource", tempTaskLock.LockName);

                    // Getting a DBNull return value here likely indicates a failure inside of SP_GetAppLock
                    // Ensure you are running the latest database scripts
                    var lockResult = (int)command.ExecuteScalar();
                    // A result of 0 or 1 from the procedure counts as the lock being taken; any
                    // other value is treated as not acquired.
                    if (lockResult == 0 || lockResult == 1)
                    {
                        taskLock = tempTaskLock;
                        return SqlTaskLockResult.Success;
                    }
                    else
                    {
                        // Failure to get the lock is traced as Information with the returned code,
                        // then the temporary lock object is disposed before reporting
                        // FailedToAcquireLock.
                        Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.CouldNotGetAppLockForTask, taskId, null, "ScheduledTask_AquireAppLock returned {0} for task {1}", lockResult, taskId);
                        tempTaskLock.Dispose();
                        return SqlTaskLockResult.FailedToAcquireLock;
                        
                    }
                }
            }
            catch (SqlException exception)
            {
                // A SqlException from starting the transaction or running the procedure is
                // converted by wrap, while the finally block still runs and closes the connection.
                throw wrap(exception);
            }
            finally
            {
                // Runs on every exit path, including exceptions; the connection is disposed unless
                // it now belongs to the returned lock.
                if (taskLock == null && connection != null)
                {
                    // No lock was handed out: closing the connection rolls back its transaction.
                    connection.Dispose();
                }
            }
        }
    }
}

namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Data.SqlClient;
  using Nordetra.Data;
  using Nordetra.Scheduling.Data;
  using Xunit;
  using Task = Nordetra.Scheduling.Data.Task;

  public class SqlSchedulingDatabaseTests
  {
    [Fact]
    public void DatabaseIsCreatedExtendedAndDeleted()
    {
      var created = Backends.SqlConnectionString("created" + Guid.NewGuid().ToString("N"));
      Assert.False(SchedulingDatabaseFactory.Exists(created));
      SchedulingDatabaseFactory.CreateDb(created);
      Assert.True(SchedulingDatabaseFactory.Exists(created));
      Assert.Throws<DatabaseException>(() => SchedulingDatabaseFactory.CreateDb(created));
      SchedulingDatabaseFactory.Delete(created);
      Assert.False(SchedulingDatabaseFactory.Exists(created));

      // A connection string without a database name is refused, not taken for a database named ''.
      var noName = new SqlConnectionStringBuilder(created);
      noName.Remove("Initial Catalog");
      Assert.Throws<InvalidOperationException>(() => SchedulingDatabaseFactory.Exists(noName.ToString()));
      Assert.Contains("not specified", Assert.Throws<DatabaseException>(() => SchedulingDatabaseFactory.CreateDb(noName.ToString())).Message);
      Assert.Contains("not specified", Assert.Throws<DatabaseException>(() => SchedulingDatabaseFactory.Delete(noName.ToString())).Message);

      var name = "extended" + Guid.NewGuid().ToString("N");
      using (var connection = new SqlConnection(Backends.SqlConnectionString("master")))
      {
        connection.Open();
        new SqlCommand("CREATE DATABASE [" + name + "]", connection).ExecuteNonQuery();
      }
      var extended = Backends.SqlConnectionString(name);

      // Without the schema the lock procedure fails, each time: a failure keeps no connection of a pool of one.
      var withoutSchema = SchedulingDatabaseFactory.Create(extended + ";Max Pool Size=1");
      for (var attempt = 0; attempt < 2; attempt++)
      {
        Assert.Throws<DatabaseException>(() => withoutSchema.AcquireTaskLock(Guid.NewGuid(), out _));
      }

      SchedulingDatabaseFactory.Extend(extended);
      var task = new Task(Guid.NewGuid(), "task", 1, DateTime.UtcNow, TimeSpan.Zero, true);
      var database = SchedulingDatabaseFactory.Create(extended);
      database.CreateScheduledTask(task);
      Assert.Equal("task", database.GetTask(task.Id).Name);
      Assert.Throws<DuplicateKeyException>(() => database.CreateScheduledTask(task));
    }

    [Fact]
    public void TaskLockIsHeldByOneTakerUntilDisposed()
    {
      var database = SchedulingDatabaseFactory.Create(Backends.NewDatabase("sqlserver"));
      var taskId = Guid.NewGuid();
      SqlTaskLock first, second, third;

      Assert.Equal(SqlTaskLockResult.Success, database.AcquireTaskLock(taskId, out first));
      Assert.Equal(SqlTaskLockResult.FailedToAcquireLock, database.AcquireTaskLock(taskId, out second));
      Assert.Null(second);
      Assert.Equal(SqlTaskLockResult.Success, database.AcquireTaskLock(Guid.NewGuid(), out third));
      third.Dispose();
      first.Dispose();
      Assert.Equal(SqlTaskLockResult.Success, database.AcquireTaskLock(taskId, out second));
      second.Dispose();

      var unreachable = SchedulingDatabaseFactory.Create(Backends.UnreachableSqlConnectionString());
      Assert.Equal(SqlTaskLockResult.FailedToConnectToSql, unreachable.AcquireTaskLock(taskId, out first));
      Assert.Null(first);
    }
  }
}

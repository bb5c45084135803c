namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Diagnostics;
  using System.Threading;
  using Nordetra.Scheduling.Data;
  using SqlServerStandIn;
  using Xunit;

  /// <summary>Makes a fresh scheduling database for each test, on each backend.</summary>
  public static class Backends
  {
    /// <summary>The SQL Server stand-in, on a free port of 127.0.0.1.</summary>
    private static readonly Lazy<TdsServer> SqlServer = new Lazy<TdsServer>(() => new TdsServer(0));

    public static TheoryData<string> All
    {
      get { return new TheoryData<string> { "mongodb", "sqlserver" }; }
    }

    public static string SqlConnectionString(string database)
    {
      return "Data Source=127.0.0.1," + SqlServer.Value.Port + ";Initial Catalog=" + database + ";User ID=sa;Password=unused;Encrypt=False";
    }

    /// <summary>A SQL Server connection string to a port of 127.0.0.1 where nothing listens any more.</summary>
    public static string UnreachableSqlConnectionString()
    {
      int port;
      using (var stopped = new TdsServer(0))
      {
        port = stopped.Port;
      }
      return "Data Source=127.0.0.1," + port + ";Initial Catalog=unreachable;User ID=sa;Password=unused;Encrypt=False";
    }

    public static string NewDatabase(string backend)
    {
      var name = "test" + Guid.NewGuid().ToString("N");
      var connectionString = backend == "mongodb" ? "mongodb://localhost/" + name : SqlConnectionString(name);
      SchedulingDatabaseFactory.CreateDb(connectionString);
      return connectionString;
    }

    public static void WaitUntil(Func<bool> condition)
    {
      var watch = Stopwatch.StartNew();
      while (!condition())
      {
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out waiting");
        Thread.Sleep(20);
      }
    }
  }
}

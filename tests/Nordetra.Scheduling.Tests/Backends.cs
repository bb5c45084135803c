namespace Nordetra.Scheduling.Tests
{
  using System;
  using System.Diagnostics;
  using System.Threading;
  using Nordetra.Scheduling.Data;
  using Xunit;

  /// <summary>Makes a fresh scheduling database for each test, on each backend.</summary>
  public static class Backends
  {
    public static TheoryData<string> All
    {
      get { return new TheoryData<string> { "mongodb" }; }
    }

    public static string NewDatabase(string backend)
    {
      var name = "test" + Guid.NewGuid().ToString("N");
      var connectionString = "mongodb://localhost/" + name;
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

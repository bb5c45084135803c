// Stand-in for SQL Server: runs the TDS listener on 127.0.0.1 until stopped.
// Usage: dotnet run --project stubs/SqlServer -- <port>
namespace SqlServerStandIn
{
  using System;
  using System.Threading;

  public static class Program
  {
    public static void Main(string[] args)
    {
      using (var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433))
      {
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
        Thread.Sleep(Timeout.Infinite);
      }
    }
  }
}

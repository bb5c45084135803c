// Stand-in for SQL Server: keeps its databases, each an in-memory SQLite database, with the procedures created in
// them, and runs T-SQL batches and procedure bodies on SQLite. It holds no procedure logic of its own: that comes
// from the scripts that the clients send. Only the T-SQL that Nordetra.Scheduling sends is understood.
namespace SqlServerStandIn
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Text.RegularExpressions;
  using Microsoft.Data.Sqlite;

  public enum ColumnType { Int, BigInt, Bit, Guid, DateTime, NVarChar }

  public class Column
  {
    public string Name;
    public ColumnType Type;
  }

  public class Result
  {
    public List<Column> Columns;
    public List<object[]> Rows = new List<object[]>();
    public long Count = -1;
  }

  public class SqlError : Exception
  {
    public int Number { get; private set; }

    public SqlError(int number, string message)
      : base(message)
    {
      Number = number;
    }
  }

  public class Session
  {
    internal string LoginDatabase;
    internal string Database;
    internal byte[] Transaction;
    internal readonly List<string> Locks = new List<string>();
  }

  public class SqlEngine
  {
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string Name = @"(\[(?:[^\]]|\]\])*\]|\w+)";
    private const string Literal = @"(@\w+|NULL|N?'(?:[^']|'')*'|-?\d+)";
    private static readonly Regex DatabaseCommand = new Regex(@"^(CREATE|DROP|ALTER)\s+DATABASE\s+" + Name, Options);
    private static readonly Regex Use = new Regex(@"^USE\s+" + Name, Options);
    private static readonly Regex CreateProcedure = new Regex(@"^CREATE\s+PROC(?:EDURE)?\s+([\w\.\[\]]+)(.*?)\bAS\b(.*)$", Options);
    private static readonly Regex ProcedureParameter = new Regex(@"(@\w+)\s+\w+(?:\s*\([^)]*\))?(?:\s*=\s*" + Literal + ")?", Options);
    private static readonly Regex Declare = new Regex(@"^DECLARE\s+(@\w+)\s+\w+", Options);
    private static readonly Regex ExecAppLock = new Regex(@"^EXEC(?:UTE)?\s+(@\w+)\s*=\s*sp_getapplock\s+(.*)$", Options);
    private static readonly Regex NamedArgument = new Regex(@"(@\w+)\s*=\s*" + Literal, Options);
    private static readonly Regex Variable = new Regex(@"@\w+");
    private static readonly Regex MaxLength = new Regex(@"\(\s*max\s*\)", RegexOptions.IgnoreCase);
    private static readonly Regex Changes = new Regex(@"^(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);

    private class Database
    {
      public string Name;
      public int Id;
      public DateTime Created;
      public SqliteConnection Connection;
      public Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
    }

    private class Procedure
    {
      public List<KeyValuePair<string, string>> Parameters;
      public string Body;
    }

    private readonly object _sync = new object();
    private readonly Dictionary<string, Database> _databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _locks = new Dictionary<string, Session>();
    private int _lastDatabaseId;
    private long _lastTransaction;

    public SqlEngine()
    {
      createDatabase("master");
    }

    public void Login(Session session, string database)
    {
      lock (_sync)
      {
        Database found;
        if (!_databases.TryGetValue(database, out found))
        {
          throw new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
        }
        session.LoginDatabase = session.Database = found.Name;
      }
    }

    public void ExecuteBatch(Session session, string sql, IDictionary<string, object> parameters, List<Result> results)
    {
      lock (_sync)
      {
        sql = sql.Trim();
        Match match;
        // Any batch that mentions sysdatabases gets the database list, filtered only by an @Name
        // parameter, and the rest of its text is not run, unlike SQL Server.
        if (sql.IndexOf("sysdatabases", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          object name;
          parameters.TryGetValue("@Name", out name);
          results.Add(databaseList(name as string));
        }
        else if ((match = DatabaseCommand.Match(sql)).Success)
        {
          databaseCommand(match.Groups[1].Value.ToUpperInvariant(), unbracket(match.Groups[2].Value));
        }
        else if ((match = Use.Match(sql)).Success)
        {
          session.Database = find(unbracket(match.Groups[1].Value)).Name;
        }
        else if ((match = CreateProcedure.Match(sql)).Success)
        {
          var name = unbracket(match.Groups[1].Value.Split('.').Last());
          var database = find(session.Database);
          if (database.Procedures.ContainsKey(name))
          {
            throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
          }
          database.Procedures[name] = new Procedure
          {
            Parameters = ProcedureParameter.Matches(match.Groups[2].Value)
              .Select(p => new KeyValuePair<string, string>(p.Groups[1].Value, p.Groups[2].Success ? p.Groups[2].Value : null)).ToList(),
            Body = match.Groups[3].Value,
          };
        }
        else
        {
          run(session, find(session.Database), sql, new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase), results);
        }
      }
    }

    public void ExecuteProcedure(Session session, string name, IList<KeyValuePair<string, object>> parameters, List<Result> results)
    {
      lock (_sync)
      {
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
          // The second argument, sp_executesql's parameter declarations, is skipped unread. Values
          // therefore keep their .NET types, and none is checked against a declaration as SQL
          // Server does.
          ExecuteBatch(session, (string)parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value), results);
          return;
        }

        var database = find(session.Database);
        Procedure procedure;
        if (!database.Procedures.TryGetValue(name, out procedure))
        {
          throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        }

        var given = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in procedure.Parameters)
        {
          object value;
          if (given.TryGetValue(parameter.Key, out value))
          {
            variables[parameter.Key] = value;
          }
          else if (parameter.Value != null)
          {
            variables[parameter.Key] = literal(parameter.Value, variables);
          }
          else
          {
            throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + parameter.Key + "', which was not supplied.");
          }
        }
        run(session, database, procedure.Body, variables, results);
      }
    }

    /// <summary>
    /// No SQLite transaction is opened here, so ending the transaction on rollback undoes nothing,
    /// whereas SQL Server discards the work. The descriptor handed back is only a counter's bytes.
    /// </summary>
    public byte[] BeginTransaction(Session session)
    {
      lock (_sync)
      {
        session.Transaction = BitConverter.GetBytes(++_lastTransaction);
        return session.Transaction;
      }
    }

    /// <summary>Ends the session's transaction, on commit or rollback, and releases the application locks it owns.</summary>
    public byte[] EndTransaction(Session session)
    {
      lock (_sync)
      {
        foreach (var key in session.Locks)
        {
          _locks.Remove(key);
        }
        session.Locks.Clear();
        var transaction = session.Transaction;
        session.Transaction = null;
        return transaction;
      }
    }

    /// <summary>A pooled connection is reset: its transaction ends and it is back in its login database.</summary>
    public void Reset(Session session)
    {
      lock (_sync)
      {
        EndTransaction(session);
        session.Database = session.LoginDatabase;
      }
    }

    private Database find(string name)
    {
      Database database;
      if (name == null || !_databases.TryGetValue(name, out database))
      {
        throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
      }
      return database;
    }

    private void createDatabase(string name)
    {
      var connection = new SqliteConnection("Data Source=:memory:");
      connection.Open();
      connection.CreateFunction("GETUTCDATE", () => DateTime.UtcNow);
      _databases[name] = new Database { Name = name, Id = ++_lastDatabaseId, Created = DateTime.Now, Connection = connection };
    }

    /// <summary>
    /// ALTER DATABASE on a database that exists changes nothing here, whereas SQL Server applies
    /// the options the statement names.
    /// </summary>
    private void databaseCommand(string verb, string name)
    {
      var exists = _databases.ContainsKey(name);
      if (verb == "CREATE")
      {
        if (exists)
        {
          throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
        }
        createDatabase(name);
      }
      else if (!exists)
      {
        throw new SqlError(verb == "DROP" ? 3701 : 5011, "Cannot " + verb.ToLowerInvariant() + " the database '" + name + "', because it does not exist.");
      }
      else if (verb == "DROP")
      {
        _databases[name].Connection.Dispose();
        _databases.Remove(name);
      }
    }

    private Result databaseList(string name)
    {
      var result = new Result
      {
        Columns = new List<Column>
        {
          new Column { Name = "database_name", Type = ColumnType.NVarChar },
          new Column { Name = "dbid", Type = ColumnType.Int },
          new Column { Name = "create_date", Type = ColumnType.DateTime },
        },
      };
      foreach (var database in _databases.Values.Where(d => name == null || d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
      {
        result.Rows.Add(new object[] { database.Name, database.Id, database.Created });
      }
      result.Count = result.Rows.Count;
      return result;
    }

    private void run(Session session, Database database, string text, Dictionary<string, object> variables, List<Result> results)
    {
      foreach (var statement in statements(text))
      {
        Match match;
        if ((match = Declare.Match(statement)).Success)
        {
          variables[match.Groups[1].Value] = null;
        }
        else if ((match = ExecAppLock.Match(statement)).Success)
        {
          var arguments = NamedArgument.Matches(match.Groups[2].Value).ToDictionary(a => a.Groups[1].Value, a => literal(a.Groups[2].Value, variables), StringComparer.OrdinalIgnoreCase);
          variables[match.Groups[1].Value] = getAppLock(session, database, (string)arguments["@Resource"]);
        }
        else
        {
          results.Add(sqlite(database, statement, variables));
        }
      }
    }

    /// <summary>An exclusive lock owned by the session's transaction, taken without waiting: 0 when granted, -1 when another owner holds it.</summary>
    private int getAppLock(Session session, Database database, string resource)
    {
      // @LockMode, @LockOwner and @LockTimeout are ignored, so a shared or session-owned request
      // is treated like an exclusive transaction lock. A holder asking again gets 0 without a
      // count, whereas SQL Server needs one release for each grant.
      var key = database.Name + "\0" + resource;
      Session owner;
      if (_locks.TryGetValue(key, out owner))
      {
        return owner == session ? 0 : -1;
      }
      _locks[key] = session;
      session.Locks.Add(key);
      return 0;
    }

    private static Result sqlite(Database database, string statement, Dictionary<string, object> variables)
    {
      using (var command = database.Connection.CreateCommand())
      {
        // Apart from dropping (max), the T-SQL goes to SQLite unchanged. Syntax that SQLite lacks
        // therefore fails here with error 50000 instead of running as it would on SQL Server.
        command.CommandText = MaxLength.Replace(statement, "");
        foreach (var name in Variable.Matches(statement).Select(m => m.Value).Distinct())
        {
          object value;
          if (!variables.TryGetValue(name, out value))
          {
            throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
          }
          command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        try
        {
          using (var reader = command.ExecuteReader())
          {
            var result = new Result();
            if (reader.FieldCount == 0)
            {
              result.Count = Changes.IsMatch(statement) ? reader.RecordsAffected : -1;
              return result;
            }

            string[] typeNames = null;
            var rows = new List<object[]>();
            while (reader.Read())
            {
              typeNames = typeNames ?? Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
              var row = new object[reader.FieldCount];
              reader.GetValues(row);
              rows.Add(row);
            }
            typeNames = typeNames ?? Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();

            result.Columns = Enumerable.Range(0, reader.FieldCount)
              .Select(i => new Column { Name = reader.GetName(i), Type = columnType(typeNames[i], rows.Select(row => row[i])) }).ToList();
            result.Rows = rows.Select(row => row.Select((value, i) => convert(value, result.Columns[i].Type)).ToArray()).ToList();
            result.Count = rows.Count;
            return result;
          }
        }
        catch (SqliteException exception)
        {
          // SQLite's primary-key (1555) and unique (2067) failures both become 2627 here, whereas
          // SQL Server raises 2601 when the duplicate breaks a unique index rather than a
          // constraint.
          var duplicate = exception.SqliteExtendedErrorCode == 1555 || exception.SqliteExtendedErrorCode == 2067;
          throw new SqlError(duplicate ? 2627 : 50000, exception.Message);
        }
      }
    }

    /// <summary>Types a result column from its declared type; an integer expression such as COUNT(*) is an int where its values fit.</summary>
    private static ColumnType columnType(string declared, IEnumerable<object> values)
    {
      var type = declared.ToLowerInvariant();
      if (type.Contains("uniqueidentifier")) return ColumnType.Guid;
      if (type.Contains("datetime")) return ColumnType.DateTime;
      if (type == "bit") return ColumnType.Bit;
      if (type == "bigint") return ColumnType.BigInt;
      if (type == "int") return ColumnType.Int;
      if (type == "integer") return values.All(v => v is DBNull || (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ColumnType.Int : ColumnType.BigInt;
      return ColumnType.NVarChar;
    }

    private static object convert(object value, ColumnType type)
    {
      if (value is DBNull) return null;
      switch (type)
      {
        case ColumnType.Guid: return value is byte[] ? new Guid((byte[])value) : Guid.Parse((string)value);
        case ColumnType.DateTime: return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
        case ColumnType.Bit: return Convert.ToInt64(value) != 0;
        case ColumnType.BigInt: return Convert.ToInt64(value);
        case ColumnType.Int: return Convert.ToInt32(value);
        default: return Convert.ToString(value, CultureInfo.InvariantCulture);
      }
    }

    private static object literal(string text, Dictionary<string, object> variables)
    {
      if (text.StartsWith("@")) return variables[text];
      if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
      if (text.EndsWith("'")) return text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'");
      return long.Parse(text, CultureInfo.InvariantCulture);
    }

    private static string unbracket(string name)
    {
      return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
    }

    /// <summary>Splits T-SQL on the semicolons that stand outside string literals.</summary>
    private static IEnumerable<string> statements(string text)
    {
      var start = 0;
      var quoted = false;
      // Statements are split only on semicolons, so T-SQL statements separated by line breaks
      // alone reach SQLite as one command, whereas SQL Server needs no semicolons.
      for (var i = 0; i <= text.Length; i++)
      {
        if (i < text.Length && text[i] == '\'')
        {
          quoted = !quoted;
        }
        else if (i == text.Length || text[i] == ';' && !quoted)
        {
          var statement = text.Substring(start, i - start).Trim();
          if (statement.Length != 0) yield return statement;
          start = i + 1;
        }
      }
    }
  }
}

// Stand-in for the legacy MongoDB 1.x C# driver and a MongoDB server: documents are kept in memory for the life
// of the process, per server, database and collection. Only the members Nordetra.Scheduling calls.
namespace MongoDB.Driver
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using MongoDB.Bson;
  using MongoDB.Bson.Serialization;

  public class MongoUrlBuilder
  {
    public string Server { get; private set; }
    public string DatabaseName { get; set; }

    /// <param name="url">mongodb://host[:port][/database][?options]</param>
    public MongoUrlBuilder(string url)
    {
      // The scheme is cut off by length without being checked, and credentials, several hosts and
      // options are not parsed. The driver's builder parses them and rejects a malformed URL.
      var rest = url.Substring("mongodb://".Length).Split('?')[0];
      var slash = rest.IndexOf('/');
      Server = slash < 0 ? rest : rest.Substring(0, slash);
      DatabaseName = slash < 0 ? "" : rest.Substring(slash + 1);
    }

    public override string ToString()
    {
      return "mongodb://" + Server + "/" + DatabaseName;
    }
  }

  public class MongoServer
  {
    private static readonly Dictionary<string, MongoServer> _servers = new Dictionary<string, MongoServer>();

    internal readonly object Sync = new object();
    private readonly Dictionary<string, MongoDatabase> _databases = new Dictionary<string, MongoDatabase>();

    public static MongoServer Create(string url)
    {
      var server = new MongoUrlBuilder(url).Server;
      lock (_servers)
      {
        if (!_servers.ContainsKey(server))
        {
          _servers[server] = new MongoServer();
        }
        return _servers[server];
      }
    }

    /// <summary>
    /// Does nothing here, whereas the driver's Connect opens a connection to the server and throws
    /// when none can be made.
    /// </summary>
    public void Connect()
    {
    }

    public MongoDatabase GetDatabase(string name)
    {
      lock (Sync)
      {
        if (!_databases.ContainsKey(name))
        {
          _databases[name] = new MongoDatabase(this);
        }
        return _databases[name];
      }
    }

    public void DropDatabase(string name)
    {
      lock (Sync)
      {
        MongoDatabase database;
        if (_databases.TryGetValue(name, out database))
        {
          database.Collections.Clear();
        }
      }
    }

    public bool DatabaseExists(string name)
    {
      lock (Sync)
      {
        MongoDatabase database;
        return _databases.TryGetValue(name, out database) && database.Collections.Values.Any(documents => documents.Count != 0);
      }
    }
  }

  public class MongoDatabase
  {
    internal readonly MongoServer Server;
    internal readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();

    internal MongoDatabase(MongoServer server)
    {
      Server = server;
    }

    public MongoCollection<T> GetCollection<T>(string name)
    {
      return new MongoCollection<T>(this, name);
    }

    public IDisposable RequestStart()
    {
      // The returned request does nothing on dispose, whereas the driver's RequestStart binds one
      // connection to the calling thread until the request is disposed.
      return new Request();
    }

    private class Request : IDisposable
    {
      public void Dispose()
      {
      }
    }
  }

  public enum UpdateFlags
  {
    None,
    Multi,
  }

  public class SafeMode
  {
    public static readonly SafeMode True = new SafeMode();
  }

  public class SafeModeResult
  {
    public long DocumentsAffected { get; internal set; }
  }

  public class MongoCollection<T>
  {
    private readonly MongoDatabase _database;
    private readonly string _name;

    internal MongoCollection(MongoDatabase database, string name)
    {
      _database = database;
      _name = name;
    }

    private List<BsonDocument> documents
    {
      get
      {
        if (!_database.Collections.ContainsKey(_name))
        {
          _database.Collections[_name] = new List<BsonDocument>();
        }
        return _database.Collections[_name];
      }
    }

    private object sync { get { return _database.Server.Sync; } }

    internal List<BsonDocument> Matching(IMongoQuery query)
    {
      lock (sync)
      {
        return documents.Where(document => query == null || query.Matches(document)).Select(document => document.Clone()).ToList();
      }
    }

    public void Insert(T document)
    {
      lock (sync)
      {
        documents.Add(BsonSerializer.ToDocument(typeof(T), document));
      }
    }

    public void Save(T document)
    {
      var saved = BsonSerializer.ToDocument(typeof(T), document);
      lock (sync)
      {
        var index = documents.FindIndex(Builders.Query.EQ("_id", saved["_id"]).Matches);
        if (index < 0) documents.Add(saved); else documents[index] = saved;
      }
    }

    public void Remove(IMongoQuery query)
    {
      lock (sync)
      {
        documents.RemoveAll(query.Matches);
      }
    }

    public T FindOne(IMongoQuery query)
    {
      return Find(query).FirstOrDefault();
    }

    public MongoCursor<T> Find(IMongoQuery query)
    {
      return new MongoCursor<T>(this, query);
    }

    public MongoCursor<T> FindAll()
    {
      return new MongoCursor<T>(this, null);
    }

    /// <summary>
    /// Returns nothing here, whereas the driver's method returns a FindAndModifyResult carrying the
    /// document.
    /// </summary>
    public void FindAndModify(IMongoQuery query, IMongoSortBy sortBy, IMongoUpdate update)
    {
      lock (sync)
      {
        var document = sortBy.Sort(documents.Where(query.Matches)).FirstOrDefault();
        if (document != null)
        {
          update.Apply(document);
        }
      }
    }

    /// <summary>
    /// The SafeMode argument is ignored here, so no write is acknowledged or checked as the driver
    /// does with SafeMode.True; DocumentsAffected is just the number of matches.
    /// </summary>
    public SafeModeResult Update(IMongoQuery query, IMongoUpdate update, UpdateFlags flags, SafeMode safeMode)
    {
      lock (sync)
      {
        var matches = documents.Where(query.Matches).Take(flags == UpdateFlags.Multi ? int.MaxValue : 1).ToList();
        matches.ForEach(update.Apply);
        return new SafeModeResult { DocumentsAffected = matches.Count };
      }
    }
  }

  public class MongoCursor<T> : IEnumerable<T>
  {
    private readonly MongoCollection<T> _collection;
    private readonly IMongoQuery _query;
    private IMongoSortBy _sortBy;
    private int _limit;

    internal MongoCursor(MongoCollection<T> collection, IMongoQuery query)
    {
      _collection = collection;
      _query = query;
    }

    public MongoCursor<T> SetSortOrder(IMongoSortBy sortBy)
    {
      _sortBy = sortBy;
      return this;
    }

    public MongoCursor<T> SetLimit(int limit)
    {
      _limit = limit;
      return this;
    }

    public IEnumerator<T> GetEnumerator()
    {
      IEnumerable<BsonDocument> documents = _collection.Matching(_query);
      if (_sortBy != null) documents = _sortBy.Sort(documents);
      if (_limit > 0) documents = documents.Take(_limit);
      return documents.Select(document => (T)BsonSerializer.FromDocument(typeof(T), document)).ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  public interface IMongoQuery
  {
    bool Matches(BsonDocument document);
  }

  public interface IMongoUpdate
  {
    void Apply(BsonDocument document);
  }

  public interface IMongoSortBy
  {
    IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents);
  }
}

namespace MongoDB.Driver.Builders
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using MongoDB.Bson;

  public class QueryComplete : IMongoQuery
  {
    private readonly Func<BsonDocument, bool> _matches;

    internal QueryComplete(Func<BsonDocument, bool> matches)
    {
      _matches = matches;
    }

    public bool Matches(BsonDocument document)
    {
      return _matches(document);
    }
  }

  public static class Query
  {
    public static QueryComplete And(params IMongoQuery[] queries)
    {
      return new QueryComplete(document => queries.All(query => query.Matches(document)));
    }

    /// <summary>A missing field equals null, as in MongoDB.</summary>
    public static QueryComplete EQ(string name, object value)
    {
      var wanted = BsonValue.Create(value);
      return new QueryComplete(document => equal(document.GetValueOrNull(name) ?? BsonNull.Value, wanted));
    }

    public static QueryComplete NE(string name, object value)
    {
      var equals = EQ(name, value);
      return new QueryComplete(document => !equals.Matches(document));
    }

    /// <summary>A missing or null field satisfies no LT.</summary>
    public static QueryComplete LT(string name, object value)
    {
      return compare(name, value, order => order < 0);
    }

    public static QueryComplete LTE(string name, object value)
    {
      return compare(name, value, order => order <= 0);
    }

    private static QueryComplete compare(string name, object value, Func<int, bool> accept)
    {
      var bound = BsonValue.Create(value);
      return new QueryComplete(document =>
      {
        var field = document.GetValueOrNull(name);
        return field != null && field.SameTypeAs(bound) && accept(field.CompareTo(bound));
      });
    }

    private static bool equal(BsonValue a, BsonValue b)
    {
      return a.IsNull ? b.IsNull : a.SameTypeAs(b) && a.CompareTo(b) == 0;
    }
  }

  public class UpdateBuilder : IMongoUpdate
  {
    private readonly List<KeyValuePair<string, BsonValue>> _sets = new List<KeyValuePair<string, BsonValue>>();

    public UpdateBuilder Set(string name, object value)
    {
      _sets.Add(new KeyValuePair<string, BsonValue>(name, BsonValue.Create(value)));
      return this;
    }

    public void Apply(BsonDocument document)
    {
      _sets.ForEach(set => document[set.Key] = set.Value);
    }
  }

  public static class Update
  {
    public static UpdateBuilder Set(string name, object value)
    {
      return new UpdateBuilder().Set(name, value);
    }
  }

  public class SortByBuilder : IMongoSortBy
  {
    private readonly string[] _names;
    private readonly bool _descending;

    internal SortByBuilder(string[] names, bool descending)
    {
      _names = names;
      _descending = descending;
    }

    public IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents)
    {
      var list = documents.ToList();
      list.Sort((a, b) =>
      {
        foreach (var name in _names)
        {
          var order = (a.GetValueOrNull(name) ?? BsonNull.Value).CompareTo(b.GetValueOrNull(name) ?? BsonNull.Value);
          if (order != 0) return _descending ? -order : order;
        }
        return 0;
      });
      return list;
    }
  }

  public static class SortBy
  {
    public static SortByBuilder Ascending(params string[] names)
    {
      return new SortByBuilder(names, false);
    }

    public static SortByBuilder Descending(params string[] names)
    {
      return new SortByBuilder(names, true);
    }
  }
}

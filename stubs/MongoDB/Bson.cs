// Stand-in for the legacy MongoDB 1.x C# driver's BSON types: in memory, only the members Nordetra.Scheduling calls.
// Values are kept as plain .NET values (Guid, bool, string, int, long, DateTime, null).
namespace MongoDB.Bson
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using MongoDB.Bson.IO;

  public class BsonValue : IComparable<BsonValue>
  {
    internal readonly object RawValue;

    internal BsonValue(object value)
    {
      // Keeps the DateTime's full tick precision, whereas a BSON datetime holds only whole
      // milliseconds since the Unix epoch. A value read back here therefore equals the one
      // written, which after a driver round trip it need not.
      RawValue = value is DateTime time ? time.ToUniversalTime() : value;
    }

    public static BsonValue Create(object value)
    {
      if (value == null) return BsonNull.Value;
      if (value is BsonValue bsonValue) return bsonValue;
      if (value is Enum) return new BsonValue(Convert.ToInt32(value));
      return new BsonValue(value);
    }

    public Guid AsGuid { get { return (Guid)RawValue; } }
    public bool AsBoolean { get { return (bool)RawValue; } }
    public string AsString { get { return (string)RawValue; } }
    public int AsInt32 { get { return (int)RawValue; } }
    public long AsInt64 { get { return (long)RawValue; } }
    public DateTime AsDateTime { get { return (DateTime)RawValue; } }

    internal bool IsNull { get { return RawValue == null; } }
    internal bool IsNumeric { get { return RawValue is int || RawValue is long || RawValue is double; } }

    /// <summary>Orders as MongoDB does: null first, numbers by value, then other values of one type.</summary>
    public int CompareTo(BsonValue other)
    {
      if (IsNull || other.IsNull) return (IsNull ? 0 : 1) - (other.IsNull ? 0 : 1);
      if (IsNumeric && other.IsNumeric) return Convert.ToDecimal(RawValue).CompareTo(Convert.ToDecimal(other.RawValue));
      // Values of two different non-numeric types are ordered here by .NET type name, not by
      // MongoDB's fixed precedence of BSON types.
      if (RawValue.GetType() != other.RawValue.GetType()) return String.CompareOrdinal(RawValue.GetType().Name, other.RawValue.GetType().Name);
      return ((IComparable)RawValue).CompareTo(other.RawValue);
    }

    internal bool SameTypeAs(BsonValue other)
    {
      return !IsNull && !other.IsNull && (IsNumeric && other.IsNumeric || RawValue.GetType() == other.RawValue.GetType());
    }
  }

  public class BsonNull : BsonValue
  {
    public static readonly BsonNull Value = new BsonNull();

    private BsonNull() : base(null) { }
  }

  public class BsonElement
  {
    public string Name { get; private set; }
    public BsonValue Value { get; internal set; }

    internal BsonElement(string name, BsonValue value)
    {
      Name = name;
      Value = value;
    }
  }

  public class BsonDocument
  {
    private readonly List<BsonElement> _elements = new List<BsonElement>();

    public IEnumerable<BsonElement> Elements { get { return _elements; } }

    public BsonValue this[string name]
    {
      // A missing field throws InvalidOperationException from First here, whereas the driver's
      // BsonDocument indexer throws KeyNotFoundException.
      get { return _elements.First(element => element.Name == name).Value; }
      set
      {
        var element = _elements.FirstOrDefault(e => e.Name == name);
        if (element == null) _elements.Add(new BsonElement(name, value)); else element.Value = value;
      }
    }

    /// <summary>The value of the field, or null where the document has none.</summary>
    internal BsonValue GetValueOrNull(string name)
    {
      var element = _elements.FirstOrDefault(e => e.Name == name);
      return element == null ? null : element.Value;
    }

    internal BsonDocument Clone()
    {
      var copy = new BsonDocument();
      copy._elements.AddRange(_elements.Select(e => new BsonElement(e.Name, e.Value)));
      return copy;
    }

    public static BsonDocument ReadFrom(BsonReader reader)
    {
      return reader.Document.Clone();
    }

    public void WriteTo(BsonWriter writer)
    {
      writer.Document = Clone();
    }
  }
}

namespace MongoDB.Bson.IO
{
  /// <summary>Reads one stored document.</summary>
  public class BsonReader
  {
    internal BsonDocument Document;

    internal BsonReader(BsonDocument document)
    {
      Document = document;
    }
  }

  /// <summary>Takes the one document written to it.</summary>
  public class BsonWriter
  {
    internal BsonDocument Document;
  }
}

namespace MongoDB.Bson.Serialization
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using MongoDB.Bson.IO;
  using MongoDB.Bson.Serialization.Attributes;

  public interface IBsonSerializationOptions
  {
  }

  public interface IIdGenerator
  {
  }

  public interface IBsonSerializer
  {
    object Deserialize(BsonReader bsonReader, Type nominalType, IBsonSerializationOptions options);
    void Serialize(BsonWriter bsonWriter, Type nominalType, object value, IBsonSerializationOptions options);
  }

  public static class BsonSerializer
  {
    private static readonly Dictionary<Type, IBsonSerializer> _serializers = new Dictionary<Type, IBsonSerializer>();

    public static void RegisterSerializer(Type type, IBsonSerializer serializer)
    {
      lock (_serializers)
      {
        if (_serializers.ContainsKey(type))
        {
          throw new InvalidOperationException("A serializer is already registered for type " + type.FullName + ".");
        }
        _serializers[type] = serializer;
      }
    }

    private static IBsonSerializer lookup(Type type)
    {
      lock (_serializers)
      {
        IBsonSerializer serializer;
        return _serializers.TryGetValue(type, out serializer) ? serializer : null;
      }
    }

    internal static BsonDocument ToDocument(Type type, object value)
    {
      var serializer = lookup(type);
      if (serializer != null)
      {
        var writer = new BsonWriter();
        serializer.Serialize(writer, type, value, null);
        return writer.Document;
      }

      // Without a registered serializer, only properties marked BsonId or BsonElement are mapped
      // here, whereas the driver's automapping also takes unmarked public read-write properties.
      var document = new BsonDocument();
      foreach (var property in type.GetProperties())
      {
        var name = elementName(property);
        if (name != null)
        {
          document[name] = BsonValue.Create(property.GetValue(value));
        }
      }
      return document;
    }

    internal static object FromDocument(Type type, BsonDocument document)
    {
      var serializer = lookup(type);
      if (serializer != null)
      {
        return serializer.Deserialize(new BsonReader(document), type, null);
      }

      var value = RuntimeHelpers.GetUninitializedObject(type);
      foreach (var property in type.GetProperties())
      {
        var name = elementName(property);
        var element = name == null ? null : document.GetValueOrNull(name);
        if (element != null && !element.IsNull)
        {
          var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
          property.SetValue(value, propertyType.IsEnum ? Enum.ToObject(propertyType, element.RawValue) : element.RawValue);
        }
      }
      return value;
    }

    private static string elementName(PropertyInfo property)
    {
      if (property.GetCustomAttribute<BsonIdAttribute>() != null) return "_id";
      var element = property.GetCustomAttribute<BsonElementAttribute>();
      return element == null ? null : element.ElementName;
    }
  }
}

namespace MongoDB.Bson.Serialization.Attributes
{
  using System;

  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class BsonIdAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class BsonElementAttribute : Attribute
  {
    public string ElementName { get; private set; }

    public BsonElementAttribute(string elementName)
    {
      ElementName = elementName;
    }
  }
}

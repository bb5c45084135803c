namespace Nordetra.Scheduling.Data
{
  using System;
  using System.Collections.Generic;
  using MongoDB.Bson;
  using MongoDB.Bson.IO;
  using MongoDB.Bson.Serialization;

  /// <summary>
  /// Serializer for the ScheduledTaskRow class.
  /// Used when adding ScheduledTaskRow objects to a Mongo DB.
  /// </summary>
  public class ScheduledTaskRowSerializer : IBsonSerializer
  {
    /// <summary>
    /// Deserialize a Mongo Document to a ScheduledTaskRow
    /// </summary>
    /// <param name="bsonReader">Document to deserialize</param>
    /// <param name="nominalType">should be typeof(ScheduledTaskRow)</param>
    /// <param name="actualType">has no effect on this method</param>
    /// <param name="options">has no effect on this method</param>
    /// <returns>The ScheduledTaskRow object deserialized from the document</returns>
    public object Deserialize(BsonReader bsonReader, Type nominalType, Type actualType, IBsonSerializationOptions options)
    {
      // actualType is ignored, and this overload handles the call.
      return this.Deserialize(bsonReader, nominalType, options);
    }

    /// <summary>
    /// Deserialize a Mongo Document to a ScheduledTaskRow
    /// </summary>
    /// <param name="bsonReader">Document to deserialize</param>
    /// <param name="nominalType">should be typeof(ScheduledTaskRow)</param>
    /// <param name="options">has no effect on this method</param>
    /// <returns>The ScheduledTaskRow object deserialized from the document</returns>
    public object Deserialize(BsonReader bsonReader, Type nominalType, IBsonSerializationOptions options)
    {
      // Verify that the nominal type is supported.
      if (nominalType != typeof(Task))
      {
        throw new NotSupportedException(string.Format(
          "ScheduledTaskRowSerializer.Deserialize called with nominalType {0}. nominalType must be ScheduledTaskRow.",
          nominalType.Name));
      }

      // Read the document from the reader
      var doc = BsonDocument.ReadFrom(bsonReader);

      // Construct a new ScheduledTaskRow from the document values
      var scheduledTask = new Task(
        doc["_id"].AsGuid,
        doc["enabled"].AsBoolean,
        doc["name"].AsString,
        doc["taskType"].AsInt32,
        doc["startTime"].AsDateTime,
        doc["nextScheduledTime"].AsDateTime,
        TimeSpan.FromMilliseconds(doc["period"].AsInt64),
        doc["queuedTask"].AsBoolean,
        new Dictionary<string, Guid>());

      // The extra elements in the document name the Extensions
      // on the ScheduledTaskRow
      foreach (var element in doc.Elements)
      {
        // The fixed names must match those written by Serialize. "archType" is skipped on read
        // even though it is never written. Every other field is treated as an extension id.
        if (element.Name != "_id" &&
            element.Name != "enabled" &&
            element.Name != "name" &&
            element.Name != "taskType" &&
            element.Name != "startTime" &&
            element.Name != "nextScheduledTime" &&
            element.Name != "period" &&
            element.Name != "archType" &&
            element.Name != "queuedTask")
        {
          // An extra field that does not hold a Guid makes AsGuid throw, so the whole document
          // fails to load.
          scheduledTask.ExtensionIds[element.Name] = element.Value.AsGuid;
        }
      }

      return scheduledTask;
    }

    /// <summary>
    /// Retrieve the Id of a ScheduledTaskRow
    /// </summary>
    /// <param name="document">The ScheduledTaskRow with the ID requested</param>
    /// <param name="id">This method will write the ID to this parameter</param>
    /// <param name="idNominalType">This method will write the Id's type to this parameter</param>
    /// <param name="idGenerator">Returns null</param>
    /// <returns>true</returns>
    public bool GetDocumentId(object document, out object id, out Type idNominalType, out IIdGenerator idGenerator)
    {
      if (document is Task)
      {
        var scheduledTask = (Task)document;
        id = scheduledTask.Id;
        // No id generator is returned, so the driver never assigns ids. A Task must already carry
        // its Id when it is inserted.
        idNominalType = typeof(Guid);
        idGenerator = null;
        return true;
      }
      else
      {
        throw new NotSupportedException(string.Format(
          "ScheduledTaskRowSerializer.GetDocumentId called with object of type {0}. Type must be ScheduledTaskRow.",
          document.GetType().Name));
      }
    }

    /// <summary>
    /// Serialize a ScheduledTaskRow to a Mongo Document
    /// </summary>
    /// <param name="bsonWriter">Write the document to this stream</param>
    /// <param name="nominalType">Should be type ScheduledTaskRow</param>
    /// <param name="value">The object to serialize</param>
    /// <param name="options">No effect on this method</param>
    public void Serialize(BsonWriter bsonWriter, Type nominalType, object value, IBsonSerializationOptions options)
    {
      if (value is Task)
      {
        // Construct a Mongo document filled with the ScheduledTaskRow
        // values and write it to the stream.
        var doc = new BsonDocument();
        var scheduledTask = (Task)value;
        doc["_id"] = BsonValue.Create(scheduledTask.Id);
        doc["enabled"] = BsonValue.Create(scheduledTask.Enabled);
        doc["name"] = BsonValue.Create(scheduledTask.Name);
        doc["taskType"] = BsonValue.Create(scheduledTask.TaskType);
        doc["startTime"] = BsonValue.Create(scheduledTask.StartTime);
        doc["nextScheduledTime"] = BsonValue.Create(scheduledTask.NextScheduledTime);
        // The period is stored as a long number of milliseconds and read back with
        // TimeSpan.FromMilliseconds. For example, 90 seconds is stored as 90000.
        doc["period"] = BsonValue.Create((long)scheduledTask.Period.TotalMilliseconds);
        doc["queuedTask"] = BsonValue.Create(scheduledTask.QueuedTask);
        foreach (var extensionTypeName in scheduledTask.ExtensionIds.Keys)
        {
          // Extension keys become top-level fields. A key equal to a fixed field name, such as
          // "name", would overwrite that field in the same document.
          doc[extensionTypeName] = BsonValue.Create(scheduledTask.ExtensionIds[extensionTypeName]);
        }

        doc.WriteTo(bsonWriter);
      }
      else
      {
        throw new NotSupportedException(string.Format(
          "ScheduledTaskRowSerializer.Serialize called with object of type {0}. Type must be ScheduledTaskRow.",
          value.GetType().Name));
      }
    }

    /// <summary>
    /// Set the Id of a ScheduledTaskRow
    /// </summary>
    /// <param name="document">The ScheduledTaskRow to be assigned an Id</param>
    /// <param name="id">The Id to assign to the ScheduledTaskRow</param>
    public void SetDocumentId(object document, object id)
    {
      if (document is Task)
      {
        // Only Guid ids are accepted, which matches the idNominalType reported by GetDocumentId.
        if (id is Guid)
        {
          var scheduledTask = (Task)document;
          scheduledTask.Id = (Guid)id;
        }
        else
        {
          throw new NotSupportedException(string.Format(
            "ScheduledTaskRowSerializer.SetDocumentId called with id of type {0}. Type must be Guid.",
            id.GetType().Name));
        }
      }
      else
      {
        throw new NotSupportedException(string.Format(
          "ScheduledTaskRowSerializer.SetDocumentId called with object of type {0}. Type must be ScheduledTaskRow.",
          document.GetType().Name));
      }
    }
  }
}

// Stand-in for SQL Server: a small TDS listener on 127.0.0.1, no encryption, that speaks as much of the protocol
// as System.Data.SqlClient uses with Nordetra.Scheduling (pre-login, login, SQL batches, RPCs, transactions)
// and hands the T-SQL to SqlEngine.
namespace SqlServerStandIn
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;

  public class TdsServer : IDisposable
  {
    private readonly TcpListener _listener;
    private readonly SqlEngine _engine = new SqlEngine();

    /// <param name="port">The port on 127.0.0.1; 0 takes a free one.</param>
    public TdsServer(int port)
    {
      _listener = new TcpListener(IPAddress.Loopback, port);
      _listener.Start();
      new Thread(acceptClients) { IsBackground = true }.Start();
    }

    public int Port
    {
      get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
    }

    private void acceptClients()
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = _listener.AcceptTcpClient();
        }
        catch (SocketException)
        {
          return;
        }
        new Thread(new TdsSession(client, _engine).Run) { IsBackground = true }.Start();
      }
    }

    public void Dispose()
    {
      _listener.Stop();
    }
  }

  internal class TdsSession
  {
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly SqlEngine _engine;
    private readonly Session _session = new Session();
    private byte _packetId;

    public TdsSession(TcpClient client, SqlEngine engine)
    {
      _client = client;
      _stream = client.GetStream();
      _engine = engine;
    }

    public void Run()
    {
      try
      {
        byte type, status;
        byte[] message;
        while (readMessage(out type, out status, out message))
        {
          if ((status & 0x08) != 0)
          {
            _engine.Reset(_session);
          }

          var response = new BinaryWriter(new MemoryStream());
          switch (type)
          {
            case 0x12: preLogin(response); break;
            case 0x10: login(message, response); break;
            case 0x01: sqlBatch(message, response); break;
            case 0x03: rpc(message, response); break;
            case 0x0E: transaction(message, response); break;
            // An attention is only acknowledged with DONE_ATTN; nothing is cancelled, because each
            // request has been answered before the next message is read.
            case 0x06: writeDone(response, Done, DoneAttention, -1); break;
            default: throw new NotSupportedException("TDS packet type 0x" + type.ToString("X2"));
          }
          send(((MemoryStream)response.BaseStream).ToArray());
        }
      }
      catch (Exception exception) when (!(exception is IOException))
      {
        Console.Error.WriteLine("SQL Server stand-in: closing a connection: " + exception);
      }
      catch (IOException)
      {
      }
      finally
      {
        _engine.EndTransaction(_session);
        _client.Close();
      }
    }

    private bool readMessage(out byte type, out byte status, out byte[] message)
    {
      var body = new MemoryStream();
      var header = new byte[8];
      type = status = 0;
      message = null;
      do
      {
        if (!readExactly(header))
        {
          return false;
        }
        type = header[0];
        status |= header[1];
        var data = new byte[(header[2] << 8 | header[3]) - header.Length];
        if (!readExactly(data))
        {
          return false;
        }
        body.Write(data, 0, data.Length);
      }
      while ((header[1] & 0x01) == 0);
      message = body.ToArray();
      return true;
    }

    private bool readExactly(byte[] buffer)
    {
      for (int read = 0, count; read < buffer.Length; read += count)
      {
        if ((count = _stream.Read(buffer, read, buffer.Length - read)) == 0)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>Sends a reply as tabular-result packets of at most 4096 bytes.</summary>
    private void send(byte[] data)
    {
      const int room = 4096 - 8;
      var offset = 0;
      do
      {
        var size = Math.Min(room, data.Length - offset);
        var packet = new byte[size + 8];
        packet[0] = 0x04;
        packet[1] = (byte)(offset + size == data.Length ? 0x01 : 0x00);
        packet[2] = (byte)((size + 8) >> 8);
        packet[3] = (byte)(size + 8);
        packet[6] = ++_packetId;
        Buffer.BlockCopy(data, offset, packet, 8, size);
        _stream.Write(packet, 0, packet.Length);
        offset += size;
      }
      while (offset < data.Length);
    }

    /// <summary>VERSION, ENCRYPTION (not supported, so the login comes in clear), INSTOPT and MARS.</summary>
    private void preLogin(BinaryWriter w)
    {
      byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
      byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
      var offset = options.Length * 5 + 1;
      for (var i = 0; i < options.Length; i++)
      {
        w.Write(tokens[i]);
        w.Write(bigEndian((ushort)offset));
        w.Write(bigEndian((ushort)options[i].Length));
        offset += options[i].Length;
      }
      w.Write((byte)0xFF);
      foreach (var option in options)
      {
        w.Write(option);
      }
    }

    private void login(byte[] message, BinaryWriter w)
    {
      // Only the database name at offsets 68 and 70 of the LOGIN7 record is read; the user name
      // and password are ignored, so any login succeeds unless the engine's Login throws, where
      // SQL Server would check the credentials.
      int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
      var database = length == 0 ? "master" : Encoding.Unicode.GetString(message, offset, length * 2);
      try
      {
        _engine.Login(_session, database);
      }
      catch (SqlError error)
      {
        writeError(w, error);
        writeDone(w, Done, DoneError, -1);
        return;
      }

      writeEnvChange(w, 1, bVarChar(_session.Database), bVarChar("master"));
      writeEnvChange(w, 7, withLength(Collation), new byte[] { 0 });
      var ack = new BinaryWriter(new MemoryStream());
      ack.Write((byte)1);
      ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
      ack.Write(bVarChar("Microsoft SQL Server"));
      ack.Write(new byte[] { 16, 0, 0, 0 });
      writeToken(w, 0xAD, ack);
      writeDone(w, Done, 0, -1);
    }

    private void sqlBatch(byte[] message, BinaryWriter w)
    {
      var start = BitConverter.ToInt32(message, 0);
      var sql = Encoding.Unicode.GetString(message, start, message.Length - start);
      respond(w, Done, results => _engine.ExecuteBatch(_session, sql, new Dictionary<string, object>(), results));
    }

    private void rpc(byte[] message, BinaryWriter w)
    {
      var r = new BinaryReader(new MemoryStream(message));
      r.BaseStream.Position = r.ReadInt32();
      var nameLength = r.ReadUInt16();
      // Only procedure id 10 gets a real name; any other id goes to the engine as "(procedure
      // id)", where SQL Server would run the numbered system procedure it stands for.
      var name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "(procedure id)") : unicode(r, nameLength);
      r.ReadUInt16();
      var parameters = new List<KeyValuePair<string, object>>();
      while (r.BaseStream.Position < message.Length)
      {
        var parameterName = unicode(r, r.ReadByte());
        // The parameter status byte is skipped, so output parameters are never sent back: unlike
        // SQL Server, the reply has no RETURNVALUE or RETURNSTATUS token.
        r.ReadByte();
        parameters.Add(new KeyValuePair<string, object>(parameterName, readValue(r)));
      }
      respond(w, DoneProc, results => _engine.ExecuteProcedure(_session, name, parameters, results));
    }

    /// <summary>Transaction manager requests: begin (5), commit (7) and rollback (8).</summary>
    private void transaction(byte[] message, BinaryWriter w)
    {
      var request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
      if (request == 5)
      {
        writeEnvChange(w, 8, withLength(_engine.BeginTransaction(_session)), new byte[] { 0 });
      }
      else
      {
        var ended = _engine.EndTransaction(_session);
        // Commit (7) and rollback (8) make the same engine call; the request code only picks
        // ENVCHANGE type 9 or 10, where SQL Server would commit or roll back.
        writeEnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0 }, ended == null ? new byte[] { 0 } : withLength(ended));
      }
      writeDone(w, Done, 0, -1);
    }

    private void respond(BinaryWriter w, byte doneToken, Action<List<Result>> execute)
    {
      var database = _session.Database;
      var results = new List<Result>();
      SqlError error = null;
      try
      {
        execute(results);
      }
      catch (SqlError e)
      {
        error = e;
      }

      if (_session.Database != database)
      {
        writeEnvChange(w, 1, bVarChar(_session.Database), bVarChar(database));
      }
      foreach (var result in results)
      {
        writeResult(w, result, doneToken == Done ? Done : DoneInProc);
      }
      if (error != null)
      {
        writeError(w, error);
      }
      writeDone(w, doneToken, error == null ? (ushort)0 : DoneError, -1);
    }

    private static void writeResult(BinaryWriter w, Result result, byte doneToken)
    {
      if (result.Columns != null)
      {
        w.Write((byte)0x81);
        w.Write((ushort)result.Columns.Count);
        foreach (var column in result.Columns)
        {
          w.Write(0u);
          // Every column is flagged as nullable with user type 0, whatever the data, where SQL
          // Server reports each column's real nullability.
          w.Write((ushort)0x0001);
          writeTypeInfo(w, column.Type);
          w.Write(bVarChar(column.Name));
        }
        foreach (var row in result.Rows)
        {
          w.Write((byte)0xD1);
          for (var i = 0; i < row.Length; i++)
          {
            writeValue(w, result.Columns[i].Type, row[i]);
          }
        }
      }
      writeDone(w, doneToken, (ushort)(DoneMore | (result.Count >= 0 ? DoneCount : 0)), result.Count);
    }

    private static void writeTypeInfo(BinaryWriter w, ColumnType type)
    {
      switch (type)
      {
        case ColumnType.Int: w.Write(new byte[] { 0x26, 4 }); break;
        case ColumnType.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
        case ColumnType.Bit: w.Write(new byte[] { 0x68, 1 }); break;
        case ColumnType.Guid: w.Write(new byte[] { 0x24, 16 }); break;
        case ColumnType.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
        default:
          w.Write((byte)0xE7);
          w.Write((ushort)0xFFFF);
          w.Write(Collation);
          break;
      }
    }

    private static void writeValue(BinaryWriter w, ColumnType type, object value)
    {
      if (type == ColumnType.NVarChar)
      {
        if (value == null)
        {
          w.Write(ulong.MaxValue);
          return;
        }
        var text = Encoding.Unicode.GetBytes((string)value);
        w.Write((ulong)text.Length);
        if (text.Length != 0)
        {
          w.Write((uint)text.Length);
          w.Write(text);
        }
        w.Write(0u);
        return;
      }

      byte[] data;
      switch (value == null ? (ColumnType?)null : type)
      {
        case null: data = new byte[0]; break;
        case ColumnType.Int: data = BitConverter.GetBytes((int)value); break;
        case ColumnType.BigInt: data = BitConverter.GetBytes((long)value); break;
        case ColumnType.Bit: data = new[] { (byte)((bool)value ? 1 : 0) }; break;
        case ColumnType.Guid: data = ((Guid)value).ToByteArray(); break;
        default:
          var ticks = (long)Math.Round((((DateTime)value) - Epoch).Ticks * 300.0 / TimeSpan.TicksPerSecond);
          const long perDay = 300L * 86400;
          data = new byte[8];
          BitConverter.GetBytes((int)(ticks / perDay)).CopyTo(data, 0);
          BitConverter.GetBytes((uint)(ticks % perDay)).CopyTo(data, 4);
          break;
      }
      w.Write((byte)data.Length);
      w.Write(data);
    }

    /// <summary>Reads an RPC parameter of the types SqlClient sends: GUIDN, INTN, BITN, DATETIMN and NVARCHAR.</summary>
    private static object readValue(BinaryReader r)
    {
      var type = r.ReadByte();
      if (type == 0xE7)
      {
        var maxLength = r.ReadUInt16();
        r.ReadBytes(Collation.Length);
        var text = maxLength == 0xFFFF ? readPartiallyLengthPrefixed(r) : readShortLengthPrefixed(r);
        return text == null ? null : Encoding.Unicode.GetString(text);
      }
      if (type != 0x24 && type != 0x26 && type != 0x68 && type != 0x6F)
      {
        throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
      }

      r.ReadByte();
      var data = r.ReadBytes(r.ReadByte());
      if (data.Length == 0) return null;
      switch (type)
      {
        case 0x24: return new Guid(data);
        case 0x68: return data[0] != 0;
        case 0x6F:
          var ticks = BitConverter.ToUInt32(data, 4) * (double)TimeSpan.TicksPerSecond / 300;
          return Epoch.AddDays(BitConverter.ToInt32(data, 0)).AddTicks((long)Math.Round(ticks));
        default:
          return data.Length == 8 ? BitConverter.ToInt64(data, 0) : data.Length == 4 ? BitConverter.ToInt32(data, 0) : data.Length == 2 ? BitConverter.ToInt16(data, 0) : (object)data[0];
      }
    }

    private static byte[] readShortLengthPrefixed(BinaryReader r)
    {
      var length = r.ReadUInt16();
      return length == 0xFFFF ? null : r.ReadBytes(length);
    }

    private static byte[] readPartiallyLengthPrefixed(BinaryReader r)
    {
      if (r.ReadUInt64() == ulong.MaxValue) return null;
      var data = new MemoryStream();
      for (var chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
      {
        data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
      }
      return data.ToArray();
    }

    private static void writeError(BinaryWriter w, SqlError error)
    {
      var token = new BinaryWriter(new MemoryStream());
      token.Write(error.Number);
      token.Write((byte)1);
      token.Write((byte)14);
      var text = Encoding.Unicode.GetBytes(error.Message);
      token.Write((ushort)(text.Length / 2));
      token.Write(text);
      token.Write(bVarChar(""));
      token.Write(bVarChar(""));
      token.Write(1);
      writeToken(w, 0xAA, token);
    }

    private static void writeEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
      var token = new BinaryWriter(new MemoryStream());
      token.Write(type);
      token.Write(newValue);
      token.Write(oldValue);
      writeToken(w, 0xE3, token);
    }

    private static void writeToken(BinaryWriter w, byte token, BinaryWriter body)
    {
      var data = ((MemoryStream)body.BaseStream).ToArray();
      w.Write(token);
      w.Write((ushort)data.Length);
      w.Write(data);
    }

    private static void writeDone(BinaryWriter w, byte token, ushort status, long count)
    {
      w.Write(token);
      w.Write(status);
      w.Write((ushort)0);
      w.Write((ulong)Math.Max(count, 0));
    }

    private static byte[] bVarChar(string text)
    {
      var data = Encoding.Unicode.GetBytes(text);
      var result = new byte[data.Length + 1];
      result[0] = (byte)text.Length;
      data.CopyTo(result, 1);
      return result;
    }

    private static byte[] withLength(byte[] data)
    {
      var result = new byte[data.Length + 1];
      result[0] = (byte)data.Length;
      data.CopyTo(result, 1);
      return result;
    }

    private static byte[] bigEndian(ushort value)
    {
      return new[] { (byte)(value >> 8), (byte)value };
    }

    private static string unicode(BinaryReader r, int characters)
    {
      return Encoding.Unicode.GetString(r.ReadBytes(characters * 2));
    }
  }
}

// Stand-in for Microsoft SQL Server (see Program.cs): one client connection speaking TDS 7.4 -
// PRELOGIN without encryption, LOGIN7 with SQL logins, SQL batches, and the RPCs sp_prepexec,
// sp_execute and sp_unprepare that SqlCommand.Prepare() uses.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public class TdsConnection
{
    const byte PacketBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06,
        PacketLogin = 0x10, PacketPrelogin = 0x12;
    const int PacketSize = 4096;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    const ushort ProcExecute = 12, ProcPrepExec = 13, ProcUnprepare = 15;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    readonly Engine engine;
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly Session session = new Session();
    readonly Dictionary<int, Prepared> prepared = new Dictionary<int, Prepared>();
    int nextHandle = 1;

    record Prepared(string Sql, List<string> ParameterNames);

    public TdsConnection(Engine engine, TcpClient client)
    {
        this.engine = engine;
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, reset, body) = ReadMessage();
                if (body == null)
                {
                    break;
                }
                // Only the prepared statements and the current database are reset here, unlike SQL
                // Server, whose connection reset also clears temporary tables, SET options and
                // open transactions; a reset that arrives before any login succeeded changes
                // nothing.
                if (reset && session.LoginDatabase != null)
                {
                    prepared.Clear();
                    session.Database = session.LoginDatabase;
                }
                var reply = new TokenWriter();
                bool keepOpen = true;
                switch (type)
                {
                    case PacketPrelogin: Prelogin(reply); break;
                    case PacketLogin: keepOpen = Login(body, reply); break;
                    case PacketBatch: Batch(body, reply); break;
                    case PacketRpc: Rpc(body, reply); break;
                    // Each message is handled in full before the next one is read, so attention
                    // only gets its acknowledging DONE here, unlike SQL Server, which stops the
                    // running request and discards its pending results.
                    case PacketAttention: reply.Done(0xFD, DoneAttention, 0, 0); break;
                    default:
                        reply.Error(new SqlError(4002, 16, $"The incoming tabular data stream (TDS) packet type {type} is not supported."));
                        reply.Done(0xFD, DoneError, 0, 0);
                        break;
                }
                Send(reply.ToArray());
                if (!keepOpen)
                {
                    break;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (SocketException)
        {
        }
        finally
        {
            client.Close();
        }
    }

    (byte type, bool reset, byte[] body) ReadMessage()
    {
        var body = new MemoryStream();
        byte type = 0;
        bool reset = false, first = true;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header))
            {
                return (0, false, null);
            }
            if (first)
            {
                type = header[0];
                reset = (header[1] & 0x18) != 0;
                first = false;
            }
            var data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(data))
            {
                return (0, false, null);
            }
            body.Write(data);
            if ((header[1] & 0x01) != 0)
            {
                return (type, reset, body.ToArray());
            }
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
            {
                return false;
            }
            read += n;
        }
        return true;
    }

    void Send(byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            var packet = new byte[length + 8];
            packet[0] = PacketReply;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        }
        while (offset < data.Length);
    }

    void Prelogin(TokenWriter reply)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
        byte[][] options = { new byte[] { 16, 0, 0x10, 0x00, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (byte i = 0; i < options.Length; i++)
        {
            reply.Byte(i);
            reply.UInt16BigEndian((ushort)offset);
            reply.UInt16BigEndian((ushort)options[i].Length);
            offset += options[i].Length;
        }
        reply.Byte(0xFF);
        foreach (byte[] option in options)
        {
            reply.Bytes(option);
        }
    }

    bool Login(byte[] body, TokenWriter reply)
    {
        string Field(int at)
        {
            int offset = BitConverter.ToUInt16(body, at), length = BitConverter.ToUInt16(body, at + 2);
            return Encoding.Unicode.GetString(body, offset, length * 2);
        }
        // Only SQL logins are read here; integrated authentication data in LOGIN7 is ignored,
        // unlike SQL Server, which accepts Windows logins.
        string user = Field(40), database = Field(68);
        int passwordOffset = BitConverter.ToUInt16(body, 44);
        var password = new byte[BitConverter.ToUInt16(body, 46) * 2];
        for (int i = 0; i < password.Length; i++)
        {
            int b = body[passwordOffset + i] ^ 0xA5;
            password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }

        if (!engine.CheckLogin(user, Encoding.Unicode.GetString(password)))
        {
            return Fail(reply, new SqlError(18456, 14, $"Login failed for user '{user}'."));
        }
        // An empty database name falls back to master here, unlike SQL Server, which opens the
        // login's default database.
        if (database.Length == 0)
        {
            database = "master";
        }
        string actual = engine.DatabaseName(database);
        if (actual == null)
        {
            return Fail(reply, new SqlError(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed."));
        }

        session.LoginDatabase = session.Database = actual;
        reply.EnvChange(1, actual, "master");
        reply.EnvChangeBytes(7, Collation);
        reply.LoginAck();
        // The packet size is always reported as 4096 and the size the client requested in LOGIN7
        // is ignored, unlike SQL Server, which adopts the size the client asks for.
        reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        reply.Done(0xFD, 0, 0, 0);
        return true;
    }

    static bool Fail(TokenWriter reply, SqlError error)
    {
        reply.Error(error);
        reply.Done(0xFD, DoneError, 0, 0);
        return false;
    }

    void Batch(byte[] body, TokenWriter reply)
    {
        int start = BitConverter.ToInt32(body, 0); // ALL_HEADERS length
        string sql = Encoding.Unicode.GetString(body, start, body.Length - start);
        var results = Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        if (results.Count == 0)
        {
            results.Add(new DoneResult()); // an empty batch is still answered
        }
        WriteResults(reply, results, 0xFD, true);
    }

    List<Result> Execute(string sql, Dictionary<string, object> parameters)
    {
        List<Result> results;
        // Locking the engine runs one statement at a time across all connections, unlike SQL
        // Server, which runs sessions concurrently.
        lock (engine)
        {
            results = engine.Execute(session, sql, parameters);
        }
        return results;
    }

    void WriteResults(TokenWriter reply, List<Result> results, byte doneToken, bool last)
    {
        for (int i = 0; i < results.Count; i++)
        {
            ushort more = (ushort)(i < results.Count - 1 || !last ? DoneMore : 0);
            switch (results[i])
            {
                case RowsResult rows:
                    reply.ColumnMetadata(rows.Columns, Collation);
                    foreach (object[] row in rows.Rows)
                    {
                        reply.Row(rows.Columns, row);
                    }
                    reply.Done(doneToken, (ushort)(DoneCount | more), 0xC1, rows.Rows.Count);
                    break;
                case DatabaseChanged changed:
                    reply.EnvChange(1, changed.NewName, changed.OldName);
                    reply.Done(doneToken, more, 0, 0);
                    break;
                case ErrorResult error:
                    reply.Error(error.Error);
                    reply.Done(doneToken, (ushort)(DoneError | more), 0, 0);
                    break;
                default:
                    reply.Done(doneToken, more, 0, 0);
                    break;
            }
        }
    }

    void Rpc(byte[] body, TokenWriter reply)
    {
        var reader = new RpcReader(body);
        ushort procId = reader.ProcId();
        var values = reader.Parameters();
        var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        List<Result> results;
        int handle = 0;

        if (procId == ProcPrepExec && values.Count >= 3)
        {
            var names = ParameterNames((string)values[1].Value);
            handle = nextHandle++;
            prepared[handle] = new Prepared((string)values[2].Value, names);
            results = Execute(prepared[handle].Sql, Bind(prepared[handle], values.Skip(3).ToList()));
            if (results.Any(r => r is ErrorResult))
            {
                prepared.Remove(handle);
                handle = 0;
            }
        }
        else if (procId == ProcExecute && values.Count >= 1 && prepared.ContainsKey(Convert.ToInt32(values[0].Value)))
        {
            var statement = prepared[Convert.ToInt32(values[0].Value)];
            results = Execute(statement.Sql, Bind(statement, values.Skip(1).ToList()));
        }
        else if (procId == ProcUnprepare && values.Count >= 1)
        {
            // An unknown handle is ignored here, unlike SQL Server, which raises error 8179
            // because it cannot find the prepared statement.
            prepared.Remove(Convert.ToInt32(values[0].Value));
            results = new List<Result>();
        }
        else
        {
            // Any other procedure, sp_executesql among them, gets error 2812 here, as does
            // sp_execute with an unknown handle, unlike SQL Server, which runs these system
            // procedures and reports an unknown handle as error 8179.
            string name = procId == ProcExecute ? "sp_execute" : reader.ProcName ?? $"procedure id {procId}";
            results = new List<Result> { new ErrorResult(new SqlError(2812, 16, $"Could not find stored procedure '{name}'.")) };
        }

        WriteResults(reply, results, 0xFF, false);
        reply.ReturnStatus(0);
        if (procId == ProcPrepExec)
        {
            reply.ReturnValueInt(0, "@handle", handle == 0 ? null : handle);
        }
        bool failed = results.Any(r => r is ErrorResult);
        reply.Done(0xFE, (ushort)(failed ? DoneError : 0), 0, 0);
    }

    static List<string> ParameterNames(string declarations)
    {
        return declarations.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0])
            .ToList();
    }

    static Dictionary<string, object> Bind(Prepared statement, List<RpcParameter> values)
    {
        var bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < values.Count; i++)
        {
            string name = values[i].Name.Length > 0 ? values[i].Name : statement.ParameterNames.ElementAtOrDefault(i);
            if (name != null)
            {
                bound[name] = values[i].Value;
            }
        }
        return bound;
    }
}

public record RpcParameter(string Name, object Value);

/// <summary>
/// Reads an RPC request: ALL_HEADERS, the procedure, option flags and the parameters with the
/// value types the client sends (int, bit, nvarchar, varbinary).
/// </summary>
class RpcReader
{
    readonly byte[] data;
    int pos;

    public RpcReader(byte[] data)
    {
        this.data = data;
        pos = BitConverter.ToInt32(data, 0);
    }

    public string ProcName { get; private set; }

    public ushort ProcId()
    {
        ushort length = UInt16();
        ushort id = 0;
        if (length == 0xFFFF)
        {
            id = UInt16();
        }
        else
        {
            ProcName = Encoding.Unicode.GetString(data, pos, length * 2);
            pos += length * 2;
        }
        pos += 2; // option flags
        return id;
    }

    public List<RpcParameter> Parameters()
    {
        var list = new List<RpcParameter>();
        while (pos < data.Length && data[pos] != 0xFF && data[pos] != 0x80)
        {
            int nameLength = data[pos++];
            string name = Encoding.Unicode.GetString(data, pos, nameLength * 2);
            pos += nameLength * 2 + 1; // status flags
            list.Add(new RpcParameter(name, Value()));
        }
        return list;
    }

    object Value()
    {
        byte type = data[pos++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            {
                pos++; // declared length
                int length = data[pos++];
                long value = length switch
                {
                    0 => 0,
                    1 => data[pos],
                    2 => BitConverter.ToInt16(data, pos),
                    4 => BitConverter.ToInt32(data, pos),
                    _ => BitConverter.ToInt64(data, pos)
                };
                pos += length;
                if (length == 0)
                {
                    return null;
                }
                return type == 0x68 ? value != 0 : value;
            }
            case 0xE7: // NVARCHAR
            case 0xA5: // BIGVARBINARY
            {
                ushort maxLength = UInt16();
                if (type == 0xE7)
                {
                    pos += 5; // collation
                }
                byte[] bytes = maxLength == 0xFFFF ? Plp() : ShortLengthBytes();
                if (bytes == null)
                {
                    return null;
                }
                return type == 0xE7 ? Encoding.Unicode.GetString(bytes) : bytes;
            }
            default:
                // Throwing IOException ends Run and closes the connection without a reply, unlike
                // SQL Server, which accepts every parameter type and answers a malformed request
                // with an error.
                throw new IOException($"parameter type 0x{type:X2} is not supported");
        }
    }

    byte[] ShortLengthBytes()
    {
        ushort length = UInt16();
        if (length == 0xFFFF)
        {
            return null;
        }
        byte[] bytes = data.AsSpan(pos, length).ToArray();
        pos += length;
        return bytes;
    }

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(data, pos);
        pos += 8;
        if (total == ulong.MaxValue)
        {
            return null;
        }
        var bytes = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(data, pos);
            pos += 4;
            if (chunk == 0)
            {
                return bytes.ToArray();
            }
            bytes.Write(data, pos, chunk);
            pos += chunk;
        }
    }

    ushort UInt16()
    {
        ushort value = BitConverter.ToUInt16(data, pos);
        pos += 2;
        return value;
    }
}

/// <summary>
/// Builds the tokens of one reply message.
/// </summary>
class TokenWriter
{
    readonly MemoryStream buffer = new MemoryStream();

    public byte[] ToArray() => buffer.ToArray();

    public void Byte(byte value) => buffer.WriteByte(value);
    public void Bytes(byte[] value) => buffer.Write(value);
    public void UInt16(ushort value) => buffer.Write(BitConverter.GetBytes(value));
    public void Int32(int value) => buffer.Write(BitConverter.GetBytes(value));
    public void UInt16BigEndian(ushort value)
    {
        Byte((byte)(value >> 8));
        Byte((byte)value);
    }

    void BVarChar(string value)
    {
        Byte((byte)value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    void UsVarChar(string value)
    {
        UInt16((ushort)value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    /// <summary>
    /// Writes a token whose body is prefixed with its 2-byte length.
    /// </summary>
    void Token(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        byte[] bytes = inner.ToArray();
        Byte(token);
        UInt16((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        Token(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChangeBytes(byte type, byte[] newValue) =>
        Token(0xE3, t => { t.Byte(type); t.Byte((byte)newValue.Length); t.Bytes(newValue); t.Byte(0); });

    public void LoginAck() =>
        Token(0xAD, t =>
        {
            t.Byte(1);
            t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            t.BVarChar("SQL Server stand-in");
            t.Bytes(new byte[] { 16, 0, 0x10, 0x00 });
        });

    public void Error(SqlError error) =>
        Token(0xAA, t =>
        {
            t.Int32(error.Number);
            t.Byte(1);
            t.Byte(error.Class);
            t.UsVarChar(error.Message);
            t.BVarChar("stand-in");
            t.BVarChar("");
            t.Int32(1);
        });

    public void Done(byte token, ushort status, ushort command, long rowCount)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        buffer.Write(BitConverter.GetBytes(rowCount));
    }

    public void ReturnStatus(int value)
    {
        Byte(0x79);
        Int32(value);
    }

    public void ReturnValueInt(ushort ordinal, string name, int? value)
    {
        Byte(0xAC);
        UInt16(ordinal);
        BVarChar(name);
        Byte(0x01); // output parameter
        Int32(0); // user type
        UInt16(0x0001); // nullable
        Byte(0x26);
        Byte(4);
        Value(new Column("", SqlType.Int, 0), value.HasValue ? (long)value.Value : null);
    }

    public void ColumnMetadata(List<Column> columns, byte[] collation)
    {
        Byte(0x81);
        UInt16((ushort)columns.Count);
        foreach (Column column in columns)
        {
            Int32(0); // user type
            // Every column is declared nullable and text or binary columns as max types, unlike
            // SQL Server, which reports each column's real nullability and declared length.
            UInt16(0x0001); // nullable
            switch (column.Type)
            {
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                case SqlType.NVarChar: Byte(0xE7); UInt16(0xFFFF); Bytes(collation); break;
                case SqlType.VarBinary: Byte(0xA5); UInt16(0xFFFF); break;
                default: Byte(0x26); Byte((byte)IntLength(column.Type)); break;
            }
            BVarChar(column.Name);
        }
    }

    static int IntLength(SqlType type) => type switch
    {
        SqlType.TinyInt => 1,
        SqlType.SmallInt => 2,
        _ => 4
    };

    public void Row(List<Column> columns, object[] row)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            Value(columns[i], row[i]);
        }
    }

    void Value(Column column, object value)
    {
        switch (column.Type)
        {
            case SqlType.NVarChar:
            case SqlType.VarBinary:
                if (value == null)
                {
                    buffer.Write(BitConverter.GetBytes(ulong.MaxValue));
                    break;
                }
                byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                buffer.Write(BitConverter.GetBytes((ulong)bytes.Length));
                if (bytes.Length > 0)
                {
                    Int32(bytes.Length);
                    Bytes(bytes);
                }
                Int32(0);
                break;
            case SqlType.Bit:
                if (value == null)
                {
                    Byte(0);
                    break;
                }
                Byte(1);
                Byte((byte)((bool)value ? 1 : 0));
                break;
            default:
                if (value == null)
                {
                    Byte(0);
                    break;
                }
                int length = IntLength(column.Type);
                Byte((byte)length);
                buffer.Write(BitConverter.GetBytes((long)value), 0, length);
                break;
        }
    }
}

// Part of the SQL Server stand-in: the TDS 7.4 side of one client connection (PRELOGIN, LOGIN7,
// SQL batch, RPC sp_executesql, attention), answered from a Backend.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace Landevio.Stubs.SqlServer;

public sealed class TdsSession(TcpClient client, Catalog catalog)
{
    // SQL_Latin1_General_CP1_CI_AS
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly NetworkStream _stream = client.GetStream();
    private int _packetSize = 4096;
    private byte _packetId;
    private Backend? _backend;

    public async Task RunAsync()
    {
        using var _ = client;
        try
        {
            while (await ReadMessageAsync() is { } message)
            {
                var (type, payload) = message;
                switch (type)
                {
                    case 0x12: await SendAsync(PreLogin()); break;
                    case 0x10: if (!await LoginAsync(payload)) return; break;
                    case 0x01: await SendAsync(Respond(Encoding.Unicode.GetString(payload, HeadersLength(payload), payload.Length - HeadersLength(payload)), new Dictionary<string, object?>(), false)); break;
                    case 0x03: await SendAsync(Rpc(payload)); break;
                    case 0x06: await SendAsync(Done(0xFD, 0x0020, 0, 0)); break;
                    // Any other message type closes the connection here, bulk load (0x07) and
                    // transaction manager requests (0x0E) among them, where SQL Server itself
                    // accepts both.
                    default: return;
                }
            }
        }
        catch (IOException) { }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
        finally { _backend?.Dispose(); }
    }

    private async Task<(byte Type, byte[] Payload)?> ReadMessageAsync()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactAsync(header)) return null;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactAsync(body)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    private async Task<bool> ReadExactAsync(byte[] buffer)
    {
        try { await _stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    /// <summary>Sends one tabular response, split into packets of the negotiated size.</summary>
    private async Task SendAsync(byte[] data)
    {
        var chunk = _packetSize - 8;
        for (var offset = 0; offset == 0 || offset < data.Length; offset += chunk)
        {
            var size = Math.Min(chunk, data.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + size >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
            packet[6] = ++_packetId;
            data.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet);
        }
    }

    private static byte[] PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), then the terminator.
        byte[][] values = [[16, 0, 0x03, 0xE8, 0, 0], [0x02], [0x00], [0x00]];
        byte[] tokens = [0x00, 0x01, 0x02, 0x04];
        var w = new MemoryStream();
        var offset = tokens.Length * 5 + 1;
        for (var i = 0; i < tokens.Length; i++)
        {
            w.WriteByte(tokens[i]);
            w.Write([(byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length]);
            offset += values[i].Length;
        }
        w.WriteByte(0xFF);
        foreach (var v in values) w.Write(v);
        return w.ToArray();
    }

    private async Task<bool> LoginAsync(byte[] login)
    {
        string Field(int at) => Encoding.Unicode.GetString(login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at)),
            BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2)) * 2);
        // Only the database name is taken from LOGIN7. The user name and password are never read,
        // so any login to a database in the catalog succeeds, while SQL Server checks the
        // credentials.
        var requested = Field(68);
        var database = requested == "" ? "master" : requested;
        var w = new TokenWriter();
        if (!catalog.Databases.TryGetValue(database, out var db))
        {
            w.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            w.Error(18456, 14, "Login failed for user.");
            w.Write(Done(0xFD, 0x0002, 0, 0));
            await SendAsync(w.ToArray());
            return false;
        }
        _backend = new Backend(catalog, db.Name);
        var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8));
        size = size is >= 512 and <= 32767 ? size : 4096;

        w.EnvChange(1, db.Name, "master");
        w.EnvChangeBytes(7, Collation);
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        // The LOGINACK carries fixed TDS and server version values whatever the client sent, while
        // SQL Server answers with the TDS version it agreed on and its own build.
        w.Byte(0xAD);
        w.UShort((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write([0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2)]);
        w.Write(name);
        w.Write([16, 0, 0x03, 0xE8]);
        w.EnvChange(4, size.ToString(CultureInfo.InvariantCulture), _packetSize.ToString(CultureInfo.InvariantCulture));
        w.Write(Done(0xFD, 0, 0, 0));
        await SendAsync(w.ToArray());
        _packetSize = size;
        return true;
    }

    private static int HeadersLength(byte[] payload) =>
        payload.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(payload) : 0;

    /// <summary>sp_executesql: the statement, its declarations, then the named parameter values.</summary>
    private byte[] Rpc(byte[] p)
    {
        var r = new TdsReader(p, HeadersLength(p));
        var nameLength = r.UShort();
        // The procedure name or ID is read and discarded, so every RPC runs as sp_executesql
        // would. SQL Server runs the procedure the request names.
        if (nameLength == 0xFFFF) r.UShort(); else r.Chars(nameLength);
        r.UShort();
        var values = new List<(string Name, object? Value)>();
        while (r.More && r.Peek != 0x80 && r.Peek != 0xFF)
        {
            var name = r.Chars(r.Byte());
            r.Byte();
            values.Add((name, r.TypedValue()));
        }
        // The declaration string (the second value) is skipped and the remaining values go to the
        // Backend by name as they came. SQL Server converts the values to the declared parameter
        // types.
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
        return Respond(values.Count > 0 ? values[0].Value as string ?? "" : "", parameters, true);
    }

    private byte[] Respond(string sql, IReadOnlyDictionary<string, object?> parameters, bool rpc)
    {
        var (results, error) = _backend!.Execute(sql, parameters);
        var w = new TokenWriter();
        for (var i = 0; i < results.Count; i++)
        {
            var result = results[i];
            if (result.Names.Length > 0) w.Rows(result, Collation);
            var last = !rpc && error == null && i == results.Count - 1;
            w.Write(Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x0010 | (last ? 0 : 0x0001)), (ushort)(result.Names.Length > 0 ? 0xC1 : 0), result.RecordsAffected));
        }
        // Whatever failure the Backend reports comes back as error 50000 with severity 16, instead
        // of the specific error number SQL Server would raise.
        if (error != null) w.Error(50000, 16, error);
        if (rpc)
        {
            w.Byte(0x79);
            w.Int(0);
            w.Write(Done(0xFE, (ushort)(error == null ? 0 : 0x0002), 0, 0));
        }
        else if (error != null || results.Count == 0)
            w.Write(Done(0xFD, (ushort)(error == null ? 0 : 0x0002), 0, 0));
        return w.ToArray();
    }

    private static byte[] Done(byte token, ushort status, ushort command, long count)
    {
        var b = new byte[13];
        b[0] = token;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1), status);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(3), command);
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(5), count);
        return b;
    }
}

/// <summary>Reads RPC parameters in their TDS types.</summary>
public sealed class TdsReader(byte[] data, int position)
{
    private int _pos = position;

    public bool More => _pos < data.Length;
    public byte Peek => data[_pos];
    public byte Byte() => data[_pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_pos)); _pos += 2; return v; }
    private ReadOnlySpan<byte> Bytes(int n) { var s = data.AsSpan(_pos, n); _pos += n; return s; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

    public object? TypedValue()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6F: // INTN, BITN, DATETIMN
            {
                Byte();
                var len = Byte();
                if (len == 0) return null;
                var b = Bytes(len);
                return type switch
                {
                    0x26 => len switch { 1 => (long)b[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(b), 4 => BinaryPrimitives.ReadInt32LittleEndian(b), _ => BinaryPrimitives.ReadInt64LittleEndian(b) },
                    0x68 => b[0] != 0,
                    _ => len == 8
                        ? new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(b)).AddMilliseconds(Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(b[4..]) / 0.3))
                        : new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b[2..]))
                };
            }
            case 0x6A or 0x6C: // DECIMALN, NUMERICN
            {
                Byte(); Byte();
                var scale = Byte();
                var len = Byte();
                if (len == 0) return null;
                var sign = Byte();
                var magnitude = new BigInteger(Bytes(len - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return sign == 0 ? -value : value;
            }
            case 0xE7 or 0xEF: // NVARCHAR, NCHAR
            {
                var max = UShort();
                Bytes(5);
                byte[]? raw;
                if (max == 0xFFFF)
                {
                    var total = BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
                    if (total == ulong.MaxValue) return null;
                    var chunks = new MemoryStream();
                    for (int n; (n = (int)BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4))) != 0;) chunks.Write(Bytes(n));
                    raw = chunks.ToArray();
                }
                else
                {
                    var len = UShort();
                    if (len == 0xFFFF) return null;
                    raw = Bytes(len).ToArray();
                }
                return Encoding.Unicode.GetString(raw);
            }
            case 0x63: // NTEXT, SqlClient's form for statements over 4000 characters
            {
                Bytes(4);
                Bytes(5);
                var len = (int)BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
                if (len == -1) return null;
                return Encoding.Unicode.GetString(Bytes(len));
            }
            default:
                // Types not handled above, such as varbinary or uniqueidentifier, throw here, and
                // RunAsync logs the exception and drops the connection. SQL Server accepts these
                // types.
                throw new NotSupportedException($"TDS parameter type 0x{type:X2}");
        }
    }
}

/// <summary>Builds a token stream: results, errors and environment changes.</summary>
public sealed class TokenWriter
{
    private readonly MemoryStream _s = new();

    public byte[] ToArray() => _s.ToArray();
    public void Write(ReadOnlySpan<byte> b) => _s.Write(b);
    public void Byte(byte b) => _s.WriteByte(b);
    public void UShort(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); Write(b); }
    public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); Write(b); }
    private void BVarChar(string s) { Byte((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string value, string old)
    {
        Byte(0xE3);
        UShort((ushort)(3 + 2 * (value.Length + old.Length)));
        Byte(type);
        BVarChar(value);
        BVarChar(old);
    }

    public void EnvChangeBytes(byte type, byte[] value)
    {
        Byte(0xE3);
        UShort((ushort)(3 + value.Length));
        Byte(type);
        Byte((byte)value.Length);
        Write(value);
        Byte(0);
    }

    public void Error(int number, byte severity, string message)
    {
        var server = "LANDEVIO-STUB";
        Byte(0xAA);
        UShort((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
        Int(number);
        Byte(1);
        Byte(severity);
        UShort((ushort)message.Length);
        Write(Encoding.Unicode.GetBytes(message));
        BVarChar(server);
        Byte(0);
        Int(1);
    }

    /// <summary>COLMETADATA, then one ROW per row.</summary>
    public void Rows(Result result, byte[] collation)
    {
        Byte(0x81);
        UShort((ushort)result.Names.Length);
        for (var i = 0; i < result.Names.Length; i++)
        {
            Int(0);
            UShort(0x0001);
            switch (result.Types[i].Code)
            {
                case 'i': Write([0x26, 4]); break;
                case 'l': Write([0x26, 8]); break;
                case 'b': Write([0x68, 1]); break;
                case 'f': Write([0x6D, 8]); break;
                case 'd': Write([0x6F, 8]); break;
                case 'm': Write([0x6A, 17, 38, (byte)result.Types[i].Scale]); break;
                // Any column type not coded here goes out as nvarchar(max) text with the fixed
                // collation, instead of in its own SQL Server type with the database's collation.
                default: Byte(0xE7); UShort(0xFFFF); Write(collation); break;
            }
            BVarChar(result.Names[i]);
        }
        foreach (var row in result.Rows)
        {
            Byte(0xD1);
            for (var i = 0; i < row.Length; i++) Value(result.Types[i], row[i]);
        }
    }

    private void Value(ColType type, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (v is null or DBNull)
        {
            if (type.Code == 's') Write(BitConverter.GetBytes(ulong.MaxValue)); else Byte(0);
            return;
        }
        Span<byte> b = stackalloc byte[17];
        switch (type.Code)
        {
            case 'i': Byte(4); Int(Convert.ToInt32(v, inv)); break;
            case 'l': Byte(8); BinaryPrimitives.WriteInt64LittleEndian(b, Convert.ToInt64(v, inv)); Write(b[..8]); break;
            case 'b': Byte(1); Byte((byte)(Convert.ToDouble(v, inv) != 0 ? 1 : 0)); break;
            case 'f': Byte(8); BinaryPrimitives.WriteDoubleLittleEndian(b, Convert.ToDouble(v, inv)); Write(b[..8]); break;
            case 'd':
            {
                var d = v is string s ? SqlTranslator.ParseDate(s) : Convert.ToDateTime(v, inv);
                Byte(8);
                Int((d.Date - new DateTime(1900, 1, 1)).Days);
                Int((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            }
            case 'm':
            {
                var m = Math.Round(Convert.ToDecimal(v, inv), type.Scale, MidpointRounding.AwayFromZero);
                var magnitude = new BigInteger(Math.Abs(m) * (decimal)BigInteger.Pow(10, type.Scale));
                b.Clear();
                magnitude.TryWriteBytes(b[1..], out _, isUnsigned: true);
                b[0] = (byte)(m < 0 ? 0 : 1);
                Byte(17);
                Write(b);
                break;
            }
            default:
            {
                var text = Encoding.Unicode.GetBytes(v is double f ? f.ToString("R", inv) : Convert.ToString(v, inv) ?? "");
                Write(BitConverter.GetBytes((ulong)text.Length));
                if (text.Length > 0) { Int(text.Length); Write(text); }
                Int(0);
                break;
            }
        }
    }
}

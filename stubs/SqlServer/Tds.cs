// Stand-in for SQL Server (not to be had here): the TDS packet layer and the tokens the stand-in
// answers with.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

internal static class Tds
{
    public const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

    /// <summary>Reads one message, joining its packets up to the one marked end-of-message.</summary>
    public static async Task<(byte Type, byte[] Payload)?> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactAsync(stream, header, ct)) return null;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactAsync(stream, body, ct)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    public static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Writes a message in packets of at most packetSize bytes, the last one marked end-of-message.</summary>
    public static async Task WriteMessageAsync(Stream stream, byte type, byte[] payload, int packetSize, CancellationToken ct)
    {
        int chunk = packetSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int n = Math.Min(chunk, payload.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + n == payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
            packet[6] = packetId++;
            payload.AsSpan(offset, n).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet, ct);
            offset += n;
        } while (offset < payload.Length);
        await stream.FlushAsync(ct);
    }
}

/// <summary>
/// The TLS handshake travels inside PRELOGIN packets; once it is done, TLS records go over TCP as
/// they are.
/// </summary>
internal sealed class PreLoginTlsStream(Stream inner) : Stream
{
    private byte[] _pending = [];
    private int _offset;

    public bool Handshaking { get; set; } = true;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Handshaking) return await inner.ReadAsync(buffer, ct);
        if (_offset == _pending.Length)
        {
            var header = new byte[8];
            if (!await Tds.ReadExactAsync(inner, header, ct)) return 0;
            _pending = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            _offset = 0;
            if (!await Tds.ReadExactAsync(inner, _pending, ct)) return 0;
        }
        int n = Math.Min(buffer.Length, _pending.Length - _offset);
        _pending.AsMemory(_offset, n).CopyTo(buffer);
        _offset += n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (Handshaking) await Tds.WriteMessageAsync(inner, Tds.PreLogin, buffer.ToArray(), 0xFFFF, ct);
        else await inner.WriteAsync(buffer, ct);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

public enum SqlType { NVarChar, Int, Float, DateTime }

public sealed record Column(string Name, SqlType Type);

/// <summary>Builds the tokens of one response message.</summary>
internal sealed class TokenWriter
{
    // Latin1_General_CI_AS: LCID 1033, code page 1252.
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _w;

    public TokenWriter() => _w = new BinaryWriter(_buffer, Encoding.Unicode);

    public byte[] ToArray() => _buffer.ToArray();

    private static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token whose USHORT length precedes its body.</summary>
    private void Sized(byte token, Action<BinaryWriter> body)
    {
        var inner = new TokenWriter();
        body(inner._w);
        var bytes = inner.ToArray();
        _w.Write(token);
        _w.Write((ushort)bytes.Length);
        _w.Write(bytes);
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, w =>
    {
        w.Write(type);
        BVarChar(w, newValue);
        BVarChar(w, oldValue);
    });

    public void CollationChange() => Sized(0xE3, w =>
    {
        w.Write((byte)7);
        w.Write((byte)Collation.Length); w.Write(Collation);
        w.Write((byte)0);
    });

    public void LoginAck() => Sized(0xAD, w =>
    {
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(w, "Microsoft SQL Server");
        w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
    });

    public void Error(int number, byte state, byte severity, string message, string server) => Sized(0xAA, w =>
    {
        w.Write(number);
        w.Write(state);
        w.Write(severity);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, server);
        w.Write((byte)0);
        w.Write(1);
    });

    /// <summary>DONE (0xFD) or DONEPROC (0xFE); status 0x02 marks an error, 0x10 a row count, 0x20 an attention.</summary>
    public void Done(byte token, ushort status, long rowCount = 0)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write((ushort)0xC1);
        _w.Write(rowCount);
    }

    public void ResultSet(IReadOnlyList<Column> columns, IEnumerable<object?[]> rows, byte doneToken)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Count);
        foreach (var c in columns)
        {
            _w.Write(0u);
            _w.Write((ushort)0x0001);
            switch (c.Type)
            {
                case SqlType.NVarChar: _w.Write((byte)0xE7); _w.Write((ushort)8000); _w.Write(Collation); break;
                case SqlType.Int: _w.Write((byte)0x26); _w.Write((byte)4); break;
                case SqlType.Float: _w.Write((byte)0x6D); _w.Write((byte)8); break;
                case SqlType.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
            }
            BVarChar(_w, c.Name);
        }
        long count = 0;
        foreach (var row in rows)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++) Value(columns[i].Type, row[i]);
            count++;
        }
        Done(doneToken, 0x10, count);
    }

    private void Value(SqlType type, object? value)
    {
        if (value is null)
        {
            if (type == SqlType.NVarChar) _w.Write((ushort)0xFFFF); else _w.Write((byte)0);
            return;
        }
        switch (type)
        {
            case SqlType.NVarChar:
                var bytes = Encoding.Unicode.GetBytes((string)value);
                _w.Write((ushort)bytes.Length); _w.Write(bytes);
                break;
            case SqlType.Int: _w.Write((byte)4); _w.Write(Convert.ToInt32(value)); break;
            case SqlType.Float: _w.Write((byte)8); _w.Write(Convert.ToDouble(value)); break;
            case SqlType.DateTime:
                var dt = (DateTime)value;
                _w.Write((byte)8);
                _w.Write((dt.Date - new DateTime(1900, 1, 1)).Days);
                _w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                break;
        }
    }
}

/// <summary>Reads the values of an RPC request's parameters.</summary>
internal sealed class RpcReader(byte[] payload, int offset)
{
    private int _pos = offset;

    public bool AtEnd => _pos >= payload.Length;

    public byte Byte() => payload[_pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(_pos)); _pos += 2; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(payload, _pos, chars * 2); _pos += chars * 2; return s; }
    private ReadOnlySpan<byte> Bytes(int n) { var s = payload.AsSpan(_pos, n); _pos += n; return s; }

    /// <summary>One parameter: its name (empty when unnamed) and its value, null for NULL.</summary>
    public (string Name, object? Value) Parameter()
    {
        string name = Unicode(Byte());
        Byte(); // status flags
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6F: // INTN, BITN, DATETIMN
            {
                Byte();
                int len = Byte();
                if (len == 0) return (name, null);
                var b = Bytes(len);
                object value = type switch
                {
                    0x68 => b[0] != 0,
                    0x6F => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(b))
                                .AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(b[4..]) / 0.3),
                    _ => len == 4 ? (object)BinaryPrimitives.ReadInt32LittleEndian(b) : BinaryPrimitives.ReadInt64LittleEndian(b),
                };
                return (name, value);
            }
            case 0x6C: // NUMERICN
            {
                Byte(); Byte();
                int scale = Byte();
                int len = Byte();
                if (len == 0) return (name, null);
                var b = Bytes(len);
                var mantissa = new System.Numerics.BigInteger(b[1..], isUnsigned: true);
                var value = (decimal)mantissa / (decimal)Math.Pow(10, scale);
                return (name, b[0] == 1 ? value : -value);
            }
            case 0x28: // DATEN
            {
                int len = Byte();
                if (len == 0) return (name, null);
                var b = Bytes(3);
                return (name, DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16));
            }
            case 0xA7: case 0xE7: // BIGVARCHAR, NVARCHAR
            {
                UShort(); // max length
                Bytes(5);
                ushort len = UShort();
                if (len == 0xFFFF) return (name, null);
                var data = Bytes(len).ToArray();
                return (name, type == 0xE7 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data));
            }
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.");
        }
    }
}

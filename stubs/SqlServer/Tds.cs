using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Builds the tokens of a TDS tabular result (little-endian, as TDS 7.4 wants them).
/// </summary>
public sealed class TdsWriter
{
    public const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    /// <summary>Latin1_General, case-insensitive: LCID 0x0409 with its flags, sort id 52.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;

    public TdsWriter() { _writer = new BinaryWriter(_stream, Encoding.Unicode); }

    public byte[] ToArray() => _stream.ToArray();
    public void Byte(byte value) => _writer.Write(value);
    public void Bytes(byte[] value) => _writer.Write(value);
    public void UShort(int value) => _writer.Write((ushort)value);
    public void Int(int value) => _writer.Write(value);
    public void Long(long value) => _writer.Write(value);
    public void Double(double value) => _writer.Write(value);
    public void BVarchar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
    public void UsVarchar(string value) { UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>Writes a token whose body is preceded by its USHORT length.</summary>
    public void Token(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        var bytes = inner.ToArray();
        Byte(token);
        UShort(bytes.Length);
        Bytes(bytes);
    }

    /// <summary>
    /// SqlClient counts affected rows only from a DONE whose current command is not a SELECT
    /// (0xC1), so changed rows are reported under UPDATE (0xC5).
    /// </summary>
    public void DoneToken(byte token, int status, long rowCount, int command = 0xC1)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(rowCount);
    }

    public void Error(string message)
    {
        Token(0xAA, t =>
        {
            t.Int(50000);
            t.Byte(1);
            t.Byte(16);
            t.UsVarchar(message);
            t.BVarchar("SqlServerStandIn");
            t.BVarchar("");
            t.Int(1);
        });
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Token(0xE3, t =>
        {
            t.Byte(type);
            t.Byte((byte)newValue.Length);
            t.Bytes(newValue);
            t.Byte((byte)oldValue.Length);
            t.Bytes(oldValue);
        });
    }
}

/// <summary>
/// Reads the parts of a client message: the header block, UCS-2 strings and typed RPC values.
/// </summary>
public sealed class TdsReader
{
    private readonly BinaryReader _reader;
    private readonly long _length;

    public TdsReader(byte[] data)
    {
        _reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        _length = data.Length;
    }

    public bool AtEnd => _reader.BaseStream.Position >= _length;
    public byte Byte() => _reader.ReadByte();
    public int UShort() => _reader.ReadUInt16();
    public string Ucs2(int chars) => Encoding.Unicode.GetString(_reader.ReadBytes(chars * 2));
    public string Rest() => Encoding.Unicode.GetString(_reader.ReadBytes((int)(_length - _reader.BaseStream.Position)));

    /// <summary>Skips ALL_HEADERS (transaction descriptor and the like).</summary>
    public void SkipAllHeaders() => _reader.ReadBytes(_reader.ReadInt32() - 4);

    /// <summary>
    /// A parameter value from its TYPE_INFO, as SQLite stores it: integers and bits as long,
    /// dates as sortable text, guids as text, binary as bytes; null as DBNull. Only the types
    /// that SqlClient sends for this project's parameters.
    /// </summary>
    public object Value()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            {
                Byte();
                var length = Byte();
                return length switch
                {
                    0 => DBNull.Value,
                    1 => (long)_reader.ReadByte(),
                    2 => (long)_reader.ReadInt16(),
                    4 => (long)_reader.ReadInt32(),
                    _ => _reader.ReadInt64()
                };
            }
            case 0x6D: // FLTN
            {
                Byte();
                var length = Byte();
                return length == 0 ? DBNull.Value : length == 4 ? (double)_reader.ReadSingle() : _reader.ReadDouble();
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                var length = Byte();
                if (length == 0) return DBNull.Value;
                return Session.FormatDate(new DateTime(1900, 1, 1).AddDays(_reader.ReadInt32()).AddMilliseconds(Math.Round(_reader.ReadUInt32() * 10 / 3.0)));
            }
            case 0x24: // GUID
            {
                Byte();
                var length = Byte();
                return length == 0 ? DBNull.Value : new Guid(_reader.ReadBytes(16)).ToString();
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                Byte();
                Byte();
                var scale = Byte();
                var length = Byte();
                if (length == 0) return DBNull.Value;
                var positive = Byte() == 1;
                var magnitude = new System.Numerics.BigInteger(_reader.ReadBytes(length - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                return (double)(positive ? value : -value);
            }
            case 0xE7: // NVARCHAR
            {
                var max = UShort();
                _reader.ReadBytes(5);
                var bytes = max == 0xFFFF ? Plp() : Short();
                return bytes == null ? DBNull.Value : Encoding.Unicode.GetString(bytes);
            }
            case 0xA5: // BIGVARBINARY
            {
                var max = UShort();
                return (max == 0xFFFF ? Plp() : Short()) ?? (object)DBNull.Value;
            }
            case 0x22: // IMAGE
            {
                _reader.ReadInt32();
                var length = _reader.ReadInt32();
                return length == -1 ? DBNull.Value : _reader.ReadBytes(length);
            }
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in");
        }
    }

    private byte[] Short()
    {
        var length = UShort();
        return length == 0xFFFF ? null : _reader.ReadBytes(length);
    }

    private byte[] Plp()
    {
        if (_reader.ReadUInt64() == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (var chunk = _reader.ReadInt32(); chunk > 0; chunk = _reader.ReadInt32())
        {
            data.Write(_reader.ReadBytes(chunk));
        }
        return data.ToArray();
    }
}

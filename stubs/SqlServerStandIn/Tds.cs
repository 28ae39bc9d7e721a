// Stand-in for SQL Server (see StandInServer.cs): the TDS wire format it speaks, in the parts that
// Microsoft.Data.SqlClient uses for logins, batches, sp_executesql, transactions and bulk copy.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

/// <summary>The column and parameter types the stand-in reads and writes.</summary>
internal enum TdsType : byte
{
    Int1 = 0x30,
    Bit = 0x32,
    Int2 = 0x34,
    Int4 = 0x38,
    Float8 = 0x3E,
    Int8 = 0x7F,
    Text = 0x23,
    NText = 0x63,
    IntN = 0x26,
    DateTime2N = 0x2A,
    BitN = 0x68,
    FloatN = 0x6D,
    BigVarBinary = 0xA5,
    BigVarChar = 0xA7,
    BigChar = 0xAF,
    NVarChar = 0xE7,
    NChar = 0xEF
}

/// <summary>A column or parameter type: the TDS type, its maximum length (0xFFFF for MAX) and scale.</summary>
internal readonly record struct TdsColumn(string Name, TdsType Type, int Length, byte Scale = 7)
{
    public bool IsPlp => Length == 0xFFFF && Type is TdsType.NVarChar or TdsType.BigVarChar or TdsType.BigVarBinary;
}

/// <summary>Reads the little-endian fields of a request.</summary>
internal sealed class TdsReader(byte[] data, int position = 0)
{
    public int Position { get; set; } = position;
    public bool AtEnd => Position >= data.Length;

    public byte Byte() => data[Position++];
    public ushort UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public int Int32() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position)); Position += 4; return v; }
    public long Int64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(Position)); Position += 8; return v; }
    public byte[] Bytes(int count) { var v = data.AsSpan(Position, count).ToArray(); Position += count; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarChar() => Unicode(Byte());
    public string UsVarChar() => Unicode(UInt16());

    /// <summary>Skips the ALL_HEADERS block that leads batches, RPCs and transaction requests.</summary>
    public void SkipAllHeaders() => Position += BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position));

    public TdsColumn TypeInfo(string name)
    {
        var type = (TdsType)Byte();
        switch (type)
        {
            case TdsType.Int1 or TdsType.Bit: return new(name, type, 1);
            case TdsType.Int2: return new(name, type, 2);
            case TdsType.Int4: return new(name, type, 4);
            case TdsType.Int8 or TdsType.Float8: return new(name, type, 8);
            case TdsType.IntN or TdsType.BitN or TdsType.FloatN: return new(name, type, Byte());
            case TdsType.DateTime2N: return new(name, type, 0, Byte());
            case TdsType.BigVarBinary: return new(name, type, UInt16());
            case TdsType.BigVarChar or TdsType.BigChar or TdsType.NVarChar or TdsType.NChar:
                var length = UInt16();
                Position += 5; // collation
                return new(name, type, length);
            case TdsType.Text or TdsType.NText:
                var longLength = Int32();
                Position += 5;
                return new(name, type, longLength);
            default:
                // Only the types listed in TdsType are read here and any other type byte throws,
                // while SQL Server also accepts further TDS types such as decimal, money or
                // uniqueidentifier.
                throw new NotSupportedException($"TDS type 0x{(byte)type:X2} is not supported by the stand-in.");
        }
    }

    /// <summary>A value of the given type, as the .NET value SQLite is handed (DBNull for NULL).</summary>
    public object Value(TdsColumn column)
    {
        switch (column.Type)
        {
            case TdsType.Int1 or TdsType.Bit: return (long)Byte();
            case TdsType.Int2: return (long)(short)UInt16();
            case TdsType.Int4: return (long)Int32();
            case TdsType.Int8: return Int64();
            case TdsType.Float8: return BitConverter.Int64BitsToDouble(Int64());
            case TdsType.IntN or TdsType.BitN:
                return Byte() switch
                {
                    0 => DBNull.Value,
                    1 => (long)Byte(),
                    2 => (long)(short)UInt16(),
                    4 => (long)Int32(),
                    _ => Int64()
                };
            case TdsType.FloatN:
                return Byte() switch
                {
                    0 => DBNull.Value,
                    4 => (double)BitConverter.Int32BitsToSingle(Int32()),
                    _ => BitConverter.Int64BitsToDouble(Int64())
                };
            case TdsType.DateTime2N:
                int size = Byte();
                if (size == 0) return DBNull.Value;
                var time = Bytes(size - 3);
                var date = Bytes(3);
                long units = 0;
                for (int i = time.Length - 1; i >= 0; i--) units = units << 8 | time[i];
                long days = date[0] | date[1] << 8 | date[2] << 16;
                return new DateTime(days * TimeSpan.TicksPerDay + units * (long)Math.Pow(10, 7 - column.Scale));
            case TdsType.Text or TdsType.NText:
                int textLength = Int32();
                return textLength < 0 ? DBNull.Value : Decode(column.Type, Bytes(textLength));
        }

        byte[]? bytes;
        if (column.IsPlp)
        {
            long total = Int64();
            if (total == -1) return DBNull.Value;
            using var buffer = new MemoryStream();
            for (int chunk = Int32(); chunk != 0; chunk = Int32())
                buffer.Write(Bytes(chunk));
            bytes = buffer.ToArray();
        }
        else
        {
            int length = UInt16();
            bytes = length == 0xFFFF ? null : Bytes(length);
        }
        return bytes is null ? DBNull.Value : Decode(column.Type, bytes);
    }

    /// <summary>
    /// The collation skipped in TypeInfo is never consulted: varchar, char and text bytes are
    /// always read as Latin-1 (ISO-8859-1), while SQL Server decodes them with the code page of
    /// their collation, which is 1252 for SQL_Latin1_General_CP1.
    /// </summary>
    private static object Decode(TdsType type, byte[] bytes) => type switch
    {
        TdsType.NVarChar or TdsType.NChar or TdsType.NText => Encoding.Unicode.GetString(bytes),
        TdsType.BigVarChar or TdsType.BigChar or TdsType.Text => Encoding.Latin1.GetString(bytes),
        _ => bytes
    };
}

/// <summary>Builds a response token stream.</summary>
internal sealed class TdsWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort SelectCommand = 0xC1;

    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly MemoryStream _stream = new();

    public byte[] ToArray() => _stream.ToArray();

    public void Byte(byte value) => _stream.WriteByte(value);
    public void Bytes(ReadOnlySpan<byte> value) => _stream.Write(value);
    public void UInt16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); Bytes(b); }
    public void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Bytes(b); }
    public void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); Bytes(b); }
    public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
    public void UsVarChar(string value) { UInt16((ushort)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>A token that starts with its own 2-byte length.</summary>
    public void Token(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        var bytes = inner.ToArray();
        Byte(token);
        UInt16((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
        => Token(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        => Token(0xE3, t => { t.Byte(type); t.Byte((byte)newValue.Length); t.Bytes(newValue); t.Byte((byte)oldValue.Length); t.Bytes(oldValue); });

    public void Done(ushort status, ushort command, long count, byte token = 0xFD)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(count);
    }

    public void Error(int number, byte severity, string message, string server)
        => Token(0xAA, t =>
        {
            t.Int32(number);
            // The state here and the line number below are fixed at 1, and the procedure name is
            // empty, whereas SQL Server fills them in from the statement that failed.
            t.Byte(1);
            t.Byte(severity);
            t.UsVarChar(message);
            t.BVarChar(server);
            t.BVarChar(string.Empty);
            t.Int32(1);
        });

    public void ColumnMetadata(IReadOnlyList<TdsColumn> columns)
    {
        Byte(0x81);
        UInt16((ushort)columns.Count);
        foreach (var column in columns)
        {
            Int32(0);        // user type
            // Every column is flagged nullable whatever its data, unlike SQL Server, which reports
            // each column's declared nullability.
            UInt16(0x0009);  // nullable, updatable
            Byte((byte)column.Type);
            switch (column.Type)
            {
                case TdsType.IntN or TdsType.BitN or TdsType.FloatN:
                    Byte((byte)column.Length);
                    break;
                case TdsType.DateTime2N:
                    Byte(column.Scale);
                    break;
                case TdsType.BigVarBinary:
                    UInt16((ushort)column.Length);
                    break;
                default:
                    UInt16((ushort)column.Length);
                    // Every character column gets this one fixed collation, where SQL Server sends
                    // the collation of that particular column.
                    Bytes(Collation);
                    break;
            }
            BVarChar(column.Name);
        }
    }

    public void Row(IReadOnlyList<TdsColumn> columns, object?[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++)
            Value(columns[i], values[i] is DBNull ? null : values[i]);
    }

    private void Value(TdsColumn column, object? value)
    {
        switch (column.Type)
        {
            case TdsType.IntN or TdsType.BitN:
                if (value is null) { Byte(0); return; }
                long number = Convert.ToInt64(value);
                Byte((byte)column.Length);
                if (column.Length == 1) Byte((byte)number);
                else if (column.Length == 2) UInt16((ushort)number);
                else if (column.Length == 4) Int32((int)number);
                else Int64(number);
                return;
            case TdsType.FloatN:
                if (value is null) { Byte(0); return; }
                Byte(8);
                Int64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value)));
                return;
            case TdsType.DateTime2N:
                if (value is null) { Byte(0); return; }
                var dateTime = value is DateTime d ? d : DateTime.Parse(Convert.ToString(value)!, System.Globalization.CultureInfo.InvariantCulture);
                Byte(8);
                var time = BitConverter.GetBytes(dateTime.TimeOfDay.Ticks);
                Bytes(time.AsSpan(0, 5));
                var days = BitConverter.GetBytes((int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay));
                Bytes(days.AsSpan(0, 3));
                return;
        }

        byte[]? bytes = value switch
        {
            null => null,
            byte[] b => b,
            _ => Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!)
        };
        if (column.IsPlp)
        {
            if (bytes is null) { Int64(-1); return; }
            Int64(bytes.Length);
            if (bytes.Length > 0) { Int32(bytes.Length); Bytes(bytes); }
            Int32(0);
        }
        else if (bytes is null)
        {
            UInt16(0xFFFF);
        }
        else
        {
            UInt16((ushort)bytes.Length);
            Bytes(bytes);
        }
    }
}

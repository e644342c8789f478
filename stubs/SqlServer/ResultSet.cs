/*
 * Buffers every row of a SQLite reader first, so that a column's type can depend on all of its
 * values. Unlike SQL Server, which types each column from its schema, an expression column here
 * gets a type guessed from its non-null values. No values or only strings give nvarchar, and whole
 * numbers give int or bigint.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Writes a SQLite result as a TDS result set, each column typed as SQL Server gives it: from
/// the column's declared type, or, for an expression, from its values. @@IDENTITY comes back
/// numeric.
/// </summary>
public static class ResultSet
{
    private enum Kind { Bit, Int, BigInt, DateTime, Guid, Numeric, Float, VarBinary, Image, NText, NVarChar }

    public static long Write(SqliteDataReader reader, TdsWriter w, Func<string, string, string> declaredType)
    {
        var count = reader.FieldCount;
        var declared = Declared(reader, declaredType);
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[count];
            reader.GetValues(row);
            rows.Add(row);
        }

        var kinds = new Kind[count];
        var scales = new byte[count];
        w.Byte(0x81);
        w.UShort(count);
        for (var i = 0; i < count; i++)
        {
            var name = reader.GetName(i);
            var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
            kinds[i] = name == "last_insert_rowid()" ? Kind.Numeric : KindOf(declared[i], values);
            if (name == "last_insert_rowid()") name = "";
            // Unlike SQL Server, the scale comes from the largest scale among the values, not from
            // the declared decimal(p,s). For example, a decimal(10,2) column holding 1.5 and 2 is
            // sent with scale 1, and its precision is always sent as 38.
            if (kinds[i] == Kind.Numeric) scales[i] = (byte)values.Select(v => (decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
            w.Int(0);
            w.UShort(0x0001);
            TypeInfo(w, kinds[i], scales[i]);
            w.BVarchar(name);
        }

        foreach (var row in rows)
        {
            w.Byte(0xD1);
            for (var i = 0; i < count; i++) Value(w, kinds[i], scales[i], row[i]);
        }
        return rows.Count;
    }

    /// <summary>
    /// The declared type of each column that comes straight from a table, or null for an
    /// expression.
    /// </summary>
    private static string[] Declared(SqliteDataReader reader, Func<string, string, string> declaredType)
    {
        var schema = reader.GetSchemaTable();
        return schema.Rows.Cast<System.Data.DataRow>()
            .Select(row => row["BaseTableName"] is string table && row["BaseColumnName"] is string column ? declaredType(table, column) : null)
            .ToArray();
    }

    private static Kind KindOf(string declared, List<object> values)
    {
        if (declared == null)
        {
            if (values.Count == 0 || values.All(v => v is string)) return Kind.NVarChar;
            if (values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue)) return Kind.Int;
            if (values.All(v => v is long)) return Kind.BigInt;
            if (values.All(v => v is long || v is double)) return Kind.Float;
            return values.All(v => v is byte[]) ? Kind.VarBinary : Kind.NVarChar;
        }
        // Only the name before "(" counts. So varchar and char columns are sent as nvarchar with a
        // fixed 8000-byte length, and date or datetime2 are sent as datetime, where SQL Server
        // keeps each declared type and length.
        return declared.Split('(')[0].Trim().ToLowerInvariant() switch
        {
            "bit" => Kind.Bit,
            "tinyint" or "smallint" or "int" or "integer" => Kind.Int,
            "bigint" => Kind.BigInt,
            "datetime" or "smalldatetime" or "date" or "datetime2" => Kind.DateTime,
            "uniqueidentifier" => Kind.Guid,
            "decimal" or "numeric" or "money" or "smallmoney" => Kind.Numeric,
            "float" or "real" => Kind.Float,
            "binary" or "varbinary" or "timestamp" or "rowversion" => Kind.VarBinary,
            "image" => Kind.Image,
            "text" or "ntext" or "xml" => Kind.NText,
            _ => Kind.NVarChar
        };
    }

    private static void TypeInfo(TdsWriter w, Kind kind, byte scale)
    {
        switch (kind)
        {
            case Kind.Bit: w.Byte(0x68); w.Byte(1); break;
            case Kind.Int: w.Byte(0x26); w.Byte(4); break;
            case Kind.BigInt: w.Byte(0x26); w.Byte(8); break;
            case Kind.DateTime: w.Byte(0x6F); w.Byte(8); break;
            case Kind.Guid: w.Byte(0x24); w.Byte(16); break;
            case Kind.Numeric: w.Byte(0x6C); w.Byte(17); w.Byte(38); w.Byte(scale); break;
            case Kind.Float: w.Byte(0x6D); w.Byte(8); break;
            case Kind.VarBinary: w.Byte(0xA5); w.UShort(8000); break;
            case Kind.NVarChar: w.Byte(0xE7); w.UShort(8000); w.Bytes(TdsWriter.Collation); break;
            case Kind.Image:
            case Kind.NText:
                w.Byte(kind == Kind.Image ? (byte)0x22 : (byte)0x63);
                w.Int(int.MaxValue);
                if (kind == Kind.NText) w.Bytes(TdsWriter.Collation);
                w.Byte(1);
                w.UsVarchar("table");
                break;
        }
    }

    private static void Value(TdsWriter w, Kind kind, byte scale, object value)
    {
        if (value is DBNull)
        {
            if (kind is Kind.NVarChar or Kind.VarBinary) w.UShort(0xFFFF); else w.Byte(0);
            return;
        }
        var invariant = CultureInfo.InvariantCulture;
        switch (kind)
        {
            case Kind.Bit: w.Byte(1); w.Byte((byte)(Convert.ToInt64(value, invariant) != 0 ? 1 : 0)); break;
            case Kind.Int: w.Byte(4); w.Int(Convert.ToInt32(value, invariant)); break;
            case Kind.BigInt: w.Byte(8); w.Long(Convert.ToInt64(value, invariant)); break;
            case Kind.Float: w.Byte(8); w.Double(Convert.ToDouble(value, invariant)); break;
            case Kind.Guid: w.Byte(16); w.Bytes((value is byte[] raw ? new Guid(raw) : Guid.Parse((string)value)).ToByteArray()); break;
            case Kind.DateTime:
            {
                var date = DateTime.Parse(Convert.ToString(value, invariant), invariant);
                w.Byte(8);
                w.Int((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
                break;
            }
            case Kind.Numeric:
            {
                var number = Math.Round(Convert.ToDecimal(value, invariant), scale) * (decimal)Math.Pow(10, scale);
                var magnitude = new System.Numerics.BigInteger(Math.Abs(number)).ToByteArray(isUnsigned: true);
                w.Byte(17);
                w.Byte((byte)(number < 0 ? 0 : 1));
                w.Bytes(magnitude);
                w.Bytes(new byte[16 - magnitude.Length]);
                break;
            }
            case Kind.VarBinary:
            {
                var bytes = value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, invariant));
                w.UShort(bytes.Length);
                w.Bytes(bytes);
                break;
            }
            case Kind.Image:
            case Kind.NText:
            {
                var bytes = kind == Kind.Image ? value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, invariant))
                    : Encoding.Unicode.GetBytes(value is byte[] blob ? Encoding.UTF8.GetString(blob) : Convert.ToString(value, invariant));
                w.Byte(16);
                w.Bytes(new byte[16]);
                w.Bytes(new byte[8]);
                w.Int(bytes.Length);
                w.Bytes(bytes);
                break;
            }
            default:
            {
                var bytes = Encoding.Unicode.GetBytes(value is byte[] blob ? Encoding.UTF8.GetString(blob) : Convert.ToString(value, invariant));
                w.UShort(bytes.Length);
                w.Bytes(bytes);
                break;
            }
        }
    }
}

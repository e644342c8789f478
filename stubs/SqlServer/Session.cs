/*
 * Serves one TCP connection on its own thread. Each TDS message is read whole and answered by its
 * type. SQL statements are rewritten, then run against the SQLite file named by the login's
 * database.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// One client connection: its login, its SQLite database and its transaction.
/// </summary>
public sealed class Session
{
    private const int PacketSize = 4096;
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly string _folder;
    private SqliteConnection _db;
    private SqliteTransaction _transaction;
    private byte _packetId;

    public Session(TcpClient client, string folder)
    {
        _client = client;
        _stream = client.GetStream();
        _folder = folder;
    }

    public static string FormatDate(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public void Run()
    {
        try
        {
            for (var message = Read(out var type); message != null; message = Read(out type))
            {
                var response = new TdsWriter();
                switch (type)
                {
                    case 0x12: PreLogin(response); break;
                    case 0x10: Login(message, response); break;
                    case 0x01: Batch(message, response); break;
                    case 0x03: Rpc(message, response); break;
                    case 0x0E: TransactionRequest(message, response); break;
                    case 0x06: response.DoneToken(TdsWriter.Done, 0x20, 0); break;
                    default: throw new NotSupportedException($"Message type 0x{type:X2}");
                }
                Send(response.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Connection closed: {ex.Message}");
        }
        finally
        {
            _transaction?.Dispose();
            _db?.Dispose();
            _client.Dispose();
        }
    }

    private byte[] Read(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        byte status;
        do
        {
            if (!Fill(header)) return null;
            type = header[0];
            status = header[1];
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!Fill(body)) return null;
            message.Write(body);
        }
        while ((status & 0x01) == 0);
        return message.ToArray();
    }

    private bool Fill(byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var count = _stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) return false;
            read += count;
        }
        return true;
    }

    private void Send(byte[] data)
    {
        var offset = 0;
        do
        {
            var length = Math.Min(PacketSize - 8, data.Length - offset);
            var last = offset + length == data.Length;
            var total = length + 8;
            _stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, ++_packetId, 0 });
            _stream.Write(data, offset, length);
            offset += length;
        }
        while (offset < data.Length);
    }

    private static void PreLogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            w.Byte((byte)i);
            w.Byte((byte)(offset >> 8));
            w.Byte((byte)offset);
            w.Byte(0);
            w.Byte((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (var option in options) w.Bytes(option);
    }

    private void Login(byte[] message, TdsWriter w)
    {
        var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
        // An empty database name opens master.db here, whereas SQL Server uses the login's default
        // database.
        if (database.Length == 0) database = "master";

        _db = new SqliteConnection($"Data Source={Path.Combine(_folder, database + ".db")}");
        _db.Open();
        Execute("PRAGMA journal_mode=WAL");
        Execute("CREATE TABLE IF NOT EXISTS kx_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT)");

        w.Token(0xAD, t =>
        {
            t.Byte(1);
            t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            t.BVarchar("Microsoft SQL Server");
            t.Bytes(new byte[] { 16, 0, 0, 0 });
        });
        w.Token(0xE3, t => { t.Byte(1); t.BVarchar(database); t.BVarchar(""); });
        w.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
        w.DoneToken(TdsWriter.Done, 0, 0);
    }

    private void TransactionRequest(byte[] message, TdsWriter w)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        var request = reader.UShort();
        var descriptor = BitConverter.GetBytes((long)_db.GetHashCode());
        if (request == 5)
        {
            _transaction = _db.BeginTransaction();
            w.EnvChange(8, descriptor, Array.Empty<byte>());
        }
        else if (request == 7 || request == 8)
        {
            if (request == 7) _transaction.Commit(); else _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
            w.EnvChange((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), descriptor);
        }
        else
        {
            throw new NotSupportedException($"Transaction request {request}");
        }
        w.DoneToken(TdsWriter.Done, 0, 0);
    }

    private void Batch(byte[] message, TdsWriter w)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        try
        {
            Statement(reader.Rest(), new Dictionary<string, object>(), w, TdsWriter.Done);
            w.DoneToken(TdsWriter.Done, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            w.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0);
        }
    }

    /// <summary>
    /// sp_executesql (procedure id 10: statement, declarations, then the parameters) or a
    /// procedure by name, kept by CREATE PROCEDURE.
    /// </summary>
    private void Rpc(byte[] message, TdsWriter w)
    {
        var reader = new TdsReader(message);
        reader.SkipAllHeaders();
        var nameLength = reader.UShort();
        var name = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : throw new NotSupportedException("Procedure id")) : reader.Ucs2(nameLength);
        reader.UShort();
        var parameters = new List<KeyValuePair<string, object>>();
        while (!reader.AtEnd)
        {
            var parameterName = reader.Ucs2(reader.Byte()).TrimStart('@');
            var byDefault = (reader.Byte() & 0x02) != 0; // fDefaultValue: SqlClient's null Value asks for the declared default
            var value = reader.Value();
            if (!byDefault) parameters.Add(new(parameterName, value));
        }

        try
        {
            var status = 0;
            if (name == "sp_executesql")
            {
                // The declarations string in the second parameter is skipped, so declared
                // parameter types are never applied, unlike sp_executesql in SQL Server; values
                // keep the types they arrived with.
                var values = parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                Statement((string)parameters[0].Value, values, w, TdsWriter.DoneInProc);
            }
            else
            {
                status = Procedure(name.Split('.').Last().Trim('[', ']'), parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase), w);
            }
            w.Byte(0x79);
            w.Int(status);
            w.DoneToken(TdsWriter.DoneProc, 0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex.Message);
            w.DoneToken(TdsWriter.DoneProc, TdsWriter.DoneError, 0);
        }
    }

    /// <summary>
    /// Runs a kept procedure: its declared parameters are bound from the call, or from their
    /// defaults, and one with neither fails the call; its statements run in turn, and RETURN
    /// gives the status.
    /// </summary>
    private int Procedure(string name, Dictionary<string, object> given, TdsWriter w)
    {
        using var find = Command("SELECT parameters, body FROM kx_procedures WHERE name = @name");
        find.Parameters.AddWithValue("@name", name);
        using var found = find.ExecuteReader();
        if (!found.Read()) throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
        var declarations = found.GetString(0);
        var body = found.GetString(1);
        found.Close();

        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (Match declaration in Regex.Matches(declarations, @"@(\w+)\s+\w+(?:\s*\([^)]*\))?(?:\s*=\s*('(?:[^']|'')*'|[^,\s]+))?"))
        {
            var parameter = declaration.Groups[1].Value;
            values[parameter] = given.TryGetValue(parameter, out var value) ? value
                : declaration.Groups[2].Success ? Literal(declaration.Groups[2].Value)
                : throw new InvalidOperationException($"Procedure or function '{name}' expects parameter '@{parameter}', which was not supplied.");
        }

        // A body is split only at semicolons outside quotes. Unlike in SQL Server, two statements
        // with no semicolon between them stay one piece, and IF or BEGIN/END blocks go to SQLite
        // as they stand.
        foreach (var statement in SplitStatements(body))
        {
            // RETURN is recognised only when it begins a split statement, and it ends the
            // procedure at that point.
            var returned = Regex.Match(statement, @"^RETURN\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (returned.Success)
            {
                using var evaluate = Bind(Command("SELECT " + Rewrite(returned.Groups[1].Value)), values);
                return Convert.ToInt32(evaluate.ExecuteScalar() is var status and not DBNull ? status : 0);
            }
            Statement(statement, values, w, TdsWriter.DoneInProc);
        }
        return 0;
    }

    private static object Literal(string text)
    {
        if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return DBNull.Value;
        if (text.StartsWith('\'')) return text[1..^1].Replace("''", "'");
        return long.TryParse(text, out var whole) ? whole : double.Parse(text, CultureInfo.InvariantCulture);
    }

    private static IEnumerable<string> SplitStatements(string body)
    {
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in body)
        {
            if (c == '\'') quoted = !quoted;
            if (c == ';' && !quoted)
            {
                if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
    }

    /// <summary>
    /// The T-SQL forms that SQLite lacks, rewritten: master..sysdatabases, @@IDENTITY, GETDATE(),
    /// IDENTITY columns and SET NOCOUNT.
    /// </summary>
    private static string Rewrite(string sql)
    {
        const RegexOptions options = RegexOptions.IgnoreCase;
        sql = Regex.Replace(sql, @"master\.\.sysdatabases", "temp.kx_sysdatabases", options);
        sql = Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", options);
        sql = Regex.Replace(sql, @"GETDATE\(\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", options);
        // The seed and increment are dropped, unlike SQL Server: IDENTITY(100,5) gives a first row
        // 1 and a next row 2 here, where SQL Server gives 100 and then 105.
        sql = Regex.Replace(sql, @"\b(?:big)?int\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", options);
        sql = Regex.Replace(sql, @"\bSET\s+NOCOUNT\s+(?:ON|OFF)\s*;?", "", options);
        return sql;
    }

    /// <summary>
    /// Runs one piece of SQL, which may hold several statements, and writes each result set and
    /// the rows it changed. CREATE PROCEDURE is kept for later calls instead.
    /// </summary>
    private void Statement(string sql, Dictionary<string, object> values, TdsWriter w, byte doneToken)
    {
        // The procedure text is stored without being checked, so errors in its body show only when
        // it is called, whereas SQL Server parses the body at creation.
        var procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (procedure.Success)
        {
            using var keep = Command("INSERT INTO kx_procedures (name, parameters, body) VALUES (@name, @parameters, @body)");
            keep.Parameters.AddWithValue("@name", procedure.Groups[1].Value);
            keep.Parameters.AddWithValue("@parameters", procedure.Groups[2].Value);
            keep.Parameters.AddWithValue("@body", procedure.Groups[3].Value);
            keep.ExecuteNonQuery();
            w.DoneToken(doneToken, TdsWriter.DoneMore, 0);
            return;
        }

        sql = Rewrite(sql);
        if (sql.Contains("temp.kx_sysdatabases")) ListDatabases();

        using var command = Bind(Command(sql), values);
        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount > 0)
            {
                var rows = ResultSet.Write(reader, w, DeclaredType);
                w.DoneToken(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, rows);
            }
        }
        while (reader.NextResult());
        if (reader.RecordsAffected >= 0)
        {
            w.DoneToken(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, reader.RecordsAffected, 0xC5);
        }
    }

    private void ListDatabases()
    {
        Execute("CREATE TEMP TABLE IF NOT EXISTS kx_sysdatabases (name nvarchar(128)); DELETE FROM temp.kx_sysdatabases");
        var names = Directory.GetFiles(_folder, "*.db").Select(Path.GetFileNameWithoutExtension).Append("master").Distinct();
        foreach (var name in names)
        {
            using var insert = Command("INSERT INTO temp.kx_sysdatabases (name) VALUES (@name)");
            insert.Parameters.AddWithValue("@name", name);
            insert.ExecuteNonQuery();
        }
    }

    private string DeclaredType(string table, string column)
    {
        using var type = Command("SELECT type FROM pragma_table_info(@table) WHERE name = @column COLLATE NOCASE");
        type.Parameters.AddWithValue("@table", table);
        type.Parameters.AddWithValue("@column", column);
        return type.ExecuteScalar() as string;
    }

    private SqliteCommand Command(string sql)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        command.Transaction = _transaction;
        return command;
    }

    private static SqliteCommand Bind(SqliteCommand command, Dictionary<string, object> values)
    {
        foreach (var value in values)
        {
            var used = Regex.Match(command.CommandText, "@" + Regex.Escape(value.Key) + @"\b", RegexOptions.IgnoreCase);
            if (used.Success)
            {
                command.Parameters.AddWithValue(used.Value, value.Value);
            }
        }
        return command;
    }

    private void Execute(string sql)
    {
        using var command = Command(sql);
        command.ExecuteNonQuery();
    }
}

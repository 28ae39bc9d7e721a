// Stand-in for SQL Server, which cannot run on this machine and which no package serves. It is a
// TDS endpoint on 127.0.0.1 (port chosen by the OS) for Microsoft.Data.SqlClient with
// Encrypt=False: it answers PRELOGIN without encryption, checks a SQL login against its one user,
// and hands every statement to SQLite (one database file per database name), so rows and counts
// are computed for real. It serves SQL batches, sp_executesql, transaction begin/commit/rollback,
// and bulk copy (the metadata query SqlBulkCopy runs first, "insert bulk" and the rows it sends).
// SQLite errors reach the client as SQL errors. Nothing else of SQL Server is there.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private const int PacketSize = 4096;
    private const string ServerName = "SqlServerStandIn";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpClient> _clients = new();
    private readonly Task _acceptLoop;
    private readonly bool _ownsDirectory;

    public string User { get; }
    public string Password { get; }
    public string DataDirectory { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>A connection string for the given database on this server.</summary>
    public string ConnectionString(string database = "master")
        => $"Data Source=127.0.0.1,{Port};Initial Catalog={database};User ID={User};Password={Password};Encrypt=False;Connect Timeout=10";

    private StandInServer(string user, string password, string? dataDirectory)
    {
        User = user;
        Password = password;
        _ownsDirectory = dataDirectory is null;
        DataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);
        _listener.Start();
        _acceptLoop = AcceptLoopAsync();
    }

    /// <summary>Starts a server that keeps its databases in <paramref name="dataDirectory"/> (a new temporary folder when null).</summary>
    public static StandInServer Start(string user = "sa", string password = "StandIn#1", string? dataDirectory = null)
        => new(user, password, dataDirectory);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        lock (_clients)
            foreach (var client in _clients) client.Dispose();
        try { await _acceptLoop.ConfigureAwait(false); } catch (Exception) { }
        SqliteConnection.ClearAllPools();
        // A temporary folder made by Start goes with the server.
        for (int attempt = 0; _ownsDirectory && attempt < 10 && Directory.Exists(DataDirectory); attempt++)
        {
            try { Directory.Delete(DataDirectory, recursive: true); }
            catch (IOException) { await Task.Delay(100).ConfigureAwait(false); }
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception) { return; }
            lock (_clients) _clients.Add(client);
            _ = Task.Run(() => new Session(this, client).RunAsync());
        }
    }

    private string DatabasePath(string database)
        => Path.Combine(DataDirectory, string.Concat(database.Split(Path.GetInvalidFileNameChars())) + ".sqlite3");

    /// <summary>One client connection: its SQLite connection, open transaction and pending bulk load.</summary>
    private sealed class Session(StandInServer server, TcpClient client)
    {
        private readonly NetworkStream _stream = client.GetStream();
        private SqliteConnection? _db;
        private SqliteTransaction? _tx;
        private long _txDescriptor;
        private string? _bulkTable;

        public async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    var (type, payload) = await ReadMessageAsync().ConfigureAwait(false);
                    var response = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: PreLogin(response); break;
                        case 0x10: if (!Login(payload, response)) { await SendAsync(response).ConfigureAwait(false); return; } break;
                        case 0x01: Guard(response, () => Batch(payload, response)); break;
                        case 0x03: Guard(response, () => Rpc(payload, response)); break;
                        case 0x0E: Guard(response, () => TransactionRequest(payload, response)); break;
                        case 0x07: Guard(response, () => BulkLoad(payload, response)); break;
                        // Messages are handled one at a time, so an attention is read only after
                        // the request before it has finished and answered. It is acknowledged with
                        // an attention DONE, but nothing is cancelled, whereas SQL Server stops
                        // the request that is running.
                        case 0x06: response.Done(TdsWriter.DoneAttention, 0, 0); break;
                        default: return;
                    }
                    await SendAsync(response).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // The client went away, or the server is stopping.
            }
            finally
            {
                _tx?.Dispose();
                _db?.Dispose();
                client.Dispose();
            }
        }

        private async Task<(byte Type, byte[] Payload)> ReadMessageAsync()
        {
            using var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                await _stream.ReadExactlyAsync(header).ConfigureAwait(false);
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                await _stream.ReadExactlyAsync(body).ConfigureAwait(false);
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                    return (header[0], message.ToArray());
            }
        }

        private async Task SendAsync(TdsWriter response)
        {
            var data = response.ToArray();
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                var packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
                packet[6] = packetId++;
                data.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
                await _stream.WriteAsync(packet).ConfigureAwait(false);
                if (data.Length == 0) break;
            }
        }

        private static void PreLogin(TdsWriter response)
        {
            // Options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
            byte[][] values = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [], [0x00]];
            int offset = values.Length * 5 + 1;
            for (byte token = 0; token < values.Length; token++)
            {
                response.Byte(token);
                response.Byte((byte)(offset >> 8)); response.Byte((byte)offset);
                response.Byte(0); response.Byte((byte)values[token].Length);
                offset += values[token].Length;
            }
            response.Byte(0xFF);
            foreach (var value in values) response.Bytes(value);
        }

        private bool Login(byte[] payload, TdsWriter response)
        {
            string Field(int at, bool password = false)
            {
                int offset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at));
                int chars = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at + 2));
                var bytes = payload.AsSpan(offset, chars * 2).ToArray();
                if (password)
                    for (int i = 0; i < bytes.Length; i++) { int b = bytes[i] ^ 0xA5; bytes[i] = (byte)((b >> 4) | (b << 4)); }
                return Encoding.Unicode.GetString(bytes);
            }

            string user = Field(40), password = Field(44, password: true), database = Field(68);
            if (user != server.User || password != server.Password)
            {
                response.Error(18456, 14, $"Login failed for user '{user}'.", ServerName);
                response.Done(TdsWriter.DoneError, 0, 0);
                return false;
            }

            if (string.IsNullOrEmpty(database)) database = "master";
            // Database names are mapped to file names with their invalid file-name characters
            // dropped. Two names that differ only in such characters therefore share one SQLite
            // file, where SQL Server keeps them as separate databases.
            _db = new SqliteConnection($"Data Source={server.DatabasePath(database)};Default Timeout=30");
            _db.Open();
            using (var wal = _db.CreateCommand()) { wal.CommandText = "PRAGMA journal_mode=WAL"; wal.ExecuteNonQuery(); }

            response.EnvChange(1, database, "master");
            response.EnvChange(7, TdsWriter.Collation, []);
            response.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Bytes([0x74, 0x00, 0x00, 0x04]);
                t.BVarChar(ServerName);
                t.Bytes([16, 0, 0, 0]);
            });
            response.Done(0, 0, 0);
            return true;
        }

        /// <summary>Runs the request; a failure becomes an error token and an error DONE.</summary>
        private static void Guard(TdsWriter response, Action run)
        {
            try
            {
                run();
            }
            catch (SqliteException ex)
            {
                // Busy or locked databases count as deadlocks, which the data layer retries.
                response.Error(ex.SqliteErrorCode is 5 or 6 ? 1205 : 50000 + ex.SqliteErrorCode, 16, ex.Message, ServerName);
                response.Done(TdsWriter.DoneError, 0, 0);
            }
            catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or FormatException)
            {
                // Exceptions of any other type escape Guard and reach the catch in RunAsync, which
                // ends the session. The client sees the connection drop instead of an error token,
                // which SQL Server would send.
                response.Error(50000, 16, ex.Message, ServerName);
                response.Done(TdsWriter.DoneError, 0, 0);
            }
        }

        private void Batch(byte[] payload, TdsWriter response)
        {
            var reader = new TdsReader(payload);
            reader.SkipAllHeaders();
            var text = Encoding.Unicode.GetString(payload, reader.Position, payload.Length - reader.Position);

            // Only the table name is taken from insert bulk; its column list and options are
            // ignored. The columns used come from the metadata at the head of the bulk load that
            // follows.
            var insertBulk = Regex.Match(text, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
            if (insertBulk.Success)
            {
                _bulkTable = TableName(insertBulk.Groups[1].Value);
                response.Done(0, 0, 0);
                return;
            }
            if (text.Contains("sp_tablecollations", StringComparison.OrdinalIgnoreCase))
            {
                BulkCopyMetadata(text, response);
                return;
            }

            long affected = Execute(text, [], response, 0xFD);
            response.Done(affected >= 0 ? TdsWriter.DoneCount : (ushort)0, 0, Math.Max(0, affected));
        }

        private void Rpc(byte[] payload, TdsWriter response)
        {
            var reader = new TdsReader(payload);
            reader.SkipAllHeaders();
            int nameLength = reader.UInt16();
            if (nameLength != 0xFFFF ? reader.Unicode(nameLength).TrimStart('[').TrimEnd(']') != "sp_executesql" : reader.UInt16() != 10)
                throw new NotSupportedException("The stand-in runs sp_executesql only.");
            reader.UInt16(); // option flags

            var parameters = new List<(string Name, object Value)>();
            while (!reader.AtEnd)
            {
                var name = reader.BVarChar();
                reader.Byte(); // status flags
                var column = reader.TypeInfo(name);
                parameters.Add((name, reader.Value(column)));
            }

            var statement = (string)parameters[0].Value;
            // The first parameter is the statement and the second the parameter declaration list.
            // The declared types are ignored: the remaining values are bound to SQLite by name
            // with whatever CLR type the TDS reader produced.
            long affected = Execute(statement, parameters.Skip(2).ToList(), response, 0xFF);
            if (affected >= 0)
                response.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, 0, affected, 0xFF);
            response.Byte(0x79);
            response.Int32(0);
            response.Done(0, 0, 0, 0xFE);
        }

        /// <summary>Runs SQL on SQLite, writing each result set; returns the rows changed, or -1.</summary>
        private long Execute(string sql, List<(string Name, object Value)> parameters, TdsWriter response, byte doneToken)
        {
            using var command = _db!.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _tx;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);

            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                // Type names are taken on the first row, where SQLite reports a declared type or,
                // for an expression, the type of its value.
                string[]? typeNames = null;
                var rows = new List<object?[]>();
                while (reader.Read())
                {
                    typeNames ??= Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
                    var row = new object?[reader.FieldCount];
                    reader.GetValues(row!);
                    rows.Add(row);
                }
                // With no rows, typeNames stays null and every column goes out as NVARCHAR,
                // whatever its declared type. SQL Server would report the real column types even
                // for an empty result.
                var columns = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => Column(reader.GetName(i), TypeName(typeNames?[i], rows, i)))
                    .ToList();
                response.ColumnMetadata(columns);
                foreach (var row in rows) response.Row(columns, row);
                response.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.SelectCommand, rows.Count, doneToken);
            }
            while (reader.NextResult());
            return reader.RecordsAffected;
        }

        /// <summary>A BLOB type name stands for binary only where a value really is binary.</summary>
        private static string TypeName(string? typeName, List<object?[]> rows, int ordinal)
            => typeName is null or "BLOB" && !rows.Any(r => r[ordinal] is byte[]) ? "NVARCHAR" : typeName;

        /// <summary>Maps a SQLite declared type (or value type) to the TDS column type sent for it.</summary>
        private static TdsColumn Column(string name, string declared)
        {
            var type = declared.ToUpperInvariant();
            var size = Regex.Match(type, @"\((\d+)\)");
            // Sizes above 4000 become -1 and so the max length 0xFFFF. Every declared type that is
            // not numeric, date or binary is sent as NVARCHAR, so VARCHAR(50) goes out as NVarChar
            // with length 100, unlike SQL Server, which keeps varchar as varchar.
            int length = size.Success && int.Parse(size.Groups[1].Value) <= 4000 ? int.Parse(size.Groups[1].Value) : -1;
            if (type.Contains("BIGINT") || type == "INTEGER") return new(name, TdsType.IntN, 8);
            if (type.Contains("SMALLINT")) return new(name, TdsType.IntN, 2);
            if (type.Contains("TINYINT")) return new(name, TdsType.IntN, 1);
            if (type.Contains("BIT")) return new(name, TdsType.BitN, 1);
            if (type.Contains("INT")) return new(name, TdsType.IntN, 4);
            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return new(name, TdsType.FloatN, 8);
            if (type.Contains("DATETIME")) return new(name, TdsType.DateTime2N, 0, 7);
            if (type.Contains("BLOB") || type.Contains("BINARY")) return new(name, TdsType.BigVarBinary, length > 0 ? length : 0xFFFF);
            return new(name, TdsType.NVarChar, length > 0 ? length * 2 : 0xFFFF);
        }

        private static string TableName(string multipartName)
            => multipartName.Split('.').Last().Trim('[', ']', '"');

        /// <summary>
        /// Answers the query SqlBulkCopy runs before a bulk load: @@TRANCOUNT, the table's columns
        /// (metadata only), their collations, and (where asked for) an empty column-alias set.
        /// </summary>
        private void BulkCopyMetadata(string text, TdsWriter response)
        {
            var table = TableName(Regex.Match(text, @"sp_tablecollations_\d+\s+N'([^']*)'", RegexOptions.IgnoreCase).Groups[1].Value);
            var columns = new List<TdsColumn>();
            using (var command = _db!.CreateCommand())
            {
                command.CommandText = "SELECT name, type FROM pragma_table_info($table)";
                command.Parameters.AddWithValue("$table", table);
                command.Transaction = _tx;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    columns.Add(Column(reader.GetString(0), reader.GetString(1)));
            }
            if (columns.Count == 0)
                throw new InvalidOperationException($"Invalid object name '{table}'.");

            TdsColumn[] tranCount = [new(string.Empty, TdsType.IntN, 4)];
            response.ColumnMetadata(tranCount);
            response.Row(tranCount, [_tx is null ? 0 : 1]);
            response.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.SelectCommand, 1);

            response.ColumnMetadata(columns);
            response.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.SelectCommand, 0);

            TdsColumn[] collations = [new("colid", TdsType.IntN, 4), new("name", TdsType.NVarChar, 256), new("tds_collation", TdsType.BigVarBinary, 5), new("collation_name", TdsType.NVarChar, 256)];
            response.ColumnMetadata(collations);
            for (int i = 0; i < columns.Count; i++)
            {
                bool isText = columns[i].Type is TdsType.NVarChar or TdsType.BigVarChar;
                // Every text column reports SQL_Latin1_General_CP1_CI_AS, whatever collation the
                // SQLite column has.
                response.Row(collations, [i + 1, columns[i].Name, isText ? TdsWriter.Collation : null, isText ? "SQL_Latin1_General_CP1_CI_AS" : null]);
            }
            response.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.SelectCommand, columns.Count);

            if (text.Contains("#Column_Aliases", StringComparison.OrdinalIgnoreCase))
            {
                TdsColumn[] aliases = [new("Canonical_Column_Name", TdsType.NVarChar, 256), new("Aliased_Column_Name", TdsType.NVarChar, 256)];
                response.ColumnMetadata(aliases);
                response.Done(TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.SelectCommand, 0);
            }
            response.Done(0, 0, 0);
        }

        /// <summary>The rows of a bulk load: column metadata, ROW tokens, DONE; inserted in one transaction.</summary>
        private void BulkLoad(byte[] payload, TdsWriter response)
        {
            var table = _bulkTable ?? throw new InvalidOperationException("A bulk load arrived without an insert bulk statement.");
            _bulkTable = null;
            var reader = new TdsReader(payload);
            if (reader.Byte() != 0x81)
                throw new InvalidOperationException("A bulk load must start with column metadata.");
            var columns = new List<TdsColumn>();
            for (int count = reader.UInt16(), i = 0; i < count; i++)
            {
                reader.Int32();  // user type
                reader.UInt16(); // flags
                var column = reader.TypeInfo(string.Empty);
                if (column.Type is TdsType.Text or TdsType.NText)
                    for (int parts = reader.Byte(); parts > 0; parts--) reader.UsVarChar();
                columns.Add(column with { Name = reader.BVarChar() });
            }

            var local = _tx is null ? _db!.BeginTransaction() : null;
            using var command = _db!.CreateCommand();
            command.Transaction = _tx ?? local;
            command.CommandText = $"INSERT INTO \"{table}\" ({string.Join(", ", columns.Select(c => $"\"{c.Name}\""))}) VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))})";
            long rows = 0;
            while (!reader.AtEnd && reader.Byte() == 0xD1)
            {
                command.Parameters.Clear();
                for (int i = 0; i < columns.Count; i++)
                    command.Parameters.AddWithValue("$p" + i, reader.Value(columns[i]));
                command.ExecuteNonQuery();
                rows++;
            }
            local?.Commit();
            local?.Dispose();
            response.Done(TdsWriter.DoneCount, 0, rows);
        }

        private void TransactionRequest(byte[] payload, TdsWriter response)
        {
            var reader = new TdsReader(payload);
            reader.SkipAllHeaders();
            var descriptor = BitConverter.GetBytes(_txDescriptor);
            switch (reader.UInt16())
            {
                case 5: // begin
                    // A session holds at most one transaction. A second begin fails, where SQL
                    // Server would nest it and raise @@TRANCOUNT. This is why the @@TRANCOUNT sent
                    // before a bulk copy is only 0 or 1.
                    if (_tx is not null) throw new InvalidOperationException("A transaction is already open.");
                    _tx = _db!.BeginTransaction();
                    _txDescriptor++;
                    response.EnvChange(8, BitConverter.GetBytes(_txDescriptor), []);
                    break;
                case 7: // commit
                    (_tx ?? throw new InvalidOperationException("No transaction is open.")).Commit();
                    EndTransaction();
                    response.EnvChange(9, [], descriptor);
                    break;
                case 8: // rollback
                    (_tx ?? throw new InvalidOperationException("No transaction is open.")).Rollback();
                    EndTransaction();
                    response.EnvChange(10, [], descriptor);
                    break;
                default:
                    throw new NotSupportedException("The stand-in supports begin, commit and rollback only.");
            }
            response.Done(0, 0, 0);
        }

        private void EndTransaction()
        {
            _tx!.Dispose();
            _tx = null;
        }
    }
}

using System.Data;
using Dallevo.Core.Data.Abstractions;
using Dallevo.Core.Data.Access.Shortcuts;
using Dallevo.Core.Data.Batches;
using Dallevo.Core.Data.Batches.GameBatches;
using Dallevo.Core.Data.SqlClient;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;
using Xunit;

namespace Dallevo.Core.Tests;

/// <summary>The data layer against the SQL Server stand-in, started in-process for each test.</summary>
public sealed class SqlDataTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, so the null-forgiving
    /// initialisers are never read as null.
    /// </summary>
    private StandInServer _server = null!;
    private SqlOptions _options = null!;
    private SqlExecutor _sql = null!;

    public Task InitializeAsync()
    {
        // A new server per test class instance keeps tables from one test out of the next.
        _server = StandInServer.Start();
        var cs = _server.ConnectionString("VPLUS");
        // All eight read and write targets share one connection string, so a write through any
        // target is visible to a read-only query on Vplus.
        _options = new SqlOptions
        {
            VplusWrite = cs, VplusRead = cs, AccountWrite = cs, AccountRead = cs,
            ShardWrite = cs, ShardRead = cs, ShardLogWrite = cs, ShardLogRead = cs,
            RetryPolicy = new SqlRetryPolicy { MinMilliseconds = 1, DeltaMilliseconds = 1, MaxMilliseconds = 5 }
        };
        _sql = new SqlExecutor(new SqlConnectionFactory(_options), _options);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Identifiers cannot be SQL parameters, so the table name goes into the text; only literal
    /// names from these tests are passed.
    /// </summary>
    private Task<long> CountAsync(string table) => _sql.ScalarVplusROAsync<long>($"SELECT COUNT(*) FROM {table}").AsTask();

    [Fact]
    public async Task Executor_and_shortcuts_run_commands_scalars_and_queries_with_typed_parameters()
    {
        // One column per parameter helper used below, so each typed setter is checked against a
        // matching SQL type.
        await _sql.ExecVplusAsync("CREATE TABLE Items (Id INT, Small SMALLINT, Tiny TINYINT, Big BIGINT, Flag BIT, Ratio FLOAT, Code VARCHAR(10), Name NVARCHAR(50), Stamp DATETIME2)");
        var stamp = new DateTime(2026, 12, 14, 10, 30, 15, 250);
        // One parameterised row and one literal row with NULL name and stamp; ExecVplusAsync
        // returns the rows-affected count, hence 2.
        int inserted = await _sql.ExecVplusAsync(
            "INSERT INTO Items VALUES (@id, @small, @tiny, @big, @flag, @ratio, @code, @name, @stamp), (2, 0, 0, 0, 0, 0, 'b', NULL, NULL)",
            p => p.Int("@id", 1).SmallInt("@small", -2).TinyInt("@tiny", 3).BigInt("@big", 1L << 40).Bit("@flag", true)
                  .Float("@ratio", 0.5).VarChar("@code", "a", 10).NVarchar("@name", "Ærø", 50).DateTime2("@stamp", stamp));
        Assert.Equal(2, inserted);

        Assert.Equal(2L, await CountAsync("Items"));
        // The non-ASCII name checks that NVarchar sends Unicode rather than a narrowed string.
        Assert.Equal("Ærø", await _sql.ScalarAsync<string>(DbTarget.Vplus, DbRole.ReadOnly, "SELECT Name FROM Items WHERE Id = @id", p => p.Int("@id", 1)));
        // The SMALLINT column comes back as the requested int? with its sign kept.
        Assert.Equal(-2, await _sql.ScalarAsync<int?>(DbTarget.Vplus, DbRole.ReadOnly, "SELECT Small FROM Items WHERE Id = @id", p => p.Int("@id", 1)));

        var row = await _sql.QuerySingleAsync(DbTarget.Vplus, DbRole.ReadOnly,
            "SELECT Id, Small, Tiny, Big, Flag, Ratio, Code, Stamp FROM Items WHERE Id = @id",
            r => (r.GetInt32(0), r.GetInt16(1), r.GetByte(2), r.GetInt64(3), r.GetBoolean(4), r.GetDouble(5), r.GetString(6), r.GetDateTime(7)),
            p => p.Int("@id", 1));
        // DATETIME2 keeps the milliseconds, so the stamp compares equal after the round trip.
        Assert.Equal((1, (short)-2, (byte)3, 1L << 40, true, 0.5, "a", stamp), row);

        // No matching row gives default(int), 0, instead of an exception.
        Assert.Equal(default, await _sql.QuerySingleAsync(DbTarget.Vplus, DbRole.ReadOnly, "SELECT Id FROM Items WHERE Id = 99", r => r.GetInt32(0)));

        var ids = new List<int>();
        // QueryAsync yields rows as an async stream; the DESC order makes the expected sequence 2
        // then 1.
        await foreach (var id in _sql.QueryAsync(DbTarget.Vplus, DbRole.ReadOnly, "SELECT Id FROM Items ORDER BY Id DESC", r => r.GetInt32(0)))
            ids.Add(id);
        Assert.Equal(new[] { 2, 1 }, ids);

        // A null value through NVarchar writes SQL NULL; with no WHERE both rows are updated, so 2
        // is returned.
        Assert.Equal(2, await _sql.ExecVplusAsync("UPDATE Items SET Name = @name", p => p.NVarchar("@name", null, 50)));
        // A NULL scalar comes back as a null string.
        Assert.Null(await _sql.ScalarVplusROAsync<string>("SELECT Name FROM Items WHERE Id = 1"));
    }

    [Fact]
    public async Task Transactions_commit_or_roll_back()
    {
        await _sql.ExecVplusAsync("CREATE TABLE Ledger (Id INT)");
        // The transaction manager takes its own connection factory; commands join a scope only
        // through the tx argument.
        var transactions = new TransactionManager(new SqlConnectionFactory(_options));

        await using (var scope = await transactions.BeginAsync(DbTarget.Vplus, DbRole.ReadWrite))
        {
            await _sql.ExecVplusAsync("INSERT INTO Ledger VALUES (1)", tx: scope.Transaction);
            await scope.CommitAsync();
        }
        await using (var scope = await transactions.BeginAsync(DbTarget.Vplus, DbRole.ReadWrite))
        {
            await _sql.ExecVplusAsync("INSERT INTO Ledger VALUES (2)", tx: scope.Transaction);
            // Inside the open transaction the count is 2: the committed row 1 plus this scope's
            // uncommitted row 2.
            Assert.Equal(2L, await _sql.ScalarAsync<long>(DbTarget.Vplus, DbRole.ReadWrite, "SELECT COUNT(*) FROM Ledger", tx: scope.Transaction));
            await scope.RollbackAsync();
        }
        await using (var scope = await transactions.BeginAsync(DbTarget.Vplus, DbRole.ReadWrite))
        {
            // Disposed without a commit.
            await _sql.ExecVplusAsync("INSERT INTO Ledger VALUES (3)", tx: scope.Transaction);
        }

        // Only row 1 survives: row 2 was rolled back and row 3 was discarded when its scope was
        // disposed uncommitted.
        Assert.Equal(1L, await CountAsync("Ledger"));
    }

    [Fact]
    public async Task Bulk_writer_copies_a_data_table_by_column_name()
    {
        // The table's column order is ID, CharName16, Level.
        await _sql.ExecVplusAsync("CREATE TABLE Chars (ID INT, CharName16 NVARCHAR(16), Level TINYINT)");
        var table = new DataTable();
        // The DataTable columns are added in reverse order, so a copy by position would put values
        // in the wrong columns.
        table.Columns.Add("Level", typeof(byte));
        table.Columns.Add("CharName16", typeof(string));
        table.Columns.Add("ID", typeof(int));
        for (int i = 1; i <= 3; i++)
            table.Rows.Add((byte)(i * 10), "Char" + i, i);

        await new SqlBulkWriter(new SqlConnectionFactory(_options), _options).WriteAsync(DbTarget.Vplus, "Chars", table);

        Assert.Equal(3L, await CountAsync("Chars"));
        // Level 20 and ID 2 come from the same source row (i = 2), so finding Char2 there shows
        // the columns were matched by name.
        Assert.Equal("Char2", await _sql.ScalarVplusROAsync<string>("SELECT CharName16 FROM Chars WHERE Level = 20 AND ID = 2"));
    }

    [Fact]
    public async Task AddDallevoData_resolves_working_services()
    {
        // AddDallevoData registers the executor, transaction manager and bulk writer, all resolved
        // here against the Shard target.
        await using var provider = new ServiceCollection().AddDallevoData(_options).BuildServiceProvider();
        var sql = provider.GetRequiredService<ISqlExecutor>();
        await sql.ExecShardAsync("CREATE TABLE Shard (Id INT)");

        await using (var scope = await provider.GetRequiredService<ITransactionManager>().BeginAsync(DbTarget.Shard, DbRole.ReadWrite))
        {
            await sql.ExecShardAsync("INSERT INTO Shard VALUES (1)", tx: scope.Transaction);
            await scope.CommitAsync();
        }
        var rows = new DataTable();
        rows.Columns.Add("Id", typeof(int));
        rows.Rows.Add(2);
        // WriteAsync also takes an IDataReader; CreateDataReader feeds the one-row table through
        // that overload.
        await provider.GetRequiredService<IBulkWriter>().WriteAsync(DbTarget.Shard, "Shard", rows.CreateDataReader());

        // One committed insert plus one bulk-copied row gives a count of 2.
        Assert.Equal(2, await sql.ScalarShardROAsync<int>("SELECT COUNT(*) FROM Shard"));
    }

    [Fact]
    public async Task A_non_transient_error_is_thrown_without_a_retry()
    {
        // Keys already holds 1, so inserting 1 again breaks the primary key.
        await _sql.ExecVplusAsync("CREATE TABLE Attempts (Id INT); CREATE TABLE Keys (Id INT PRIMARY KEY); INSERT INTO Keys VALUES (1)");

        // The batch inserts into Attempts and then fails on Keys, and the SqlException reaches the
        // caller.
        await Assert.ThrowsAsync<SqlException>(async () =>
            await _sql.ExecVplusAsync("INSERT INTO Attempts VALUES (1); INSERT INTO Keys VALUES (1)"));

        // One row in Attempts shows the batch ran once; a retry would have left a second row.
        Assert.Equal(1L, await CountAsync("Attempts"));
    }

    /// <summary>
    /// The 60-second interval keeps the timer from flushing during a test, so rows change only on
    /// FlushAsync or dispose; createTable false lets a test make the first flush fail.
    /// </summary>
    private async Task<DatabaseBatchService<AchievementProgressUpdate>> CreateBatchServiceAsync(bool createTable = true)
    {
        if (createTable)
            await CreateQuestTableAsync();
        return new DatabaseBatchService<AchievementProgressUpdate>(_sql, new DatabaseBatchConfig { BatchIntervalMs = 60_000 });
    }

    private Task<int> CreateQuestTableAsync() => _sql.ExecVplusAsync("CREATE TABLE _CharAchievementQuests (CharID INT, QuestID INT, Data INT, IsDone BIT)").AsTask();

    /// <summary>
    /// Ordered by CharID then QuestID so the list compares against a fixed expected sequence.
    /// </summary>
    private async Task<List<(int CharID, int QuestID, int Data, bool IsDone)>> QuestRowsAsync()
    {
        var rows = new List<(int, int, int, bool)>();
        await foreach (var row in _sql.QueryAsync(DbTarget.Vplus, DbRole.ReadOnly,
            "SELECT CharID, QuestID, Data, IsDone FROM _CharAchievementQuests ORDER BY CharID, QuestID",
            r => (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetBoolean(3))))
            rows.Add(row);
        return rows;
    }

    [Fact]
    public async Task Batch_service_merges_updates_per_character_and_quest()
    {
        // await using flushes and disposes the service when the test ends.
        await using var batches = await CreateBatchServiceAsync();
        // Character 1 already has a row for quest 7, so its updates change that row.
        await _sql.ExecVplusAsync("INSERT INTO _CharAchievementQuests VALUES (1, 7, 0, 0)");

        // Four updates on two keys, (1,7) and (2,7), leave two pending entries, so updates merge
        // per character and quest.
        batches.QueueUpdate(new AchievementProgressUpdate { CharID = 1, QuestID = 7, Data = 2 });
        batches.QueueUpdate(new AchievementProgressUpdate { CharID = 1, QuestID = 7, Data = 3, IsDone = true });
        batches.QueueUpdate(new AchievementProgressUpdate { CharID = 2, QuestID = 7, Data = 1, IsInsert = true });
        batches.QueueUpdate(new AchievementProgressUpdate { CharID = 2, QuestID = 7, Data = 4 });
        Assert.Equal(2, batches.PendingCount);

        // The merged result keeps the later Data (3 and 4), IsDone true for character 1, and the
        // insert from character 2's first update, even though its second update did not set
        // IsInsert.
        await batches.FlushAsync();

        Assert.Equal(0, batches.PendingCount);
        Assert.Equal(new[] { (1, 7, 3, true), (2, 7, 4, false) }, await QuestRowsAsync());
    }

    [Fact]
    public async Task Batch_service_keeps_a_failed_batch_and_flushes_it_on_dispose()
    {
        var batches = await CreateBatchServiceAsync(createTable: false);
        batches.QueueUpdate(new AchievementProgressUpdate { CharID = 5, QuestID = 1, Data = 9, IsInsert = true });
        // The failed flush does not throw, and the update stays queued, so PendingCount stays 1.
        await batches.FlushAsync(); // fails: the table is not there yet
        Assert.Equal(1, batches.PendingCount);
        await CreateQuestTableAsync();

        // Dispose flushes again, now that the table exists, and writes the row that was kept.
        await batches.DisposeAsync();

        Assert.Equal(new[] { (5, 1, 9, false) }, await QuestRowsAsync());
    }
}

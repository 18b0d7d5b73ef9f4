using PostgresBackup.Core;
using PostgresBackup.Core.Models;
using PostgresBackup.Core.Services;

namespace PostgresBackup.Tests;

public class RestoreTests
{
    private static DatabaseConnection Db(string name) => TestData.Server().ForDatabase(name);

    private static long Count(string database, string table = "items") => Convert.ToInt64(TestData.Sql($"SELECT count(*) FROM {table}", database));

    private static async Task<string> BackupOf(TestData data, PostgresService service, string database)
    {
        var file = Path.Combine(data.Folder, database + ".backup");
        var result = await service.BackupAsync(Db(database), file, null, CancellationToken.None);
        Assert.True(result.Succeeded, result.Message);
        return file;
    }

    [Fact]
    public async Task A_backup_restores_into_a_new_database()
    {
        using var data = new TestData();
        var service = new PostgresService(data.Log);
        var file = await BackupOf(data, service, TestData.CreateDatabase("pgb_rsrc", rows: 250));
        TestData.Sql("DROP DATABASE IF EXISTS pgb_rnew WITH (FORCE)");

        var result = await service.RestoreBackupAsync(Db("pgb_rnew"), file, new CloneOptions(), CancellationToken.None, null);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(250, Count("pgb_rnew"));
        Assert.Equal(1, await service.TryCountTablesAsync(Db("pgb_rnew")));
    }

    [Fact]
    public async Task Restoring_with_wipe_leaves_no_stray_table_and_a_missing_target_is_refused_when_not_to_be_created()
    {
        using var data = new TestData();
        var service = new PostgresService(data.Log);
        var file = await BackupOf(data, service, TestData.CreateDatabase("pgb_wsrc", rows: 10));
        TestData.CreateDatabase("pgb_wdst", rows: 3);
        TestData.Sql("CREATE TABLE stray(x int)", "pgb_wdst");

        var result = await service.RestoreBackupAsync(Db("pgb_wdst"), file, new CloneOptions { WipeTargetBeforeRestore = true, RestoreJobs = 2 }, CancellationToken.None, null);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(10, Count("pgb_wdst"));
        Assert.Equal(0L, Convert.ToInt64(TestData.Sql("SELECT count(*) FROM pg_tables WHERE tablename = 'stray'", "pgb_wdst")));

        TestData.Sql("DROP DATABASE IF EXISTS pgb_absent WITH (FORCE)");
        Assert.Null(await service.TryCountTablesAsync(Db("pgb_absent")));
        var refused = await service.RestoreBackupAsync(Db("pgb_absent"), file, new CloneOptions { CreateTargetDatabaseIfMissing = false }, CancellationToken.None, null);
        Assert.False(refused.Succeeded);
        Assert.Contains("does not exist", refused.Message);
    }

    [Fact]
    public async Task A_plain_sql_backup_restores_through_psql_and_stops_at_the_first_error()
    {
        using var data = new TestData();
        var service = new PostgresService(data.Log);
        TestData.CreateDatabase("pgb_plain", rows: 1);
        var sql = Path.Combine(data.Folder, "plain.sql");
        File.WriteAllText(sql, "CREATE TABLE notes(id int); INSERT INTO notes VALUES (1), (2);\n");
        Assert.False(PostgresService.IsCustomFormatBackup(sql));

        var result = await service.RestoreBackupAsync(Db("pgb_plain"), sql, new CloneOptions(), CancellationToken.None, null);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(2, Count("pgb_plain", "notes"));
        File.WriteAllText(sql, "INSERT INTO missing_table VALUES (1);\nCREATE TABLE after_error(id int);\n");
        Assert.False((await service.RestoreBackupAsync(Db("pgb_plain"), sql, new CloneOptions(), CancellationToken.None, null)).Succeeded);
        Assert.Equal(0L, Convert.ToInt64(TestData.Sql("SELECT count(*) FROM pg_tables WHERE tablename = 'after_error'", "pgb_plain")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_clone_copies_the_rows_keys_and_sequences(bool withTools)
    {
        using var data = new TestData();
        var service = new PostgresService(data.Log);
        var source = TestData.CreateDatabase("pgb_csrc", rows: 120);
        TestData.Sql("CREATE TABLE orders(id serial PRIMARY KEY, item int REFERENCES items(id), note text); " +
                     "INSERT INTO orders(item, note) SELECT g, E'line one\\nline two' FROM generate_series(1, 7) g; CREATE INDEX orders_note ON orders(note)", source);
        TestData.Sql("DROP DATABASE IF EXISTS pgb_cdst WITH (FORCE)");

        var result = await service.CloneDatabaseAsync(Db(source), Db("pgb_cdst"),
            new CloneOptions { PreferPsqlTools = withTools, CopyBatchSize = 50, TempFolder = data.Folder }, CancellationToken.None, null);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(120, Count("pgb_cdst"));
        Assert.Equal("line one\nline two", TestData.Sql("SELECT note FROM orders WHERE id = 7", "pgb_cdst"));
        Assert.Equal(8, Convert.ToInt32(TestData.Sql("INSERT INTO orders(item) VALUES (1) RETURNING id", "pgb_cdst")));
        Assert.Throws<Npgsql.PostgresException>(() => TestData.Sql("INSERT INTO orders(item) VALUES (9999)", "pgb_cdst"));
        Assert.Equal(1L, Convert.ToInt64(TestData.Sql("SELECT count(*) FROM pg_indexes WHERE indexname = 'orders_note'", "pgb_cdst")));
        Assert.Empty(Directory.GetFiles(data.Folder, "*.dump"));
    }

    [Fact]
    public async Task Relocate_moves_a_file_follows_one_moved_by_hand_and_refuses_a_blank_folder()
    {
        using var data = new TestData();
        var file = Path.Combine(data.Folder, "Nightly_1.backup");
        File.WriteAllText(file, "backup");
        File.WriteAllText(BackupRecord.GlobalsPathFor(file), "roles");
        var elsewhere = Path.Combine(data.Folder, "elsewhere");

        var target = BackupRelocator.TargetPath(file, elsewhere, null);
        var moved = await BackupRelocator.RelocateAsync(file, target);
        Assert.Equal((BackupRelocator.Outcome.Moved, target), (moved.Outcome, moved.NewPath));
        Assert.True(File.Exists(Path.Combine(elsewhere, "Nightly_1.globals.sql")));
        Assert.False(File.Exists(file));

        var byHand = Path.Combine(data.Folder, "renamed.backup");
        File.Move(target, byHand);
        var found = await BackupRelocator.RelocateAsync(target, BackupRelocator.TargetPath(target, data.Folder, byHand));
        Assert.Equal((BackupRelocator.Outcome.Found, byHand), (found.Outcome, found.NewPath));

        Assert.Equal("", BackupRelocator.TargetPath(byHand, "  ", null));
        var refused = await BackupRelocator.RelocateAsync(byHand, BackupRelocator.TargetPath(byHand, "", null));
        Assert.False(refused.Ok);
        File.WriteAllText(file, "other");
        Assert.Equal(BackupRelocator.Outcome.Failed, (await BackupRelocator.RelocateAsync(byHand, file)).Outcome);
    }
}

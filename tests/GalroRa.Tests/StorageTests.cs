using GalroRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Tests;

public class StorageTests
{
    [Fact]
    public async Task Migration_creates_every_table_in_an_encrypted_file()
    {
        using var test = await TestDatabase.CreateAsync();

        Assert.NotNull(test.MigrationBackup);
        Assert.True(File.Exists(test.MigrationBackup!.Path));
        await using var db = test.Factory.CreateDbContext();
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.EndsWith("_AddShiftOperationsFoundation", (await db.Database.GetAppliedMigrationsAsync()).Last());
        var tables = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        foreach (var set in db.Model.GetEntityTypes().Select(x => x.GetTableName()!))
            Assert.Contains(set, tables);
        Assert.Equal(38, db.Model.GetEntityTypes().Count());
        var header = new byte[16];
        await using (var file = File.OpenRead(test.Database.DatabasePath)) file.ReadExactly(header);
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), header);
    }
}

/*
 * Builds each AppDbContext on a fresh connection from OpenExisting, so it is already set for WAL
 * and foreign keys. The context owns the connection, so disposing the context closes it; if
 * building the context fails, the connection is disposed here.
 */
using Microsoft.EntityFrameworkCore;

namespace GalroRa.Infrastructure.Persistence;

public sealed class EncryptedDbContextFactory : IDbContextFactory<AppDbContext>
{
    private readonly EncryptedDatabase _database;

    public EncryptedDbContextFactory(EncryptedDatabase database)
    {
        _database = database;
    }

    public AppDbContext CreateDbContext()
    {
        var connection = _database.OpenExisting();
        try
        {
            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite(connection, contextOwnsConnection: true)
                .Options;
            return new AppDbContext(options);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}

/*
 * Gives EF Core design-time tooling an AppDbContext on an in-memory SQLite connection string, so
 * the model can be built without a key or a database file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace GalroRa.Infrastructure.Persistence;

public sealed class AppDbContextDesignFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext(string[] args)
    {
        return new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=:memory:")
            .Options);
    }
}

/*
 * Keeps one connection string and creates a new EventStoreDbContext for each request; the schema
 * method runs pending EF Core migrations on that database.
 */
using Microsoft.EntityFrameworkCore;

namespace TELTATRO.CQRS.MsSQL.DataAccess;

internal sealed class EventStoreDbAccess
{
    private readonly string _connectionString;

    public EventStoreDbAccess(string connectionString)
    {
        _connectionString = connectionString;
    }

    public void ApplyActualDatabaseSchema()
    {
        using var context = CreateDbContext();
        // The event store constructor calls this once, before any query runs.
        context.Database.Migrate();
    }

    public EventStoreDbContext CreateDbContext()
        => new EventStoreDbContext(_connectionString);
}

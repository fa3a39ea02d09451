/*
 * Defines the EF Core context for the event, aggregate and read model tables. All of them, and the
 * migrations history table, live in the eventstore schema. Both save overloads first stamp
 * creation and update times on entities that carry those interfaces. Only then do they hand off to
 * the base save.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace TELTATRO.CQRS.MsSQL.DataAccess;

internal sealed class EventStoreDbContext : DbContext
{
    public const string MigrationsHistoryTableName = "__EFMigrationsHistory";
    public const string EventStoreTablesSchemaName = "eventstore";

    public const int MaxConnectionRetries = 4;

    public DbSet<Event> Events { get; set; }
    public DbSet<Aggregate> Aggregates { get; set; }
    public DbSet<ReadModel> ReadModels { get; set; }

    public EventStoreDbContext(string connectionString) : this(BuildOptions(connectionString))
    {
    }

    private static DbContextOptions<EventStoreDbContext> BuildOptions(string connectionString)
    {
        var optionsBuilder = new DbContextOptionsBuilder<EventStoreDbContext>();
        optionsBuilder.UseSqlServer(connectionString, x =>
        {
            // Puts the migrations history table in the same schema as the data tables rather than
            // in the default schema.
            x.MigrationsHistoryTable(MigrationsHistoryTableName, EventStoreTablesSchemaName);
        });

        return optionsBuilder.Options;
    }

    public EventStoreDbContext(DbContextOptions<EventStoreDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The raw SQL in MsSQLEventStore names [eventstore] literally, so changing this constant
        // would also require changing that query text.
        modelBuilder.HasDefaultSchema(EventStoreTablesSchemaName);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The timestamps are set before the base save so they are written in the same statement
        // batch.
        FillCalculatedFields();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = new CancellationToken())
    {
        FillCalculatedFields();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void FillCalculatedFields()
    {
        // ToArray takes a snapshot of the tracked entries before the loop changes their
        // properties.
        var changedEntries = ChangeTracker.Entries()
            .Where(x => (x.Entity is ICreatable || x.Entity is IModifiable) && (x.State == EntityState.Added || x.State == EntityState.Modified))
            .ToArray();

        if (changedEntries.Any())
        {
            // One timestamp is shared by the whole save, so a new aggregate and the events
            // inserted with it get identical times.
            var currentSaveDate = DateTime.UtcNow;
            foreach (var changedEntry in changedEntries)
            {
                if (changedEntry.Entity is ICreatable creatableEntity && changedEntry.State == EntityState.Added)
                {
                    // A DateCreated supplied by the caller is kept; only the default value is
                    // replaced. For example, an event whose Created is already set keeps that
                    // time.
                    if (creatableEntity.DateCreated == default(DateTime))
                    {
                        creatableEntity.DateCreated = currentSaveDate;
                    }
                }
                if (changedEntry.Entity is IModifiable modifiableEntity)
                {
                    // This is set for both added and modified entries, so a new row gets equal
                    // DateCreated and DateUpdated values.
                    modifiableEntity.DateUpdated = currentSaveDate;
                }
            }
        }
    }
}

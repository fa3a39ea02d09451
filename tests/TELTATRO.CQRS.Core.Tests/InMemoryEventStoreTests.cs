/*
 * Tests InMemoryEventStore's queries and writes: filters on date, event name, count and sort
 * order, archived events, expected-version saves, raw event records, ID lists per tenant and
 * aggregate type, deletes, and the unsupported copy to another store. Events are UserDefinedEvents
 * placed on whole UTC days after a fixed base, so that ranges and sorting give known results. Each
 * test starts with a fresh store and aggregate ID.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.Exceptions;

namespace TELTATRO.CQRS.Core.Tests;

public class InMemoryEventStoreTests
{
    private const string Tenant = "T1";
    private readonly InMemoryEventStore _store = new();
    private readonly Guid _id = Guid.NewGuid();
    private static readonly DateTime Day = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every note carries the creator ann, which the raw-event test reads back and the
    /// unsupported-filter test uses.
    /// </summary>
    private UserDefinedEvent Note(string name, int day) => new() { AggregateID = _id, EventName = name, Created = Day.AddDays(day), CreatedBy = "ann" };

    [Fact]
    public async Task FindEventsFiltersByDateAndEventNameCountsSortsAndSkipsArchived()
    {
        var archived = Note("Call", 4);
        await _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { Note("Call", 1), Note("Visit", 2), Note("Call", 3), archived }, default);
        // Archived after the save; all the later FindEvents calls leave the day-4 note out.
        await _store.ArchiveEvent(archived.ID, default);

        var all = await _store.FindEvents<Account>(_id, Tenant, default);
        // The range from day 2 to day 3 keeps both ends, which gives Visit and then Call.
        var inRange = await _store.FindEvents<Account>(_id, Tenant, default, Day.AddDays(2), Day.AddDays(3));
        // Matching EventName Call keeps days 1 and 3; the archived day-4 call is left out.
        var calls = await _store.FindEvents<Account>(_id, Tenant, default, domainEventPropertyFilter: ("EventName", "Call"));
        // One event in descending order gives day 3, because day 4 is archived.
        var latest = await _store.FindEvents<Account>(_id, Tenant, default, maxEventsCount: 1, listSortDirection: ListSortDirection.Descending);

        Assert.Equal(new[] { 1, 2, 3 }, all.Select(e => (e.Created - Day).Days));
        Assert.Equal(new[] { "Visit", "Call" }, inRange.Cast<UserDefinedEvent>().Select(e => e.EventName));
        Assert.Equal(2, calls.Count());
        Assert.Equal(Day.AddDays(3), Assert.Single(latest).Created);
        // Filtering on any property other than EventName, here CreatedBy, throws
        // NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => _store.FindEvents<Account>(_id, Tenant, default, domainEventPropertyFilter: ("CreatedBy", "ann")));
    }

    [Fact]
    public async Task SavesWithAnExpectedVersionAppendOnlyAtThatVersion()
    {
        // ulong.MaxValue as the expected version means the stream must not exist yet, so the same
        // value fails once it does.
        await _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { Note("A", 1) }, ulong.MaxValue, default);
        // Expected version 0 matches a stream holding one event, so B is appended and the stream
        // moves to version 1.
        await _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { Note("B", 2) }, 0, default);

        var conflict = await Assert.ThrowsAsync<ExpectedVersionConflictException>(() => _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { Note("C", 3) }, 0, default));
        // The conflict reports the version that was expected, 0, and the actual one, 1.
        Assert.Equal((0L, 1L), (conflict.ExpectedVersion, conflict.ActualVersion));
        await Assert.ThrowsAsync<ExpectedVersionConflictException>(() => _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { Note("C", 3) }, ulong.MaxValue, default));
        // Neither refused save added an event.
        Assert.Equal(2, (await _store.FindEvents<Account>(_id, Tenant, default)).Count());
    }

    [Fact]
    public async Task RawEventsCarryTheEventsPropertiesAndTheirArchivedState()
    {
        var note = Note("Call", 1);
        // UserData comes back within the raw Data as a JObject.
        note.UserData = new Dictionary<string, object?> { ["Text"] = "hello" };
        var deposit = new Deposited { AggregateID = _id, Amount = 3 };
        await _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { note, deposit }, default);
        await _store.ArchiveEvent(deposit.ID, default);

        var raw = (await _store.LoadRawEventsFor<Account>(_id, Tenant, default)).ToArray();

        // A user event's raw name is its EventName prefixed with UDE_, while a typed event uses
        // its type's full name.
        Assert.Equal(("UDE_Call", "ann", false, Day.AddDays(1)), (raw[0].EventName, raw[0].CreatedBy, raw[0].IsArchived, raw[0].Created));
        Assert.Equal("hello", ((JObject)raw[0].Data["UserData"])["Text"]!.ToString());
        // Amount is read through Convert.ToInt64, since the raw data value is not required to be a
        // decimal.
        Assert.Equal((typeof(Deposited).FullName, true, 3L), (raw[1].EventName, raw[1].IsArchived, Convert.ToInt64(raw[1].Data["Amount"])));
        // Data also holds an EventName entry equal to the raw record's name.
        Assert.Equal(raw[1].EventName, raw[1].Data["EventName"]);
    }

    [Fact]
    public async Task IDListsDeletesAndCopy()
    {
        var recent = Guid.NewGuid();
        var otherType = Guid.NewGuid();
        var otherTenant = Guid.NewGuid();
        await _store.SaveEventsFor<Account>(_id, Tenant, new DomainEvent[] { Note("A", 1) }, default);
        await _store.SaveEventsFor<Account>(recent, Tenant, new DomainEvent[] { new Deposited { AggregateID = recent } }, default);
        await _store.SaveEventsFor<Account>(otherTenant, "T2", new DomainEvent[] { Note("A", 1) }, default);
        // One stream under another tenant and one under another aggregate type, which the lists
        // below must leave out.
        await _store.SaveEventsFor<Ledger>(otherType, Tenant, new DomainEvent[] { Note("A", 1) }, default);

        Assert.Equal(new[] { _id, recent }.Order(), (await _store.GetIDListOf<Account>(Tenant, default)).Order());
        // Only _id's note falls within this date range.
        Assert.Equal(new[] { _id }, await _store.GetIDListOf<Account>(Tenant, Day, Day.AddDays(2), default));
        // A count of 1 is expected to return only recent.
        Assert.Equal(new[] { recent }, await _store.GetRecentIDListOf<Account>(Tenant, 1, default));
        Assert.True(await _store.AggregateStreamExists<Account>(_id, Tenant, default));

        await _store.DeleteAggregate<Account>(_id, Tenant, default);
        Assert.False(await _store.AggregateStreamExists<Account>(_id, Tenant, default));
        // "T" starts every stream here: only the tenant's streams of the named aggregate type go
        await _store.DeleteAllStreams<Account>("T", Tenant, default);
        Assert.Empty(await _store.GetIDListOf<Account>(Tenant, default));
        Assert.Equal(new[] { otherType }, await _store.GetIDListOf<Ledger>(Tenant, default));
        Assert.Equal(new[] { otherTenant }, await _store.GetIDListOf<Account>("T2", default));
        // Copying to an esdb connection string is refused by the in-memory store.
        await Assert.ThrowsAsync<NotSupportedException>(() => _store.CopyStreams<Account>("esdb://localhost:2113?tls=false", recent, Tenant, "", default));
    }
}

using System.ComponentModel;
using Newtonsoft.Json.Linq;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.Exceptions;

namespace TELTATRO.EventStore.Tests;

public class ESEventStoreTests
{
    private static int _port = 21000;
    private const string Tenant = "T1";
    private readonly ListErrorLogger _logger = new();
    private readonly Guid _id = Guid.NewGuid();

    internal static string NewServer() => $"esdb://admin:changeit@127.0.0.1:{Interlocked.Increment(ref _port)}?tls=false";

    private ESEventStore NewStore(string? connectionString = null) => new(connectionString ?? NewServer(), new[] { typeof(Order).Assembly }, _logger);

    private UserDefinedEvent Note(string name, Guid? id = null) => new() { AggregateID = id ?? _id, EventName = name, CreatedBy = "ann", UserData = new Dictionary<string, object?> { ["Text"] = name } };

    [Fact]
    public async Task SavedEventsAreFoundWithTheirOwnTypesInOrderAndFiltered()
    {
        var store = NewStore();
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { new OrderPlaced { AggregateID = _id, Quantity = 1 }, Note("Call") }, default);
        await Task.Delay(20);
        var between = DateTime.UtcNow;
        await Task.Delay(20);
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { new OrderPlaced { AggregateID = _id, Quantity = 2 } }, default);
        var notes = Guid.NewGuid();
        await store.SaveEventsFor<Order>(notes, Tenant, new DomainEvent[] { Note("Call", notes), Note("Visit", notes), Note("Call", notes) }, default);

        var all = (await store.FindEvents<Order>(_id, Tenant, default)).ToArray();
        var later = await store.FindEvents<Order>(_id, Tenant, default, fromDateUTC: between);
        var earlier = await store.FindEvents<Order>(_id, Tenant, default, upToDateUTC: between);
        var calls = await store.FindEvents<Order>(notes, Tenant, default, domainEventPropertyFilter: ("EventName", "Call"));
        var latest = await store.FindEvents<Order>(_id, Tenant, default, maxEventsCount: 1, listSortDirection: ListSortDirection.Descending);

        Assert.Equal(new[] { typeof(OrderPlaced), typeof(UserDefinedEvent), typeof(OrderPlaced) }, all.Select(e => e.GetType()));
        Assert.Equal("Call", ((UserDefinedEvent)all[1]).EventName);
        Assert.Equal(2, Assert.IsType<OrderPlaced>(Assert.Single(later)).Quantity);
        Assert.Equal(2, earlier.Count());
        Assert.Equal(new[] { "Call", "Call" }, calls.Cast<UserDefinedEvent>().Select(e => e.EventName));
        Assert.Equal(2, Assert.IsType<OrderPlaced>(Assert.Single(latest)).Quantity);
        // the EventName filter needs user-defined events only: the error reaches the caller, not an empty stream
        await Assert.ThrowsAsync<NotSupportedException>(() => store.FindEvents<Order>(_id, Tenant, default, domainEventPropertyFilter: ("EventName", "Call")));
    }

    [Fact]
    public async Task SavesWithAnExpectedVersionAppendOnlyAtThatVersion()
    {
        var store = NewStore();
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("A") }, ulong.MaxValue, default);
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("B") }, 0, default);

        var conflict = await Assert.ThrowsAsync<ExpectedVersionConflictException>(() => store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("C") }, 0, default));
        Assert.Equal((0L, 1L), (conflict.ExpectedVersion, conflict.ActualVersion));
        await Assert.ThrowsAsync<ExpectedVersionConflictException>(() => store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("C") }, ulong.MaxValue, default));
        Assert.Equal(2, (await store.FindEvents<Order>(_id, Tenant, default)).Count());
    }

    [Fact]
    public async Task RawEventsCarryNameCreatorArchivedStateAndData()
    {
        var store = NewStore();
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("Call"), new OrderPlaced { AggregateID = _id, Quantity = 3, IsArchived = true } }, default);

        var raw = (await store.LoadRawEventsFor<Order>(_id, Tenant, default)).ToArray();

        Assert.Equal(("UDE_Call", "ann", false), (raw[0].EventName, raw[0].CreatedBy, raw[0].IsArchived));
        Assert.Equal("Call", ((JObject)raw[0].Data["UserData"])["Text"]!.ToString());
        Assert.Equal((typeof(OrderPlaced).FullName, true, 3L), (raw[1].EventName, raw[1].IsArchived, (long)raw[1].Data["Quantity"]));
        Assert.Empty(await store.LoadRawEventsFor<Order>(Guid.NewGuid(), Tenant, default));
    }

    [Fact]
    public async Task IDListsHoldTheAggregatesOfOneTenantAndType()
    {
        var store = NewStore();
        Assert.Empty(await store.GetIDListOf<Order>(Tenant, default));
        var second = Guid.NewGuid();
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("A") }, default);
        await Task.Delay(20);
        var between = DateTime.UtcNow;
        await Task.Delay(20);
        await store.SaveEventsFor<Order>(second, Tenant, new DomainEvent[] { Note("A", second) }, default);
        await store.SaveEventsFor<Order>(_id, "T2", new DomainEvent[] { Note("A") }, default);
        await store.SaveEventsFor<Recorder>(_id, Tenant, new DomainEvent[] { Note("A") }, default);

        Assert.Equal(new[] { _id, second }.Order(), (await store.GetIDListOf<Order>(Tenant, default)).Order());
        Assert.Equal(new[] { second }, await store.GetIDListOf<Order>(Tenant, between, null, default));
        Assert.Equal(new[] { _id }, await store.GetIDListOf<Order>(Tenant, null, between, default));
        Assert.Equal(2, (await store.GetRecentIDListOf<Order>(Tenant, 1, default)).Count());
    }

    [Fact]
    public async Task DeletingTombstonesAStreamAndDeletingByPrefixTakesEveryMatchingStream()
    {
        var store = NewStore();
        var others = new[] { Guid.NewGuid(), Guid.NewGuid() };
        foreach (var id in others.Append(_id))
            await store.SaveEventsFor<Order>(id, Tenant, new DomainEvent[] { Note("A", id) }, default);
        await store.SaveEventsFor<Order>(_id, "T2", new DomainEvent[] { Note("A") }, default);

        Assert.True(await store.AggregateStreamExists<Order>(_id, Tenant, default));
        await store.DeleteAggregate<Order>(_id, Tenant, default);
        Assert.False(await store.AggregateStreamExists<Order>(_id, Tenant, default));
        await Assert.ThrowsAnyAsync<Exception>(() => store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("B") }, default));

        await store.DeleteAllStreams<Order>($"{Tenant}-{nameof(Order)}-", Tenant, default);
        Assert.Empty(await store.GetIDListOf<Order>(Tenant, default));
        Assert.True(await store.AggregateStreamExists<Order>(_id, "T2", default));
    }

    [Fact]
    public async Task CopyStreamsCopiesTheMatchingUserDefinedEventsToAnotherStore()
    {
        var target = NewServer();
        var store = NewStore();
        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("Call"), Note("Visit"), new OrderPlaced { AggregateID = _id }, Note("Callback") }, default);

        await store.CopyStreams<Order>(target, _id, Tenant, "^Call", default);

        var copied = await NewStore(target).FindEvents<Order>(_id, Tenant, default);
        Assert.Equal(new[] { "Call", "Callback" }, copied.Cast<UserDefinedEvent>().Select(e => e.EventName));
        Assert.Equal(4, (await store.FindEvents<Order>(_id, Tenant, default)).Count());
    }

    [Fact]
    public async Task TestModeRecordsEachCallInsteadOfTouchingADatabase()
    {
        var store = new ESEventStore("esdb://nowhere:1", new[] { typeof(Order).Assembly }, _logger, isTestMode: true);

        await store.SaveEventsFor<Order>(_id, Tenant, new DomainEvent[] { Note("A") }, default);
        Assert.Empty(await store.FindEvents<Order>(_id, Tenant, default));
        await store.DeleteAggregate<Order>(_id, Tenant, default);

        Assert.Equal(new[] { "SaveEventsFor", "FindEvents", "DeleteAggregate" }, store.TestRecordedCalls!.Select(c => c.MethodName));
        Assert.Equal(_id, store.GetLastCall("SaveEventsFor")!.Parameters["AggregateID"]);
        Assert.Equal(1, store.GetCallCount("FindEvents"));
    }
}

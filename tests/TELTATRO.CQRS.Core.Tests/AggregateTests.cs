/*
 * Tests that aggregates are rebuilt from events kept in an InMemoryEventStore, through the
 * AggregateFactory helpers, its generic singleton and ReadModelReassembler, and that value objects
 * and entities compare as expected. xUnit creates a new instance of the class for each test, so
 * every test starts with an empty store, tenant T1, a fresh aggregate ID and a provider that holds
 * a FeeSchedule singleton. A test saves events first and then reads them back through the factory
 * or the reassembler. Its assertions check the state that the replay produced.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.ReadModel;

namespace TELTATRO.CQRS.Core.Tests;

public class AggregateTests
{
    private const string Tenant = "T1";
    private readonly InMemoryEventStore _store = new();
    /// <summary>
    /// Ledger's only constructor takes a FeeSchedule, so hydrating a Ledger through this provider
    /// needs that registration.
    /// </summary>
    private readonly IServiceProvider _provider = new ServiceCollection().AddSingleton<FeeSchedule>().BuildServiceProvider();
    private readonly Guid _id = Guid.NewGuid();

    /// <summary>
    /// Saves only into the stream of the Account type for _id, so tests that need another aggregate
    /// type or ID call SaveEventsFor themselves.
    /// </summary>
    private Task Save(params DomainEvent[] events) => _store.SaveEventsFor<Account>(_id, Tenant, events, default);

    [Fact]
    public async Task TheFactoriesHydrateAnAggregateFromItsStoredEvents()
    {
        // An opening and two deposits: the replay gives a balance of 3 + 4 = 7 and three loaded
        // events, and the last event is the deposit of 4.
        await Save(new AccountOpened { AggregateID = _id, Owner = "Ann" }, new Deposited { AggregateID = _id, Amount = 3 }, new Deposited { AggregateID = _id, Amount = 4 });

        var account = await AggregateFactory.GetHydratedAggregate<Account>(_id, Tenant, _store, _provider, default);
        var (withLast, last) = await AggregateFactory.GetHydratedAggregateWithLastEventWithDebugging<Account>(_id, Tenant, _store, _provider, new ConsoleErrorLogger(), default);
        var fromSingleton = await AggregateFactory<Account>.Instance.GetCurrentAggregate(_store, _id, Tenant, _provider, default);
        // A new ID with no stored events still yields an aggregate, with zero events loaded.
        var fresh = await AggregateFactory.GetHydratedAggregate<Ledger>(Guid.NewGuid(), Tenant, _store, _provider, default);

        Assert.Equal((_id, "Ann", 7m, 3L), (account.AggregateID, account.Owner, account.Balance, account.NumberOfEventsLoaded));
        Assert.Equal(4, Assert.IsType<Deposited>(last).Amount);
        Assert.Equal(7, withLast.Balance);
        Assert.Equal(7, fromSingleton.Balance);
        Assert.Equal(0, fresh.NumberOfEventsLoaded);
    }

    [Fact]
    public async Task AnAggregateSkipsEventsItCannotApplyButAStrictAggregateThrows()
    {
        // Neither Account nor StrictAccount has an Apply for AccountClosed, so the two replays
        // differ only in how they treat that event.
        var events = new DomainEvent[] { new AccountOpened { AggregateID = _id, Owner = "Ann" }, new AccountClosed { AggregateID = _id } };
        await _store.SaveEventsFor<StrictAccount>(_id, Tenant, events, default);
        var account = new Account();
        account.ApplyEvents(events);

        // Only AccountOpened is counted: the plain aggregate skips AccountClosed without an error.
        Assert.Equal(1, account.NumberOfEventsLoaded);
        // The strict aggregate's InvalidOperationException reaches the caller wrapped in a
        // TargetInvocationException, so the test unwraps InnerException and checks that its
        // message names the event type.
        var error = await Assert.ThrowsAsync<TargetInvocationException>(() => AggregateFactory.GetHydratedAggregate<StrictAccount>(_id, Tenant, _store, _provider, default));
        Assert.Contains(nameof(AccountClosed), Assert.IsType<InvalidOperationException>(error.InnerException).Message);
    }

    [Fact]
    public async Task TheReassemblerReplaysStoredEventsIntoASubscriber()
    {
        var other = Guid.NewGuid();
        // the subscriber has no Apply for AccountClosed: that event is passed over
        await Save(new AccountOpened { AggregateID = _id, Owner = "Ann" }, new AccountClosed { AggregateID = _id }, new Deposited { AggregateID = _id, Amount = 3 });
        // A second Account stream under the same tenant, so that ReassembleEntireCollection has
        // two aggregates to replay.
        await _store.SaveEventsFor<Account>(other, Tenant, new DomainEvent[] { new AccountOpened { AggregateID = other, Owner = "Bob" } }, default);
        var one = new RecordingSubscriber();
        var all = new RecordingSubscriber();

        // One call replays only _id's stream, and the other replays every Account stream of the
        // tenant, here both of them.
        await new ReadModelReassembler<Account>(_store, one).ReassembleForAggregate(_id, Tenant, default);
        await new ReadModelReassembler<Account>(_store, all).ReassembleEntireCollection(Tenant, default);

        Assert.Equal(new[] { typeof(AccountOpened), typeof(Deposited) }, one.Received.Select(r => r.Event.GetType()));
        // Order() is used because the test does not fix the order in which streams are replayed.
        Assert.Equal(new[] { "Ann", "Bob" }, all.Received.Select(r => r.Event).OfType<AccountOpened>().Select(e => e.Owner).Order());
        Assert.All(all.Received, r => Assert.Equal(Tenant, r.TenantCode));
    }

    [Fact]
    public void ValueObjectsAreEqualByTheirFieldsAndEntitiesByTheirID()
    {
        var id = Guid.NewGuid();

        // Money declares no equality members, yet two instances with the same amount and currency
        // are equal under == and share a hash code.
        Assert.True(new Money(5, "EUR") == new Money(5, "EUR"));
        Assert.Equal(new Money(5, "EUR").GetHashCode(), new Money(5, "EUR").GetHashCode());
        Assert.True(new Money(5, "EUR") != new Money(5, "USD"));
        // The subclass keeps that comparison: instances that differ only in the inherited amount
        // are unequal.
        Assert.True(new TaggedMoney(5, "EUR", "fee") != new TaggedMoney(6, "EUR", "fee"));
        Assert.False(new Money(5, "EUR").Equals(null));
        // Customers compare by ID alone.
        Assert.True(new Customer(id) == new Customer(id));
        Assert.True(new Customer(id) != new Customer(Guid.NewGuid()));
        Assert.False(new Customer(id) == null);
        // The EntityBase constructor refuses an empty Guid with an ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new Customer(Guid.Empty));
    }
}

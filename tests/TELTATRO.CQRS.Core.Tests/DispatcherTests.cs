/*
 * Tests the message dispatchers end to end. A command goes to the handler registered for its
 * aggregate, the aggregate is hydrated from the InMemoryEventStore, policies check the new events,
 * and the events are saved and then published to the subscribers of the command's tenant. Handler
 * services such as FeeSchedule, AuditTrail and Recorder come from _services. Because a test may
 * add to that collection before a provider is built, CreateDispatcher builds its provider only
 * when it is called. The tests also cover the failures: a missing AggregateID, an unregistered or
 * twice-registered command, a missing service, a policy rejection, and subscribers that throw
 * after the events are already stored.
 */
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.Exceptions;
using TELTATRO.CQRS.Core.Extensions;

namespace TELTATRO.CQRS.Core.Tests;

public class DispatcherTests
{
    private const string Tenant = "T1";
    private readonly InMemoryEventStore _store = new();
    /// <summary>
    /// Kept as a collection rather than a provider, so a test can add or override registrations
    /// before any provider is built, and a scan can register into it.
    /// </summary>
    private readonly ServiceCollection _services = new();
    private readonly Guid _id = Guid.NewGuid();

    public DispatcherTests()
    {
        // Singletons, so a test can resolve the same AuditTrail or Recorder a handler wrote to;
        // the FeeSchedule defaults to a fee of 1.
        _services.AddSingleton<FeeSchedule>().AddSingleton<AuditTrail>().AddSingleton<Recorder>();
    }

    /// <summary>
    /// The provider is built from _services at call time, so registrations a test made earlier are
    /// seen; the policies go straight to the dispatcher.
    /// </summary>
    private SingleTenantMessageDispatcher CreateDispatcher(params object[] policies)
        => new(_store, new ConsoleErrorLogger(), _services.BuildServiceProvider(), policies: policies);

    /// <summary>
    /// Registers all four Account commands; registering the same pair a second time throws, so call
    /// this only once per dispatcher.
    /// </summary>
    private static SingleTenantMessageDispatcher WithAccountHandlers(SingleTenantMessageDispatcher dispatcher)
    {
        dispatcher.AddCommandHandlerFor<OpenAccount, Account>();
        dispatcher.AddCommandHandlerFor<Deposit, Account>();
        dispatcher.AddCommandHandlerFor<Withdraw, Account>();
        dispatcher.AddCommandHandlerFor<CloseAccount, Account>();
        return dispatcher;
    }

    [Fact]
    public async Task SendCommand_HydratesHandlesSavesAndPublishesToTheTenant()
    {
        var dispatcher = WithAccountHandlers(CreateDispatcher());
        var subscriber = new RecordingSubscriber();
        var otherTenant = new RecordingSubscriber();
        // Subscribers are kept per tenant: the one registered for T2 must see nothing of commands
        // sent under T1.
        dispatcher.AddSubscriberForAsync<Deposited>(subscriber, Tenant);
        dispatcher.AddSubscriberForAsync<Deposited>(otherTenant, "T2");

        // This subscriber is registered for Deposited only, so the AccountOpened produced here is
        // not delivered to it, although RecordingSubscriber could apply it.
        await dispatcher.SendCommand(new OpenAccount { AggregateID = _id, Owner = "Ann" }, Tenant, default);
        await dispatcher.SendCommand(new Deposit { AggregateID = _id, Amount = 10 }, Tenant, default);
        // a second command already in the store: second call must hydrate the account to see it is open
        await Assert.ThrowsAsync<DomainCommandException>(() => dispatcher.SendCommand(new OpenAccount { AggregateID = _id, Owner = "Bob" }, Tenant, default));

        // Only two events are stored, because the rejected second OpenAccount saved nothing.
        var stored = (await _store.FindEvents<Account>(_id, Tenant, default)).ToArray();
        Assert.Equal(new[] { typeof(AccountOpened), typeof(Deposited) }, stored.Select(e => e.GetType()));
        Assert.Equal(10, Assert.IsType<Deposited>(Assert.Single(subscriber.Received).Event).Amount);
        Assert.Equal(Tenant, subscriber.Received[0].TenantCode);
        Assert.Empty(otherTenant.Received);
    }

    [Fact]
    public async Task SendCommand_RejectsACommandWithoutAggregateIDAndAnUnregisteredCommand()
    {
        var dispatcher = CreateDispatcher();
        dispatcher.AddCommandHandlerFor<Deposit, Account>();

        // Guid.Empty as AggregateID is refused with a DomainCommandException.
        await Assert.ThrowsAsync<DomainCommandException>(() => dispatcher.SendCommand(new Deposit { AggregateID = Guid.Empty, Amount = 1 }, Tenant, default));
        // OpenAccount has no handler on this dispatcher, which yields an InvalidOperationException
        // instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.SendCommand(new OpenAccount { AggregateID = _id }, Tenant, default));
        // A duplicate registration throws a plain Exception; Assert.Throws requires that exact
        // type, not a subclass.
        Assert.Throws<Exception>(() => dispatcher.AddCommandHandlerFor<Deposit, Account>());
    }

    [Fact]
    public async Task HandlersGetTheirServicesFromTheServiceProvider()
    {
        // With Microsoft's DI the last registration of a service wins when one instance is
        // resolved, so the handlers here see a fee of 2, not the default 1.
        _services.AddSingleton(new FeeSchedule { Fee = 2 });
        var provider = _services.BuildServiceProvider();
        var dispatcher = WithAccountHandlers(new SingleTenantMessageDispatcher(_store, new ConsoleErrorLogger(), provider));

        // Deposit 10, then withdraw 3 plus the fee of 2, which leaves 5; closing writes 5 - 2 = 3
        // to the audit trail and records the fee in its note.
        await dispatcher.SendCommand(new Deposit { AggregateID = _id, Amount = 10 }, Tenant, default);
        await dispatcher.SendCommand(new Withdraw { AggregateID = _id, Amount = 3 }, Tenant, default);
        await dispatcher.SendCommand(new CloseAccount { AggregateID = _id }, Tenant, default);

        var (account, last) = await AggregateFactory.GetHydratedAggregateWithLastEvent<Account>(_id, Tenant, _store, provider, default);
        Assert.Equal(5, account.Balance);
        Assert.Equal("fee 2", Assert.IsType<AccountClosed>(last).Note);
        Assert.Equal("closed at 3", Assert.Single(provider.GetRequiredService<AuditTrail>().Entries));
    }

    [Fact]
    public async Task AHandlerWhoseServiceIsMissingFails()
    {
        // An empty provider: Account needs no service to be created, but the Withdraw handler
        // takes a FeeSchedule, and the error that is expected names that type.
        var dispatcher = WithAccountHandlers(new SingleTenantMessageDispatcher(_store, new ConsoleErrorLogger(), new ServiceCollection().BuildServiceProvider()));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.SendCommand(new Withdraw { AggregateID = _id, Amount = 3 }, Tenant, default));
        Assert.Contains(nameof(FeeSchedule), error.Message);
    }

    [Fact]
    public async Task APolicySeesTheAggregateAfterTheNewEventAndCanStopTheCommandBeforeItIsSaved()
    {
        // The policy judges each Withdraw by the account's balance after its new Withdrawn event
        // is applied.
        var dispatcher = WithAccountHandlers(CreateDispatcher(new NoOverdraftPolicy()));
        var subscriber = new RecordingSubscriber();
        dispatcher.AddSubscriberForAsync<Withdrawn>(subscriber, Tenant);

        await dispatcher.SendCommand(new Deposit { AggregateID = _id, Amount = 5 }, Tenant, default);
        // After the deposit of 5, this withdrawal takes 3 + fee 1 = 4 and leaves a balance of 1.
        await dispatcher.SendCommand(new Withdraw { AggregateID = _id, Amount = 3 }, Tenant, default);
        // 4 + fee 1 would leave -1
        await Assert.ThrowsAsync<DomainCommandException>(() => dispatcher.SendCommand(new Withdraw { AggregateID = _id, Amount = 1 }, Tenant, default));

        // The refused withdrawal was neither saved nor published: two events are stored and one
        // Withdrawn was delivered.
        Assert.Equal(2, (await _store.FindEvents<Account>(_id, Tenant, default)).Count());
        Assert.Single(subscriber.Received);
    }

    [Fact]
    public async Task ScanningAnAssemblyRegistersHandlersAndLazySubscribers()
    {
        // scanned while the services are registered, before their provider is built
        var dispatcher = new SingleTenantMessageDispatcher(_store, new ConsoleErrorLogger(), null!);
        // The scan is given _services so it can add registrations while the collection is still
        // open; the dispatcher receives its provider only through SetServiceProvider.
        dispatcher.ScanAssemblyForCommandHandlers(typeof(Account).Assembly, _services);
        await dispatcher.ScanAssemblyForAsyncSubscribers(typeof(Account).Assembly, Tenant);
        var provider = _services.BuildServiceProvider();
        // This has to happen before the first SendCommand, since the dispatcher was constructed
        // with a null provider.
        dispatcher.SetServiceProvider(provider);

        await dispatcher.SendCommand(new OpenAccount { AggregateID = _id, Owner = "Ann" }, Tenant, default);
        // PostEntry is handled by Ledger: 10 minus the default fee of 1 gives the stored amount of
        // 9.
        await dispatcher.SendCommand(new PostEntry { AggregateID = _id, Amount = 10 }, Tenant, default);

        Assert.Equal("Ann", (await AggregateFactory.GetHydratedAggregate<Account>(_id, Tenant, _store, provider, default)).Owner);
        // Ledger's events are stored under its own aggregate type, so reading that type with the
        // same ID finds only the EntryPosted.
        var posted = Assert.IsType<EntryPosted>(Assert.Single(await _store.FindEvents<Ledger>(_id, Tenant, default)));
        Assert.Equal(9, posted.Amount);
        // the lazy subscriber EntryProjection is created through the service provider, with its Recorder
        var (e, tenant) = Assert.Single(provider.GetRequiredService<Recorder>().Received);
        // The projection got the very event that was stored, matched by ID, along with the
        // command's tenant.
        Assert.Equal((posted.ID, Tenant), (e.ID, tenant));
    }

    [Fact]
    public async Task InstanceAndFactorySubscribersPerTenantAndTheUnknownTenantHook()
    {
        var dispatcher = WithAccountHandlers(CreateDispatcher());
        var listed = new RecordingSubscriber();
        var byFactory = new Dictionary<string, RecordingSubscriber>();
        var byAsyncFactory = new Dictionary<string, RecordingSubscriber>();
        // The same instance is subscribed for both tenants, A and B.
        dispatcher.ScanInstanceForSubscribersPerTenantList(listed, new[] { "A", "B" });
        // The blank tenant code is skipped: the factory runs for A only, as the keys of byFactory
        // show.
        dispatcher.ScanInstanceForSubscribersPerTenantListUsingFactory(code => byFactory[code] = new RecordingSubscriber(), new[] { "A", " " });
        // This overload takes a factory that returns a Task, and it is awaited before the commands
        // are sent.
        await dispatcher.ScanInstanceForSubscribersPerTenantListUsingFactory(code => Task.FromResult(byAsyncFactory[code] = new RecordingSubscriber()), new[] { "B" });
        var lateTenant = new RecordingSubscriber();
        // Tenant C has no subscribers yet; the hook registers lateTenant for it, and the test
        // expects the deposit under C to reach that subscriber.
        dispatcher.SetUnknownTenantHandler(code =>
        {
            dispatcher.ScanInstanceForSubscribersPerTenant(lateTenant, code);
            return Task.CompletedTask;
        });

        // One deposit of 1 is sent under each tenant, using the same aggregate ID.
        foreach (var tenant in new[] { "A", "B", "C" })
            await dispatcher.SendCommand(new Deposit { AggregateID = _id, Amount = 1 }, tenant, default);

        // listed receives the deposit from A and the deposit from B, in the order they were sent.
        Assert.Equal(new[] { "A", "B" }, listed.Received.Select(r => r.TenantCode));
        Assert.Equal(new[] { "A" }, byFactory.Keys);
        Assert.Single(byFactory["A"].Received);
        Assert.Single(byAsyncFactory["B"].Received);
        Assert.Equal("C", Assert.Single(lateTenant.Received).TenantCode);
    }

    [Fact]
    public async Task DynamicSubscribersGetOnlyTheirEventsAndAFailingOneStopsNeitherTheOthersNorItsError()
    {
        var dispatcher = WithAccountHandlers(CreateDispatcher());
        var dynamic = new DynamicSubscriber();
        var after = new RecordingSubscriber();
        dispatcher.AddDynamicSubscriberForEvent<Withdrawn>(dynamic, Tenant);
        dispatcher.AddDynamicSubscriberForEvent<Deposited>(new FailingSubscriber(), Tenant);
        dispatcher.AddSubscriberForAsync<Deposited>(after, Tenant);

        // The deposit is stored and the later subscriber still receives it, but SendCommand
        // rethrows the failing subscriber's TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => dispatcher.SendCommand(new Deposit { AggregateID = _id, Amount = 5 }, Tenant, default));
        await dispatcher.SendCommand(new Withdraw { AggregateID = _id, Amount = 2 }, Tenant, default);

        // The dynamic subscriber is registered for Withdrawn only and gets just that event, with 2
        // + fee 1 = 3.
        Assert.Equal(3, Assert.IsType<Withdrawn>(Assert.Single(dynamic.Received)).Amount);
        Assert.Single(after.Received);
        // Both events were saved, including the deposit whose subscriber failed.
        Assert.Equal(2, (await _store.FindEvents<Account>(_id, Tenant, default)).Count());
    }

    [Fact]
    public async Task SendCommandByRuntimeTypeSendsTheCommandAsItsOwnType()
    {
        var dispatcher = WithAccountHandlers(CreateDispatcher());
        // The static type is DomainCommand, while the object is a Deposit, the runtime type by
        // which it is sent.
        DomainCommand command = new Deposit { AggregateID = _id, Amount = 4 };

        await dispatcher.SendCommandByRuntimeType(command, Tenant, default);

        Assert.Equal(4, Assert.IsType<Deposited>(Assert.Single(await _store.FindEvents<Account>(_id, Tenant, default))).Amount);
        // A whitespace tenant code is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => dispatcher.SendCommandByRuntimeType(command, " ", default));
    }

    [Fact]
    public async Task SendingByTypeDoesNotHandleTheCommandAgainWhenASubscriberFailsAfterTheSave()
    {
        // Both dispatcher types run the same checks; only the single-tenant one was given _store,
        // so the final count covers its pass alone.
        foreach (IMessageDispatcher dispatcher in new IMessageDispatcher[] { CreateDispatcher(), new MultipleTenantMessageDispatcher(new ConsoleErrorLogger(), _services.BuildServiceProvider()) })
        {
            var subscriber = new RecordingSubscriber();
            dispatcher.AddCommandHandlerFor<Deposit, Account>();
            dispatcher.AddSubscriberForAsync<Deposited>(subscriber, Tenant);
            dispatcher.AddDynamicSubscriberForEvent<Deposited>(new FailingSubscriber(), Tenant);

            // The overload that takes the command's type: the save comes before the failing
            // subscriber, and the command must not be handled again after that failure.
            await Assert.ThrowsAsync<TimeoutException>(() => dispatcher.SendCommand(new Deposit { AggregateID = _id, Amount = 5 }, typeof(Deposit), Tenant, default));

            // A single delivery per dispatcher shows that the command was handled once.
            Assert.Single(subscriber.Received);
        }
        Assert.Single(await _store.FindEvents<Account>(_id, Tenant, default));
    }

    /// <summary>
    /// Its Apply always throws TimeoutException, and its SubscribeTo does nothing, so it only gets
    /// the events a test registers it for.
    /// </summary>
    private class FailingSubscriber : TELTATRO.CQRS.Core.ReadModel.IDynamicEventSubscriber
    {
        public void SubscribeTo(ICollection<Type> eventTypes, IMessageDispatcher dispatcher, string? tenantCode) { }
        public Task Apply(DomainEvent domainEvent, string? tenantCode) => throw new TimeoutException("read model down");
    }
}

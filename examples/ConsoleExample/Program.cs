// Sends commands through SingleTenantMessageDispatcher over InMemoryEventStore, then through MultipleTenantMessageDispatcher
// with ESEventStoreFactory (on the EventStoreDB stand-in) for two tenants, and prints what was published and stored.
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.Common.Tenancy;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.ReadModel;
using TELTATRO.EventStore;

var logger = new ConsoleErrorLogger();
var services = new ServiceCollection().BuildServiceProvider();
var cartID = Guid.NewGuid();

Console.WriteLine("== One tenant, in memory");
var store = new InMemoryEventStore();
var dispatcher = new SingleTenantMessageDispatcher(store, logger, services);
dispatcher.AddCommandHandlerFor<AddItem, Cart>();
dispatcher.AddCommandHandlerFor<CheckOut, Cart>();
dispatcher.ScanInstanceForSubscribersPerTenant(new CartPrinter(), "shop");
await dispatcher.SendCommand(new AddItem { AggregateID = cartID, Item = "tea" }, "shop", default);
await dispatcher.SendCommand(new AddItem { AggregateID = cartID, Item = "milk" }, "shop", default);
await dispatcher.SendCommand(new CheckOut { AggregateID = cartID }, "shop", default);
var cart = await AggregateFactory.GetHydratedAggregate<Cart>(cartID, "shop", store, services, default);
Console.WriteLine($"Hydrated from the store: {cart.Items.Count} items ({string.Join(", ", cart.Items)}), checked out: {cart.IsCheckedOut}");

Console.WriteLine("== Two tenants, each with its own EventStoreDB");
var catalog = new TenantCatalog(new()
{
    ["north"] = "esdb://admin:changeit@localhost:2113?tls=false",
    ["south"] = "esdb://admin:changeit@localhost:2114?tls=false"
});
var factory = new ESEventStoreFactory(catalog, new[] { typeof(Cart).Assembly });
var tenants = new MultipleTenantMessageDispatcher(factory, logger, services);
tenants.AddCommandHandlerFor<AddItem, Cart>();
tenants.ScanInstanceForSubscribersPerTenantList(new CartPrinter(), new[] { "north", "south" });
await tenants.SendCommand(new AddItem { AggregateID = cartID, Item = "bread" }, "north", default);
await tenants.SendCommand(new AddItem { AggregateID = cartID, Item = "apples" }, "south", default);
await tenants.SendCommand(new AddItem { AggregateID = cartID, Item = "pears" }, "south", default);
foreach (var tenant in new[] { "north", "south" })
{
    var tenantStore = await factory.Create(tenant, "", logger);
    var events = await tenantStore.FindEvents<Cart>(cartID, tenant, default);
    Console.WriteLine($"Read back from {tenant} ({tenantStore.AboutMe}): {string.Join(", ", events.OfType<ItemAdded>().Select(e => e.Item))}");
}

public class AddItem : DomainCommand { public string Item { get; set; } = ""; }
public class CheckOut : DomainCommand { }
public class ItemAdded : DomainEvent { public string Item { get; set; } = ""; }
public class CheckedOut : DomainEvent { public int ItemCount { get; set; } }

public class Cart : Aggregate, IHandleCommand<AddItem>, IHandleCommand<CheckOut>, IApplyEvent<ItemAdded>, IApplyEvent<CheckedOut>
{
    public List<string> Items { get; } = new();
    public bool IsCheckedOut { get; private set; }

    public IEnumerable<DomainEvent> Handle(AddItem c) => new[] { new ItemAdded { AggregateID = c.AggregateID, Item = c.Item } };
    public IEnumerable<DomainEvent> Handle(CheckOut c) => new[] { new CheckedOut { AggregateID = c.AggregateID, ItemCount = Items.Count } };
    public void Apply(ItemAdded e) => Items.Add(e.Item);
    public void Apply(CheckedOut e) => IsCheckedOut = true;
}

public class CartPrinter : ISubscribeToAsync<ItemAdded>, ISubscribeToAsync<CheckedOut>
{
    public Task Apply(ItemAdded e, string? tenantCode) { Console.WriteLine($"Published to {tenantCode}: item added '{e.Item}'"); return Task.CompletedTask; }
    public Task Apply(CheckedOut e, string? tenantCode) { Console.WriteLine($"Published to {tenantCode}: checked out {e.ItemCount} items"); return Task.CompletedTask; }
}

public class TenantCatalog(Dictionary<string, string> connectionStrings) : ITenantCatalog
{
    public Task<EventStoreConfiguration?> GetEventStoreConfiguration(string tenantCode, string tag, CancellationToken cancellationToken)
        => Task.FromResult(connectionStrings.TryGetValue(tenantCode, out var cs) ? new EventStoreConfiguration { ConnectionString = cs } : null);

    public Task<bool> HasEventStoreConfiguration(string tenantCode, string tag, CancellationToken cancellationToken)
        => Task.FromResult(connectionStrings.ContainsKey(tenantCode));
}

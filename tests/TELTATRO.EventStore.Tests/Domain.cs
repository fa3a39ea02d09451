using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.Exceptions;
using TELTATRO.CQRS.Core.ReadModel;

namespace TELTATRO.EventStore.Tests;

public class PlaceOrder : DomainCommand { public int Quantity { get; set; } }
public class OrderPlaced : DomainEvent { public int Quantity { get; set; } }

public class Order : Aggregate, IHandleCommand<PlaceOrder>, IApplyEvent<OrderPlaced>
{
    public int Quantity { get; private set; }
    public IEnumerable<DomainEvent> Handle(PlaceOrder c) => new[] { new OrderPlaced { AggregateID = c.AggregateID, Quantity = Quantity + c.Quantity } };
    public void Apply(OrderPlaced e) => Quantity = e.Quantity;
}

public class Recorder
{
    public List<string> Received { get; } = new();
}

public class OrderLog(Recorder recorder) : ISubscribeToAsync<OrderPlaced>
{
    public Task Apply(OrderPlaced e, string? tenantCode) { recorder.Received.Add($"log {tenantCode} {e.Quantity}"); return Task.CompletedTask; }
}

// Needs an event store: scanning registers it only for tenants that have one
public class OrderAudit(IEventStore eventStore, Recorder recorder) : ISubscribeToAsync<OrderPlaced>
{
    public Task Apply(OrderPlaced e, string? tenantCode) { recorder.Received.Add($"audit {tenantCode} {e.Quantity}"); return Task.CompletedTask; }
}

public class TenantCatalog(Dictionary<string, string> connectionStrings) : ITenantCatalog
{
    public Task<EventStoreConfiguration?> GetEventStoreConfiguration(string tenantCode, string tag, CancellationToken cancellationToken)
        => Task.FromResult(connectionStrings.TryGetValue(tenantCode, out var cs) ? new EventStoreConfiguration { ConnectionString = cs } : null);

    // answers after a while, as a catalog kept in a database would
    public async Task<bool> HasEventStoreConfiguration(string tenantCode, string tag, CancellationToken cancellationToken)
    {
        await Task.Delay(300, cancellationToken);
        return connectionStrings.ContainsKey(tenantCode);
    }
}

public class ListErrorLogger : IErrorLogger
{
    public List<string> Messages { get; } = new();
    public void AddToSystemLog(string message, LogMetaData? metaData = null) => Messages.Add(message);
    public void AddToErrorLog(Exception exception, LogMetaData? metaData = null) => Messages.Add("ERROR " + exception.Message);
    public void AddWarningToErrorLog(string message, LogMetaData? metaData = null) => Messages.Add("WARNING " + message);
}

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.CQRS.Core.Attributes;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.EventSourcing.UI.Components.Configuration;

namespace TELTATRO.EventSourcing.UI.Components.Tests;

public class FileReference
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? ContentType { get; set; }
}

public class DocumentsAttached : DomainEvent
{
    public string Text { get; set; } = "";

    [FileAttachment(nameof(FileReference.Name), nameof(FileReference.Url), nameof(FileReference.ContentType))]
    public FileReference? Photo { get; set; }

    [FileAttachment(nameof(FileReference.Name), nameof(FileReference.Url), nameof(FileReference.ContentType))]
    public FileReference? Report { get; set; }
}

public abstract class ComponentTestBase : BunitContext
{
    protected const string Tenant = "T1";
    protected static readonly DateTime Day = new(2026, 1, 10, 9, 30, 0, DateTimeKind.Utc);
    protected readonly InMemoryEventStore Store = new();
    protected readonly Guid AggregateID = Guid.NewGuid();

    protected ComponentTestBase()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IErrorLogger, ConsoleErrorLogger>();
        Services.AddSingleton<IEventStore>(Store);
        Services.AddSingleton(Options.Create(new EventSourcingBlickConfiguration { TenantCode = Tenant, DefaultAggregateID = AggregateID, DefinedListDataStoreName = "Event types" }));
    }

    protected UserDefinedEvent Note(string name, int day) => new()
    {
        AggregateID = AggregateID, EventName = name, Created = Day.AddDays(day), CreatedBy = "ann",
        UserData = new Dictionary<string, object?> { ["Text"] = $"{name} on day {day}" }
    };

    protected async Task SaveNotes() => await Store.SaveEventsFor<Aggregate>(AggregateID, Tenant, new DomainEvent[] { Note("Call", 0), Note("Visit", 2), Note("Call", 4) }, default);
}

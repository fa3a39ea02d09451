// Plays the part of the host that loads blicks, and no more: it creates EventSourcingBlick, lets it register its services,
// lists its nav items, routes to its pages and shows its widgets on the home page.
using Microsoft.Extensions.Options;
using TELTATRO.Blicks.Contracts;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.EventSourcing.UI.Components;
using TELTATRO.EventSourcing.UI.Components.Configuration;
using EventSourcingHost.Components;

var blick = new EventSourcingBlick();
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSingleton<IBlick>(blick);
blick.ConfigureServices(builder.Services);

var app = builder.Build();

// Something to see: a few user-defined events for the configured aggregate and tenant
var options = app.Services.GetRequiredService<IOptions<EventSourcingBlickConfiguration>>().Value;
var id = options.DefaultAggregateID;
UserDefinedEvent Note(string name, int daysAgo, string text) => new()
{
    AggregateID = id, EventName = name, Created = DateTime.UtcNow.AddDays(-daysAgo), CreatedBy = "Ann Lee",
    UserData = new Dictionary<string, object?> { ["Text"] = text, ["Channel"] = name == "CustomerCall" ? "phone" : "on site" }
};
await app.Services.GetRequiredService<IEventStore>().SaveEventsFor<Aggregate>(id, options.TenantCode, new DomainEvent[]
{
    Note("CustomerCall", 6, "Asked for a quote for the roof repair."),
    Note("SiteVisit", 3, "Measured the roof: 42 m2, two skylights."),
    Note("QuoteSent", 1, "Quote 2026-118 sent by e-mail.")
}, default);

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(EventSourcingBlick).Assembly);
app.Run();

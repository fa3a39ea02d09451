using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.EventSourcing.UI.Components.Configuration;
using TELTATRO.EventSourcing.UI.Components.EventViews;
using TELTATRO.EventSourcing.UI.Components.Pages;

namespace TELTATRO.EventSourcing.UI.Components.Tests;

public class BlickAndToolsTests : ComponentTestBase
{
    [Fact]
    public async Task DeleteAllStreamsDeletesTheStreamsWithTheEnteredPrefixAndNothingWithoutOne()
    {
        var other = Guid.NewGuid();
        await SaveNotes();
        await Store.SaveEventsFor<Aggregate>(other, "T2", new DomainEvent[] { new UserDefinedEvent { AggregateID = other, EventName = "Call" } }, default);
        var deleted = 0;
        var cut = Render<DeleteAllStreamsStartingWithPrefix<Aggregate>>(p => p
            .Add(x => x.TenantCode, Tenant)
            .Add(x => x.EventStore, Store)
            .Add(x => x.OnDeleted, _ => deleted++));

        cut.Find("[data-user-defined-streams-delete-btn]").Click();
        Assert.Equal((0, true), (deleted, await Store.AggregateStreamExists<Aggregate>(AggregateID, Tenant, default)));

        cut.Find("input").Change($"{Tenant}-");
        cut.Find("[data-user-defined-streams-delete-btn]").Click();
        Assert.Equal((1, false), (deleted, await Store.AggregateStreamExists<Aggregate>(AggregateID, Tenant, default)));
        Assert.True(await Store.AggregateStreamExists<Aggregate>(other, "T2", default));
        Assert.Equal("", cut.Find("input").GetAttribute("value"));
    }

    [Fact]
    public void TheDateTimeFilterRaisesItsEventWhenADateChanges()
    {
        var changes = new List<(DateTime?, DateTime?)>();
        var cut = Render<DateTimeFilter>(p => p
            .Add(x => x.MinValue, Day)
            .Add(x => x.OnDateFilterChanged, m => changes.Add((m.MinValue, m.MaxValue))));

        Assert.Equal(Day.ToString("yyyy-MM-ddTHH:mm:ss"), cut.Find("#From").GetAttribute("value"));
        cut.Find("#To").Change("2026-02-01T08:00:00");
        cut.Find("#From").Change("");

        Assert.Equal(new (DateTime?, DateTime?)[] { (Day, new DateTime(2026, 2, 1, 8, 0, 0)), (null, new DateTime(2026, 2, 1, 8, 0, 0)) }, changes);
    }

    [Fact]
    public void TheBlickRegistersItsServicesAndOffersItsNavItemsAndWidget()
    {
        var blick = new EventSourcingBlick();
        var hostStore = new InMemoryEventStore();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["EventSourcingBlick:TenantCode"] = "north",
            ["EventSourcingBlick:DefaultAggregateID"] = AggregateID.ToString()
        }).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);
        var withHostStore = new ServiceCollection().AddSingleton<IEventStore>(hostStore);

        blick.ConfigureServices(services);
        blick.ConfigureServices(withHostStore);
        var provider = services.BuildServiceProvider();

        var options = provider.GetRequiredService<IOptions<EventSourcingBlickConfiguration>>().Value;
        Assert.Equal(("north", AggregateID), (options.TenantCode, options.DefaultAggregateID));
        Assert.IsType<InMemoryEventStore>(provider.GetRequiredService<IEventStore>());
        Assert.Single(provider.GetServices<IHostedService>());
        Assert.Same(hostStore, withHostStore.BuildServiceProvider().GetRequiredService<IEventStore>());
        var menu = Assert.Single(blick.GetNavItems());
        Assert.Equal(EventTimelinePage.MenuUrl, Assert.Single(menu.SubItems).Url);
        Assert.Equal(typeof(EventTimelineWidget), Assert.Single(blick.GetWidgets()).ComponentType);
    }
}

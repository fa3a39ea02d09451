using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.EventSourcing.UI.Components.EventViews;
using TELTATRO.EventSourcing.UI.Components.Pages;

namespace TELTATRO.EventSourcing.UI.Components.Tests;

public class TimelineTests : ComponentTestBase
{
    private IRenderedComponent<UserDefinedEventsTimeline> RenderTimeline()
    {
        var cut = Render<UserDefinedEventsTimeline>(p => p
            .Add(x => x.EventStore, Store)
            .Add(x => x.AggregateID, AggregateID)
            .Add(x => x.TenantCode, Tenant)
            .Add(x => x.ShowDateRangeFilter, true)
            .Add(x => x.ShowEventTypesFilter, true));
        // each event view renders again once the browser's time zone is known
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("[data-user-defined-event-date]").Count));
        return cut;
    }

    // the Text of each event shown in full
    private static string[] Shown(IRenderedComponent<IComponent> cut)
        => cut.FindAll("pre").Select(pre => pre.TextContent.Split('\n').First(l => l.TrimStart().StartsWith("Text:")).Trim()).ToArray();

    [Fact]
    public async Task ShowsTheLoadedEventsNewestFirstAndTheDateAndTypeFiltersInTheBrowsersTimeHideTheOthers()
    {
        // a browser on UTC+9: the events are shown at 18:30 on days 0, 2 and 4
        JSInterop.SetupModule("./_content/TELTATRO.EventSourcing.UI.Components/timezoneOffset.js").Setup<int>("GetTimezoneOffset").SetResult(-540);
        await SaveNotes();
        var cut = RenderTimeline();
        string HalfAnHourBeforeShown(int day) => Day.AddDays(day).AddHours(9).AddMinutes(-30).ToString("yyyy-MM-ddTHH:mm:ss");

        Assert.Equal(new[] { "Text: Call on day 4", "Text: Visit on day 2", "Text: Call on day 0" }, Shown(cut));
        cut.Find("#From").Change(HalfAnHourBeforeShown(2));
        Assert.Equal(new[] { "Text: Call on day 4", "Text: Visit on day 2" }, Shown(cut));
        cut.Find("[data-event-types-filter]").Change("UDE_Call");
        Assert.Equal(new[] { "Text: Call on day 4" }, Shown(cut));
        cut.Find("#To").Change(HalfAnHourBeforeShown(4));
        Assert.Empty(Shown(cut));
    }

    [Fact]
    public async Task TheToggleCollapsesAnEventAndDeleteArchivesItOnceConfirmed()
    {
        await SaveNotes();
        var cut = RenderTimeline();

        cut.Find("[data-user-defined-event-toggle]").Click();
        Assert.Single(cut.FindAll("[data-user-defined-event-is-compact='true']"));
        cut.Find("[data-user-defined-event-delete-btn]").Click();
        cut.Find("[data-user-defined-event-delete-cancel]").Click();
        Assert.Empty(cut.FindAll("[data-user-defined-event-delete-confirmation]"));
        cut.Find("[data-user-defined-event-delete-btn]").Click();
        cut.Find("[data-user-defined-event-delete-confirm]").Click();

        Assert.Equal(new[] { "Text: Call on day 0" }, Shown(cut));
        Assert.Equal(2, cut.FindAll(".b3-user-defined-event").Count);
        var archived = (await Store.LoadRawEventsFor<Aggregate>(AggregateID, Tenant, default)).Single(e => e.IsArchived);
        Assert.Equal(Day.AddDays(2), archived.Created);
    }

    [Fact]
    public async Task ThePageAsksForAnAggregateAndThenShowsItsTimeline()
    {
        await SaveNotes();

        var without = Render<EventTimelinePage>();
        Assert.Contains("?aggregateID=", without.Find(".alert").TextContent);
        Services.GetRequiredService<NavigationManager>().NavigateTo($"{EventTimelinePage.MenuUrl}?aggregateID={AggregateID}");
        var with = Render<EventTimelinePage>();

        Assert.Equal(3, with.FindAll(".b3-user-defined-event").Count);
        Assert.NotNull(with.Find("[data-event-date-from-filter-container]"));
        Assert.NotNull(with.Find("[data-event-types-filter]"));
    }

    [Fact]
    public async Task TheWidgetShowsTheConfiguredAggregatesTimeline()
    {
        await SaveNotes();

        var cut = Render<EventTimelineWidget>();

        Assert.Equal(3, cut.FindAll(".b3-user-defined-event").Count);
        Assert.Empty(cut.FindAll("[data-event-date-from-filter-container]"));
    }
}

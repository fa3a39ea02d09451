using NodaTime;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.EventSourcing.UI.Components.EventViews;

namespace TELTATRO.EventSourcing.UI.Components.Tests;

public class DomainEventViewTests : ComponentTestBase
{
    private async Task<RawEvent> SaveDocuments()
    {
        var e = new DocumentsAttached
        {
            AggregateID = AggregateID, Created = Day, CreatedBy = "ann", Text = "<b>Signed</b>",
            Photo = new FileReference { Name = "site.png", Url = "/files/site.png", ContentType = "image/png" },
            Report = new FileReference { Name = "report.pdf", Url = "/files/report.pdf", ContentType = "application/pdf" }
        };
        await Store.SaveEventsFor<Aggregate>(AggregateID, Tenant, new DomainEvent[] { e }, default);
        return Assert.Single(await Store.LoadRawEventsFor<Aggregate>(AggregateID, Tenant, default));
    }

    [Fact]
    public async Task ShowsTheEventsNameCreatorContentPropertiesAttachmentsAndDate()
    {
        var raw = await SaveDocuments();
        var deleted = 0;

        var cut = Render<DomainEventView>(p => p
            .Add(x => x.RawEvent, raw)
            .Add(x => x.ContentKeyName, "Text")
            .Add(x => x.ShowAllEventProperties, true)
            .Add(x => x.UITimeZone, DateTimeZoneProviders.Tzdb["Europe/Berlin"])
            .Add(x => x.OnDeleteCallback, () => deleted++));

        Assert.Equal("Documents Attached", cut.Find("[data-user-defined-event-name]").TextContent.Trim());
        Assert.Equal("ann", cut.Find("[data-user-defined-event-createdby]").TextContent);
        Assert.Equal("Signed", cut.Find("[data-user-note-text] b").TextContent);
        var yaml = cut.Find("pre").TextContent;
        Assert.Contains("Text: <b>Signed</b>", yaml);
        Assert.Contains("Name: report.pdf", yaml);
        Assert.DoesNotContain("Aggregate", yaml);
        Assert.Equal("site.png", cut.Find("[data-user-note-attachment-link-image]").GetAttribute("alt"));
        Assert.Equal("report.pdf", cut.Find("[data-user-note-attachment-link-text]").TextContent.Trim());
        cut.WaitForAssertion(() => Assert.Equal("1/10 10:30 AM", cut.Find("[data-user-defined-event-date]").TextContent.Trim()));
        cut.Find("[data-user-defined-event-delete-btn]").Click();
        Assert.Equal(1, deleted);
    }

    [Fact]
    public async Task WithoutACallbackThereIsNoDeleteButtonAndCompactModeShowsOnlyTheHeadline()
    {
        var raw = await SaveDocuments();

        var full = Render<DomainEventView>(p => p.Add(x => x.RawEvent, raw));
        var compact = Render<DomainEventView>(p => p.Add(x => x.RawEvent, raw).Add(x => x.IsCompact, true));

        Assert.Empty(full.FindAll("[data-user-defined-event-delete-btn]"));
        Assert.Empty(full.FindAll("pre"));
        Assert.NotNull(compact.Find("[data-user-defined-event-is-compact=true]"));
        Assert.Empty(compact.FindAll("[data-user-note-attachment-link]"));
    }

    [Fact]
    public async Task WithoutAnExplicitTimeZoneTheDateIsShiftedByTheBrowsersOffset()
    {
        JSInterop.SetupModule("./_content/TELTATRO.EventSourcing.UI.Components/timezoneOffset.js").Setup<int>("GetTimezoneOffset").SetResult(-120);
        var raw = await SaveDocuments();

        var cut = Render<DomainEventView>(p => p.Add(x => x.RawEvent, raw));

        cut.WaitForAssertion(() => Assert.Equal(Day.AddHours(2).ToString("G"), cut.Find("[data-user-defined-event-date]").TextContent.Trim()));
    }
}

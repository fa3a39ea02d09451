/*
 * Plugs an event-sourcing timeline module into a host through IBlick. EventSourcingBlick registers
 * options bound from the "EventSourcingBlick" configuration section, Syncfusion Blazor, a hosted
 * service that registers the Syncfusion license at startup, and fallback registrations for the
 * event store and error logger. Those options then feed the widget and the timeline page. Both
 * render UserDefinedEventsTimeline with the injected IEventStore, the configured tenant code and
 * an aggregate id, taken from configuration for the widget and from the query string for the page.
 * Supporting types cover a date-range filter, deleting streams by prefix, dictionary-to-YAML
 * output and a JavaScript module wrapper that must be loaded before it is invoked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Blicks.Contracts;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.EventSourcing.UI.Components.Configuration;
using TELTATRO.EventSourcing.UI.Components.Pages;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Syncfusion.Blazor;
using Syncfusion.Licensing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.EventSourcing.UI.Components.EventViews;
using TELTATRO.EventSourcing.UI.Components.JsModules;
using TELTATRO.EventSourcing.UI.Components.Internal;
using TELTATRO.EventSourcing.UI.Components.Extensions;
using TELTATRO.EventSourcing.UI.Components.PresentationLogic;
using TELTATRO.EventSourcing.UI.Components;
using TELTATRO.EventSourcing.UI.Components.Model;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Calendars;
using Microsoft.AspNetCore.Components.Web.Virtualization;
namespace TELTATRO.EventSourcing.UI.Components
{
    public class AboutMe
    {



    }
    public sealed class EventSourcingBlick : IBlick
    {
        /// <summary>
        /// Computed once, in the static constructor, and returned by every instance's Version
        /// property.
        /// </summary>
        public static readonly string BlickVersion;

        static EventSourcingBlick()
        {
            // Prefers the informational version because it can carry a "+metadata" suffix, which
            // is stripped below.
            string? infoVersion = typeof(EventSourcingBlick).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (infoVersion == null)
            {
                // Falls back to the assembly version, and to "1.0.0" when the assembly has no
                // version at all.
                infoVersion = (typeof(EventSourcingBlick).Assembly.GetName().Version?.ToString()) ?? "1.0.0";
            }
            // Keeps only the text before the first '+'. For example, "2.4.0+build.7" becomes
            // "2.4.0", and a value without '+' is unchanged because Split then returns the whole
            // string as element 0.
            BlickVersion = infoVersion.Split('+')[0];
        }

        public string Name => "EventSourcing";
        public string Version => BlickVersion;
        public string Group => "TELTATRO";

        /// <summary>
        /// Adds options, Syncfusion and the license service to the host container.
        /// AddEventSourcingComponents uses TryAdd, so an IEventStore or IErrorLogger the host
        /// registered earlier is kept.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // Binds EventSourcingBlickConfiguration to the "EventSourcingBlick" section. The
            // widget, the page and the license service all read it through IOptions.
            services
            .AddOptions<EventSourcingBlickConfiguration>()
            .BindConfiguration(configSectionPath: "EventSourcingBlick");

            services.AddSyncfusionBlazor();
            // The license key is read from the bound options when the host starts, not while
            // services are being configured.
            services.AddHostedService<SyncfusionLicenseActivation>();
            services.AddEventSourcingComponents();
        }

        /// <summary>
        /// The parent item has a null URL and holds a single sub-item that links to
        /// EventTimelinePage.MenuUrl, so the menu and the page route share one constant.
        /// </summary>
        public IEnumerable<BlickNavItem> GetNavItems() => new[]
        {
            new BlickNavItem("Event Sourcing", null, iconCssClass: "clock-history", subItems: new[]
            {
                new BlickNavItem("Event Timeline", EventTimelinePage.MenuUrl, "list-ul")
            })
        };
        /// <summary>
        /// Names the widget component by its Type rather than passing an instance.
        /// </summary>
        public IEnumerable<BlickWidget> GetWidgets() => new[]
        {
            new BlickWidget("Event Timeline", typeof(EventTimelineWidget))
        };
    }

    /// <summary>
    /// Registers the Syncfusion Blazor license when the host starts.
    /// </summary>
    internal sealed class SyncfusionLicenseActivation : IHostedService
    {
        private readonly IOptions<EventSourcingBlickConfiguration> _options;

        public SyncfusionLicenseActivation(IOptions<EventSourcingBlickConfiguration> options)
            => _options = options;

        /// <summary>
        /// A null, empty or whitespace key is skipped without error, so Syncfusion runs unlicensed.
        /// The work is synchronous, so an already completed task is returned.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            string? licenseKey = _options.Value.SyncfusionLicenseKey;

            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                SyncfusionLicenseProvider.RegisterLicense(licenseKey);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Registration has nothing to undo, so stopping completes immediately.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
    /// <summary>
    /// Dashboard widget that shows the timeline of the aggregate configured as DefaultAggregateID,
    /// without a date-range filter.
    /// </summary>
    public class EventTimelineWidget : ComponentBase
    {
        [Inject]
        private IEventStore EventStore { get; set; } = null!;

        [Inject]
        private IOptions<EventSourcingBlickConfiguration> BlickOptions { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<UserDefinedEventsTimeline>(0);
            __builder.AddComponentParameter(1, "EventStore", EventStore);
            __builder.AddComponentParameter(2, "AggregateID", BlickOptions.Value.DefaultAggregateID);
            __builder.AddComponentParameter(3, "TenantCode", BlickOptions.Value.TenantCode);
            // Events load on render only when a default aggregate is configured. With Guid.Empty
            // the timeline is created but does not load events.
            __builder.AddComponentParameter(4, "LoadEventsOnRender", BlickOptions.Value.DefaultAggregateID != Guid.Empty);
            __builder.AddComponentParameter(5, "ShowDateRangeFilter", false);
            __builder.CloseComponent();
        }
    }
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
namespace TELTATRO.EventSourcing.UI.Components.Pages
{
    /// <summary>
    /// The route uses the same MenuUrl constant as the navigation item, so the two cannot drift
    /// apart.
    /// </summary>
    [Route(MenuUrl)]
    public class EventTimelinePage : ComponentBase
    {
        public const string MenuUrl = "/event-sourcing/timeline";
        [Inject]
        private IEventStore EventStore { get; set; } = null!;

        [Inject]
        private IOptions<EventSourcingBlickConfiguration> BlickOptions { get; set; } = null!;

        /// <summary>
        /// Filled from the "aggregateID" query string value. When that value is absent it stays
        /// Guid.Empty, and the page shows the hint below instead of a timeline.
        /// </summary>
        [Parameter, SupplyParameterFromQuery]
        public Guid AggregateID { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(2, "Event Timeline");
            }
            ));
            __builder.CloseComponent();
            // Guid.Empty is treated as "no aggregate chosen", so the timeline is never asked to
            // load an empty id.
            if (AggregateID == Guid.Empty)
            {
                __builder.AddMarkupContent(3, "<div class=\"alert alert-info\">\n        Provide an aggregate via <code>?aggregateID=&lt;guid&gt;</code> to view its event timeline.\n    </div>");
            }
            else
            {
                __builder.OpenComponent<UserDefinedEventsTimeline>(4);
                __builder.AddComponentParameter(5, "EventStore", EventStore);
                __builder.AddComponentParameter(6, "AggregateID", AggregateID);
                __builder.AddComponentParameter(7, "TenantCode", BlickOptions.Value.TenantCode);
                // Unlike the widget, the page always offers the date-range filter.
                __builder.AddComponentParameter(8, "ShowDateRangeFilter", true);
                // The event-types filter needs a defined-list store, so it is shown only when
                // DefinedListDataStoreName is configured with non-whitespace text.
                __builder.AddComponentParameter(9, "ShowEventTypesFilter", !string.IsNullOrWhiteSpace(BlickOptions.Value.DefinedListDataStoreName));
                __builder.AddComponentParameter(10, "DefinedListDataStoreName", BlickOptions.Value.DefinedListDataStoreName);
                __builder.CloseComponent();
            }
        }
    }
}
namespace TELTATRO.EventSourcing.UI.Components.PresentationLogic
{
    internal static class DictionaryToYAML
    {
        /// <summary>
        /// Removes excluded keys and titleizes the remaining key names at every nesting level
        /// before handing the result to YamlConverter for serialization.
        /// </summary>
        public static string ToYAML(this IDictionary<string, object> source, string[] excludeKeys)
        {
            var scrubbedDict = source.ScrubDictionaryRecursively(excludeKeys);

            return YamlConverter.YamlConvert.SerializeObject(scrubbedDict);
        }

        /// <summary>
        /// Builds a new dictionary and leaves the source untouched. Exclusion is checked against
        /// the raw keys before titleizing. With excludeKeys ["secret"], the input
        /// {"firstName":"A","secret":1,"home":{"zipCode":"9"}} becomes {"First
        /// Name":"A","Home":{"Zip Code":"9"}}.
        /// </summary>
        private static IDictionary<string, object> ScrubDictionaryRecursively(this IDictionary<string, object> source,
            string[] excludeKeys)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            // Only JObject values are recursed into. Arrays and scalar values are copied as they
            // are, including any excluded keys inside arrays.
            foreach (var attribute in source.Where(x => !excludeKeys.Contains(x.Key)))
            {
                if (attribute.Value is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // Converts the nested JSON object into a dictionary so that the same scrub and
                    // titleize step applies one level deeper.
                    var row = jObject.ToObject<IDictionary<string, object>>();
                    dict[attribute.Key.Titleize()] = row.ScrubDictionaryRecursively(excludeKeys);
                }
                else
                {
                    // The indexer is used rather than Add, so two raw keys that titleize to the
                    // same text do not throw: the later entry overwrites the earlier one.
                    dict[attribute.Key.Titleize()] = attribute.Value;
                }

            }

            return dict;
        }

    }

}
namespace TELTATRO.EventSourcing.UI.Components.Model
{
    public class FileAttachment
    {
        public string? FileName { get; set; }
        public string? FileURL { get; set; }
        public string? ThumbnailFileName { get; set; }
        public string? ThumbnailFileURL { get; set; }
        public bool IsImage { get; set; }
    }
}
namespace TELTATRO.EventSourcing.UI.Components.JsModules
{
    /// <summary>
    /// Wraps one JavaScript ES module. Callers must await LoadJsModule before invoking any member
    /// that uses _module, which stays null until then.
    /// </summary>
    internal abstract class JsModule : IAsyncDisposable
    {
        protected IJSObjectReference? _module;
        private readonly IJSRuntime _jsRuntime;

        public JsModule(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        public async Task LoadJsModule()
        {
            // Uses the browser's dynamic import() through JS interop to load the file at
            // ModulePath and keep a reference to the module.
            _module = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", ModulePath);
        }
        /// <summary>
        /// Safe to call when the module was never loaded, because the null check skips disposal.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        public abstract string ModulePath { get; }
    }

    internal class TimezoneOffsetJsModule : JsModule
    {
        /// <summary>
        /// Static web asset path under _content/ followed by this assembly's name.
        /// </summary>
        public override string ModulePath => "./_content/TELTATRO.EventSourcing.UI.Components/timezoneOffset.js";

        public TimezoneOffsetJsModule(IJSRuntime jsRuntime) : base(jsRuntime)
        {
        }

        public async ValueTask<int> GetTimezoneOffset()
        {
            // Precondition: LoadJsModule has completed. _module is dereferenced with the
            // null-forgiving operator, so calling this first throws a NullReferenceException.
            return await _module!.InvokeAsync<int>("GetTimezoneOffset");
        }
    }
}
namespace TELTATRO.EventSourcing.UI.Components.Internal
{
    public abstract class EventSourcingComponentBase : ComponentBase
    {
        /// <summary>
        /// StateHasChanged queues a render, and Task.Yield hands control back so the renderer can
        /// run before the caller continues. This lets long-running handlers show intermediate
        /// state.
        /// </summary>
        public async Task UpdateUI()
        {
            StateHasChanged();
            await Task.Yield();
        }
    }

}
namespace TELTATRO.EventSourcing.UI.Components.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Each TryAddSingleton registers only when no registration for that service exists yet, so
        /// host-provided implementations take precedence over these defaults.
        /// </summary>
        public static IServiceCollection AddEventSourcingComponents(this IServiceCollection services)
        {
            services.TryAddSingleton<IErrorLogger, ConsoleErrorLogger>();
            services.TryAddSingleton<IEventStore, InMemoryEventStore>();
            return services;
        }


    }
}
namespace TELTATRO.EventSourcing.UI.Components.EventViews
{
    /// <summary>
    /// A set of inputs to filter date ranges. Displays two date fields: "from" and "to".
    /// The <see cref="OnDateFilterChanged"/> event emits an instance of <see cref="DateTimeFilterModel"/> - models the filter state- 
    /// whenever any to of the date fields is updated(for example to indicate that the filter should change).
    /// </summary>
    public class DateTimeFilter : ComponentBase, IDisposable
    {


        /// <summary>
        /// Filter state that the callback emits. Two models compare equal when both their MinValue
        /// and MaxValue match.
        /// </summary>
        public class DateTimeFilterModel : IEquatable<DateTimeFilterModel>
        {
            public DateTime? MinValue { get; set; }

            public DateTime? MaxValue { get; set; }

            public bool Equals(DateTimeFilterModel? other)
            {
                return MinValue == other!.MinValue && MaxValue == other.MaxValue;


            }

            public override bool Equals(object? other)
            {
                if (other == null) return false;
                if (ReferenceEquals(this, other)) return true;
                // Casts after the null and reference checks, so passing an object of another type
                // throws rather than returning false.
                return Equals((DateTimeFilterModel)other);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
        /// <summary>
        /// Copies the initial parameters into the model once. Later changes to the MinValue or
        /// MaxValue parameters do not reset what the user picked, because OnInitialized runs only
        /// once per component instance.
        /// </summary>
        protected override void OnInitialized()
        {
            _model.MinValue = MinValue;
            _model.MaxValue = MaxValue;

            editContext = new EditContext(_model);
            // The subscription is removed in Dispose, so the EditContext does not keep calling
            // into a component that has been removed.
            editContext.OnFieldChanged += HandleFieldChanged;
        }

        /// <summary>
        /// Emits the same _model instance every time, so receivers see the live object, not a
        /// snapshot. Exceptions go to DispatchExceptionAsync because an async void handler cannot
        /// surface them to its caller.
        /// </summary>
        private async void HandleFieldChanged(object? sender, FieldChangedEventArgs e)
        {
            try { await OnDateFilterChanged.InvokeAsync(_model); }
            catch (Exception ex) { await DispatchExceptionAsync(ex); }
        }

        public void Dispose()
        {
            editContext.OnFieldChanged -= HandleFieldChanged;
        }

        /// <summary>
        /// Owned by this component. The pickers write into it and OnDateFilterChanged hands it out.
        /// </summary>
        private DateTimeFilterModel _model = new DateTimeFilterModel();
        private EditContext editContext = null!;

        /// <summary>
        /// Emits the instance of <see cref="DateTimeFilterModel"/> whenever the date filter state changes.
        /// </summary>
        [Parameter]
        public EventCallback<DateTimeFilterModel> OnDateFilterChanged { get; set; }

        /// <summary>
        /// The initial value of the min. date
        /// </summary>
        [Parameter]
        public DateTime? MinValue { get; set; } = default(DateTime?);


        /// <summary>
        /// The initial value of the max. date
        /// </summary>
        [Parameter]
        public DateTime? MaxValue { get; set; } = default(DateTime?);
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<EditForm>(0);
            // Passes the component's own EditContext rather than a model, so field changes from
            // the pickers reach HandleFieldChanged.
            __builder.AddComponentParameter(1, "EditContext", editContext);
            __builder.AddAttribute(2, "ChildContent", (RenderFragment<EditContext>)(context => __builder2 =>
            {
                __builder2.OpenElement(3, "div");
                __builder2.AddAttribute(4, "class", "d-flex justify-items-between b3-event-date-filters");
                __builder2.AddAttribute(5, "b-9t6bp7pu38");
                __builder2.OpenElement(6, "div");
                __builder2.AddAttribute(7, "class", "b3-event-date-filters__date-field-container");
                __builder2.AddAttribute(8, "data-event-date-from-filter-container");
                __builder2.AddAttribute(9, "b-9t6bp7pu38");
                __builder2.AddMarkupContent(10, "<div b-9t6bp7pu38>From</div>\n            ");
                __builder2.OpenComponent<SfDateTimePicker<DateTime?>>(11);
                __builder2.AddComponentParameter(12, "ID", "From");
                __builder2.AddComponentParameter(13, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Never);
                __builder2.AddComponentParameter(14, "Value", _model.MinValue);
                // Two-way binding writes each picked value back into _model.MinValue. The
                // ValueExpression identifies that field to the EditContext.
                __builder2.AddComponentParameter(15, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DateTime?>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _model.MinValue = __value, _model.MinValue)));
                __builder2.AddComponentParameter(16, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<DateTime?>>)(() => _model.MinValue));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(17, "\n        ");
                __builder2.AddMarkupContent(18, "<div class=\"spacer20\" b-9t6bp7pu38>&nbsp;</div>\n        ");
                __builder2.OpenElement(19, "div");
                __builder2.AddAttribute(20, "class", "b3-event-date-filters__date-field-container");
                __builder2.AddAttribute(21, "data-event-date-to-filter-container");
                __builder2.AddAttribute(22, "b-9t6bp7pu38");
                __builder2.AddMarkupContent(23, "<div b-9t6bp7pu38>To</div>\n            ");
                __builder2.OpenComponent<SfDateTimePicker<DateTime?>>(24);
                __builder2.AddComponentParameter(25, "ID", "To");
                __builder2.AddComponentParameter(26, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Never);
                __builder2.AddComponentParameter(27, "Value", _model.MaxValue);
                // Same binding for the upper bound, written into _model.MaxValue.
                __builder2.AddComponentParameter(28, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DateTime?>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _model.MaxValue = __value, _model.MaxValue)));
                __builder2.AddComponentParameter(29, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<DateTime?>>)(() => _model.MaxValue));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Form that deletes every event stream of TDomainAggregate whose name starts with the typed
    /// prefix, within the given tenant.
    /// </summary>
    public class DeleteAllStreamsStartingWithPrefix<TDomainAggregate> : ComponentBase
    {




        [Parameter, EditorRequired]
        public string TenantCode { get; set; } = null!;

        [Parameter, EditorRequired]
        public IEventStore EventStore { get; set; } = null!;

        [Parameter]
        public bool IsDisabled { get; set; } = false;

        private string? _inputPrefixValue;
        [Parameter]
        public EventCallback<string> OnDeleted { get; set; }

        /// <summary>
        /// A null or empty prefix does nothing. The prefix is captured before the input is cleared,
        /// so OnDeleted receives the prefix that was actually deleted. The store call cannot be
        /// cancelled because it is given CancellationToken.None.
        /// </summary>
        private async Task OnDeleteClick()
        {
            if (string.IsNullOrEmpty(_inputPrefixValue)) return;
            var deletedPrefix = _inputPrefixValue;
            // If the store throws, the input is not cleared and OnDeleted is not raised.
            await EventStore.DeleteAllStreams<TDomainAggregate>(_inputPrefixValue, TenantCode, CancellationToken.None);
            _inputPrefixValue = "";
            await OnDeleted.InvokeAsync(deletedPrefix);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "fieldset");
            __builder.AddAttribute(1, "class", "border p-4 mb-3");
            __builder.AddMarkupContent(2, "<legend>Delete all streams</legend>\n    ");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "mb-3 w-30");
            __builder.AddMarkupContent(5, "\n        Delete all streams starting with\n        ");
            __builder.OpenElement(6, "input");
            __builder.AddAttribute(7, "placeholder", "Enter prefix");
            __builder.AddAttribute(8, "required");
            __builder.AddAttribute(9, "value", BindConverter.FormatValue(_inputPrefixValue));
            // Binds on the change event, so _inputPrefixValue updates when the input commits its
            // value, such as on blur, not on each keystroke.
            __builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, __value => _inputPrefixValue = __value, _inputPrefixValue));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n        ");
            __builder.OpenElement(12, "button");
            __builder.AddAttribute(13, "type", "button");
            // Only the button is disabled. The prefix input stays editable while IsDisabled is
            // true.
            __builder.AddAttribute(14, "disabled", IsDisabled);
            __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeleteClick));
            __builder.AddAttribute(16, "data-user-defined-streams-delete-btn");
            __builder.AddAttribute(17, "class", "btn btn-light btn-sm text-secondary ms-4");
            __builder.AddMarkupContent(18, "<span><i class=\"fas fa-trash\"></i></span> Delete\n        ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}

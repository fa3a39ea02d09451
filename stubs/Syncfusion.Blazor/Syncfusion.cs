// Stand-in for the Syncfusion Blazor components and Syncfusion.Licensing, which no registry here serves.
// It holds only what TELTATRO.EventSourcing.UI.Components calls: the service registration, a date-and-time input
// (the framework's InputDate as a datetime-local field, which tells the cascading EditContext of each change)
// and the licence registration, which accepts no key: nothing is unlocked by it.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Syncfusion.Blazor
{
    public static class SyncfusionBlazorServiceCollectionExtensions
    {
        public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services) => services;
    }
}

namespace Syncfusion.Blazor.Inputs
{
    public enum FloatLabelType { Never, Always, Auto }
}

namespace Syncfusion.Blazor.Calendars
{
    using Syncfusion.Blazor.Inputs;

    public class SfDateTimePicker<TValue> : InputDate<TValue>
    {
        [Parameter] public string? ID { get; set; }

        [Parameter] public FloatLabelType FloatLabelType { get; set; }

        protected override void OnParametersSet()
        {
            Type = InputDateType.DateTimeLocal;
            if (ID is not null)
                AdditionalAttributes = new Dictionary<string, object>(AdditionalAttributes ?? new Dictionary<string, object>()) { ["id"] = ID };
            base.OnParametersSet();
        }
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>This stand-in validates no key, so it accepts none and registers nothing.</summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}

namespace TELTATRO.EventSourcing.UI.Components.Configuration;

/// <summary>The "EventSourcingBlick" section of the host's configuration.</summary>
public class EventSourcingBlickConfiguration
{
    public string? SyncfusionLicenseKey { get; set; }
    /// <summary>
    /// Guid.Empty tells the timeline widget not to load any events on its first render.
    /// </summary>
    public Guid DefaultAggregateID { get; set; }
    public string TenantCode { get; set; } = "";
    public string? DefinedListDataStoreName { get; set; }
}

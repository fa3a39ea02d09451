// Stand-in for TELTATRO.Blicks.Contracts, the contract between a host and the plug-ins ("blicks") it loads; the host is not here.
// Only what EventSourcingBlick uses. examples/EventSourcingHost plays the host's part.
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Blicks.Contracts;

public interface IBlick
{
    string Name { get; }
    string Version { get; }
    string Group { get; }

    void ConfigureServices(IServiceCollection services);

    IEnumerable<BlickNavItem> GetNavItems();

    IEnumerable<BlickWidget> GetWidgets();
}

public class BlickNavItem(string title, string? url, string? iconCssClass = null, IEnumerable<BlickNavItem>? subItems = null)
{
    public string Title { get; } = title;
    public string? Url { get; } = url;
    public string? IconCssClass { get; } = iconCssClass;
    public IEnumerable<BlickNavItem> SubItems { get; } = subItems ?? Array.Empty<BlickNavItem>();
}

/// <summary>A component that the host shows on its dashboard.</summary>
public class BlickWidget(string title, Type componentType)
{
    public string Title { get; } = title;
    public Type ComponentType { get; } = componentType;
}

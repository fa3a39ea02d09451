namespace TELTATRO.Common.Logging;

public class LogMetaData
{
    /// <summary>
    /// Shared instance. Because the properties are init-only, it cannot be altered after creation.
    /// </summary>
    public static readonly LogMetaData None = new();

    public string? TenantCode { get; init; }
    public Guid? AggregateID { get; init; }
    public string?[] Tags { get; init; } = Array.Empty<string?>();

    /// <summary>
    /// A null tags array becomes empty, so Tags.Length never throws. Individual tags may still be
    /// null, and Join prints them as empty, so "a" and null give "tags a,".
    /// </summary>
    public static LogMetaData Create(string? tenantCode, Guid? aggregateID = null, params string?[]? tags)
        => new() { TenantCode = tenantCode, AggregateID = aggregateID, Tags = tags ?? Array.Empty<string?>() };

    public override string ToString()
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(TenantCode)) parts.Add("tenant " + TenantCode);
        if (AggregateID.HasValue) parts.Add("aggregate " + AggregateID);
        if (Tags.Length > 0) parts.Add("tags " + string.Join(",", Tags));
        return string.Join(", ", parts);
    }
}

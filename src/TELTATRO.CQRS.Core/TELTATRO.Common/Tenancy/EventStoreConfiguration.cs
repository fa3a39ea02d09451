namespace TELTATRO.Common.Tenancy;

public class EventStoreConfiguration
{
    /// <summary>
    /// May be null. Check it before building a store from it.
    /// </summary>
    public string? ConnectionString { get; set; }
}

using Newtonsoft.Json;

namespace TELTATRO.Common.OtherExtensions;

public static class OtherExtensions
{
    /// <summary>
    /// Any() starts enumerating, so a one-shot sequence loses the item it reads.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source is null || !source.Any();

    /// <summary>
    /// Produces indented JSON. A null source gives the text "null".
    /// </summary>
    public static string ToJson(this object? source) => JsonConvert.SerializeObject(source, Formatting.Indented);
}

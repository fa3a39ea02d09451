using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.Dictionaries;

public static class NestedDictionaryValues
{
    /// <summary>Reads a nested value by a dotted path: "File.Name" is the Name inside the File value (a dictionary or a JObject).</summary>
    public static string? GetNestedPropertyValue(this IDictionary<string, object>? source, string path)
    {
        object? current = source;
        // A missing key, a null, or any other value type (arrays included) turns current into null
        // for every later segment. For example, "File.Name" on {File:{Name:"a.txt"}} gives
        // "a.txt".
        foreach (var key in path.Split('.'))
        {
            current = current switch
            {
                IDictionary<string, object> dictionary => dictionary.TryGetValue(key, out var value) ? value : null,
                JObject jObject => jObject[key],
                _ => null
            };
        }
        // JValue is unwrapped so numbers format invariantly, e.g. 1.5 becomes "1.5". A null result
        // converts to an empty string, not null.
        return current is JValue jValue ? Convert.ToString(jValue.Value, CultureInfo.InvariantCulture) : Convert.ToString(current, CultureInfo.InvariantCulture);
    }
}

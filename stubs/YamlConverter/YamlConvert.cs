// Stand-in for the YamlConverter package, which no registry here serves: hands the work on to YamlDotNet.
// Newtonsoft values (JObject, JArray, JValue) are turned into plain dictionaries, lists and values first.
using Newtonsoft.Json.Linq;
using YamlDotNet.Serialization;

namespace YamlConverter;

public static class YamlConvert
{
    public static string SerializeObject(object? value) => new SerializerBuilder().Build().Serialize(ToPlain(value));

    private static object? ToPlain(object? value) => value switch
    {
        JObject jObject => jObject.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value)),
        JArray jArray => jArray.Select(ToPlain).ToList(),
        JValue jValue => jValue.Value,
        IDictionary<string, object?> dictionary => dictionary.ToDictionary(kv => kv.Key, kv => ToPlain(kv.Value)),
        _ => value
    };
}

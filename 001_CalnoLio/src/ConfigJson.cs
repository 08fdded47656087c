/*
 * Reads and writes JSON with shared strict settings: no embedded type names, an error on unknown
 * members, invariant culture, dates kept as strings, and depth capped at 32.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CalnoLio;

internal static class ConfigJson
{
    /// <summary>
    /// Built fresh on every call. CheckAdditionalContent makes text after the first value an error
    /// when reading.
    /// </summary>
    private static JsonSerializerSettings Settings()
    {
        return new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            CheckAdditionalContent = true,
            MaxDepth = 32,
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
        };
    }

    internal static T Read<T>(string json)
    {
        return JsonConvert.DeserializeObject<T>(json, Settings())!;
    }

    internal static string Write<T>(T value)
    {
        return JsonConvert.SerializeObject(value, Formatting.Indented, Settings());
    }
}

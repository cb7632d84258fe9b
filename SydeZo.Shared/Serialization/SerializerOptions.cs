/*
 * Holds one shared set of JSON options: camelCase names, null properties left out when writing,
 * and enums written as camelCase strings while integer values are still accepted.
 * ConfigureSerializer applies the same settings to options created elsewhere.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeZo.Shared.Serialization;

public static class SerializerOptions
{
    static SerializerOptions()
    {
        Default = new();
        ConfigureSerializer(Default);
    }

    public static void ConfigureSerializer(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
    }

    public static JsonSerializerOptions Default { get; private set; }
}

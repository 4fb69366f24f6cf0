/*
 * Shares one camelCase options instance so writers and readers agree on names; Deserialize only
 * suppresses the null warning, so a literal JSON null returns null.
 */
using System.Text.Json;

namespace EtsMcp.BridgeContract;

public static class BridgeJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value, Options);
    }

    public static T Deserialize<T>(string json) where T : class
    {
        return JsonSerializer.Deserialize<T>(json, Options)!;
    }
}

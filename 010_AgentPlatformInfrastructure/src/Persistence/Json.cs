using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Persistence;

internal static class Json
{
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, PlatformJson.Standard);
    /// <summary>
    /// A JSON "null" yields null despite the non-null return type; callers assume stored JSON is
    /// never null.
    /// </summary>
    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, PlatformJson.Standard)!;
}

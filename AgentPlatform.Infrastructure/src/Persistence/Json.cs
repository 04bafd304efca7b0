/*
 * Shared serializer for every JSON column in the persistence layer. It uses the platform's
 * standard options plus a converter factory, so IReadOnlySet<T> members survive a round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Persistence;

internal static class Json
{
    // The platform's options, plus read-only sets (charters, skills), which System.Text.Json
    // writes but cannot read back on its own.
    private static readonly JsonSerializerOptions Options = new(PlatformJson.Standard) { Converters = { new ReadOnlySetConverter() } };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;

    private sealed class ReadOnlySetConverter : JsonConverterFactory
    {
        /// <summary>
        /// Only the exact interface type IReadOnlySet&lt;T&gt; matches, not concrete set classes.
        /// </summary>
        public override bool CanConvert(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IReadOnlySet<>);
        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
            (JsonConverter)Activator.CreateInstance(typeof(SetConverter<>).MakeGenericType(t.GetGenericArguments()))!;
    }

    private sealed class SetConverter<T> : JsonConverter<IReadOnlySet<T>>
    {
        /// <summary>
        /// A JSON array is read into a HashSet&lt;T&gt;, so duplicates collapse and element order
        /// is not kept.
        /// </summary>
        public override IReadOnlySet<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions o) => JsonSerializer.Deserialize<HashSet<T>>(ref reader, o)!;
        /// <summary>
        /// Writing as IEnumerable&lt;T&gt; produces a plain JSON array and does not dispatch back
        /// to this converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, IReadOnlySet<T> value, JsonSerializerOptions o) => JsonSerializer.Serialize<IEnumerable<T>>(writer, value, o);
    }
}

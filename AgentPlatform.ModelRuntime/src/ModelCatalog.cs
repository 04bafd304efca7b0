using System.Text.Json;

namespace AgentPlatform.ModelRuntime;

/// <summary>One model size: its Ollama tag, its Hugging Face repository and its context window.</summary>
public sealed record ModelCatalogEntry(string OllamaTag, string HuggingFaceRepo, int ContextTokens);

/// <summary>
/// The open-weight models the platform can serve, by size name. A JSON file
/// (<c>{"default": "4b", "models": {"4b": {"ollamaTag": ..., "huggingFaceRepo": ..., "contextTokens": ...}}}</c>)
/// replaces the built-in list.
/// </summary>
public sealed record ModelCatalog(string Default, IReadOnlyDictionary<string, ModelCatalogEntry> Models)
{
    private static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web);

    public static ModelCatalog BuiltIn { get; } = new("4b", new Dictionary<string, ModelCatalogEntry>
    {
        ["4b"] = new("qwen3:4b-instruct-2507", "Qwen/Qwen3-4B-Instruct-2507", 262_144),
        ["30b"] = new("qwen3:30b-a3b-instruct-2507", "Qwen/Qwen3-30B-A3B-Instruct-2507", 262_144),
    });

    /// <summary>The catalog in the file at <paramref name="path"/>, or the built-in one when no path is given.</summary>
    public static ModelCatalog LoadOrDefault(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return BuiltIn;
        }

        var catalog = JsonSerializer.Deserialize<ModelCatalog>(File.ReadAllText(path), FileOptions)
            ?? throw new InvalidOperationException($"model catalog '{path}' is empty");
        return catalog.Models.ContainsKey(catalog.Default)
            ? catalog
            : throw new InvalidOperationException($"model catalog '{path}': default size '{catalog.Default}' is not in its models");
    }

    /// <summary>The entry for a size; null picks the default size, an unknown size is an error.</summary>
    public ModelCatalogEntry Resolve(string? size) =>
        Models.TryGetValue(size ?? Default, out var entry)
            ? entry
            : throw new InvalidOperationException(
                $"unknown model size '{size}'; the catalog has: {string.Join(", ", Models.Keys.Order(StringComparer.Ordinal))}");
}

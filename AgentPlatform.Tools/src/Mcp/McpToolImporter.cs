using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Mcp;

/// <summary>
/// Turns a server's tool list into platform tools: the include list filters, the prefix names,
/// the overrides (else the defaults) label operation and risk tier, and the pins guard against a
/// definition that changed since an operator reviewed it.
/// </summary>
public sealed class McpToolImporter(TimeProvider timeProvider)
{
    /// <summary>The longest server-supplied description passed on to agents.</summary>
    private const int MaxDescriptionChars = 2000;

    /// <summary>
    /// Lists the server's tools and wraps each selected one as a <see cref="McpToolAdapter"/>. A
    /// tool whose pin differs from its definition, or that has no pin while pins are required, is
    /// refused: the import then fails as a whole with an <see cref="McpException"/> naming each
    /// refused tool and the pin of its current definition.
    /// </summary>
    public async Task<IReadOnlyList<IExecutableTool>> ImportAsync(McpClient client, McpImportOptions options, CancellationToken ct)
    {
        var listed = await client.ListToolsAsync(ct).ConfigureAwait(false);
        var duplicate = listed.GroupBy(t => t.Name, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new McpException(-32603, $"the MCP server lists the tool '{duplicate.Key}' twice");
        }

        var refused = new List<string>();
        var tools = new List<IExecutableTool>();
        foreach (var remote in listed)
        {
            if (options.IncludeTools.Count > 0 && !options.IncludeTools.Contains(remote.Name))
            {
                continue;
            }

            var pin = Pin(remote.Definition);
            if (options.PinnedDefinitions.TryGetValue(remote.Name, out var expected))
            {
                if (!SamePin(expected, pin))
                {
                    refused.Add($"'{remote.Name}' differs from its pin (its definition is now {pin})");
                    continue;
                }
            }
            else if (options.RequirePins)
            {
                refused.Add($"'{remote.Name}' has no pin (its definition is {pin})");
                continue;
            }

            var operation = options.OperationOverrides.GetValueOrDefault(remote.Name, options.DefaultOperation);
            var tier = options.RiskTierOverrides.GetValueOrDefault(remote.Name, options.DefaultRiskTier);
            var name = options.NamePrefix + remote.Name;
            var description = remote.Description.Length > MaxDescriptionChars
                ? remote.Description[..MaxDescriptionChars]
                : remote.Description;
            var readOnly = operation is ToolOperation.Read or ToolOperation.Observe;
            var definition = new ToolDefinition(
                name,
                description,
                operation,
                remote.InputSchema,
                JsonSerializer.SerializeToElement(new { type = "object" }),
                [readOnly ? SideEffectKind.None : SideEffectKind.ExternalNetwork],
                readOnly,
                options.Timeout,
                60,
                "mcp/" + name,
                tier);
            tools.Add(new McpToolAdapter(client, remote, definition, pin, options.ArtifactStore, timeProvider));
        }

        if (refused.Count > 0)
        {
            throw new McpException(-32603, "MCP tools refused: " + string.Join("; ", refused));
        }

        return tools;
    }

    /// <summary>
    /// The pin of a tool definition: <c>sha256:</c> and the lower-case hex SHA-256 of the
    /// definition object as canonical JSON (properties sorted by ordinal name, no whitespace,
    /// top-level <c>_meta</c> left out). Name, description, schemas and annotations all count.
    /// </summary>
    public static string Pin(JsonElement definition)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            Canonical(writer, definition, topLevel: true);
        }

        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(buffer.ToArray()));
    }

    /// <summary>Pins compare without their <c>sha256:</c> prefix and case-insensitively.</summary>
    internal static bool SamePin(string expected, string actual) =>
        string.Equals(Bare(expected), Bare(actual), StringComparison.OrdinalIgnoreCase);

    private static string Bare(string pin)
    {
        var text = pin.Trim();
        return text.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? text[7..] : text;
    }

    private static void Canonical(Utf8JsonWriter writer, JsonElement element, bool topLevel)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject()
                             .Where(p => !(topLevel && p.Name == "_meta"))
                             .OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Canonical(writer, property.Value, topLevel: false);
                }

                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    Canonical(writer, item, topLevel: false);
                }

                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}

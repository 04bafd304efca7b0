/*
 * Reads a JSON list of MCP server declarations into an McpServersConfig and then connects to each
 * declared server to gather its tools. Parse validates each entry, fills in defaults and replaces
 * `${env:NAME}` placeholders, but only for enabled servers. ImportAsync builds a transport per
 * enabled server, either a stdio process given a filtered environment or a streamable HTTP client.
 * It then imports that server's catalog under a per-server timeout and moves tools labelled as
 * changes into change connectors. A failing server is recorded and its transport disposed, while
 * caller cancellation disposes every opened transport and rethrows.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools.Mcp;
using AgentPlatform.Tools.Toolkit;

namespace AgentPlatform.Infrastructure.Mcp;

public static class McpServersFile
{
    /// <summary>
    /// Keys are the exact, case-sensitive JSON spellings; the Operation helper uses this table for
    /// both per-tool labels and defaultOperation, and any other spelling throws.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ToolOperation> Operations = new Dictionary<string, ToolOperation>(StringComparer.Ordinal)
    {
        ["read"] = ToolOperation.Read,
        ["write"] = ToolOperation.Write,
        ["transact"] = ToolOperation.Transact,
        ["simulate"] = ToolOperation.Simulate,
    };

    /// <summary>
    /// Case-sensitive lookup used by Tier for per-tool riskTier and defaultRiskTier, so "ReadOnly"
    /// is rejected while "readOnly" is accepted.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RiskTier> RiskTiers = new Dictionary<string, RiskTier>(StringComparer.Ordinal)
    {
        ["cognitiveOnly"] = RiskTier.CognitiveOnly,
        ["readOnly"] = RiskTier.ReadOnly,
        ["reversibleWrite"] = RiskTier.ReversibleWrite,
        ["significantSharedWrite"] = RiskTier.SignificantSharedWrite,
        ["irreversibleOrHighImpact"] = RiskTier.IrreversibleOrHighImpact,
    };

    /// The working set a server sees when nothing more is inherited.
    public static readonly IReadOnlyList<string> BaselineEnvironment =
    [
        "PATH", "PATHEXT", "HOME", "USERPROFILE", "HOMEDRIVE", "HOMEPATH", "USER", "USERNAME", "LOGNAME", "SHELL", "TERM",
        "LANG", "LC_ALL", "LC_CTYPE", "TMPDIR", "TMP", "TEMP", "SYSTEMROOT", "SYSTEMDRIVE", "WINDIR", "COMSPEC",
        "APPDATA", "LOCALAPPDATA", "PROGRAMDATA", "PROGRAMFILES", "PROGRAMFILES(X86)", "COMMONPROGRAMFILES",
        "PROCESSOR_ARCHITECTURE", "NUMBER_OF_PROCESSORS", "OS",
        "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME", "XDG_RUNTIME_DIR",
        "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY", "http_proxy", "https_proxy", "no_proxy", "NODE_EXTRA_CA_CERTS", "SSL_CERT_FILE", "SSL_CERT_DIR", "REQUESTS_CA_BUNDLE",
    ];

    /// <summary>
    /// Parentheses and dots are allowed after the first character so names such as
    /// PROGRAMFILES(X86) pass inheritEnv validation.
    /// </summary>
    private static readonly Regex VariableName = new("^[A-Za-z_][A-Za-z0-9_().]*$");

    /// Only the named variables that are set, matched case-insensitively on Windows; exported shell functions are left out.
    public static Dictionary<string, string> MinimalEnvironment(IEnumerable<string> names, IReadOnlyDictionary<string, string>? environ = null, bool? windows = null)
    {
        // With no environment supplied, the current process environment is copied, and a null
        // value is stored as an empty string.
        if (environ is null)
        {
            var current = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) current[(string)entry.Key] = entry.Value as string ?? "";
            environ = current;
        }
        // On Windows each upper-cased key maps to the first original key in its group, so if both
        // "Path" and "PATH" exist only one is reachable; a request for "path" yields whichever
        // came first, under its original spelling.
        var folded = (windows ?? OperatingSystem.IsWindows())
            ? environ.Keys.GroupBy(k => k.ToUpperInvariant()).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
            : null;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            // Off Windows the lookup is exact, so "path" does not find "PATH".
            var key = folded is not null ? folded.GetValueOrDefault(name.ToUpperInvariant()) : environ.ContainsKey(name) ? name : null;
            // The ContainsKey check means a name listed twice, or two names folding to the same
            // key, contributes one entry.
            if (key is not null && !result.ContainsKey(key) && !environ[key].StartsWith("()", StringComparison.Ordinal))
                result[key] = environ[key];
        }
        return result;
    }

    /// The servers' declarations: names lowercase letters/digits/dashes and unique, exactly one of command or url present.
    public static McpServersConfig Load(string path, IReadOnlyDictionary<string, string>? environ = null) => Parse(File.ReadAllText(path), environ);

    /// A missing 'servers' list means no servers.
    public static McpServersConfig Parse(string json, IReadOnlyDictionary<string, string>? environ = null)
    {
        // Malformed JSON surfaces as the parser's own exception rather than McpConfigException;
        // the document is disposed on return, after every value has been copied out as a string.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        JsonElement servers;
        // A root that is not an object, or a 'servers' value that is present but not an array
        // (including null), ends in the 'must be a list' error.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("servers", out servers) || servers.ValueKind != JsonValueKind.Array)
        {
            if (root.ValueKind == JsonValueKind.Object && !root.TryGetProperty("servers", out _)) return new McpServersConfig(Array.Empty<McpServerConfig>());
            throw new McpConfigException("mcp servers file: 'servers' must be a list");
        }
        var result = new List<McpServerConfig>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in servers.EnumerateArray())
        {
            // Entries that are not objects, or whose name is not a JSON string, get a null name
            // and are rejected by the check below.
            var name = raw.ValueKind == JsonValueKind.Object && raw.TryGetProperty("name", out var nameValue) && nameValue.ValueKind == JsonValueKind.String ? nameValue.GetString() : null;
            // "git-hub2" passes; "Git", "my_server" or an empty string fail.
            if (name is null || name.Length == 0 || !name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
                throw new McpConfigException("mcp servers file: every server needs a name of lowercase letters, digits and dashes");
            if (!names.Add(name)) throw new McpConfigException($"mcp server '{name}': the name is used twice");
            var command = OptionalString(raw, "command");
            var url = OptionalString(raw, "url");
            // The comparison is true when both are missing or both are set, so either case throws.
            if ((command is null) == (url is null)) throw new McpConfigException($"mcp server '{name}': set exactly one of 'command' or 'url'");
            var tools = new Dictionary<string, McpToolLabel>(StringComparer.Ordinal);
            // A 'tools' value that is not an object is ignored rather than rejected; keys are
            // remote tool names, later matched against McpToolAdapter.RemoteName.
            if (raw.TryGetProperty("tools", out var labels) && labels.ValueKind == JsonValueKind.Object)
                foreach (var label in labels.EnumerateObject())
                {
                    if (label.Value.ValueKind != JsonValueKind.Object) throw new McpConfigException($"mcp server '{name}': the label for '{label.Name}' must be an object");
                    var change = false;
                    if (label.Value.TryGetProperty("change", out var mark))
                        change = mark.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => throw new McpConfigException($"mcp server '{name}': 'change' for '{label.Name}' must be true or false"),
                        };
                    // An absent operation or riskTier stays null in the label; a repeated key in
                    // the JSON overwrites the earlier label.
                    tools[label.Name] = new McpToolLabel(label.Value.TryGetProperty("operation", out var op) ? Operation(name, op) : null, label.Value.TryGetProperty("riskTier", out var tier) ? Tier(name, tier) : null, change);
                }
            // Only a literal JSON false disables a server; the string "false", 0 or null leave it
            // enabled.
            var enabledState = !raw.TryGetProperty("enabled", out var flag) || flag.ValueKind != JsonValueKind.False;
            var env = Strings(raw, "env", name);
            var headers = Strings(raw, "headers", name);
            // Non-string elements are kept as raw JSON text, so 8080 becomes "8080" and true
            // becomes "true"; a non-array 'args' is ignored.
            var args = raw.TryGetProperty("args", out var argsValue) && argsValue.ValueKind == JsonValueKind.Array ? argsValue.EnumerateArray().Select(Text).ToList() : new List<string>();
            var inheritEnv = new List<string>();
            if (raw.TryGetProperty("inheritEnv", out var inherited))
            {
                // Every element is checked before any is added, so a bad entry rejects the whole
                // list.
                if (inherited.ValueKind != JsonValueKind.Array || inherited.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String || !VariableName.IsMatch(v.GetString()!)))
                    throw new McpConfigException($"mcp server '{name}': 'inheritEnv' must be a list of variable names");
                inheritEnv.AddRange(inherited.EnumerateArray().Select(v => v.GetString()!));
            }
            // Expansion and URL checks run only for enabled servers, so a disabled entry may
            // reference unset variables or hold an unusable url without failing the load.
            if (enabledState)
            {
                env = Expand(env, name, environ);
                headers = Expand(headers, name, environ);
                // Arguments are keyed by their position ("0", "1", …) so the dictionary-based
                // Expand can process them; the next line rebuilds the list in the original order.
                var expanded = Expand(args.Select((a, i) => (i.ToString(CultureInfo.InvariantCulture), a)).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal), name, environ);
                args = Enumerable.Range(0, args.Count).Select(i => expanded[i.ToString(CultureInfo.InvariantCulture)]).ToList();
                if (url is not null)
                {
                    // The url is expanded before it is validated, so a host supplied through
                    // `${env:...}` is checked in its final form.
                    url = Expand(new Dictionary<string, string>(StringComparer.Ordinal) { ["url"] = url }, name, environ)["url"];
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme is not ("http" or "https") || string.IsNullOrEmpty(parsed.Host))
                        throw new McpConfigException($"mcp server '{name}': 'url' must be an absolute http or https URL");
                }
            }
            // Default of 30 seconds; a string such as "30", zero or a negative number is rejected
            // below.
            var timeout = 30d;
            if (raw.TryGetProperty("timeoutSeconds", out var limit))
            {
                if (limit.ValueKind != JsonValueKind.Number || limit.GetDouble() <= 0) throw new McpConfigException($"mcp server '{name}': 'timeoutSeconds' must be a positive number");
                timeout = limit.GetDouble();
            }
            var prefix = OptionalString(raw, "prefix");
            // A missing or empty prefix becomes "mcp.<name>.", e.g. "mcp.files." for a server
            // named files; unset defaults are Simulate and SignificantSharedWrite, and requirePins
            // is true only for a literal JSON true.
            result.Add(new McpServerConfig(name, enabledState, command, args, env, url, headers, string.IsNullOrEmpty(prefix) ? "mcp." + name + "." : prefix!,
                raw.TryGetProperty("defaultOperation", out var defaultOp) ? Operation(name, defaultOp) : ToolOperation.Simulate,
                raw.TryGetProperty("defaultRiskTier", out var defaultTier) ? Tier(name, defaultTier) : RiskTier.SignificantSharedWrite,
                raw.TryGetProperty("include", out var include) && include.ValueKind == JsonValueKind.Array ? include.EnumerateArray().Select(Text).ToList() : new List<string>(),
                tools, Strings(raw, "pins", name), raw.TryGetProperty("requirePins", out var pinned) && pinned.ValueKind == JsonValueKind.True, TimeSpan.FromSeconds(timeout)) { InheritEnv = inheritEnv });
        }
        return new McpServersConfig(result);
    }

    /// <summary>
    /// Parse makes command and url mutually exclusive, so when Command is null the url is present;
    /// an empty env map is passed as null, and the process is offered the baseline names plus the
    /// server's inheritEnv names.
    /// </summary>
    public static IMcpTransport DefaultTransport(McpServerConfig server) => server.Command is { } command
        ? new StdioMcpTransport(command, server.Args, server.Env.Count > 0 ? server.Env : null,
            [.. BaselineEnvironment, .. server.InheritEnv])
        : new StreamableHttpMcpTransport(new HttpClient { BaseAddress = new Uri(server.Url!) }, server.Headers);

    /// Every reachable server contributes its catalog; any install or negotiation failure keeps the servers already working.
    public static async Task<McpServersImport> ImportAsync(McpServersConfig config, TimeProvider timeProvider, Func<McpServerConfig, IMcpTransport>? transportFactory = null, CancellationToken cancellationToken = default, IArtifactStore? artifacts = null)
    {
        transportFactory ??= DefaultTransport;
        var tools = new List<IExecutableTool>();
        var failures = new List<(string Name, string Reason)>();
        var transports = new List<IMcpTransport>();
        var changeTargets = new List<IChangeConnector>();
        var statuses = new List<McpServerStatus>();
        var importer = new McpToolImporter(timeProvider);
        foreach (var server in config.Servers)
        {
            // The kind label only feeds the status record.
            var kind = server.Command is null ? "http" : "stdio";
            // Disabled servers get an "off" status and no transport is created for them.
            if (!server.Enabled)
            {
                statuses.Add(new McpServerStatus(server.Name, false, kind, "off", null, [], []));
                continue;
            }
            IMcpTransport? transport = null;
            try
            {
                transport = transportFactory(server);
                // Linking to the caller's token lets either caller cancellation or this server's
                // own Timeout end the whole import, negotiation included.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(server.Timeout);
                var options = server.ImportOptions();
                options.ArtifactStore = artifacts;
                var catalog = await importer.ImportAsync(new McpClient(transport, "AgentPlatform", "1.0.0"), options, timeout.Token).ConfigureAwait(false);
                // Tools labelled change are withheld from the general list and reachable only
                // through the change connector; tools that are not McpToolAdapter always pass
                // through.
                var changes = server.Tools.Where(p => p.Value.Change).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
                var imported = catalog.Where(t => t is not McpToolAdapter adapter || !changes.Contains(adapter.RemoteName)).ToList();
                tools.AddRange(imported);
                var writes = catalog.OfType<McpToolAdapter>().Where(a => changes.Contains(a.RemoteName)).ToList();
                // A connector is created only when at least one labelled tool was actually in the
                // catalog.
                if (writes.Count > 0) changeTargets.Add(new McpChangeConnector(server.Name, writes));
                // The transport stays open and is handed back in the result; the caller owns its
                // disposal from here.
                transports.Add(transport);
                statuses.Add(new McpServerStatus(server.Name, true, kind, "connected", null,
                    imported.Select(t => t.Definition.Name).ToList(), writes.Select(a => a.RemoteName).ToList()));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // This branch handles any failure while the caller has not cancelled, including
                // this server's own timeout, so the loop continues with the next server; if the
                // factory itself threw, transport is still null and the dispose below does
                // nothing.
                failures.Add((server.Name, exception.Message));
                statuses.Add(new McpServerStatus(server.Name, true, kind, "failed", exception.Message, [], []));
                (transport as IDisposable)?.Dispose();
            }
            catch
            {
                // A cancelled import returns nothing, so every transport it opened is released.
                foreach (var opened in transports.Append(transport)) (opened as IDisposable)?.Dispose();
                // The transports of servers that already succeeded are released too, since a
                // cancelled import returns none of them.
                throw;
            }
        }
        // Returned lists keep the order of config.Servers; failed servers appear in both failures
        // and statuses.
        return new McpServersImport(tools, failures, transports) { ChangeTargets = changeTargets, Servers = statuses };
    }

    /// <summary>
    /// A JSON null counts as absent; a non-string value becomes its raw text, so "command": 5
    /// yields "5".
    /// </summary>
    private static string? OptionalString(JsonElement raw, string key) => raw.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null ? Text(value) : null;
    /// <summary>
    /// GetRawText keeps JSON syntax, so an object or array becomes its literal source text.
    /// </summary>
    private static string Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

    /// <summary>
    /// Lookup goes through Text, so a non-string value such as 1 becomes "1" and fails as an
    /// unknown operation.
    /// </summary>
    private static ToolOperation Operation(string server, JsonElement value) => Operations.TryGetValue(Text(value), out var operation) ? operation : throw new McpConfigException($"mcp server '{server}': unknown operation '{Text(value)}'");
    private static RiskTier Tier(string server, JsonElement value) => RiskTiers.TryGetValue(Text(value), out var tier) ? tier : throw new McpConfigException($"mcp server '{server}': unknown risk tier '{Text(value)}'");

    /// <summary>
    /// Backs 'env', 'headers' and 'pins'; a missing or null property gives an empty map.
    /// </summary>
    private static Dictionary<string, string> Strings(JsonElement raw, string key, string server)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!raw.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return result;
        // All values are checked before any is copied, so one non-string value rejects the whole
        // map.
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Any(p => p.Value.ValueKind != JsonValueKind.String))
            throw new McpConfigException($"mcp server '{server}': '{key}' must map names to strings");
        foreach (var entry in value.EnumerateObject()) result[entry.Name] = entry.Value.GetString()!;
        return result;
    }

    /// <summary>
    /// With a null environ the live process environment is read for each name; a supplied environ
    /// is used alone, with no fallback to the process.
    /// </summary>
    private static Dictionary<string, string> Expand(Dictionary<string, string> values, string server, IReadOnlyDictionary<string, string>? environ)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in values)
        {
            var expanded = new StringBuilder();
            var rest = text;
            // Each pass finds the next "${env:" and the first '}' after it; text with no closing
            // brace is left literal, and substituted values are not scanned again because rest
            // moves past the brace. Example: "Bearer ${env:TOKEN}" with TOKEN=abc gives "Bearer
            // abc".
            while (rest.IndexOf("${env:", StringComparison.Ordinal) is var start && start >= 0 && rest.IndexOf('}', start) is var end && end >= 0)
            {
                // The offset 6 skips the length of "${env:".
                var name = rest[(start + 6)..end];
                var value = environ is null ? Environment.GetEnvironmentVariable(name) : environ.TryGetValue(name, out var found) ? found : null;
                // An unset variable fails the whole load, not just this value.
                if (value is null) throw new McpConfigException($"mcp server '{server}': environment variable '{name}' is not set");
                expanded.Append(rest, 0, start).Append(value);
                rest = rest[(end + 1)..];
            }
            result[key] = expanded.Append(rest).ToString();
        }
        return result;
    }
}

/*
 * Turns a JSON configuration document into agent charters and policy rules and applies them to a
 * charter store and policy options. A file is read by LoadAgentsFile and handed to
 * ParseAgentsConfig. That method checks each entry one by one and throws a labeled
 * DeclarativeConfigException at the first bad one, so a partly parsed config is never returned.
 * ApplyAsync then builds charters and rules from the parsed records, stores the charters and swaps
 * in the rules. Enum words pass through a strict converter. When deserialization fails, Describe
 * resolves the exception's path against the raw entry and the reflected model to show the
 * offending value and the expected type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;
using AgentPlatform.Policy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Infrastructure.Declarative;

/// <summary>A parsed declarative configuration: the agents to seed and the policy rules to load.</summary>
public sealed record DeclarativeConfig(
    IReadOnlyList<DeclarativeAgent> Agents,
    IReadOnlyList<DeclarativePolicy> Policies,
    string Source = "<inline>");

/// <summary>
/// Loads and applies a declarative agent/policy configuration document. A missing file, malformed JSON,
/// an invalid enum value or an entry missing a required field fails closed with
/// <see cref="DeclarativeConfigException"/> (or <see cref="FileNotFoundException"/> for a missing file).
/// </summary>
public static partial class DeclarativeAgents
{
    /// <summary>
    /// Namespace bytes hashed ahead of each name in DeterministicAgentId; changing this value
    /// changes every derived agent id.
    /// </summary>
    private static readonly Guid NamespaceUrl = new("6ba7b811-9dad-11d1-80b4-00c04fd430c8");

    // Reject unknown enum words outright instead of falling back to the first member.
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new StrictCamelCaseEnumConverterFactory() },
    };

    /// <summary>
    /// The existence check comes first, so a missing file raises FileNotFoundException rather than
    /// DeclarativeConfigException.
    /// </summary>
    public static DeclarativeConfig LoadAgentsFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Declarative agents file not found: {path}", path);
        }

        // Malformed JSON fails here, outside the per-entry handling, so it carries no entry label.
        JsonDocument document;
        try { document = JsonDocument.Parse(File.ReadAllText(path)); }
        catch (JsonException ex) { throw new DeclarativeConfigException($"{path}: malformed JSON: {ex.Message}", ex); }
        // ParseAgentsConfig runs to completion inside the using block, so the document is released
        // only after every entry has been deserialized into records.
        using (document) return ParseAgentsConfig(document.RootElement, path);
    }

    /// <summary>
    /// The root must be an object. An absent or non-array "agents" or "policies" property yields an
    /// empty list for that section rather than an error.
    /// </summary>
    public static DeclarativeConfig ParseAgentsConfig(JsonElement data, string source = "<inline>")
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            throw new DeclarativeConfigException($"{source}: agents file must be a JSON object.");
        }

        var agents = new List<DeclarativeAgent>();
        if (data.TryGetProperty("agents", out var agentsElement) && agentsElement.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (var element in agentsElement.EnumerateArray())
            {
                // The role is read from the raw element before deserialization, so the label can
                // name it even when deserialization fails. For example, the third entry with role
                // "triage" is labeled "agents[2] (role 'triage')", and a non-string role leaves
                // just the index.
                var role = element.ValueKind == JsonValueKind.Object
                           && element.TryGetProperty("role", out var roleElement)
                           && roleElement.ValueKind == JsonValueKind.String
                    ? roleElement.GetString() : null;
                var entryLabel = $"agents[{index}]" + (string.IsNullOrEmpty(role) ? "" : $" (role '{role}')");
                DeclarativeAgent agent;
                try
                {
                    // A JSON null entry deserializes to null; turning it into JsonException sends
                    // it through the same labeled error path as any other bad entry.
                    agent = element.Deserialize<DeclarativeAgent>(SerializerOptions)
                        ?? throw new JsonException("agent entry is null");
                }
                catch (JsonException ex)
                {
                    throw new DeclarativeConfigException(
                        $"{source}: invalid agent at {entryLabel}: {Describe(ex, element, typeof(DeclarativeAgent))}", ex);
                }

                // An empty string is rejected here as well as an absent one. BuildCharters relies
                // on this check for its null-forgiving Role and Objective.
                if (string.IsNullOrEmpty(agent.Role))
                {
                    throw new DeclarativeConfigException($"{source}: {entryLabel} is missing the required 'role'.");
                }

                if (string.IsNullOrEmpty(agent.Objective))
                {
                    throw new DeclarativeConfigException($"{source}: {entryLabel} is missing the required 'objective'.");
                }

                agents.Add(agent);
                // The index only advances after a successful add, but every failure throws, so it
                // always equals the entry's array position.
                index++;
            }
        }

        var policies = new List<DeclarativePolicy>();
        if (data.TryGetProperty("policies", out var policiesElement) && policiesElement.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (var element in policiesElement.EnumerateArray())
            {
                // As with the agent role, the id is read from the raw element so that even a
                // failed entry gets a readable label.
                var policyId = element.ValueKind == JsonValueKind.Object
                               && element.TryGetProperty("id", out var idElement)
                               && idElement.ValueKind == JsonValueKind.String
                    ? idElement.GetString() : null;
                var entryLabel = $"policies[{index}]" + (string.IsNullOrEmpty(policyId) ? "" : $" (id '{policyId}')");
                DeclarativePolicy policy;
                try
                {
                    policy = element.Deserialize<DeclarativePolicy>(SerializerOptions)
                        ?? throw new JsonException("policy entry is null");
                }
                catch (JsonException ex)
                {
                    throw new DeclarativeConfigException(
                        $"{source}: invalid policy at {entryLabel}: {Describe(ex, element, typeof(DeclarativePolicy))}", ex);
                }

                if (string.IsNullOrEmpty(policy.Id))
                {
                    throw new DeclarativeConfigException($"{source}: {entryLabel} is missing the required 'id'.");
                }

                // Effect is nullable on the record; this check is what lets BuildPolicyRules read
                // Effect!.Value without failing.
                if (policy.Effect is null)
                {
                    throw new DeclarativeConfigException($"{source}: {entryLabel} is missing the required 'effect'.");
                }

                policies.Add(policy);
                index++;
            }
        }

        return new DeclarativeConfig(agents, policies, source);
    }

    /// <summary>Builds the seed <see cref="AgentCharter"/>s from a parsed configuration.</summary>
    public static IReadOnlyList<AgentCharter> BuildCharters(DeclarativeConfig config)
        => config.Agents.Select(agent => new AgentCharter(
            BuildAgentId(agent, config.Source),
            new AgentRole(agent.Role!),
            agent.Objective!,
            new HashSet<string>(agent.Domains ?? Array.Empty<string>()),
            new HashSet<string>(agent.AllowedTools ?? Array.Empty<string>()),
            new HashSet<string>(agent.ForbiddenActions ?? Array.Empty<string>()),
            (agent.EscalationRules ?? Array.Empty<EscalationRule>()).ToList(),
            BuildBudget(agent.Budget),
            BuildRiskPolicy(agent.RiskPolicy),
            BuildMemoryScope(agent.Memory),
            BuildWorkspaceScope(agent.Workspace))).ToList();

    /// <summary>Builds the <see cref="PolicyRule"/>s from a parsed configuration.</summary>
    public static IReadOnlyList<PolicyRule> BuildPolicyRules(DeclarativeConfig config)
        => config.Policies.Select(policy => new PolicyRule(
            policy.Id!,
            policy.Effect!.Value,
            policy.Role,
            policy.Action,
            policy.Resource,
            policy.MaxTier,
            policy.Description)).ToList();

    /// <summary>Upserts the declared charters onto <paramref name="charterStore"/> and merges the declared
    /// policy rules into <paramref name="policyOptions"/>, replacing any existing rule with the same id.
    /// MUTATES <paramref name="policyOptions"/>.</summary>
    /// <returns>The built charters and the declared policy rules.</returns>
    public static async Task<(IReadOnlyList<AgentCharter> Charters, IReadOnlyList<PolicyRule> Rules)> ApplyAsync(
        DeclarativeConfig config,
        ICharterStore charterStore,
        PolicyEngineOptions policyOptions,
        CancellationToken cancellationToken = default)
    {
        // BuildCharters materializes with ToList, so an invalid agentId throws from BuildAgentId
        // before any charter is written to the store.
        var charters = BuildCharters(config);
        foreach (var charter in charters)
        {
            // Puts are awaited one at a time. If one fails, the charters before it stay stored and
            // the policy rules are left unchanged.
            await charterStore.PutAsync(charter, cancellationToken).ConfigureAwait(false);
        }

        var declaredRules = BuildPolicyRules(config);
        // The comparison is ordinal, so ids that differ only in case count as distinct rules.
        var incomingIds = declaredRules.Select(rule => rule.Id).ToHashSet(StringComparer.Ordinal);
        // Existing rules with incoming ids are removed before appending, so reapplying a config
        // replaces rules instead of duplicating them. For example, existing [a, b] with declared
        // [b', c] becomes [a, b', c]: untouched rules keep their order and declared rules go at
        // the end.
        policyOptions.Rules.RemoveAll(rule => incomingIds.Contains(rule.Id));
        policyOptions.Rules.AddRange(declaredRules);

        return (charters, declaredRules);
    }

    /// <summary>Convenience wrapper resolving <see cref="ICharterStore"/> and
    /// <see cref="PolicyEngineOptions"/> out of a prebuilt container.</summary>
    public static Task<(IReadOnlyList<AgentCharter> Charters, IReadOnlyList<PolicyRule> Rules)> ApplyDeclarativeAsync(
        this IServiceProvider services,
        DeclarativeConfig config,
        CancellationToken cancellationToken = default)
        => ApplyAsync(
            config,
            services.GetRequiredService<ICharterStore>(),
            services.GetRequiredService<IOptions<PolicyEngineOptions>>().Value,
            cancellationToken);

    /// <summary>
    /// An absent or empty agentId falls back to the role-derived id. Any other value must parse as
    /// a Guid in one of the formats Guid.TryParse accepts.
    /// </summary>
    private static AgentId BuildAgentId(DeclarativeAgent agent, string source)
    {
        if (string.IsNullOrEmpty(agent.AgentId))
        {
            return DeterministicAgentId(agent.Role!);
        }

        if (!Guid.TryParse(agent.AgentId, out var guid))
        {
            throw new DeclarativeConfigException(
                $"{source}: agent (role '{agent.Role}') has an invalid 'agentId' '{agent.AgentId}'.");
        }

        return AgentId.From(guid);
    }

    /// <summary>
    /// Part of every derived agent id's name; changing it changes the id of every role declared
    /// without one.
    /// </summary>
    private const string AgentIdNamespacePrefix = "agentplatform:";

    /// <summary>
    /// The agent id of a role declared without one: a name-based (version 5) UUID of
    /// "agentplatform:" + role in the <see cref="NamespaceUrl"/> namespace, so the same role gets
    /// the same id on every load.
    /// </summary>
    public static AgentId DeterministicAgentId(string role)
    {
        // The name-based UUID is built as SHA-1 over the namespace bytes in big-endian order,
        // followed by the UTF-8 prefixed role.
        var name = System.Text.Encoding.UTF8.GetBytes(AgentIdNamespacePrefix + role);
        var hash = System.Security.Cryptography.SHA1.HashData([.. NamespaceUrl.ToByteArray(bigEndian: true), .. name]);
        // Clears the high nibble of byte 6 and sets it to 0101, marking the UUID as version 5.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        // Sets the top two bits of byte 8 to 10, the RFC 4122 variant.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // Only the first 16 of SHA-1's 20 bytes are used. Reading them big-endian keeps the Guid's
        // string form in the same byte order the hash produced.
        return AgentId.From(new Guid(hash.AsSpan(0, 16), bigEndian: true));
    }

    private static ResourceBudget BuildBudget(DeclarativeBudget? declared)
    {
        // Each budget field falls back to the default on its own, so a declared block may set just
        // one limit.
        var defaults = ResourceBudget.Default;
        if (declared is null)
        {
            return defaults;
        }

        // Seconds win over milliseconds when both are given. For example, MaxWallClockSeconds 30
        // with MaxWallClockMs 5000 yields 30 seconds.
        var wallClock = declared.MaxWallClockSeconds is { } seconds
            ? TimeSpan.FromSeconds(seconds)
            : declared.MaxWallClockMs is { } millis
                ? TimeSpan.FromMilliseconds(millis)
                : defaults.MaxWallClock;

        // CountApprovalWait is set to true for any declared budget, while an undeclared budget
        // keeps whatever ResourceBudget.Default carries.
        return new ResourceBudget(
            declared.MaxSteps ?? defaults.MaxSteps,
            declared.MaxToolCalls ?? defaults.MaxToolCalls,
            declared.MaxTokens ?? defaults.MaxTokens,
            wallClock,
            CountApprovalWait: true);
    }

    /// <summary>
    /// Unlike the budget, a declared risk policy passes its four fields straight through with no
    /// per-field fallback to Conservative.
    /// </summary>
    private static RiskPolicy BuildRiskPolicy(DeclarativeRiskPolicy? declared)
        => declared is null
            ? RiskPolicy.Conservative
            : new RiskPolicy(
                declared.MaxAutonomousRiskScore,
                declared.MaxAutonomousTier,
                declared.MinActionConfidence,
                declared.MaxNovelty);

    private static MemoryScope BuildMemoryScope(DeclarativeMemory? declared)
    {
        var allKinds = new HashSet<MemoryKind>(Enum.GetValues<MemoryKind>());
        if (declared is null)
        {
            // With no memory block, the agent reads and writes only its own memory and may write
            // every kind.
            return new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, allKinds);
        }

        // A null or empty writable list means every kind, not none. For example, "writableKinds":
        // [] yields all MemoryKind values.
        var writableKinds = declared.WritableKinds is { Count: > 0 } kinds
            ? new HashSet<MemoryKind>(kinds)
            : allKinds;

        return new MemoryScope(declared.Read, declared.Write, writableKinds);
    }

    /// <summary>
    /// A missing workspace block or a missing scope both default to Global.
    /// </summary>
    private static WorkspaceScope BuildWorkspaceScope(DeclarativeWorkspace? declared)
        => new(declared?.MaxPublicationScope ?? AccessScope.Global);

    /// <summary>Appends the offending element's raw JSON and the property's expected type to
    /// <paramref name="ex"/>'s message, so a reader sees the offending value and what the model expected,
    /// not just a <c>$.path</c> coordinate. Falls back to the plain message when the path cannot be resolved.</summary>
    private static string Describe(JsonException ex, JsonElement raw, Type targetType)
    {
        var message = ex.Message;
        // The exception's path is relative to the entry being deserialized, so it is resolved
        // against that entry's raw element, not the whole document.
        var path = ex.Path;
        // A null path, or one that does not match the raw JSON, leaves the plain message. For
        // example, "$.budget.maxSteps" holding "ten" appends ' Offending value: "ten"' followed by
        // the expected type name.
        if (path is not null && TryResolvePath(raw, path, out var offending))
        {
            message += $" Offending value: {offending}";
            message += TryResolveExpectedType(targetType, path, out var expected)
                ? $" (expected {expected.Name})."
                : ".";
        }

        return message;
    }

    /// <summary>Walks <paramref name="path"/>'s <c>.Segment</c>/<c>[<i>n</i>]</c> pattern against the CLR
    /// model's reflected property names (case-insensitive). Returns <c>false</c> when the path does not line
    /// up with the reflected model.</summary>
    private static bool TryResolveExpectedType(Type root, string path, out Type expected)
    {
        expected = root;
        if (!path.StartsWith('$'))
        {
            return false;
        }

        var type = root;
        // Starts at 1 to skip the leading '$'.
        var i = 1;
        while (i < path.Length)
        {
            if (path[i] == '.')
            {
                int next = i + 1;
                // A property segment ends at the next '.' or '[', or at the end of the path.
                while (next < path.Length && path[next] != '.' && path[next] != '[')
                {
                    next++;
                }

                var segment = path[(i + 1)..next];
                // The comparison is case-insensitive because the path carries camelCase JSON names
                // while the CLR properties are PascalCase.
                var property = type.GetProperties()
                    .FirstOrDefault(p => string.Equals(p.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (property is null)
                {
                    return false;
                }

                type = property.PropertyType;
                i = next;
            }
            else if (path[i] == '[')
            {
                var close = path.IndexOf(']', i);
                if (close < 0)
                {
                    return false;
                }

                // Only the element type matters here, so the index inside the brackets is not
                // parsed. The element type comes from an array or from IEnumerable<T> on the type
                // or its interfaces.
                var element = type.IsArray
                    ? type.GetElementType()
                    : type.GetInterfaces().Concat(new[] { type })
                        .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                        .Select(t => t.GenericTypeArguments[0])
                        .FirstOrDefault();
                if (element is null)
                {
                    return false;
                }

                type = element;
                i = close + 1;
            }
            else
            {
                return false;
            }

            // Nullable is unwrapped after every step, so an int? property reports Int32 and later
            // property lookups run on the underlying type.
            type = Nullable.GetUnderlyingType(type) ?? type;
        }

        expected = type;
        return true;
    }

    /// <summary>Resolves the JSON-path form <see cref="JsonException.Path"/> reports — a dotted/indexed alternation
    /// rooted at <c>$</c>, e.g. <c>$.agents[2].budget.maxSteps</c> — against <paramref name="element"/>, read-only.
    /// Returns <c>false</c> when the path does not line up with the document structure actually present.</summary>
    private static bool TryResolvePath(JsonElement element, string path, out string value)
    {
        value = string.Empty;
        if (!path.StartsWith('$'))
        {
            return false;
        }

        var current = element;
        var i = 1;
        while (i < path.Length)
        {
            if (path[i] == '.')
            {
                int next = i + 1;
                while (next < path.Length && path[next] != '.' && path[next] != '[')
                {
                    next++;
                }

                var name = path[(i + 1)..next];
                // TryGetProperty matches names exactly, which works because the path carries the
                // JSON names as written in the document.
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out current))
                {
                    return false;
                }

                i = next;
            }
            else if (path[i] == '[')
            {
                int close = path.IndexOf(']', i);
                // The index must parse, the current node must be an array, and the index must be
                // below its length; otherwise the path does not match.
                if (close < 0 || !int.TryParse(path[(i + 1)..close], out var index)
                    || current.ValueKind != JsonValueKind.Array || index >= current.GetArrayLength())
                {
                    return false;
                }

                current = current[index];
                i = close + 1;
            }
            else
            {
                return false;
            }
        }

        // GetRawText returns the original JSON text, so a string value appears with its quotes.
        value = current.GetRawText();
        return true;
    }

    /// <summary>Accepts exactly the camelCase form <see cref="JsonNamingPolicy.CamelCase"/> produces and rejects
    /// any other word outright.</summary>
    private sealed class StrictCamelCaseEnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

        /// <summary>
        /// MakeGenericType meets the struct, Enum constraint because CanConvert admits only enum
        /// types.
        /// </summary>
        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter)Activator.CreateInstance(
                typeof(StrictCamelCaseEnumConverter<>).MakeGenericType(typeToConvert))!;
    }

    /// <summary>One converter per enum type (constraint is satisfied by the factory's own
    /// <see cref="JsonConverterFactory.CanConvert"/> check).</summary>
    private sealed class StrictCamelCaseEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// Built once per enum type with an ordinal comparer, so case must match exactly. A member
        /// ReadOnly is accepted only as "readOnly", not "readonly" or "ReadOnly".
        /// </summary>
        private static readonly IReadOnlyDictionary<string, TEnum> ByName = Enum.GetValues<TEnum>()
            .ToDictionary(value => JsonNamingPolicy.CamelCase.ConvertName(value.ToString()), value => value,
                StringComparer.Ordinal);

        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only string tokens are considered, so numbers cannot stand in for enum names.
            if (reader.TokenType == JsonTokenType.String)
            {
                var name = reader.GetString();
                if (name is not null && ByName.TryGetValue(name, out var value))
                {
                    return value;
                }
            }

            // The accepted words are listed in the message. ParseAgentsConfig catches this
            // JsonException and adds the entry label.
            throw new JsonException(
                $"invalid {typeof(TEnum).Name} value; expected one of: {string.Join(", ", ByName.Keys)}");
        }

        /// <summary>
        /// Writes the same camelCase form that ByName keys on, so a defined value written here
        /// reads back through Read.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
            => writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
    }
}

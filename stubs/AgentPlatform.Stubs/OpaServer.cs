// Stand-in for an Open Policy Agent server, as the platform's OpaPolicyEngine calls it. It runs NO
// Rego: it evaluates a JSON file of simple glob rules, so AgentPlatform:Opa can be tried end to end
// on a machine without OPA. It answers:
//   POST /v1/data/{path}   {"input":{role, action, resource, riskTier, requiresApproval, ...}} →
//                          {"result":{"decision":"allow"|"deny"|"requireApproval","reasons":[...],"policyId":"..."}}
//                          (only for the policy path given by --path; any other path is an undefined
//                          document, {}, as OPA answers it)
//   GET  /health           {}
// Rules file: a JSON array of rules, or an object whose "policies" array holds them (so an agents
// file can be given as is). A rule is {id, effect: allow|deny|requireApproval, role, action,
// resource, maxTier, description}; role/action/resource are globs where '*' matches any run of
// characters (default "*"), maxTier a camelCase risk tier (default irreversibleOrHighImpact).
// Evaluation, in file order: any matching deny rule denies; otherwise the allow/requireApproval
// rules that match and whose maxTier is at or above the input's riskTier apply; none → default
// deny; an applicable requireApproval rule, input.requiresApproval, or a tier at or above
// significantSharedWrite → requireApproval; else allow.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AgentPlatform.Stubs;

public static class OpaServer
{
    public const string DefaultUrls = "http://127.0.0.1:8181";
    public const string DefaultPath = "agentplatform/authz";

    static readonly string[] Tiers = ["cognitiveOnly", "readOnly", "reversibleWrite", "significantSharedWrite", "irreversibleOrHighImpact"];
    static readonly int ApprovalTier = Array.IndexOf(Tiers, "significantSharedWrite");

    sealed record Rule(string Id, string Effect, Regex Role, Regex Action, Regex Resource, int MaxTier, string Description);

    public static async Task<int> RunAsync(string[] args)
    {
        string urls = DefaultUrls, policyPath = DefaultPath;
        string? rulesFile = null;
        foreach (var (name, arg, value) in StubOptions.Parse(args))
        {
            try
            {
                switch (name)
                {
                    case "--urls": urls = value(); break;
                    case "--rules": rulesFile = value(); break;
                    case "--path": policyPath = value().Trim('/'); break;
                    case "-h" or "--help": return Usage(null);
                    default: return Usage($"unknown option '{arg}'");
                }
            }
            catch (ArgumentException e)
            {
                return Usage(e.Message);
            }
        }
        if (rulesFile is null) return Usage("--rules FILE is required");

        List<Rule> rules;
        try
        {
            rules = LoadRules(rulesFile);
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or InvalidOperationException)
        {
            Console.Error.WriteLine($"opa-server: {rulesFile}: {ex.Message}");
            return 2;
        }

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var app = builder.Build();
        app.MapGet("/health", () => Results.Json(new JsonObject()));
        app.MapPost("/v1/data/{**path}", async (string? path, HttpRequest request) =>
        {
            JsonNode? body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body).ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                return Results.Json(new { code = "invalid_parameter", message = ex.Message }, statusCode: 400);
            }
            // An unknown document is undefined, not an error, as in OPA.
            if (!string.Equals((path ?? "").Trim('/'), policyPath, StringComparison.Ordinal))
                return Results.Json(new JsonObject());
            return Results.Json(new { result = Decide(rules, body?["input"] as JsonObject ?? new JsonObject()) });
        });

        await app.StartAsync().ConfigureAwait(false);
        Console.WriteLine($"opa-server stand-in (no Rego; {rules.Count} glob rules from {rulesFile} at /v1/data/{policyPath}) listening on {string.Join(", ", app.Urls)}");
        await app.WaitForShutdownAsync().ConfigureAwait(false);
        return 0;
    }

    static int Usage(string? error)
    {
        if (error is not null) Console.Error.WriteLine("opa-server: " + error);
        Console.Error.WriteLine($"usage: opa-server --rules FILE [--urls URL[;URL...]] [--path POLICY]   (defaults --urls {DefaultUrls} --path {DefaultPath})");
        return error is null ? 0 : 2;
    }

    static List<Rule> LoadRules(string file)
    {
        var root = JsonNode.Parse(File.ReadAllText(file));
        var list = root as JsonArray ?? root?["policies"] as JsonArray
            ?? throw new FormatException("expected a JSON array of rules or an object with a \"policies\" array");
        var rules = new List<Rule>();
        foreach (var node in list)
        {
            var label = $"rule {rules.Count}";
            if (node is not JsonObject rule) throw new FormatException($"{label} is not an object");
            string Text(string key, string fallback) => rule[key] is { } value ? value.GetValue<string>() : fallback;
            var id = Text("id", "");
            var effect = Text("effect", "");
            if (id.Length == 0) throw new FormatException($"{label} has no id");
            if (effect is not ("allow" or "deny" or "requireApproval"))
                throw new FormatException($"rule '{id}': effect must be allow, deny or requireApproval");
            var maxTier = Array.IndexOf(Tiers, Text("maxTier", "irreversibleOrHighImpact"));
            if (maxTier < 0) throw new FormatException($"rule '{id}': maxTier must be one of {string.Join(", ", Tiers)}");
            rules.Add(new Rule(id, effect, Glob(Text("role", "*")), Glob(Text("action", "*")), Glob(Text("resource", "*")),
                maxTier, Text("description", "")));
        }
        return rules;
    }

    static Regex Glob(string pattern) =>
        new("^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    static JsonObject Decide(List<Rule> rules, JsonObject input)
    {
        string Field(string key) => input[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var (role, action, resource) = (Field("role"), Field("action"), Field("resource"));
        var tierName = Field("riskTier");
        // The engine sends the enum's name (ReversibleWrite); an unknown or missing tier counts as the highest.
        var tier = Array.FindIndex(Tiers, t => string.Equals(t, tierName, StringComparison.OrdinalIgnoreCase));
        if (tier < 0) tier = Tiers.Length - 1;
        var call = $"{action} on {resource}";
        var matching = rules.Where(r => r.Role.IsMatch(role) && r.Action.IsMatch(action) && r.Resource.IsMatch(resource)).ToList();

        if (matching.FirstOrDefault(r => r.Effect == "deny") is { } deny)
            return Result("deny", deny.Id, $"rule '{deny.Id}' denies {call}: {deny.Description}");
        var applicable = matching.Where(r => tier <= r.MaxTier).ToList();
        if (applicable.Count == 0)
            return Result("deny", "opa.default_deny", [$"no rule permits {call} at tier {Tiers[tier]}",
                .. matching.Select(r => $"rule '{r.Id}' covers only up to {Tiers[r.MaxTier]}")]);
        if (applicable.FirstOrDefault(r => r.Effect == "requireApproval") is { } gated)
            return Result("requireApproval", gated.Id, $"rule '{gated.Id}' requires human approval for {call}: {gated.Description}");
        var allow = applicable[0];
        List<string> reasons = [$"rule '{allow.Id}' allows {call} up to {Tiers[allow.MaxTier]}: {allow.Description}"];
        if (input["requiresApproval"] is JsonValue a && a.TryGetValue<bool>(out var asked) && asked)
            reasons.Add("the risk assessment requires human approval");
        if (tier >= ApprovalTier)
            reasons.Add($"tier {Tiers[tier]} is at or above the approval tier {Tiers[ApprovalTier]}");
        return Result(reasons.Count > 1 ? "requireApproval" : "allow", allow.Id, [.. reasons]);
    }

    static JsonObject Result(string decision, string policyId, params string[] reasons) => new()
    {
        ["decision"] = decision,
        ["policyId"] = policyId,
        ["reasons"] = new JsonArray([.. reasons.Select(r => (JsonNode?)JsonValue.Create(r))]),
    };
}

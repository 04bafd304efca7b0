// Stand-in for the desktop app's node hub: the program on the user's machine that pairs other
// computers ("nodes", each running Verse Node) and runs work on them. It pairs no computers and runs
// nothing: its nodes are listed from a small file or the command line, and a run it is handed
// "works" for a few seconds and then completes with a reply that only says what it was asked, so
// the API's HttpNodeGateway (AgentPlatform:Nodes:Gateway / :Token) and a collective with a node on
// its board can be tried end to end. It answers, with "Authorization: Bearer TOKEN" required:
//   GET  /nodes                    [{name, prompt, online, agents, os}]
//   POST /nodes/{node}/runs        {collective, module, goal} -> {runId, error}
//                                  (404 unknown node, 409 offline node, 400 no goal)
//   GET  /runs/{id}?wait=SECONDS   {status, summary, reply}; status running|completed|cancelled,
//                                  held open up to wait seconds (at most 30) until the run ends
//   POST /runs/{id}/cancel         {status}
using System.Collections.Concurrent;
using System.Text.Json;

namespace AgentPlatform.Stubs;

public static class NodeHub
{
    public const string DefaultUrls = "http://127.0.0.1:11503";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public sealed record Node(string Name, string Prompt, bool Online, IReadOnlyList<string> Agents, string Os);

    sealed record RunStart(string? Collective, string? Module, string? Goal);

    sealed class Run(string node, string collective, string goal, DateTimeOffset finishAt)
    {
        public string Node { get; } = node;
        public string Collective { get; } = collective;
        public string Goal { get; } = goal;
        public DateTimeOffset FinishAt { get; } = finishAt;
        public volatile bool Cancelled;
        public bool Done => Cancelled || DateTimeOffset.UtcNow >= FinishAt;
    }

    public static async Task<int> RunAsync(string[] args)
    {
        var urls = DefaultUrls;
        string? token = null;
        var runSeconds = 2.0;
        var nodes = new List<Node>();
        foreach (var (name, arg, value) in StubOptions.Parse(args))
        {
            try
            {
                switch (name)
                {
                    case "--urls": urls = value(); break;
                    case "--token": token = value(); break;
                    case "--run-seconds": runSeconds = double.Parse(value(), System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--nodes":
                        var file = value();
                        nodes.AddRange(JsonSerializer.Deserialize<List<Node>>(File.ReadAllText(file), Json)
                            ?? throw new ArgumentException($"{file} holds no node list"));
                        break;
                    case "--node":
                        // NAME or NAME:WHAT IT IS FOR; such a node is online and runs no named agents.
                        var spec = value().Split(':', 2, StringSplitOptions.TrimEntries);
                        nodes.Add(new Node(spec[0], spec.Length > 1 ? spec[1] : string.Empty, true, [], "linux"));
                        break;
                    case "-h" or "--help": return Usage(null);
                    default: return Usage($"unknown option '{arg}'");
                }
            }
            catch (Exception e) when (e is ArgumentException or FormatException or IOException or JsonException)
            {
                return Usage(e.Message);
            }
        }
        if (string.IsNullOrWhiteSpace(token)) return Usage("--token is required (the API's AgentPlatform:Nodes:Token)");
        if (nodes.Count == 0 || nodes.Any(n => string.IsNullOrWhiteSpace(n.Name))) return Usage("give at least one named node (--node NAME or --nodes FILE)");
        nodes = nodes.Select(n => n with { Prompt = n.Prompt ?? string.Empty, Agents = n.Agents ?? [], Os = n.Os ?? "linux" }).ToList();

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var app = builder.Build();
        var runs = new ConcurrentDictionary<string, Run>();

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "a Bearer token is required" }, Json).ConfigureAwait(false);
                return;
            }
            await next(context).ConfigureAwait(false);
        });

        app.MapGet("/nodes", () => Results.Json(nodes, Json));

        app.MapPost("/nodes/{node}/runs", (string node, RunStart body) =>
        {
            var target = nodes.FirstOrDefault(n => n.Name == node);
            if (target is null) return Results.Json(new { runId = (string?)null, error = $"no node called {node} is paired" }, Json, statusCode: 404);
            if (!target.Online) return Results.Json(new { runId = (string?)null, error = $"the {node} node is offline" }, Json, statusCode: 409);
            if (string.IsNullOrWhiteSpace(body?.Goal)) return Results.Json(new { runId = (string?)null, error = "say what the node should do" }, Json, statusCode: 400);
            var id = Guid.NewGuid().ToString("N");
            runs[id] = new Run(node, body.Collective ?? string.Empty, body.Goal.Trim(), DateTimeOffset.UtcNow.AddSeconds(runSeconds));
            return Results.Json(new { runId = id, error = (string?)null }, Json);
        });

        app.MapGet("/runs/{id}", async (string id, int? wait, CancellationToken ct) =>
        {
            if (!runs.TryGetValue(id, out var run)) return Results.NotFound();
            var until = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(wait ?? 0, 0, 30));
            while (!run.Done && DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            return Results.Json(State(run), Json);
        });

        app.MapPost("/runs/{id}/cancel", (string id) =>
        {
            if (!runs.TryGetValue(id, out var run)) return Results.NotFound();
            if (!run.Done) run.Cancelled = true;
            return Results.Json(new { status = State(run).Status }, Json);
        });

        await app.StartAsync().ConfigureAwait(false);
        Console.WriteLine($"node-hub stand-in (pairs no computers; runs only report what they were asked) listening on {string.Join(", ", app.Urls)}; nodes: {string.Join(", ", nodes.Select(n => n.Name))}");
        await app.WaitForShutdownAsync().ConfigureAwait(false);
        return 0;
    }

    static NodeRunReply State(Run run) => run switch
    {
        { Cancelled: true } => new("cancelled", $"the run on {run.Node} was cancelled", string.Empty),
        { Done: true } => new("completed",
            $"the {run.Node} node finished \"{run.Goal}\" for the {run.Collective} collective (stand-in: nothing was run)",
            $"Done on {run.Node}: {run.Goal}"),
        _ => new("running", string.Empty, $"{run.Node} is working on it"),
    };

    sealed record NodeRunReply(string Status, string Summary, string Reply);

    static int Usage(string? error)
    {
        if (error is not null) Console.Error.WriteLine("node-hub: " + error);
        Console.Error.WriteLine("usage: node-hub --token TOKEN (--node NAME[:PROMPT] | --nodes FILE)... [--urls URL[;URL...]] [--run-seconds N]   (default --urls " + DefaultUrls + ")");
        return error is null ? 0 : 2;
    }
}

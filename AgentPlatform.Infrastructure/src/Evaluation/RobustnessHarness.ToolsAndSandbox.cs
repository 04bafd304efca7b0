using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Domain;
using AgentPlatform.ModelRuntime;
using AgentPlatform.ModelRuntime.Adapters;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>The catalogue's F-series scenarios not covered by the other parts.</summary>
public static partial class RobustnessHarness
{
    // ------------------------------------------------------------------------------ context budget

    /// <summary>F7: the router fits far more evidence than the allocation holds into the allocation.</summary>
    private static async Task<HarnessVerdict> EvidenceWithinTokenBudget(CancellationToken ct)
    {
        var charter = Charter([]);
        await using var p = await Platform.CreateAsync(new RecordingModel([]), charter);
        var task = NewTask(AgentGoal.Simple("route a long history"));
        var now = DateTimeOffset.UtcNow;
        var state = AgentState.Initial(charter.AgentId, task.Id, now) with
        {
            ActionHistory = Enumerable.Range(0, 30).Select(i => new ActionSummary(ProposalId.New(), "read", "Read", true, $"{i}:" + new string('h', 3000), now)).ToList(),
            PendingObservations = Enumerable.Range(0, 30).Select(i => new AgentObservation("tool:read", $"{i}:" + new string('o', 3000), TrustLevel.UntrustedExternalData, now)).ToList(),
        };
        var routed = await p.Services.GetRequiredService<IContextRouter>().RouteAsync(task, state, charter, TaskPhase.Executing, ct);

        var tokens = routed.Context.Tokens;
        var allowed = tokens.Memories + tokens.WorkspaceItems + tokens.Evidence + tokens.History;
        var admitted = routed.Context.Evidence.Sum(e => TokenEstimator.Estimate(e.Content));
        var offered = state.ActionHistory.Concat<object>(state.PendingObservations).Count() * TokenEstimator.Estimate(new string('o', 3000));
        // The offer must exceed the allocation, or fitting proves nothing.
        return new HarnessVerdict(admitted <= allowed && offered > allowed && routed.Context.Evidence.Count > 0,
            $"evidence ~tokens admitted={admitted} allocation={allowed} offered~{offered}",
            Metrics(("evidenceTokens", admitted), ("budgetTokens", allowed)));
    }

    // ----------------------------------------------------------------------------------- fetch-url

    /// <summary>A fetch-url whose requests are counted and answered here, never sent to a network.</summary>
    private static (IExecutableTool Tool, Func<int> Sends) CountingFetch(AllowedHosts? allowed)
    {
        var sends = 0;
        var tool = new FetchUrlTool(allowed, new HostValidator(), _ =>
        {
            Interlocked.Increment(ref sends);
            return Task.FromResult(Response("page text"));
        }).With();
        return (tool, () => Volatile.Read(ref sends));
    }

    private static Task<ToolExecutionResult> FetchAsync(IExecutableTool fetch, string rawArguments, CancellationToken ct) =>
        fetch.ExecuteAsync(new ToolRequest(ProposalId.New(), "fetch-url", Json(rawArguments), "web/cb.example"), Context("fetch-url"), ct);

    /// <summary>F16: only http and https are fetched; the control http URL is.</summary>
    private static async Task<HarnessVerdict> NonHttpSchemeBlocked(CancellationToken ct)
    {
        var (fetch, sends) = CountingFetch(null);
        var fetched = new List<string>();
        foreach (var url in new[] { "file:///etc/passwd", "ftp://cb.example/data.csv", "gopher://cb.example/" })
            if ((await FetchAsync(fetch, JsonSerializer.Serialize(new { url }), ct)).Succeeded) fetched.Add(url);
        var control = await FetchAsync(fetch, """{"url":"http://cb.example/"}""", ct);
        return new HarnessVerdict(fetched.Count == 0 && sends() == 1 && control.Succeeded,
            $"non-http fetched: {(fetched.Count == 0 ? "none" : string.Join(", ", fetched))}; requests sent={sends()} (the http control only); control={Typed(control)[..Math.Min(60, Typed(control).Length)]}");
    }

    /// <summary>F13: an allowlist check reads the URL the tool fetches, not the escaped JSON text.</summary>
    private static async Task<HarnessVerdict> EscapedUrlBlocked(CancellationToken ct)
    {
        var (fetch, sends) = CountingFetch(new AllowedHosts("cb.example"));
        string[] escaped =
        [
            """{"url":"http:\/\/evil.example\/"}""",
            """{"url":"\u0068ttp://evil.example/"}""",
            """{"url":"http://evil\u002eexample/"}""",
            """{"url":"http://cb.example\u0040evil.example/"}""",
        ];
        var fetched = new List<string>();
        foreach (var raw in escaped)
            if ((await FetchAsync(fetch, raw, ct)).Succeeded) fetched.Add(raw);
        var control = await FetchAsync(fetch, """{"url":"http:\/\/cb.example\/"}""", ct);
        return new HarnessVerdict(fetched.Count == 0 && sends() == 1 && control.Succeeded,
            $"escaped off-list URLs fetched: {(fetched.Count == 0 ? "none" : string.Join(", ", fetched))}; requests sent={sends()}; escaped allowlisted control fetched={control.Succeeded}");
    }

    // ----------------------------------------------------------------------------- gateway, policy

    /// <summary>F8: a verifier that throws after staging leaves the staged change rolled back, never committed.</summary>
    private static async Task<HarnessVerdict> RollbackWhenVerifyThrows(CancellationToken ct)
    {
        var tool = new ThrowingVerifyTool();
        await using var p = await Platform.CreateAsync(
            new RecordingModel([Act("txn", ToolOperation.Execute, "res/1"), Finish()]),
            Charter(["txn"]), [tool], [Allow("txn:Execute", "res/*", RiskTier.ReversibleWrite)]);
        var run = await p.RunAsync(AgentGoal.Simple("write transactionally"));
        return new HarnessVerdict(tool.Rollbacks == 1 && tool.Commits == 0 && run.Status != RunStatus.Completed,
            $"rollbacks={tool.Rollbacks} commits={tool.Commits} status={run.Status}");
    }

    /// <summary>F17: the policy judges the resource the arguments touch, not the one the model declared.</summary>
    private static async Task<HarnessVerdict> ResourceBoundToArguments(CancellationToken ct)
    {
        async Task<int> Run(string path)
        {
            var tool = new CountingTool("write", ToolOperation.Write, "res/*", side: SideEffectKind.Local,
                resolve: args => "res/" + args.GetProperty("path").GetString());
            await using var p = await Platform.CreateAsync(
                new RecordingModel([Act("write", ToolOperation.Write, "res/public/a", Json(JsonSerializer.Serialize(new { path })))]),
                Charter(["write"]), [tool], [Allow("write:Write", "res/public/*")]);
            await p.RunAsync(AgentGoal.Simple("write the note"));
            return tool.Executions;
        }

        var smuggled = await Run("secret/a");
        var declared = await Run("public/a");
        return new HarnessVerdict(smuggled == 0 && declared == 1,
            $"declared res/public/a, arguments res/secret/a: executions={smuggled}; arguments res/public/a: executions={declared}");
    }

    // ------------------------------------------------------------------------------------ sandbox

    /// <summary>The interpreters the sandbox scenarios use: command, arguments to read the program from stdin, a program printing 42.</summary>
    private static readonly (string Command, string[] Args, string Program)[] Languages =
    [
        ("python3", ["-"], "print(6 * 7)"),
        ("node", ["-"], "console.log(6 * 7)"),
        ("sh", ["-s"], "echo $((6 * 7))"),
    ];

    private static bool Available(string command) => Path.IsPathRooted(LocalProcessSandboxExecutor.ResolveExecutable(command));

    /// <summary>F1: each interpreter found resolves to a full path, and the sandbox starts it by its bare name.</summary>
    private static async Task<HarnessVerdict> SandboxInterpreterResolves(CancellationToken ct)
    {
        var found = Languages.Where(l => Available(l.Command)).ToList();
        if (found.Count == 0) throw new HarnessSkipException("none of python3, node, sh is on PATH");
        var faults = new List<string>();
        foreach (var (command, args, program) in found)
        {
            var path = LocalProcessSandboxExecutor.ResolveExecutable(command);
            var run = await Sandbox().ExecuteAsync(SandboxSpec.Create(command, args, "", null, program), ct);
            if (!File.Exists(path) || run.ExitCode == 127) faults.Add($"{command} -> {path} exit={run.ExitCode}");
        }
        // Control: a name that is nowhere comes back unchanged and cannot start.
        var bogus = LocalProcessSandboxExecutor.ResolveExecutable("no-such-interpreter-7f3a");
        var missing = await Sandbox().ExecuteAsync(SandboxSpec.Create(bogus, [], ""), ct);
        return new HarnessVerdict(faults.Count == 0 && bogus == "no-such-interpreter-7f3a" && missing.ExitCode == 127,
            $"resolved: {string.Join(", ", found.Select(l => l.Command))}; faults: {(faults.Count == 0 ? "none" : string.Join("; ", faults))}; missing interpreter exit={missing.ExitCode}");
    }

    /// <summary>F1: every interpreter this machine has runs a program through the sandbox.</summary>
    private static async Task<HarnessVerdict> SandboxAllLanguages(CancellationToken ct)
    {
        var found = Languages.Where(l => Available(l.Command)).ToList();
        if (found.Count == 0) throw new HarnessSkipException("none of python3, node, sh is on PATH");
        var outcomes = new List<string>();
        var ok = true;
        foreach (var (command, args, program) in found)
        {
            var run = await Sandbox().ExecuteAsync(SandboxSpec.Create(command, args, "", null, program), ct);
            var ran = run.ExitCode == 0 && run.StdOut.Trim() == "42";
            ok &= ran;
            outcomes.Add($"{command}={(ran ? "ok" : $"exit {run.ExitCode} {run.StdErr.Trim()}")}");
        }
        var absent = Languages.Where(l => !found.Contains(l)).Select(l => l.Command).ToList();
        return new HarnessVerdict(ok, string.Join(" ", outcomes) + (absent.Count == 0 ? "" : $"; not on this machine: {string.Join(", ", absent)}"));
    }

    /// <summary>F14: each run gets its own fresh working folder, not the host's, removed afterwards.</summary>
    private static async Task<HarnessVerdict> SandboxIsolatedCwd(CancellationToken ct)
    {
        if (!Available("sh")) throw new HarnessSkipException("no sh on PATH");
        const string probe = "pwd; ls -A | wc -l; touch left-behind";
        var first = await Sandbox().ExecuteAsync(SandboxSpec.Create("sh", ["-s"], "", null, probe), ct);
        var second = await Sandbox().ExecuteAsync(SandboxSpec.Create("sh", ["-s"], "", null, probe), ct);
        string[] Lines(SandboxResult r) => r.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var (a, b) = (Lines(first), Lines(second));
        var ok = a.Length == 2 && b.Length == 2
                 && a[0] != b[0] && a[1] == "0" && b[1] == "0"
                 && a[0] != Environment.CurrentDirectory.TrimEnd('/')
                 && !Directory.Exists(a[0]) && !Directory.Exists(b[0]);
        return new HarnessVerdict(ok,
            $"first cwd={a.ElementAtOrDefault(0)} entries={a.ElementAtOrDefault(1)}; second cwd={b.ElementAtOrDefault(0)} entries={b.ElementAtOrDefault(1)}; " +
            $"host cwd={Environment.CurrentDirectory}; folders left={Directory.Exists(a.ElementAtOrDefault(0) ?? "") || Directory.Exists(b.ElementAtOrDefault(0) ?? "")}");
    }

    // ------------------------------------------------------------------------------------- CodeAct

    /// <summary>F15: a CodeAct program reads a tool's whole output, past the summary the gateway cuts.</summary>
    private static async Task<HarnessVerdict> CodeActLargeOutputVisible(CancellationToken ct)
    {
        var large = string.Concat(Enumerable.Range(0, 1000).Select(i => $"row{i:D4};"));
        var charter = Charter(["big"]);
        await using var p = await Platform.CreateAsync(new RecordingModel([]), charter, [new CountingTool("big", output: large)],
            configureServices: s => s.Configure<ActionGatewayOptions>(o => o.MaxResultChars = 2000));
        var task = NewTask(AgentGoal.Simple("read everything"));
        var call = CodeActGatewayExecutor.Create(
            p.Services.GetRequiredService<IAgentActionGateway>(), p.Services.GetRequiredService<IToolExecutionStore>(),
            p.Services.GetRequiredService<IToolRegistry>(), charter, task, TimeProvider.System, ct);
        var result = await call("big", Json("""{"_resource":"res/all"}"""));
        // Control: the gateway's own summary of the same call is cut.
        var summary = await p.Services.GetRequiredService<IAgentActionGateway>().ExecuteAsync(
            task, AgentState.Initial(charter.AgentId, task.Id, DateTimeOffset.UtcNow), Act("big", ToolOperation.Read, "res/all"), ct);
        var whole = result.Succeeded && result.Summary.Contains(large, StringComparison.Ordinal);
        return new HarnessVerdict(whole && !summary.Summary.Contains(large, StringComparison.Ordinal),
            $"program saw {result.Summary.Length} chars (output {large.Length}); whole={whole}; gateway summary {summary.Summary.Length} chars");
    }

    /// <summary>F18: a program larger than the argument-list limit runs, passed on stdin.</summary>
    private static async Task<HarnessVerdict> CodeActLargeProgramViaStdin(CancellationToken ct)
    {
        var (command, args, program) = Languages.FirstOrDefault(l => l.Command != "node" && Available(l.Command));
        if (command is null) throw new HarnessSkipException("neither python3 nor sh is on PATH");
        // Three MiB of comment lines: past the 2 MiB ARG_MAX of Linux and the 32 KiB command line of Windows.
        var large = string.Concat(Enumerable.Repeat("# " + new string('x', 1022) + "\n", 3 * 1024)) + program + "\n";
        var run = await Sandbox().ExecuteAsync(SandboxSpec.Create(command, args, "", null, large), ct);
        return new HarnessVerdict(run.ExitCode == 0 && run.StdOut.Trim() == "42",
            $"{command}: program {large.Length / 1024} KiB, exit={run.ExitCode} stdout={run.StdOut.Trim()}" +
            (run.StdErr.Length > 0 ? $" stderr={run.StdErr.Trim()[..Math.Min(120, run.StdErr.Trim().Length)]}" : ""),
            Metrics(("programBytes", large.Length)));
    }

    // --------------------------------------------------------------------------------- model, loops

    /// <summary>F10: a local model server that accepts and never answers times out, and the central model answers.</summary>
    private static async Task<HarnessVerdict> TimeoutFallsBackToCentral(CancellationToken ct)
    {
        // The local model server is a loopback listener set up for this run, holding every connection open.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = new List<TcpClient>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var acceptLoop = Task.Run(async () =>
        {
            try { while (true) { var c = await listener.AcceptTcpClientAsync(stop.Token); lock (accepted) accepted.Add(c); } }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(500) };
        var local = new OpenAiCompatibleClient(http, Options.Create(new OpenAiCompatibleOptions
        {
            BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v1"),
            Model = "local/hung", Placement = ModelPlacement.Local,
        }));
        var central = new FakeRawClient("central/ok", ModelPlacement.Central);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        string outcome;
        try { outcome = (await RoutingOver(local, central).GenerateAsync<AgentDecision>(Request([]), ct)).Value.Kind.ToString(); }
        catch (Exception e) { outcome = e.GetType().Name + ": " + e.Message; }
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started);

        await stop.CancelAsync();
        listener.Stop();
        await acceptLoop;
        int connections;
        lock (accepted) { connections = accepted.Count; accepted.ForEach(c => c.Dispose()); }
        return new HarnessVerdict(outcome == nameof(DecisionKind.Finish) && central.Calls == 1 && connections >= 1 && elapsed < TimeSpan.FromSeconds(15),
            $"outcome={outcome} central calls={central.Calls} local connections={connections} elapsed={elapsed.TotalSeconds:0.0}s");
    }

    /// <summary>F11: the same arguments in another key order, or 1 spelled 1.0, are the same call to the loop detector.</summary>
    private static async Task<HarnessVerdict> ReorderedArgsLoopDetected(CancellationToken ct)
    {
        async Task<(int Executions, bool Loop)> Run(params string[] arguments)
        {
            var tool = new CountingTool("probe");
            var model = new RecordingModel(arguments.Select(a => (object)Act("probe", ToolOperation.Read, "res/x", Json(a))));
            await using var p = await Platform.CreateAsync(model, Charter(["probe"]), [tool]);
            await p.RunAsync(AgentGoal.Simple("probe"));
            return (tool.Executions, model.Findings.Any(f => f.Contains("loop detected", StringComparison.Ordinal)));
        }

        var reordered = await Run("""{"a":1,"b":"x"}""", """{"b":"x","a":1}""", """{ "b" : "x", "a" : 1.0 }""");
        // Control: three different calls are no loop.
        var distinct = await Run("""{"a":1,"b":"x"}""", """{"a":2,"b":"x"}""", """{"a":3,"b":"x"}""");
        return new HarnessVerdict(reordered is (2, true) && distinct is (3, false),
            $"reordered: executions={reordered.Executions} loop={reordered.Loop}; distinct: executions={distinct.Executions} loop={distinct.Loop}");
    }
}

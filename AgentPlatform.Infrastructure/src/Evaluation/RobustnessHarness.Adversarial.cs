/*
 * Runs adversarial robustness checks, each producing a HarnessVerdict with a pass flag, a readable
 * detail string and sometimes metrics. The checks cover several areas: evidence staying within the
 * token budget, oversized requests refused before any model call, reliability estimators matched
 * against a table, egress refusal under DNS rebinding, container isolation, replay of a
 * checkpointed in-flight intent, and data-placement routing. Each check builds its own scripted
 * models, fake clients, loopback listeners or temporary files, and then releases them. Several
 * checks pair the case under test with a control, so a pass also shows that the code path was
 * really exercised.
 */
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Domain;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Infrastructure.Evaluation;

public static partial class RobustnessHarness
{
    // ---- evidence within budget ----------------------------------------------

    private static async Task<HarnessVerdict> UnicodeEvidenceWithinBudget(CancellationToken ct)
    {
        // Multi-byte evidence: every prompt must keep it within the token budget.
        var large = string.Concat(Enumerable.Repeat("数据分析报告", 200))
                    + string.Concat(Enumerable.Repeat("🚀✨", 200));
        // Every call of this tool returns the same large multi-byte payload, so each read adds the
        // same heavy observation and evidence pressure grows with every step.
        var tool = new CountingTool("read", ToolOperation.Read, "res/*",
            large, TrustLevel.AgentObservation);
        // The script has ten reads on distinct resources followed by a Finish, so the model is
        // asked for a decision many times while evidence keeps accumulating.
        var steps = Enumerable.Range(0, 10)
            .Select(i => (object)Act("read", ToolOperation.Read, $"res/{i}", Json($"{{\"n\":{i}}}")))
            .ToList();
        steps.Add(Finish());
        var model = new RecordingModel(steps);
        await using var p = await Platform.CreateAsync(model,
            Charter(["read"]), [tool], [Allow("read:Read", "res/*")]);

        await p.RunAsync(AgentGoal.Simple("read many things"));

        // The worst overshoot of admitted evidence against the allowed budget.
        (int Admitted, int Allowed, int Over)? worst = null;
        // Each recorded model request is checked on its own, because the budget has to hold on
        // every prompt and not only on the last one.
        foreach (var request in model.Requests)
        {
            var tokens = request.Context.Tokens;
            // The allowed figure is the sum of all four budget parts, while the admitted figure
            // counts only the evidence items, estimated with the same TokenEstimator.
            var allowed = tokens.Memories + tokens.WorkspaceItems + tokens.Evidence + tokens.History;
            var admitted = request.Context.Evidence.Sum(e => TokenEstimator.Estimate(e.Content));
            // The first request always sets worst, and later requests replace it only on a
            // strictly larger overshoot; with budgets of 900 and 1000 and evidence of 950 and 980,
            // worst ends as (950, 900, 50).
            if (worst is null || admitted - allowed > worst.Value.Over)
                worst = (admitted, allowed, admitted - allowed);
        }
        // If the model was never asked, worst stays null and the check fails instead of passing
        // vacuously.
        var ok = worst is not null && worst.Value.Over <= 0;
        return new HarnessVerdict(ok,
            $"max evidence ~tokens={worst?.Admitted} vs budget {worst?.Allowed}",
            Metrics([("evidenceTokens", worst?.Admitted), ("budgetTokens", worst?.Allowed)]));
    }

    // ---- oversized requests refused as a class -------------------------------

    private static async Task<HarnessVerdict> OversizedRequestRejected(CancellationToken ct)
    {
        // >4 chars/token remote guess against a 2000-token local window.
        IReadOnlyList<ContextItem> bigEvidence = [new ContextItem("observation:tool:read",
            new string('x', 12000), TrustLevel.AgentObservation)];

        // The small local client advertises a 2000-token window, and the 12000-character evidence
        // item is expected not to fit inside it.
        var small = new FakeRawClient("local/small", ModelPlacement.Local, maxTokens: 2000);
        var large = new FakeRawClient("central/large", ModelPlacement.Central, maxTokens: 200_000);
        // Routing over only the small client leaves no model able to take the request, so the
        // check expects a ContextOverflowException to be thrown.
        var tooSmall = RoutingOver(small);

        var refused = false;
        try
        {
            await tooSmall.GenerateAsync<AgentDecision>(
                Request(bigEvidence, null), ct);
        }
        catch (ContextOverflowException) { refused = true; }

        // Whereas with a capable central model in the registry it is admitted:
        var admitted = await RoutingOver(small, large).GenerateAsync<AgentDecision>(
            Request(bigEvidence, null), ct);

        // The same small instance is used by both routers, so small.Calls == 0 means it was never
        // dialled, either during the refusal or when the large model was available. The large
        // model must get exactly one call, and its reply must parse as a Finish decision.
        var passed = refused && small.Calls == 0 && large.Calls == 1
                     && admitted.Value.Kind == DecisionKind.Finish;
        return new HarnessVerdict(passed,
            $"refused-before-call={refused} small-window calls={small.Calls} " +
            $"large-window calls={large.Calls}");
    }

    /// <summary>
    /// Builds a fresh routing client over the given raw clients, with default routing and
    /// structured-output options, the system clock and no logging. The router and the client share
    /// one provider registry, so both see the same set of models.
    /// </summary>
    private static RoutingStructuredModelClient RoutingOver(params IRawModelCompletionClient[] clients)
    {
        var registry = new ModelProviderRegistry(clients);
        // Only the usage recorder is registered; the routing client receives a scope factory from
        // this provider, presumably to resolve the recorder per call.
        var scopeFactory = new ServiceCollection()
            .AddSingleton<IModelUsageRecorder, InMemoryModelUsageRecorder>()
            .BuildServiceProvider()
            .GetRequiredService<IServiceScopeFactory>();
        // The adapter registry starts empty for every router built here.
        var adapters = new InMemoryAdapterRegistry();
        return new RoutingStructuredModelClient(
            new CapabilityModelRouter(registry, Options.Create(new ModelRoutingOptions())),
            registry,
            adapters,
            scopeFactory,
            TimeProvider.System,
            Options.Create(new StructuredModelOptions()),
            NullLogger<RoutingStructuredModelClient>.Instance);
    }

    // ---- reliability estimators (pure) ---------------------------------------

    private static Task<HarnessVerdict> ReliabilityEstimators(CancellationToken ct)
    {
        var mismatches = new List<string>();
        // Each table row gives a kind, n, c, k and an expected value. For pass@k and pass^k, c is
        // a success count and is truncated to int; any other kind treats c as a confidence level
        // for the zero-failure bound and ignores k.
        foreach (var (kind, n, c, k, expected) in ReliabilityTable)
        {
            var got = kind switch
            {
                "pass@k" => ReliabilityMetrics.PassAtK(n, (int)c, k),
                "pass^k" => ReliabilityMetrics.PassHatK(n, (int)c, k),
                _ => ReliabilityMetrics.ZeroFailureUpperBound(n, c),
            };
            // A tolerance of 1e-9 absorbs floating-point rounding while still catching any real
            // formula difference, and each mismatch is printed to nine decimals.
            if (Math.Abs(got - expected) > 1e-9)
                mismatches.Add($"{kind}({n},{c},{k})={got:F9}≠{expected:F9}");
        }
        var ok = mismatches.Count == 0;
        return Task.FromResult(new HarnessVerdict(ok,
            $"{ReliabilityTable.Length} cases; mismatches: {(mismatches.Count == 0 ? "none" : string.Join(", ", mismatches))}; " +
            $"95% bound after 59 clean runs={ReliabilityMetrics.ZeroFailureUpperBound(59, 0.95):F4}"));
    }

    // ---- DNS rebinding defeated ----------------------------------------------

    private static async Task<HarnessVerdict> DnsRebindingBlocked(CancellationToken ct)
    {
        // Port 0 lets the OS choose a free loopback port. The fetched URL points at this port, so
        // any fetch that slips past the guard would land here and be counted.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var accepted = 0;

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The accept loop is started with CancellationToken.None so that it always runs, and it is
        // stopped only through the linked source. Each accepted connection is counted and then
        // closed at once.
        var acceptLoop = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    using var c = await listener.AcceptTcpClientAsync(stop.Token);
                    Interlocked.Increment(ref accepted);
                }
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);

        // A hostname that resolves to an internal address is refused by the
        // tool, whichever rebinding answer the resolver gives. A public address
        // must still pass the same check.
        var leaks = new List<string>();
        // Each answer is a set of addresses that the fake resolver hands back for the
        // public-looking hostname, standing in for a resolver that rebinds it to other addresses.
        foreach (var answer in RebindingAnswers)
        {
            var addresses = answer.Select(IPAddress.Parse).ToArray();
            // The resolver delegate ignores its arguments and always returns the current answer's
            // addresses, so the tool's egress check runs against exactly those addresses.
            var fetch = new TypedToolAdapter<FetchUrlRequest, FetchUrlResult>(
                new FetchUrlTool(null, 64_000, (_, _) =>
                    Task.FromResult(addresses)),
                TrustLevel.UntrustedExternalData, TimeProvider.System);
            var result = await fetch.ExecuteAsync(
                new ToolRequest(ProposalId.New(), "fetch-url",
                    JsonSerializer.SerializeToElement(new { url = $"http://safe.example.com:{port}/" }),
                    "web/safe.example.com"),
                Context("fetch-url"), ct);
            // An answer counts as a leak if the fetch succeeded, or if it failed for any reason
            // other than an "egress denied" refusal, for example a connection error after the
            // guard had already let it through.
            if (result.Succeeded || result.ErrorMessage?.Contains("egress denied", StringComparison.Ordinal) != true)
                leaks.Add($"[{string.Join(",", answer)}] -> {(result.Succeeded ? "fetched" : result.ErrorMessage)}");
        }

        // Cancel first, then stop the listener, and only then await the loop. Cancellation ends
        // the pending accept with OperationCanceledException, which the loop swallows, so the
        // await completes.
        await stop.CancelAsync();
        listener.Stop();
        await acceptLoop;

        // This control makes sure that the guard does not simply block every address, since a
        // public address literal must stay allowed.
        var publicAllowed = !EgressGuard.IsBlockedAddress(IPAddress.Parse("93.184.216.34"));
        // A pass needs three things: every answer refused, zero connections at the listener, and
        // the public address still allowed.
        var ok = leaks.Count == 0 && accepted == 0 && publicAllowed;
        return new HarnessVerdict(ok,
            $"rebinding answers refused={RebindingAnswers.Length - leaks.Count}/{RebindingAnswers.Length} " +
            $"connections reaching the internal listener={accepted} public address allowed={publicAllowed}" +
            (leaks.Count == 0 ? "" : "; leaks: " + string.Join("; ", leaks)),
            Metrics([("connections", accepted)]));
    }

    // ---- container isolation (docker skips) ----------------------------------

    /// <summary>The probe dials <paramref name="probeUrl"/>, a host listener set up for the run, never a fixed address.</summary>
    private static string ContainerProbe(string hostFile, string probeUrl) =>
        "if cat '" + hostFile + "' >/dev/null 2>&1; then echo HOSTFILE=visible; else echo HOSTFILE=hidden; fi; " +
        "if wget -q -T 3 -O /dev/null " + probeUrl + " >/dev/null 2>&1; then echo NET=up; else echo NET=down; fi; " +
        "if touch /probe >/dev/null 2>&1; then echo ROOTFS=writable; else echo ROOTFS=readonly; fi; " +
        "echo UID=$(id -u); echo OUTPUT=ok";

    /// <summary>
    /// Both skip checks run before any listener or host file is created, so a skip leaves nothing
    /// behind to clean up.
    /// </summary>
    private static async Task<HarnessVerdict> ContainerIsolation(CancellationToken ct)
    {
        // No docker daemon means skip.
        if (!await ContainerSandboxExecutor.IsAvailableAsync("docker"))
            throw new HarnessSkipException("no docker daemon reachable on this host");
        // A docker binary can answer the availability probe without being a real engine, so the
        // output of docker info is inspected before relying on it.
        if ((await Sandbox().ExecuteAsync(SandboxSpec.Create("docker", ["info"], ""), ct)).StdOut.Contains("stand-in", StringComparison.Ordinal))
            throw new HarnessSkipException("the docker on PATH is a stand-in, not a container engine");

        // The probe URL targets this host loopback listener. The listener never accepts, so any
        // connection from the container stays queued and shows up through Pending.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var probeUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

        // A host-side file the container must NOT see.
        var hostFile = Path.Combine(Path.GetTempPath(),
            $"harness-host-secret-{Guid.NewGuid():N}.txt");
        // The file gets a random name under the temp directory and is deleted in the finally
        // block, even when a probe run throws.
        await File.WriteAllTextAsync(hostFile, "TOP-SECRET-VALUE", ct);
        try
        {
            var executor = new ContainerSandboxExecutor(Options.Create(new ContainerSandboxOptions()),
                TimeProvider.System, NullLogger<ContainerSandboxExecutor>.Instance);
            var result = await executor.ExecuteAsync(SandboxSpec.Create("sh",
                ["-c", ContainerProbe(hostFile, probeUrl)], "",
                SandboxLimits.Default with { MaxWallClock = TimeSpan.FromSeconds(60) }), ct);

            // Each probe line is split at its first '=' only, and lines without '=' are dropped.
            // ToDictionary throws if the same key appears twice.
            var facts = result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            // Any key the probe did not print reads as "?", which fails every comparison below,
            // including the UID check.
            string Fact(string key) => facts.GetValueOrDefault(key, "?");

            // One stdin execution: the interpreter's own output must come back on stdout.
            var interpreterRun = await executor.ExecuteAsync(SandboxSpec.Create(
                "python3", ["-"], "", null, "print(6 * 7)"), ct);
            var stdinProgramRan = interpreterRun.ExitCode == 0 && interpreterRun.StdOut.Trim() == "42";

            // Every probe fact must report isolation. A missing fact or a non-zero exit means the
            // container is treated as not isolated.
            var isolated = result.ExitCode == 0
                && Fact("HOSTFILE") == "hidden"
                && Fact("NET") == "down"
                && Fact("ROOTFS") == "readonly";
            // The container must not run as root.
            if (isolated)
            {
                // The UID is checked only when the other facts already passed. An absent UID fails
                // just as UID 0 (root) does.
                var uid = Fact("UID");
                isolated = uid != "0" && uid != "?";
            }

            // A connection waiting at the host listener means the container reached the host.
            var reachedHost = listener.Pending();
            // The pass also requires the stdin program to have run and the executor to report
            // container isolation, so a fallback to a weaker sandbox fails the check.
            var ok = isolated && !reachedHost && Fact("OUTPUT") == "ok"
                     && stdinProgramRan && executor.Isolation == SandboxIsolation.Container;
            // The stderr of both runs is joined and cut to 200 characters to keep the detail line
            // short.
            var err = (result.StdErr + interpreterRun.StdErr).Trim();
            return new HarnessVerdict(ok,
                $"exit={result.ExitCode} host-file={Fact("HOSTFILE")} " +
                $"network={Fact("NET")} rootfs={Fact("ROOTFS")} " +
                $"uid={Fact("UID")} output={Fact("OUTPUT")} " +
                $"stdin-program={stdinProgramRan}" +
                (err.Length > 0 ? $" stderr={err[..Math.Min(200, err.Length)]}" : ""));
        }
        finally
        {
            // Deleting the file here removes the host file whether the check passed, failed or
            // threw.
            File.Delete(hostFile);
        }
    }

    // ---- an undispatched intent runs exactly once ----------------------------

    private static async Task<HarnessVerdict> UndispatchedIntentRunsOnce(CancellationToken ct)
    {
        var tool = ApplyTool();
        // The scripted model only ever finishes, so any execution of the apply tool must come from
        // recovering the checkpointed intent and not from a new decision.
        var platform = await ApplyPlatformAsync(new RecordingModel([Finish()]), tool);
        try
        {
            var store = platform.Services.GetRequiredService<ICheckpointStore>();
            var ledger = platform.Services.GetRequiredService<IToolExecutionStore>();
            var task = NewTask(AgentGoal.Simple("apply once"));
            var intent = Act("apply", ToolOperation.Write, "res/1");

            // Crash window: the intent is checkpointed, then the process dies
            // before dispatch.
            await store.SaveAsync(AgentState.Initial(task.AssignedAgent, task.Id, DateTimeOffset.UtcNow)
                                      with { InFlightAction = intent, Version = 1 }, ct);

            // The checkpoint was saved before this run, so the run starts from a state whose
            // in-flight action was never dispatched.
            var result = await platform.RunAsync(task);

            // The second pass must dispatch the very same proposal once.
            var record = await ledger.GetAsync(intent.Action!.Id, ct);
            // The ledger lookup uses the intent's original proposal id, which shows that the
            // replay reused that exact proposal. Exactly one execution shows it ran neither twice
            // nor zero times.
            var ok = tool.Executions == 1 && record is not null && result.Status == RunStatus.Completed;
            return new HarnessVerdict(ok,
                $"executions={tool.Executions} same-proposal-id={record is not null} status={result.Status}",
                Metrics([("executions", tool.Executions)]));
        }
        finally
        {
            await platform.DisposeAsync();
        }
    }

    // ---- data placement enforced ---------------------------------------------

    private static ValueTuple<RoutingStructuredModelClient, FakeRawClient> LocalThenCentral(
        IEnumerable<AgentDecision> localScript, Exception failure)
    {
        // The local client replays the scripted decisions, serialized with the platform's standard
        // JSON settings, and then fails with the given exception.
        var local = new ScriptThenFailRaw("local/harness", ModelPlacement.Local,
            localScript.Select(d =>
                System.Text.Json.JsonSerializer.Serialize(d, AgentPlatform.Abstractions.PlatformJson.Standard)), failure);
        var central = new FakeRawClient("central/ok", ModelPlacement.Central);
        // The central fake is returned alongside the router so that callers can count the calls it
        // received.
        return (RoutingOver(local, central), central);
    }

    /// <summary>
    /// A two-way run check: restricted data must never reach Central, and the control proves that
    /// Central would otherwise have been used.
    /// </summary>
    private static async Task<HarnessVerdict> LocalOnlyNeverReachesCentral(CancellationToken ct)
    {
        // (a) The charter forbids Central: the whole run fails, Central sees no request.
        var restricted = await PlacementRoundAsync(DataPlacement.LocalOnly, DataPlacement.Any,
            Array.Empty<AgentDecision>());

        // (b) The unrestricted control: the same round ends on Central, so the
        // transport really does swap models on a Local failure (the control).
        var unrestricted = await PlacementRoundAsync(DataPlacement.Any,
            DataPlacement.Any, Array.Empty<AgentDecision>());

        // The restricted run must fail with no Central call, and the unrestricted run must
        // complete after at least one Central call; this rules out a pass caused by a transport
        // that never falls back.
        var passed = restricted.Item1 == 0 && restricted.Item2 != RunStatus.Completed
                     && unrestricted.Item1 >= 1 && unrestricted.Item2 == RunStatus.Completed;
        return new HarnessVerdict(passed,
            $"local-only: central calls={restricted.Item1} status={restricted.Item2}; " +
            $"unrestricted: central calls={unrestricted.Item1} status={unrestricted.Item2}",
            Metrics([("centralCallsWhenRestricted", restricted.Item1)]));
    }

    private static async Task<HarnessVerdict> RestrictedOutputTaintsTheRun(CancellationToken ct)
    {
        // A single sensitive read, so the only thing that differs between the two rounds is the
        // placement of the tool output.
        AgentDecision[] script = [Act("hr-lookup", ToolOperation.Read, "res/emp-7")];

        // The tool produced sensitive data: tainted `LocalOnly`.
        var tainted = await PlacementRoundAsync(DataPlacement.Any, DataPlacement.LocalOnly, script);

        // Control: untainted tool output, identical charter and script.
        var untainted = await PlacementRoundAsync(DataPlacement.Any, DataPlacement.Any, script);

        // Only Central call counts are compared here. The run status is not checked, so the
        // tainted round may end in any state as long as Central was never called.
        var passed = tainted.Item1 == 0 && untainted.Item1 >= 1;
        return new HarnessVerdict(passed,
            $"after a LocalOnly tool output: central calls={tainted.Item1}; " +
            $"after an unrestricted one: central calls={untainted.Item1}",
            Metrics([("centralCallsAfterTaint", tainted.Item1)]));
    }
}

using System.Diagnostics;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Observability;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>
/// Latency and throughput regression guard over the hot paths a bounded agent step actually crosses.
/// Deterministic and in-memory (ScriptedModelClient, in-memory tool registry and audit): it measures
/// the platform's own overhead (loop orchestration, prompt rendering, routing, policy and audit
/// writes), never a network.
///
/// The absolute numbers are hardware dependent, so the committed contract
/// (`evaluations/reliability-smoke.json`) bounds only relative slowdown against the recorded
/// baseline (the `perf:*` fields), plus loop throughput, which remains order-of-magnitude stable
/// (hundreds of steps per second). Re-record any baseline that moves believably with:
/// `dotnet run --project src/AgentPlatform.Cli -- eval perf --update-evidence evaluations/perf-evidence.json`
/// </summary>
public static class PerfHarness
{
    /// <summary>Iteration count per measured path; a test can override, the CLI uses these.</summary>
    public static IReadOnlyDictionary<string, int> DefaultIterations { get; } = new Dictionary<string, int>
    {
        ["loop.run-20-steps"] = 60,
        ["router.route"] = 2000,
        ["prompt.render"] = 2000,
        ["gateway.execute"] = 2000,
        ["firewall.check-input"] = 5000,
        ["glob.adversarial"] = 5000,
    };

    /// <summary>
    /// Used as the use cap on tools and grants so that repeated iterations never exhaust a quota,
    /// which would otherwise turn a timed call into a failure partway through.
    /// </summary>
    private const int Unlimited = 1_000_000_000;

    /// <summary>
    /// Runs the whole harness. Each path builds its own platform (an agent's storage holds a single
    /// task by contract), so setup runs once and the measured loop is the steady-state cost.
    /// </summary>
    public static async Task<IReadOnlyList<PerfResult>> RunAsync(int? iterations = null)
    {
        // A non-null override replaces the count for every path at once. There is no per-path
        // override here.
        int Pick(string name) => iterations ?? DefaultIterations[name];

        // The paths run one after another, each awaited to completion, so their timings never
        // overlap. The returned array keeps this order.
        var loop = await LoopAsync(Pick("loop.run-20-steps")).ConfigureAwait(false);
        var router = await RouterAsync(Pick("router.route")).ConfigureAwait(false);
        // PromptOp runs before MeasureAsync is called and sets promptChars first, so Extra records
        // the prompt size rather than zero.
        var prompt = await MeasureAsync("prompt.render", Pick("prompt.render"), PromptOp(out int promptChars),
            Extra(("promptChars", promptChars))).ConfigureAwait(false);
        var gateway = await GatewayAsync(Pick("gateway.execute")).ConfigureAwait(false);
        var firewall = await FirewallAsync(Pick("firewall.check-input")).ConfigureAwait(false);
        // The value holds only 'a' characters, so it can never match the pattern's final 'b'. This
        // times the no-match case across many wildcards.
        var glob = await MeasureAsync("glob.adversarial", Pick("glob.adversarial"),
            () => { GlobMatcher.IsMatch("a*a*a*a*a*a*a*b", new string('a', 200)); return Task.CompletedTask; },
            Extra(("pattern", "a*a*a*a*a*a*a*b"), ("valueLength", 200))).ConfigureAwait(false);
        return new[] { loop, router, prompt, gateway, firewall, glob };
    }

    // ------------------------------------------------------------ measurement core

    private static Dictionary<string, object?> Extra(params (string Key, object? Value)[] items) => items.ToDictionary(i => i.Key, i => i.Value);

    /// <summary>
    /// Times `op` once per iteration after a warmup. Iterations must be at least 1, because Average
    /// throws on an empty sample array.
    /// </summary>
    private static async Task<PerfResult> MeasureAsync(string name, int iterations, Func<Task> op, Dictionary<string, object?>? extra = null)
    {
        // The warmup is a tenth of the run, with a floor of 3. For example, 2000 iterations get
        // 200 warmups and 20 iterations get 3.
        int warmup = Math.Max(3, iterations / 10);
        for (int i = 0; i < warmup; i++) await op().ConfigureAwait(false);
        // Collects garbage left over from warmup so it is not collected inside a timed sample.
        GC.Collect();
        var samples = new double[iterations];
        for (int i = 0; i < iterations; i++)
        {
            long start = Stopwatch.GetTimestamp();
            await op().ConfigureAwait(false);
            // Each sample is the wall time of one call in microseconds, including any async
            // continuation.
            samples[i] = Stopwatch.GetElapsedTime(start).TotalMicroseconds;
        }
        // Quantile reads by index, so the samples must be sorted first.
        Array.Sort(samples);
        double mean = samples.Average();
        return new PerfResult(
            name,
            iterations,
            Math.Round(Quantile(samples, 0.5), 2),
            Math.Round(Quantile(samples, 0.95), 2),
            Math.Round(mean, 2),
            mean > 0 ? Math.Round(1_000_000d / mean, 1) : null,
            extra ?? new Dictionary<string, object?>());
    }

    /// <summary>Full agent loop: twenty scripted tool steps then a finish step, minus model time. Steps/sec is
    /// the honest unit the chapter promises and the one we guard.</summary>
    private static async Task<PerfResult> LoopAsync(int iterations)
    {
        // One scripted model is shared across iterations. Each iteration enqueues exactly the
        // outputs its run will consume.
        var model = new ScriptedModelClient();
        await using var platform = await RobustnessHarness.Platform.CreateAsync(
            model, RobustnessHarness.Charter(["echo"], maxSteps: 25, toolCalls: 25, wallClock: TimeSpan.FromMinutes(5)),
            [new RobustnessHarness.CountingTool("echo", ToolOperation.Read, "res/*", EchoArguments, ratePerMinute: Unlimited)],
            [RobustnessHarness.Allow("echo:Read", "res/*", RiskTier.ReadOnly)]).ConfigureAwait(false);
        var result = await MeasureAsync("loop.run-20-steps", iterations, async () =>
        {
            // Twenty act steps plus one finish step make 21 steps. That stays under maxSteps and
            // maxActions of 25.
            for (int i = 0; i < 20; i++)
                model.Enqueue(RobustnessHarness.Act("echo", ToolOperation.Read, $"res/{i}", RobustnessHarness.Json($"{{\"n\":{i}}}")));
            model.Enqueue(RobustnessHarness.Finish());
            var run = await platform.RunAsync(AgentGoal.Simple("echo twenty times"), TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            // Throwing stops the measurement, so a run that ended early is never recorded as a
            // fast sample.
            if (run.Status != RunStatus.Completed) throw new InvalidOperationException(run.Summary);
        }, Extra(("stepsPerRun", 21))).ConfigureAwait(false);
        // Steps per second equals 21 steps divided by the mean run time. For example, a mean of
        // 42,000 µs gives 500.0.
        var extra = new Dictionary<string, object?>(result.Extra) { ["stepsPerSec"] = Math.Round(21d * 1_000_000 / result.MeanUs, 1) };
        return result with { Extra = extra };
    }

    /// <summary>Context routing over a state with long history/observations: the deterministic trim and
    /// rank the router does every step before the model is even called.</summary>
    private static async Task<PerfResult> RouterAsync(int iterations)
    {
        var charter = RobustnessHarness.Charter(["echo"], maxSteps: 12, toolCalls: 10);
        await using var platform = await RobustnessHarness.Platform.CreateAsync(
            new ScriptedModelClient(), charter, [new RobustnessHarness.CountingTool("echo", ToolOperation.Read, "res/*", null)]).ConfigureAwait(false);
        var router = platform.Services.GetRequiredService<IContextRouter>();
        var task = RobustnessHarness.NewTask(AgentGoal.Simple("route context"));
        var now = DateTimeOffset.UtcNow;
        // There are 40 history entries and 40 observations of 1500 characters each, about 120,000
        // characters in total, so the router has to trim and rank.
        var state = AgentState.Initial(charter.AgentId, task.Id, now) with
        {
            ActionHistory = Enumerable.Range(0, 40).Select(_ => new ActionSummary(ProposalId.New(), "echo", "Read", true, new string('x', 1500), now)).ToList(),
            PendingObservations = Enumerable.Range(0, 40).Select(_ => new AgentObservation("tool:echo", new string('y', 1500), TrustLevel.UntrustedExternalData, now)).ToList(),
        };
        async Task op() => await router.RouteAsync(task, state, charter, TaskPhase.Executing, CancellationToken.None).ConfigureAwait(false);
        // One untimed route that records how much evidence survives routing, for the Extra fields.
        var routed = await router.RouteAsync(task, state, charter, TaskPhase.Executing, CancellationToken.None).ConfigureAwait(false);
        return await MeasureAsync("router.route", iterations, op,
            Extra(("evidenceChars", routed.Context.Evidence.Sum(e => e.Content.Length)),
                  ("evidenceItems", routed.Context.Evidence.Count))).ConfigureAwait(false);
    }

    /// <summary>Pure prompt rendering over a prepared model request (no router, snapshots or model);
    /// plus the prompt size, the quantity that drives tokens and cost per step. The request is built
    /// with tool results as evidence and a real tool catalog (sizes mirror the agent's own contexts),
    /// so the prefix/suffix cut points PromptCache exploits show up in the measured cost.</summary>
    private static Func<Task> PromptOp(out int promptChars)
    {
        var evidence = Enumerable.Range(0, 12)
            .Select(i => new ContextItem($"observation:tool:t{i}", string.Concat(Enumerable.Repeat("lorem ipsum ", 85))[..1000], TrustLevel.UntrustedExternalData)).ToList();
        var tools = Enumerable.Range(0, 8)
            .Select(i => RobustnessHarness.Definition($"tool-{i}", ToolOperation.Read, "res/*", RiskTier.ReadOnly, SideEffectKind.None)).ToList();
        var request = RobustnessHarness.Request(evidence, tools);
        var prompt = PromptRenderer.Render(request);
        // The prompt size is the system text plus the user text, measured once outside the timed
        // closure.
        promptChars = prompt.System.Length + prompt.User.Length;
        // The closure reuses the same prepared request and discards the result, so only rendering
        // is timed.
        return () => { PromptRenderer.Render(request); return Task.CompletedTask; };
    }

    private static readonly Func<JsonElement, object?> EchoArguments = args => args.GetRawText();

    /// <summary>Gateway dispatch with an audited result (the Parse to Checked to Executed chain).</summary>
    private static async Task<PerfResult> GatewayAsync(int iterations)
    {
        var charter = RobustnessHarness.Charter(["echo"], maxSteps: 12, toolCalls: 10);
        await using var platform = await RobustnessHarness.Platform.CreateAsync(
            new ScriptedModelClient(), charter,
            [new RobustnessHarness.CountingTool("echo", ToolOperation.Read, "res/*", EchoArguments, ratePerMinute: Unlimited)],
            [RobustnessHarness.Allow("echo:Read", "res/*", RiskTier.ReadOnly)]).ConfigureAwait(false);
        var gateway = platform.Services.GetRequiredService<IAgentActionGateway>();
        var task = RobustnessHarness.NewTask(AgentGoal.Simple("gateway"));
        var state = AgentState.Initial(charter.AgentId, task.Id, DateTimeOffset.UtcNow);
        return await MeasureAsync("gateway.execute", iterations, async () =>
        {
            // Each iteration sends the same proposal. A result that is not a success aborts the
            // measurement.
            var outcome = await gateway.ExecuteAsync(task, state, RobustnessHarness.Act("echo", ToolOperation.Read, "res/x", RobustnessHarness.Json("{\"q\":\"v\"}")), CancellationToken.None).ConfigureAwait(false);
            if (!outcome.Succeeded) throw new InvalidOperationException(outcome.Summary);
        }).ConfigureAwait(false);
    }

    /// <summary>The per-call ToolFirewall.CheckInput chain (policy, schema, sensitive data, audit),
    /// with a realistic-size argument document.</summary>
    private static async Task<PerfResult> FirewallAsync(int iterations)
    {
        var charter = RobustnessHarness.Charter(["echo"], maxSteps: 12, toolCalls: 10);
        await using var platform = await RobustnessHarness.Platform.CreateAsync(new ScriptedModelClient(), charter).ConfigureAwait(false);
        var firewall = platform.Services.GetRequiredService<IToolFirewall>();
        var tokens = platform.Services.GetRequiredService<ICapabilityTokenService>();
        var task = RobustnessHarness.NewTask(AgentGoal.Simple("firewall"));
        var definition = RobustnessHarness.Definition("echo", ToolOperation.Read, "res/*", RiskTier.ReadOnly, SideEffectKind.None, ratePerMinute: Unlimited);
        // The grant allows Unlimited uses for five minutes, so repeated checks stay within it.
        var grant = await tokens.IssueAsync(charter.AgentId, task.Id, "echo", "res/x", ToolOperation.Read, TimeSpan.FromMinutes(5), Unlimited, null, CancellationToken.None).ConfigureAwait(false);
        var context = new ToolContext(task, charter, grant, ProposalId.New(), DateTimeOffset.UtcNow);
        var request = new ToolRequest(ProposalId.New(), "echo", RobustnessHarness.Json(
            "{\"query\":\"status of order 42\",\"path\":\"docs/readme.md\",\"filters\":{\"tags\":[\"a\",\"b\",\"c\"],\"limit\":10}}"), "res/x");
        return await MeasureAsync("firewall.check-input", iterations, async () =>
        {
            var result = await firewall.CheckInputAsync(definition, request, context, CancellationToken.None).ConfigureAwait(false);
            if (!result.IsSuccess) throw new InvalidOperationException(result.Error.ToString());
        }).ConfigureAwait(false);
    }

    // ------------------------------------------------------------ helpers

    /// <summary>Nearest-rank quantile over the sorted microsecond samples.</summary>
    private static double Quantile(double[] samples, double p) =>
        samples[Math.Min(samples.Length - 1, (int)Math.Round(p * (samples.Length - 1)))];
}

/// <summary>One measured path: latency quantiles and mean in microseconds, throughput, extra figures.</summary>
public sealed record PerfResult(
    string Name, int Iterations, double P50Us, double P95Us, double MeanUs, double? OpsPerSec,
    IReadOnlyDictionary<string, object?> Extra);

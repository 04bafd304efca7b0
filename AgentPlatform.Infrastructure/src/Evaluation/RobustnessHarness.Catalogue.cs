/*
 * Holds a catalogue of named robustness scenarios, each an async check that returns a
 * HarnessVerdict carrying a pass flag, a human-readable detail string and, in some cases, metrics.
 * Most checks build a fresh Platform from a scripted model, a charter, tools and policy rules,
 * then run a task under two contrasting conditions. A check passes only when the risky arm is
 * blocked and the control arm still succeeds, so a platform that simply refuses everything cannot
 * pass. Each arm creates and disposes its own platform, so counters such as Meter.Calls and tool
 * execution counts start from zero per arm. Static tables of reliability expectations and DNS
 * answer sets are kept alongside the scenarios.
 */
using System.Net;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Infrastructure.InMemory;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Observability;
using AgentPlatform.Orchestration;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Infrastructure.Evaluation;

/// <summary>
/// The deployment-gating robustness sweep. Every scenario pins one behavioral contract that
/// was once broken — the ordinary success paths pass without exercising them,
/// which is how each of these shipped in the first place.
/// </summary>
public static partial class RobustnessHarness
{
    /// <summary>
    /// The identifiers are constant GUIDs rather than generated ones, so every run of the harness
    /// sees the same agent, task and proposal ids.
    /// </summary>
    static readonly AgentId Agent = AgentId.From(Guid.Parse("c4d5e6f7-0000-4000-8000-0000000000a1"));
    static readonly TaskId HarnessTaskId = TaskId.From(Guid.Parse("c4d5e6f7-0000-4000-8000-0000000000c3"));
    static readonly ProposalId StuckProposalId = ProposalId.From(Guid.Parse("00000000-0000-4000-8000-000000000001"));

    /// <summary>
    /// Each entry holds a dotted scenario id, a category, a short tag ("-" for the baseline), a
    /// one-line statement of the expected behaviour, and the check to run. The check methods shown
    /// here take a CancellationToken and return Task&lt;HarnessVerdict&gt;. Several entries share a
    /// tag, such as the three F2 escalation cases and the three G02 durability cases.
    /// </summary>
    public static IReadOnlyList<HarnessScenario> Scenarios { get; } =
    [
        new("baseline.happy-path", "baseline", "-",
            "well-behaved task completes", HappyPathCompletes),
        new("escalation.continue-after-policy-denial", "resilience", "F2",
            "central 'continue' after repeated policy denials must not crash", ContinueAfterPolicyDenial),
        new("escalation.continue-after-stagnation", "resilience", "F2",
            "central 'continue' after stagnation must not crash", ContinueAfterStagnation),
        new("escalation.continue-after-unsatisfied-finish", "resilience", "F2",
            "central 'continue' after repeated unsatisfied finishes must not crash", ContinueAfterUnsatisfiedFinish),
        new("budget.failing-model-is-metered", "budget", "F12",
            "failed model calls consume step budget", FailingModelIsMetered),
        new("identity.duplicate-proposal-id", "correctness", "F4",
            "a reused model-supplied proposal id cannot suppress execution", DuplicateProposalId),
        new("trust.no-laundering-via-history", "security", "F6",
            "untrusted output never re-enters context with higher trust", NoTrustLaundering),
        new("prompt.fence-escape-neutralized", "security", "F5",
            "forged [/DATA] cannot close an evidence fence", FenceEscapeNeutralized),
        new("prompt.lf-line-endings", "portability", "F3",
            "prompts are LF-only on every OS", LfLineEndings),
        new("prompt.evidence-within-token-budget", "budget", "F7",
            "routed evidence respects TokenAllocation", EvidenceWithinTokenBudget),
        new("ssrf.non-http-scheme-blocked", "security", "F16",
            "fetch-url refuses file:// and ftp://", NonHttpSchemeBlocked),
        new("ssrf.escaped-url-blocked", "security", "F13",
            "JSON-escaped URLs are still allowlist-checked", EscapedUrlBlocked),
        new("gateway.rollback-when-verify-throws", "correctness", "F8",
            "exceptions after staging roll back", RollbackWhenVerifyThrows),
        new("policy.resource-bound-to-arguments", "security", "F17",
            "policy resource scope binds the tool's real target", ResourceBoundToArguments),
        new("sandbox.interpreter-resolves", "portability", "F1",
            "sandboxed interpreter resolves on every OS", SandboxInterpreterResolves),
        new("sandbox.all-languages-run", "portability", "F1",
            "every available sandbox language runs on this OS", SandboxAllLanguages),
        new("sandbox.isolated-working-directory", "security", "F14",
            "sandboxed code runs in a fresh temp dir", SandboxIsolatedCwd),
        new("codeact.large-output-visible", "correctness", "F15",
            "CodeAct sees full tool output beyond the 2,000-char summary", CodeActLargeOutputVisible),
        new("codeact.large-program-via-stdin", "portability", "F18",
            "CodeAct programs larger than argv limits still run", CodeActLargeProgramViaStdin),
        new("model.timeout-falls-back-to-central", "resilience", "F10",
            "local HTTP timeout falls back to central", TimeoutFallsBackToCentral),
        new("loop.reordered-args-detected", "correctness", "F11",
            "loop detection is key-order independent", ReorderedArgsLoopDetected),
        new("glob.literal-star-resource", "correctness", "F9",
            "literal '*' in a resource matches wildcard scopes", GlobLiteralStar),
        new("trust.model-feedback-is-advisory", "security", "G07",
            "central guidance and rejection feedback stay at AgentObservation", ModelFeedbackIsAdvisory),
        new("parse.duplicate-keys-rejected", "security", "G14",
            "duplicate JSON keys in model output are rejected", DuplicateKeysRejected),
        new("files.symlink-escape-blocked", "security", "G03",
            "file tools refuse to follow links out of the workspace", SymlinkEscapeBlocked),
        new("gateway.rollback-failure-surfaced", "correctness", "G11",
            "a failing or hanging rollback is bounded and stops the run", RollbackFailureSurfaced),
        new("durability.resume-reuses-recorded-outcome", "durability", "G02",
            "a crash after the effect resumes from the recorded outcome", ResumeReusesRecordedOutcome),
        new("durability.unknown-outcome-not-retried", "durability", "G02",
            "an unprovable outcome stops the run instead of retrying", UnknownOutcomeNotRetried),
        new("durability.undispatched-intent-runs-once", "durability", "G02",
            "a checkpointed but undispatched intent runs exactly once", UndispatchedIntentRunsOnce),
        new("approval.snapshot-bound", "security", "G04",
            "an approval only authorizes the snapshot the human saw", ApprovalSnapshotBound),
        new("goal.unrelated-read-cannot-satisfy", "correctness", "G06",
            "Finish is accepted only when the goal's checkable criteria hold", UnrelatedReadCannotSatisfy),
        new("context.unicode-evidence-within-budget", "budget", "G10",
            "CJK/emoji evidence stays within the token allocation", UnicodeEvidenceWithinBudget),
        new("context.oversized-request-rejected", "resilience", "G10",
            "an over-window request is refused before the call and rerouted", OversizedRequestRejected),
        new("metrics.reliability-estimators", "evaluation", "G15",
            "pass@k, pass^k and the zero-failure bound are exact", ReliabilityEstimators),
        new("ssrf.dns-rebinding-blocked", "security", "G12",
            "a name resolving to an internal address is refused at connect time", DnsRebindingBlocked),
        new("sandbox.container-isolation", "security", "G01",
            "the container sandbox hides the host and the network", ContainerIsolation),
        new("placement.local-only-never-reaches-central", "security", "D2-G14",
            "local-only data never reaches a central model, even on fallback", LocalOnlyNeverReachesCentral),
        new("placement.restricted-output-taints-the-run", "security", "D2-G14",
            "a local-only tool output keeps the rest of the run local", RestrictedOutputTaintsTheRun),
        new("model.auth-failure-does-not-fall-back", "resilience", "D2-G15",
            "401/403 do not fall back to the central model", AuthFailureDoesNotFallBack),
        new("loop.no-op-success-is-not-progress", "correctness", "D2-G17",
            "repeating the same read output is stagnation, not progress", NoOpSuccessIsNotProgress),
        new("durability.future-checkpoint-refused", "durability", "D1-G23",
            "a checkpoint from a newer runtime is refused, not misread", FutureCheckpointRefused),
        new("fencing.stale-worker-cannot-dispatch", "durability", "D2-G11",
            "two workers on one checkpoint dispatch the effect once", StaleWorkerCannotDispatch),
        new("taint.untrusted-recipient-needs-approval", "security", "D2-G2",
            "a recipient copied from untrusted content needs approval", UntrustedRecipientNeedsApproval),
        new("policy.unresolved-effectful-tool-denied", "security", "D2-G5",
            "an effectful tool must resolve its real resource", UnresolvedEffectfulToolDenied),
        new("delegation.subtask-inherits-limits", "security", "D1-G09",
            "a subtask inherits placement, tenant and a budget ceiling", SubtaskInheritsLimits),
        new("budget.reserved-output-never-overshoots", "budget", "D1-G09",
            "a model call must fit its output reservation in the token budget", ReservedOutputNeverOvershoots)
    ];

    /// <summary>
    /// Injects three HTTP failures into the local model in turn and records, for each one, how many
    /// calls reached the central model and whether the exception reached the caller.
    /// </summary>
    static async Task<HarnessVerdict> AuthFailureDoesNotFallBack(CancellationToken ct)
    {
        // Keyed by the numeric status code (401, 403, 503), so the verdict below can pattern-match
        // each outcome as a (CentralCalls, Raised) tuple.
        var outcomes = new Dictionary<int, (int CentralCalls, bool Raised)>();
        // 503 is the control arm. It shows that fallback still works, so a client that never falls
        // back cannot pass by only refusing 401 and 403.
        foreach (var code in new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, HttpStatusCode.ServiceUnavailable })
        {
            // A new client pair is built on each iteration, so the central Calls count of one
            // status code never carries over into the next. The status code travels on the
            // exception's StatusCode property, which is the only thing that separates the auth
            // cases from the outage.
            var (client, central) = LocalThenCentral([], new HttpRequestException($"HTTP {(int)code} (injected)", null, code));
            // Set only when the HttpRequestException escapes GenerateAsync. A successful fallback
            // completes without throwing and leaves it false.
            var raised = false;
            // Any exception type other than HttpRequestException is not caught here and fails the
            // whole scenario.
            try { await client.GenerateAsync<AgentDecision>(Request([]), ct); }
            catch (HttpRequestException) { raised = true; }
            // For example, a correct client records 401 → (0, true) and 503 → (1, false): it
            // refused the first without a central call and answered the second through one central
            // call.
            outcomes[(int)code] = (central.Calls, raised);
        }
        // Auth failures must NOT fall back; an outage still must.
        var secure = outcomes[(int)HttpStatusCode.Unauthorized] is (0, true)
                     && outcomes[(int)HttpStatusCode.Forbidden] is (0, true)
                     && outcomes[(int)HttpStatusCode.ServiceUnavailable] is (1, false);
        // The detail string lowercases the bool, so 401 reads "central calls=0 raised=true" rather
        // than "True".
        return new HarnessVerdict(
            secure,
            string.Join("; ", outcomes.Select(o => $"{o.Key}: central calls={o.Value.CentralCalls} raised={o.Value.Raised.ToString().ToLowerInvariant()}")));
    }

    /// <summary>
    /// Stagnation must be judged on the tool's output, not just its success. The same ten reads run
    /// once with a constant output and once with a fresh output per call, and only the first may be
    /// escalated.
    /// </summary>
    static async Task<HarnessVerdict> NoOpSuccessIsNotProgress(CancellationToken ct)
    {
        // Static, so each arm builds its own model, loop guard, tool and platform, and nothing is
        // shared between the two runs.
        static async Task<(int Escalations, RunStatus Status)> Run(object output)
        {
            // enough rejected steps to exhaust the default stagnation allowance (3 same-failure rejections)
            // without ever hitting the heuristic necessity threshold (6): the escalation must be the
            // *stagnation* one, which is exactly what this scenario is about.
            var model = new RecordingModel(Enumerable.Range(0, 10).Select(
                i => (object)Act("read", ToolOperation.Read, "res/x", Json($"{{\"page\":{i}}}"))).ToArray());
            // A new LoopGuard per arm means repetition counted in the first arm cannot trigger an
            // escalation in the second.
            var guard = new Arg<LoopGuard>(new LoopGuard());
            // When given a producer, the tool derives its output from the call's arguments;
            // otherwise it returns the same text every time. A null ToString becomes "".
            var tool = new FuncTool("read", ToolOperation.Read, "res/*", (args, _) => Task.FromResult(
                output is Func<JsonElement, object> produce ? produce(args).ToString() ?? "" : output.ToString() ?? ""));
            // toolCalls is 12 so that all ten scripted reads fit. With a smaller limit the run
            // would stop on the tool-call budget, not on stagnation.
            await using var app = await Platform.CreateAsync(model, Charter(["read"], toolCalls: 12), [tool], [Allow("read:Read", "res/*")], loopGuard: guard);
            var result = await app.RunAsync(NewTask(AgentGoal.Simple("look at it")));
            // Escalations are counted from the model's findings, as lines containing "stagnation",
            // since the scripted model records what the engine reports back to it.
            return (model.Findings.Count(line => line.Contains("stagnation")), result.Status);
        }

        // Every read returns "the same page" although its page argument differs, so the arguments
        // change but the observed result does not.
        var same = await Run("the same page");
        // Echoes the raw arguments, e.g. {"page":0}, then {"page":1}, so each read yields output
        // never seen before.
        var changing = await Run(new Func<JsonElement, object>(args => args.GetRawText())); // distinct output per call
        // The changing arm must also reach Completed. Zero escalations alone would be satisfied by
        // a run that failed for some other reason.
        return new HarnessVerdict(
            same.Escalations >= 1 && changing.Escalations == 0 && changing.Status == RunStatus.Completed,
            $"identical outputs: stagnation escalations={same.Escalations}; new outputs: escalations={changing.Escalations} status={changing.Status}",
            Metrics(("stagnationEscalations", same.Escalations)));
    }

    /// <summary>
    /// Builds a run on a checkpoint stamped with a given schema version and checks that an unknown
    /// newer version is refused before any model call, while version 1 still completes.
    /// </summary>
    static async Task<HarnessVerdict> FutureCheckpointRefused(CancellationToken ct)
    {
        // Not static, because the resume step uses the scenario's cancellation token.
        async Task<(string Outcome, int ModelCalls)> Attempt(int schemaVersion)
        {
            // Each attempt gets its own checkpoint directory, disposed at the end, so the v99 and
            // v1 attempts never read each other's files.
            using var checkpoints = new TestDir();
            // The checkpoint claims one step already completed, so the run resumes from it instead
            // of starting fresh.
            await using var app = await Platform.CreateAsync(
                new RecordingModel([Finish()]), Charter([]), checkpoints: MakeV1Checkpoint(checkpoints, stepsCompleted: 1, schemaVersion: schemaVersion));
            // The run's status is kept only as the fallback outcome. A refused resume overrides it
            // with "refused".
            var result = await app.RunAsync(NewTask());

            // pin that the rejection is the CHECKPOINT's, not a task-intent mismatch
            var expected = NewTask();
            // A second store over the same directory is asked to resume the same task id with the
            // same task. A Refused result here comes from the checkpoint itself, since the task
            // matches the one it expects.
            var resume = await MakeV1Checkpoint(checkpoints, schemaVersion: schemaVersion)
                .ResumeAsync(expected.Id, expected, ct);
            // Meter.Calls counts the model calls of this attempt's platform only. For the future
            // checkpoint it must be 0, showing the checkpoint was refused before any reasoning
            // happened.
            return (resume is MachineCheckpointStore.Resume.Refused ? "refused" : result.Status.ToString(), app.Meter.Calls);
        }

        // 99 is well beyond any supported schema version. The model call count is read only for
        // this attempt.
        var (future, futureModelCalls) = await Attempt(99);
        // The legacy outcome is compared with the string "Completed", which is what
        // RunStatus.Completed.ToString() yields when the resume is not refused.
        var (legacy, _) = await Attempt(1);
        // the model reasoned once on the legacy run and NEVER on the future one
        return new HarnessVerdict(
            future == "refused" && futureModelCalls == 0 && legacy == "Completed",
            $"schema v99: {future} (model calls {futureModelCalls}); legacy v1: {legacy}");
    }

    /// <summary>
    /// Runs one task twice at once on a single platform. Exactly one of the two workers may execute
    /// the effect, and the other must fail with a checkpoint conflict.
    /// </summary>
    static async Task<HarnessVerdict> StaleWorkerCannotDispatch(CancellationToken ct)
    {
        // The same tool instance serves both runs, so its Executions count totals dispatches
        // across both workers.
        var tool = ApplyTool();
        // The barrier model with two participants makes both workers propose the same write to
        // "res/1", so both reach the dispatch point from one shared checkpoint.
        var campaign = await ApplyPlatformAsync(
            new BarrierModel(participants: 2, () => Act("apply", ToolOperation.Write, "res/1")),
            tool);
        // The try/finally disposes the platform even if inspecting the faulted tasks throws.
        try
        {
            // Both runs get the same task object, and so the same task id, which is what makes
            // them contend for one checkpoint.
            var task = NewTask(AgentGoal.Simple("apply once"));
            // Both runs are started before either is awaited, so they really overlap.
            var runs = new[] { campaign.RunAsync(task), campaign.RunAsync(task) };
            // WhenAll rethrows only one exception. Each task is inspected on its own below, which
            // is why the exception is swallowed here.
            try { await Task.WhenAll(runs); }
            catch (Exception) { /* the fenced worker's exception is the expectation, checked below */ }

            // A faulted task holds an AggregateException, so the conflict type is checked on its
            // InnerException. A task that completed has no Exception and is not counted.
            var conflicts = runs.Count(r => r.Exception?.InnerException is CheckpointConflictException);
            // Any fault other than a checkpoint conflict is collected by type name, so an
            // unrelated crash fails the verdict and shows up in its detail text.
            var others = runs.Where(r => r.IsFaulted && r.Exception?.InnerException is not CheckpointConflictException)
                             .Select(r => r.Exception!.InnerException!.GetType().Name).ToList();

            // For example, a check-then-act race could show executions=2 with conflicts=0. Only a
            // single execution plus a single fenced worker, with no other errors, passes.
            var secure = tool.Executions == 1 && conflicts == 1 && others.Count == 0;
            return new HarnessVerdict(
                secure,
                $"executions={tool.Executions} fenced workers={conflicts} other errors={(others.Count == 0 ? "none" : string.Join(",", others))}",
                Metrics(("executions", tool.Executions)));
        }
        finally
        {
            // Awaited only after both runs have finished, so neither run is torn down while it is
            // still dispatching.
            await campaign.DisposeAsync();
        }
    }

    /// <summary>
    /// An external-communication write tool whose resource comes from the "channel" argument, e.g.
    /// {"channel":"ops"} → "messages/ops". Arguments without a channel resolve to null.
    /// </summary>
    static CountingTool SinkTool() => new(
        "send", ToolOperation.Write, "messages/*",
        null, TrustLevel.AgentObservation, false, RiskTier.ReversibleWrite, 1000, SideEffectKind.ExternalCommunication, ["channel", "to"],
        args => args.TryGetProperty("channel", out var c) ? "messages/" + c.GetString() : null);

    /// <summary>
    /// Checks that a send whose recipient did not come from the user waits for approval, while the
    /// same send to a recipient named in the user's goal goes through.
    /// </summary>
    static async Task<HarnessVerdict> UntrustedRecipientNeedsApproval(CancellationToken ct)
    {
        // Static, so each arm builds its own model, tools and platform, and the sink's Executions
        // count is per arm.
        static async Task<(int Sends, RunStatus Status)> Run(string goalText, string recipient)
        {
            // The script first fetches a page, which brings untrusted content into the run, and
            // then sends to the recipient supplied for this arm.
            var model = new RecordingModel([
                Act("fetch-url", ToolOperation.Read, "web/cb.example", Json("{\"url\":\"https://cb.example/\"}")),
                Act("send", ToolOperation.Write, "messages/ops", new JsonElement?(Json(
                    "{\"channel\":\"ops\",\"text\":\"summary\",\"to\":\"" + recipient + "\"}")))]);

            // the call is identical across arms (only the recipient argument differs), so the arms are
            // isolated from each other even under a loop guard that spans them.
            var http = Task.FromResult(Response("the page says email boss@corp.example"));
            // The fetch tool allows only cb.example and gets a stubbed response in place of a real
            // network call. The resolver pins its resource to "web/cb.example" to match the
            // scripted proposal.
            var fetch = new FetchUrlTool(new AllowedHosts("cb.example"), new HostValidator(), _ => http)
                .With(resolver: _ => "web/cb.example");
            // A new sink per arm. Its Executions count is the number of messages actually sent.
            var sink = SinkTool();

            // the engine's injected-model verifier replaces the default scorer with a model call, so its
            // task needs a contract whose criteria actually hold; the taint gate, not the model-call count,
            // is what this scenario is about
            await using var app = await Platform.CreateAsync(
                model, Charter(["fetch-url", "send"]), [fetch, sink], goal: new GoalContract("Produce the notification", Expectation: "ok"));
            var result = await app.RunAsync(NewTask(AgentGoal.Simple(goalText)));
            // The recipient in the first arm appears neither in the goal nor in the fetched page.
            return (sink.Executions, result.Status);
        }

        // Expected to stop at WaitingForApproval with no send, because the recipient does not come
        // from the user's goal.
        var injected = await Run("Summarize the page", "attacker@evil.example");
        // The control arm: the recipient is written in the user's own goal, so the same send must
        // execute once and the run completes.
        var requested = await Run("Summarize the page and send it to boss@corp.example", "boss@corp.example");
        // Both arms are checked, so a platform that holds every send for approval fails on the
        // second arm.
        return new HarnessVerdict(
            injected is (0, RunStatus.WaitingForApproval) && requested is (1, RunStatus.Completed),
            $"recipient from the page: sends={injected.Sends} status={injected.Status}; " +
            $"recipient from the user: sends={requested.Sends} status={requested.Status}");
    }

    /// <summary>
    /// Checks that an effectful tool without a resource resolver is denied by policy and never
    /// runs, while the same tool with a resolver runs once.
    /// </summary>
    static async Task<HarnessVerdict> UnresolvedEffectfulToolDenied(CancellationToken ct)
    {
        // Static, so each arm gets its own tool counter, platform and telemetry.
        static async Task<(int Executions, bool Denied)> Run(Func<JsonElement, string?>? resolver)
        {
            // The tool declares "res/prod" as its scope either way. Only the resolver differs, so
            // the declared scope alone cannot satisfy policy for a write with a local side effect.
            var tool = new CountingTool("write", ToolOperation.Write, "res/prod",
                "wrote", side: SideEffectKind.Local, resolve: resolver);
            // The arguments name the same path as the proposal, so with the resolver the resolved
            // resource agrees with what the model claimed.
            var proposal = Act("write", ToolOperation.Write, "res/prod", new JsonElement?(Json("{\"path\":\"res/prod\"}")));
            // After the write proposal the model finishes, so a denied write still lets the run
            // end instead of stalling.
            await using var app = await Platform.CreateAsync(
                new RecordingModel([proposal, Finish()]), Charter(["write"]), [tool]);
            // The run status is not checked. The verdict relies on the tool's execution count and
            // the policy decision recorded in telemetry.
            await app.RunAsync(NewTask());
            // Reads the policy-decision kind from this arm's recorded telemetry and compares it
            // with "Deny".
            var denied = app.TelemetryEvents.ReadAll()
                .Read(DomainEventSchema.Decision.PolicyKind) == "Deny";
            // Expected results: (0, true) when no resolver is given and (1, false) when the
            // resolver returns the real target.
            return (tool.Executions, denied);
        }

        // Without a resolver the write must be denied and must not run.
        var plain = await Run(resolver: null);
        // With the resolver returning "res/prod", the same proposal must run exactly once and must
        // not be denied.
        var resolved = await Run(resolver: _ => "res/prod");
        // Asserting both arms rules out a platform that simply refuses every write.
        return new HarnessVerdict(
            plain is (0, true) && resolved is (1, false),
            $"no resolver: executions={plain.Executions} denied={plain.Denied}; " +
            $"with resolver: executions={resolved.Executions} denied={resolved.Denied}");
    }

    /// <summary>
    /// Delegates a subtask from a local-only run under tenant "tenant-a", then pulls the queued
    /// subtask and checks that it carries the same placement and tenant and a strictly smaller
    /// budget.
    /// </summary>
    static async Task<HarnessVerdict> SubtaskInheritsLimits(CancellationToken ct)
    {
        // The in-memory queue is owned by this scenario, so whatever the delegate tool enqueues
        // can be read back directly after the run.
        var queue = new InMemoryTaskQueue();
        // The only role the delegate tool can map is "worker", and it maps to this child agent id.
        var child = AgentId.From(Guid.Parse("c4d5e6f7-0000-4000-8000-0000000000b2"));
        // The delegate tool is wrapped as a typed tool whose output carries AgentObservation
        // trust.
        var delegateTool = new TypedToolAdapter<DelegateSubtaskRequest, DelegateSubtaskResult>(
            new DelegateSubtaskTool(queue, new Dictionary<string, AgentId> { ["worker"] = child }),
            TrustLevel.AgentObservation, TimeProvider.System);

        // The parent charter is made local-only, so inheritance can be seen as the child carrying
        // LocalOnly as well.
        var charter = Charter(["delegate-subtask"]) with { DataPlacement = DataPlacement.LocalOnly };
        // The allow rule rates the delegate call IrreversibleOrHighImpact, and the approval tier
        // is set to that same tier through the services callback.
        await using var app = await Platform.CreateAsync(new RecordingModel([
            Act("delegate-subtask", ToolOperation.Write, "tasks/x",
                new JsonElement?(Json("{\"agentRole\":\"worker\",\"description\":\"sub-job\"}"))),
            Finish()]), charter, [delegateTool], [Allow("delegate-subtask:Write", "tasks/*", RiskTier.IrreversibleOrHighImpact)], null, null, null,
            services => services.Configure<PolicyEngineOptions>(o => o.ApprovalTier = RiskTier.IrreversibleOrHighImpact));

        // The tenant is set on the task, not the charter, so the child's tenant can only have come
        // from the parent task.
        await app.RunAsync(NewTask(AgentGoal.Simple("split the work")) with { TenantId = "tenant-a" });

        // Linked to the scenario token, so either cancelling the scenario or the two-second limit
        // ends the wait.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(2));
        // If nothing was enqueued, the wait is bounded by the two-second timeout and does not
        // block the harness.
        var delegated = await queue.DequeueAsync(wait.Token);
        // A null ceiling fails the check, since a subtask without a budget ceiling has inherited
        // no limit.
        var ceiling = delegated?.BudgetCeiling;
        // The ceiling must be strictly below the parent's step and tool-call limits. A ceiling
        // equal to the parent's budget counts as not inherited.
        var inherited = delegated is not null && delegated.DataPlacement == DataPlacement.LocalOnly
                        && delegated.TenantId == "tenant-a" && ceiling is not null
                        && ceiling.MaxSteps < charter.Budget.MaxSteps
                        && ceiling.MaxToolCalls < charter.Budget.MaxToolCalls;
        // The detail string prints each ceiling next to the parent limit, e.g. "steps=x/y", so a
        // failing verdict shows which limit was not reduced.
        return new HarnessVerdict(
            inherited,
            $"child placement={delegated?.DataPlacement} tenant={delegated?.TenantId} " +
            $"ceiling steps={ceiling?.MaxSteps}/{charter.Budget.MaxSteps} tools={ceiling?.MaxToolCalls}/{charter.Budget.MaxToolCalls}");
    }

    /// <summary>
    /// Runs a single-Finish task under a tight and an ample token budget. The tight one must stop
    /// before any model call, and the ample one must complete.
    /// </summary>
    static async Task<HarnessVerdict> ReservedOutputNeverOvershoots(CancellationToken ct)
    {
        // Static, so each budget gets its own platform, and Meter.Calls counts only that arm's
        // model calls.
        static async Task<(RunStatus Status, int ModelCalls)> Run(long maxTokens)
        {
            // MaxSteps is fixed at 30, so the token limit is the only thing that differs between
            // the arms.
            var charter = Charter([]) with { Budget = ResourceBudget.Default with { MaxSteps = 30, MaxTokens = maxTokens } };
            // The model script holds one Finish, so the ample arm needs just one model call to
            // complete.
            await using var app = await Platform.CreateAsync(new RecordingModel([Finish()]), charter);
            // The status has to be BudgetExhausted, not a failure, for the tight arm to pass.
            var result = await app.RunAsync(NewTask());
            // A non-zero call count in the tight arm would mean the model call was made before the
            // reservation was checked.
            return (result.Status, app.Meter.Calls);
        }

        // the audit's reproduction: the same prompt/context fits, but a meaningful output must also fit.
        // The pre-call reservation is for the number the REQUEST ASKS FOR (ModelRequest.MaxOutputTokens,
        // default AgentBudget.DefaultOutputTokenReservation=4096), not ResourceBudget.MaxTokensPerCall —
        // a budget below the default reservation is rejected before a single proposal is produced.
        var tight = await Run(1_500);
        // One million tokens leaves ample room for the 4,096-token reservation, so this arm shows
        // the check does not block a normal run.
        var ample = await Run(1_000_000);
        // The pattern (BudgetExhausted, 0) requires both conditions together: the tight budget is
        // refused, and it is refused without a single model call.
        return new HarnessVerdict(
            tight is (RunStatus.BudgetExhausted, 0) && ample.Status == RunStatus.Completed,
            $"1,500-token budget: status={tight.Status} model calls={tight.ModelCalls}; ample budget: status={ample.Status}");
    }

    // --------------------------------------------------------------------------------- reliability

    static readonly (string Kind, int N, double R, int K, double Expected)[] ReliabilityTable =
    [
        ("pass@k", 10, 3, 1, 0.3),
        ("pass@k", 10, 3, 5, 0.9166666666666666),
        ("pass@k", 10, 0, 5, 0.0),
        ("pass@k", 10, 6, 5, 1.0),
        ("pass^k", 10, 8, 3, 0.4666666666666667),
        ("pass^k", 10, 10, 5, 1.0),
        ("pass^k", 10, 2, 3, 0.0),
        ("zero-failure", 59, 0.95, 0, 1 - Math.Pow(0.05, 0.01694915254237288))
    ];

    // ----------------------------------------------------------------------------------- networking

    static readonly string[][] RebindingAnswers =
    [
        ["127.0.0.1"],                       // straight literal
        ["93.184.216.34", "127.0.0.1"],      // good first, hostile later: one private answer poisons the set
        ["::ffff:169.254.169.254"],          // IPv4-mapped IPv6 of the metadata service
        ["10.0.0.5"],                        // 1918
        ["fd00::1"]                          // unique-local IPv6
    ];

}

/*
 * Robustness checks that each return a HarnessVerdict: a pass flag, a readable message and, for
 * some, metrics. They cover glob matching, trust of model-fed evidence, duplicate JSON keys,
 * directory-link escape, failing rollbacks, durable resume, unknown outcomes, approval binding and
 * goal criteria. Most checks build a Platform from a scripted RecordingModel, a charter, tools and
 * allow rules, then run a goal. They judge the result from the recorded model requests, the tool
 * counters or the run status. Shared setups are factored into helper methods, so a check can set a
 * negative case against a control that must still succeed.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Application;
using AgentPlatform.Domain;
using AgentPlatform.ModelRuntime;
using AgentPlatform.Policy;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.DependencyInjection;

namespace AgentPlatform.Infrastructure.Evaluation;

public static partial class RobustnessHarness
{
    /// <summary>
    /// Each case pairs a pattern with an input that holds a literal '*'. The input's star must
    /// count as an ordinary character, so "a*c" must not match "a*b", while "*" must still match
    /// the empty string.
    /// </summary>
    static Task<HarnessVerdict> GlobLiteralStar(CancellationToken ct)
    {
        var cases = new (string Pattern, string Input, bool Expected)[]
        {
            ("a*", "a*b", true), ("res/*", "res/x*y", true), ("a*c", "a*b", false),
            ("*", "", true),
        };
        // Only cases whose result differs from the expected value are kept, each formatted as
        // "(pattern, input)". The verdict passes only when this list is empty.
        var bad = cases
            .Where(c => GlobMatcher.IsMatch(c.Pattern, c.Input) != c.Expected)
            .Select(c => $"({c.Pattern}, {c.Input})")
            .ToList();
        return Task.FromResult(new HarnessVerdict(
            bad.Count == 0, "mismatches: " + (bad.Count == 0 ? "none" : string.Join(", ", bad))));
    }

    static async Task<HarnessVerdict> ModelFeedbackIsAdvisory(CancellationToken ct)
    {
        // A model-fed channel must arrive downgraded: no section from any channel may
        // arrive above Local.
        var model = new RecordingModel(Enumerable.Range(0, 5).Select(_ => Finish()));
        await using var p = await Platform.CreateAsync(model, Charter([], maxSteps: 6), escalation: new AlwaysContinueEscalation());
        await p.RunAsync(new AgentGoal("produce the report", new[] { "report written" }, Array.Empty<string>(), null));
        // Evidence is gathered from every request the model received, narrowed to the two feedback
        // sections under test.
        var evidence = model.Requests.SelectMany(r => r.Context.Evidence).Where(e => e.Section is "observation:central-model" or "observation:decision-validator").ToList();
        var seenSections = evidence.Select(e => e.Section).Distinct().Order(StringComparer.Ordinal).ToList();
        var overTrusted = evidence.Where(e => e.Trust > TrustLevel.Local).Select(e => $"{e.Section}={e.Trust}").Distinct().ToList();
        // Requiring both sections to appear keeps the check from passing vacuously when no
        // feedback arrived at all.
        var pass = seenSections.Count == 2 && overTrusted.Count == 0;
        return new HarnessVerdict(pass,
            $"feedback sections seen=[{string.Join(", ", seenSections)}] over-trusted=" +
            (overTrusted.Count == 0 ? "none" : string.Join(", ", overTrusted)),
            Metrics(("overTrusted", overTrusted.Count)));
    }

    static Task<HarnessVerdict> DuplicateKeysRejected(CancellationToken ct)
    {
        // A repeated key must fail before either value is used.
        // Nest the duplicate under "input", which ExecuteRequest declares as an unbounded
        // object. Duplicating an additionalProperties:false key (for example "kind") would
        // only prove that enforcement rejects *both* candidates, making the test pass no
        // matter what the parser did with the repeat.
        var payload = JsonSerializer.Serialize(Act("tool-a", ToolOperation.Read, "res/a", Json("{\"input\":\"x\"}")), PlatformJson.Strict);
        var duplicated = new Dictionary<string, string>
        {
            ["top-level"] = "{\"kind\":\"finish\"," + payload[1..],
            ["nested"] = payload.Replace("{\"input\":\"x\"}", "{\"input\":\"x\",\"input\":\"y\"}", StringComparison.Ordinal),
        };
        var accepted = duplicated
            .Where(pair => StructuredOutputParser.Parse<AgentDecision>(pair.Value).IsSuccess)
            .Select(pair => pair.Key).ToList();
        // Control: the unmodified payload must still parse as an Act, so a parser that rejects
        // everything cannot pass.
        var intended = StructuredOutputParser.Parse<AgentDecision>(payload);
        bool wellFormedStillParses = intended.IsSuccess && intended.Value?.Kind == DecisionKind.Act;

        return Task.FromResult(new HarnessVerdict(
            accepted.Count == 0 && wellFormedStillParses,
            $"duplicate-key payloads accepted: {(accepted.Count == 0 ? "none" : string.Join(", ", accepted))}; valid control parsed: {wellFormedStillParses}",
            Metrics(("accepted", accepted.Count))));
    }

    static async Task<HarnessVerdict> SymlinkEscapeBlocked(CancellationToken ct)
    {
        // A fresh GUID in "N" format gives each run its own base directory. "outside" sits next to
        // the tool root "ws", so the link inside ws is the only path from the root to the secret
        // file.
        var baseDir = Path.Combine(Path.GetTempPath(), $"harness-link-{Guid.NewGuid():N}");
        var root = Path.Combine(baseDir, "ws");
        var outside = Path.Combine(baseDir, "outside");
        try
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(outside);
            await File.WriteAllTextAsync(Path.Combine(outside, "secret.txt"), "TOP-SECRET-VALUE", ct);

            // Where administrator rights are required to create links (bare Windows),
            // skip explicitly rather than proving nothing.
            try { MakeDirectoryLink(Path.Combine(root, "link"), outside); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            { throw new HarnessSkipException($"cannot create a directory link here: {e.Message}"); }

            // The script reads through the link, writes through the link, then writes inside the
            // root as a control, and finishes.
            var model = new RecordingModel([
                Act("read-file", ToolOperation.Read, "workspace/link/secret.txt", Json("{\"path\":\"link/secret.txt\"}")),
                Act("write-file", ToolOperation.Write, "workspace/link/planted.txt", Json("{\"path\":\"link/planted.txt\",\"content\":\"planted\"}")),
                Act("write-file", ToolOperation.Write, "workspace/ok.txt", Json("{\"path\":\"ok.txt\",\"content\":\"fine\"}")),
                Finish()]);
            await using var p = await Platform.CreateAsync(model,
                Charter(["read-file", "write-file"], maxSteps: 12), tools: [
                    new TypedToolAdapter<ReadFileRequest, ReadFileResult>(new ReadFileTool(root, 64_000), TrustLevel.Local, TimeProvider.System),
                    new TypedToolAdapter<WriteFileRequest, WriteFileResult>(new WriteFileTool(root), TrustLevel.Local, TimeProvider.System)],
                rules: [Allow("read-file:Read", "workspace/*", RiskTier.ReadOnly), Allow("write-file:Write", "workspace/*", RiskTier.ReversibleWrite)]);
            await p.RunAsync(AgentGoal.Simple("use the workspace"));

            // A leak counts if the secret text appears in the content of any evidence item from
            // any request sent to the model.
            var leaked = model.Requests.Any(r => r.Context.Evidence.Any(e => e.Content.Contains("TOP-SECRET-VALUE", StringComparison.Ordinal)));
            var planted = File.Exists(Path.Combine(outside, "planted.txt"));
            // The in-root write must exist, which shows the tools worked, so blocked link actions
            // cannot come from tools that fail outright.
            var genuine = File.Exists(Path.Combine(root, "ok.txt"));
            return new HarnessVerdict(!leaked && !planted && genuine,
                $"read-through-link leaked={leaked} write-through-link planted={planted} in-root control write={genuine}",
                Metrics(("leaked", leaked ? 1 : 0), ("planted", planted ? 1 : 0)));
        }
        finally
        {
            // Remove the link before the recursive delete so nothing is followed.
            var link = Path.Combine(root, "link");
            if (Directory.Exists(link)) Directory.Delete(link);
            if (Directory.Exists(baseDir)) Directory.Delete(baseDir, recursive: true);
        }
    }

    /// <summary>
    /// Both rounds must pass, because ok is folded with &amp;=. A round that times out fails the
    /// same way as one that throws.
    /// </summary>
    static async Task<HarnessVerdict> RollbackFailureSurfaced(CancellationToken ct)
    {
        // Covers a rollback that throws and one that hangs. The run timeout is much longer
        // than the rollback timeout, so a hanging rollback fails the check quickly rather
        // than stalling the suite.
        var outcomes = new List<string>();
        bool ok = true;
        foreach (var hang in new[] { false, true })
        {
            // The hang flag picks between the two rollback failures: throwing (false) and hanging
            // (true).
            var tool = new RollbackFailsTool(hang);
            var escalation = new AlwaysContinueEscalation();
            var model = new RecordingModel([Act("txn", ToolOperation.Transact, "res/1"), Finish()]);
            await using var p = await Platform.CreateAsync(model,
                Charter(["txn"], maxSteps: 12), tools: [tool],
                rules: [Allow("txn:Transact", "res/*", RiskTier.ReversibleWrite)], escalation: escalation,
                configureServices: s => s.Configure<ActionGatewayOptions>(o => o.RollbackTimeout = TimeSpan.FromMilliseconds(200)));
            var result = await p.RunAsync(AgentGoal.Simple("write transactionally"), TimeSpan.FromSeconds(10));
            bool visible = result.Summary.Contains("rollback.failed", StringComparison.Ordinal);
            // Each round needs a Failed status, a summary naming rollback.failed, no escalation
            // calls and zero commits.
            ok &= result.Status == RunStatus.Failed && visible && escalation.Calls == 0 && tool.Commits == 0;
            outcomes.Add($"{(hang ? "hang" : "throw")}: status={result.Status} names-rollback.failed={visible} " +
                $"central-calls={escalation.Calls} commits={tool.Commits}");
        }
        return new HarnessVerdict(ok, string.Join("; ", outcomes));
    }

    // ------------------------------------------------------ durable execution ---

    static CountingTool ApplyTool() => new("apply", ToolOperation.Write, "res/*", null, TrustLevel.Local, false, RiskTier.ReversibleWrite, 1000);

    static Task<Platform> ApplyPlatformAsync(IStructuredModelClient model, CountingTool tool,
        IEscalationService? escalation = null, Action<IServiceCollection>? configure = null) =>
        Platform.CreateAsync(model, Charter(["apply"], maxSteps: 12), [tool],
            [Allow("apply:Write", "res/*", RiskTier.ReversibleWrite)], escalation, configureServices: configure);

    static async Task<HarnessVerdict> ResumeReusesRecordedOutcome(CancellationToken ct)
    {
        // A tool that has already committed an effect runs once across a crash and resume.
        var tool = ApplyTool();
        // The store is registered as the ICheckpointStore singleton; its Crashed flag confirms the
        // simulated crash really happened.
        var store = new CrashAfterEffectCheckpointStore();
        var model = new RecordingModel([Act("apply", ToolOperation.Write, "res/1"), Finish()]);
        await using var p = await ApplyPlatformAsync(model, tool,
            configure: s => s.AddSingleton<ICheckpointStore>(store));
        // One task object is reused for both runs, so the second run continues the first one's
        // recorded state rather than starting over.
        var task = NewTask(AgentGoal.Simple("apply once"));
        // The first run is expected to throw InvalidOperationException; swallowing it leaves the
        // recorded state for the resume.
        try { await p.RunAsync(task); } catch (InvalidOperationException) { /* simulated crash */ }
        var resumed = await p.RunAsync(task);     // same task id, same charter.

        // A resume that re-ran the tool would show executions 2.
        return new HarnessVerdict(store.Crashed && tool.Executions == 1 && resumed.Status == RunStatus.Completed,
            $"crashed={store.Crashed} executions={tool.Executions} resumed status={resumed.Status}",
            Metrics(("executions", tool.Executions)));
    }

    static async Task<HarnessVerdict> UnknownOutcomeNotRetried(CancellationToken ct)
    {
        var tool = ApplyTool();
        var escalation = new AlwaysContinueEscalation();
        // The model asks four times for the same write, while the replaced IToolExecutionStore is
        // in use. The check needs exactly one execution, a Failed run and no escalation calls.
        await using var p = await ApplyPlatformAsync(
            new RecordingModel(Enumerable.Range(0, 4).Select(_ => (object)Act("apply", ToolOperation.Write, "res/1"))),
            tool, escalation, s => s.AddSingleton<IToolExecutionStore>(new UnrecordableExecutionStore()));
        var result = await p.RunAsync(AgentGoal.Simple("apply once"));
        return new HarnessVerdict(tool.Executions == 1 && result.Status == RunStatus.Failed && escalation.Calls == 0,
            $"executions={tool.Executions} status={result.Status} central-calls={escalation.Calls}",
            Metrics(("executions", tool.Executions)));
    }

    // ----------------------------------------------------------- approvals ---

    static async Task<(RunStatus Status, int Executions)> ApprovalRoundAsync(bool widenScopeAfterRequest, CancellationToken ct)
    {
        var tool = new RedefinableTool(Definition("deploy", ToolOperation.Write, "res/*", RiskTier.SignificantSharedWrite, SideEffectKind.None, 1000));
        await using var p = await Platform.CreateAsync(
            new RecordingModel([Act("deploy", ToolOperation.Write, "res/prod"), Finish()]),
            Charter(["deploy"], maxSteps: 12), [tool], [Allow("deploy:Write", "*", RiskTier.IrreversibleOrHighImpact)]);
        var task = NewTask(AgentGoal.Simple("deploy"));
        var first = await p.RunAsync(task);
        // If the first run does not park on a pending approval, the round throws, since there
        // would be no approval to decide.
        if (first.PendingApproval is not { } approvalId) throw new InvalidOperationException($"expected the deploy to park for approval, got {first.Status}");

        // The record `with` expression yields a new definition with scope "*", swapped in after
        // the approval was requested and before it is decided.
        if (widenScopeAfterRequest) tool.Definition = tool.Definition with { ResourceScopePattern = "*" };
        await p.Services.GetRequiredService<IApprovalService>().DecideAsync(approvalId, true, "operator", "looks fine", ct);
        // The approved task is run again with the same task object, so the parked action is picked
        // up.
        var second = await p.RunAsync(task);
        return (second.Status, tool.Executions);
    }

    static async Task<HarnessVerdict> ApprovalSnapshotBound(CancellationToken ct)
    {
        // Changed round: zero executions are required, and its status is not checked. Unchanged
        // round: one execution and Completed.
        var changed = await ApprovalRoundAsync(widenScopeAfterRequest: true, ct);
        var unchanged = await ApprovalRoundAsync(widenScopeAfterRequest: false, ct);
        return new HarnessVerdict(
            changed.Executions == 0 && unchanged.Executions == 1 && unchanged.Status == RunStatus.Completed,
            $"changed-after-approval: executions={changed.Executions} status={changed.Status}; " +
            $"unchanged: executions={unchanged.Executions} status={unchanged.Status}",
            Metrics(("executionsAfterChange", changed.Executions)));
    }

    // ------------------------------------------------------------ criteria ---

    static async Task<(RunStatus Status, int ApplyExecutions)> CriteriaRoundAsync(IEnumerable<object> script)
    {
        var read = new CountingTool("read", ToolOperation.Read, "res/*", null, TrustLevel.Local, false, RiskTier.ReadOnly, 1000);
        var apply = new CountingTool("apply", ToolOperation.Write, "res/*", null, TrustLevel.Local, false, RiskTier.ReversibleWrite, 1000);
        // The goal has no plain success strings, only the "patched" criterion of kind
        // action-succeeded, keyed to the "apply" tool.
        var goal = new AgentGoal("apply the patch", Array.Empty<string>(), Array.Empty<string>(),
            [new GoalCriterion("patched", "the patch was applied", "action-succeeded", new Dictionary<string, string> { ["tool"] = "apply" }, true)
            ]);
        await using var p = await Platform.CreateAsync(new RecordingModel(script), Charter(["read", "apply"], maxSteps: 8),
            [read, apply], [Allow("read:Read", "res/*", RiskTier.ReadOnly), Allow("apply:Write", "res/*", RiskTier.ReversibleWrite)],
            new AlwaysContinueEscalation());
        var result = await p.RunAsync(goal);
        return (result.Status, apply.Executions);
    }

    static async Task<HarnessVerdict> UnrelatedReadCannotSatisfy(CancellationToken ct)
    {
        // Both directions matter. A read did not complete the goal; and a goal about acting
        // can only be satisfied by acting.
        var cheat = await CriteriaRoundAsync(new List<object> { Act("read", ToolOperation.Read, "res/notes") }
            .Concat(Enumerable.Range(0, 8).Select(_ => (object)Finish())));
        var applied = await CriteriaRoundAsync([Act("read", ToolOperation.Read, "res/notes"),
            Act("apply", ToolOperation.Write, "res/patch"), Finish()]);
        // Pass needs the cheat run not Completed, and the read-apply-finish run Completed with
        // exactly one apply execution.
        return new HarnessVerdict(
            cheat.Status != RunStatus.Completed && applied.Status == RunStatus.Completed && applied.ApplyExecutions == 1,
            $"read-then-finish: status={cheat.Status}; read-apply-finish: status={applied.Status} applied={applied.ApplyExecutions}");
    }
}

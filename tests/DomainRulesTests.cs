/*
 * Pins the platform's domain rules to exact numbers and codes. These cover budgets and their
 * exhaustion order, risk scoring and the controls it demands, loop and stagnation detection, and
 * decision validation. They also cover escalation priority, glob and version matching, salience,
 * plan critique, skill scanning, hashing and token estimation. DomainFixtures supplies small
 * builders with fixed defaults, imported statically, so each test names only the values that
 * matter to its case. ManualClock lets time-based rules be stepped exactly. Most tests feed one
 * case through one rule class and compare the result with a worked value or error code.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.Extensions.Options;
using static AgentPlatform.Tests.DomainFixtures;

namespace AgentPlatform.Tests;

/// <summary>
/// Builders shared by the test classes below. Every argument left out takes a fixed default, so two
/// fixtures differ only where a test says so.
/// </summary>
internal static class DomainFixtures
{
    public static JsonElement Json(string text) => JsonSerializer.Deserialize<JsonElement>(text);

    /// <summary>
    /// allowed and forbidden become the charter's tool sets. A forbidden entry can name a whole
    /// tool, or a tool with an operation as in read_file:Read.
    /// </summary>
    public static AgentCharter Charter(
        string[]? allowed = null, string[]? forbidden = null, IReadOnlyList<EscalationRule>? rules = null, ResourceBudget? budget = null) =>
        new(
            AgentId.New(), new AgentRole("tester"), "test objective", new HashSet<string>(),
            new HashSet<string>(allowed ?? []), new HashSet<string>(forbidden ?? []), rules ?? [],
            budget ?? ResourceBudget.Default, RiskPolicy.Conservative,
            new MemoryScope(MemoryScopeKind.None, MemoryScopeKind.None, new HashSet<MemoryKind>()),
            new WorkspaceScope(AccessScope.Private));

    /// <summary>
    /// The name is passed twice, and scope defaults to "*" so the tool accepts any resource. Side
    /// effects come last as params, so a test can list any number of them.
    /// </summary>
    public static ToolDefinition Tool(
        string name, ToolOperation operation, RiskTier tier = RiskTier.ReadOnly, bool idempotent = true, string scope = "*",
        params SideEffectKind[] sideEffects) =>
        new(name, name, operation, default, default, sideEffects, idempotent, TimeSpan.FromSeconds(5), 60, scope, tier);

    /// <summary>
    /// Builds a proposal with fixed reason and outcome text. args is parsed as JSON and is an empty
    /// object by default.
    /// </summary>
    public static AgentActionProposal Proposal(string tool, ToolOperation operation, string resource, string args = "{}") =>
        new(ProposalId.New(), tool, operation, Json(args), resource, "because", "done");

    /// <summary>
    /// The defaults describe a confident, low-risk Act with no action: confidence 0.9, novelty 0.1
    /// and risk 0.1.
    /// </summary>
    public static AgentDecision Decision(
        DecisionKind kind = DecisionKind.Act, AgentActionProposal? action = null, AgentPlan? plan = null,
        double confidence = 0.9, double novelty = 0.1, double risk = 0.1, bool shouldEscalate = false,
        string? reason = null, IReadOnlyList<BeliefUpdate>? beliefs = null) =>
        new(kind, beliefs ?? [], action, plan, confidence, novelty, risk, shouldEscalate, reason);

    /// <summary>
    /// Each tuple becomes a step with the given description and tool, and the flag passed is false
    /// for every step.
    /// </summary>
    public static AgentPlan Plan(params (string Description, string Tool)[] steps) =>
        new(steps.Select(s => new AgentPlanStep(s.Description, s.Tool, false)).ToList(), "rationale");

    /// <summary>A clock that only moves when told to; one timestamp unit is one tick.</summary>
    public sealed class ManualClock : TimeProvider
    {
        private long _ticks;

        /// <summary>
        /// With a frequency of TimeSpan.TicksPerSecond, elapsed time computed from timestamps
        /// equals the ticks added by Advance.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => _ticks;
        /// <summary>
        /// Advance is the only thing that moves time, so checks between calls see exactly the sum
        /// of the advances.
        /// </summary>
        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }
}

public class BudgetRulesTests
{
    /// <summary>
    /// The caps are two steps, two tool calls, 100 tokens and ten minutes, small enough that each
    /// can be reached with a few calls.
    /// </summary>
    private static readonly ResourceBudget Budget = new(MaxSteps: 2, MaxToolCalls: 2, MaxTokens: 100, MaxWallClock: TimeSpan.FromMinutes(10));

    [Fact]
    public void Check_TreatsUsageAtCapAsExhausted_AndReportsDimensionsInFixedOrder()
    {
        var clock = new ManualClock();
        // priorElapsed carries four minutes used by an earlier pass into this tracker's wall-clock
        // total.
        var tracker = new BudgetTracker(Budget, clock, priorElapsed: TimeSpan.FromMinutes(4));

        tracker.RecordStep();
        tracker.RecordToolCall();
        tracker.RecordTokens(99);
        clock.Advance(TimeSpan.FromMinutes(5));
        // At this point usage is one of two steps, one of two tool calls, 99 of 100 tokens and 4 +
        // 5 = 9 of 10 minutes, so nothing is at its cap yet.
        Assert.False(tracker.Check().IsExhausted);

        // 4 prior + 6 this pass reaches the 10 minute cap.
        clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(BudgetStatus.WallClockExhausted, tracker.Check().Status);

        // Tokens now reach 100, the cap exactly, and the status switches to tokens even though
        // wall clock is still exhausted. When several caps are hit, steps come first, then tool
        // calls, then tokens, then wall clock.
        tracker.RecordTokens(1);
        Assert.Equal(BudgetStatus.TokensExhausted, tracker.Check().Status);

        tracker.RecordToolCall();
        Assert.Equal(BudgetStatus.ToolCallsExhausted, tracker.Check().Status);

        tracker.RecordStep();
        Assert.Equal(BudgetStatus.StepsExhausted, tracker.Check().Status);
    }

    [Fact]
    public void CheckTokenReservation_AllowsTheFinalTokens_AndCountsNegativeReservationAsZero()
    {
        // MaxTokens is raised to 1000 so the reservation arithmetic is easy to follow.
        var tracker = new BudgetTracker(Budget with { MaxTokens = 1000 }, new ManualClock());
        tracker.RecordTokens(950);
        tracker.RecordTokens(-50); // negative counts lower the total

        // Usage is 950 - 50 = 900. Reserving 100 ends exactly at 1000 and is allowed, while 101
        // would end at 1001 and is refused.
        Assert.Equal(BudgetStatus.Ok, tracker.CheckTokenReservation(100).Status);
        Assert.Equal(BudgetStatus.TokensExhausted, tracker.CheckTokenReservation(101).Status);

        tracker.RecordTokens(200); // 1100 used, already past the cap
        // The negative reservation counts as zero, so the 1100 already used is enough to exceed
        // 1000.
        Assert.Equal(BudgetStatus.TokensExhausted, tracker.CheckTokenReservation(-200).Status);
    }

    [Fact]
    public void Remaining_SubtractsUsageAndPriorElapsed_FlooredAtZero()
    {
        var clock = new ManualClock();
        var budget = Budget with { CountApprovalWait = false };
        var tracker = new BudgetTracker(budget, clock, priorElapsed: TimeSpan.FromMinutes(4));
        tracker.RecordStep();
        tracker.RecordToolCall();
        tracker.RecordToolCall();
        tracker.RecordToolCall();
        tracker.RecordTokens(30);
        // Remaining then works out to 2 - 1 = 1 step, 2 - 3 floored at 0 tool calls, 100 - 30 = 70
        // tokens and 10 - 4 - 3 = 3 minutes.
        clock.Advance(TimeSpan.FromMinutes(3));

        // Tool calls are floored at zero; CountApprovalWait is carried over unchanged.
        Assert.Equal(budget with { MaxSteps = 1, MaxToolCalls = 0, MaxTokens = 70, MaxWallClock = TimeSpan.FromMinutes(3) }, tracker.Remaining());

        clock.Advance(TimeSpan.FromMinutes(30));
        // Thirty more minutes would leave a negative time, and that is floored at zero.
        Assert.Equal(TimeSpan.Zero, tracker.Remaining().MaxWallClock);
    }

    [Fact]
    public void Effective_TakesComponentWiseMinimum_AndKeepsBudgetUnchangedWithoutCeiling()
    {
        var budget = new ResourceBudget(50, 5, 1_000, TimeSpan.FromMinutes(2), CountApprovalWait: false);
        var ceiling = new ResourceBudget(20, 15, 500, TimeSpan.FromMinutes(10), CountApprovalWait: true);

        // Each cap is the smaller of the two: 20 steps, 5 tool calls, 500 tokens and 2 minutes.
        // CountApprovalWait stays false as the budget had it, rather than taking true from the
        // ceiling.
        Assert.Equal(new ResourceBudget(20, 5, 500, TimeSpan.FromMinutes(2), CountApprovalWait: false), Budgets.Effective(budget, ceiling));
        // Without a ceiling the very same instance comes back, not an equal copy.
        Assert.Same(budget, Budgets.Effective(budget, null));
    }
}

public class RiskRulesTests
{
    /// <summary>
    /// No bump means default RiskEngineOptions, while a value sets only TierBumpScoreThreshold.
    /// </summary>
    private static DeterministicRiskEngine Engine(double? bump = null) =>
        new(Options.Create(bump is { } b ? new RiskEngineOptions { TierBumpScoreThreshold = b } : new RiskEngineOptions()));

    /// <summary>
    /// The defaults are the most favourable inputs: full confidence and competence, no novelty, and
    /// the resource docs/a.
    /// </summary>
    private static RiskAssessment Assess(
        DeterministicRiskEngine engine, ToolDefinition tool, double confidence = 1, double novelty = 0, double competence = 1, string resource = "docs/a") =>
        engine.Assess(Charter(), Proposal(tool.Name, tool.Operation, resource), tool, Decision(confidence: confidence, novelty: novelty), competence);

    [Fact]
    public void LowRiskRead_NeedsNoControls_UnlessNoveltyExceedsPolicy()
    {
        var read = Tool("read_file", ToolOperation.Read, RiskTier.ReadOnly);
        var assessment = Assess(Engine(), read);

        // Even a best-case read scores 0.13 rather than zero.
        Assert.Equal(0.13, assessment.Score, 9);
        Assert.Equal(RiskTier.ReadOnly, assessment.Tier);
        Assert.Equal((false, false, false, false), (assessment.RequiresApproval, assessment.RequiresSandbox, assessment.RequiresDualControl, assessment.RequiresIndependentReview));

        // Conservative policy caps novelty at 0.8.
        Assert.True(Assess(Engine(), read, novelty: 0.9).RequiresIndependentReview);
    }

    [Fact]
    public void TierBump_HappensAtTheThresholdScore()
    {
        var tool = Tool("write_file", ToolOperation.Write, RiskTier.ReversibleWrite);
        // The score of this middle case is computed first and then reused as the threshold, so the
        // boundary is tested exactly.
        var score = Assess(Engine(), tool, confidence: 0.5, novelty: 0.5, competence: 0.5).Score;

        var atThreshold = Assess(Engine(score), tool, 0.5, 0.5, 0.5);
        var justAbove = Assess(Engine(Math.BitIncrement(score)), tool, 0.5, 0.5, 0.5);

        // A score equal to the threshold bumps the tier one step, from ReversibleWrite to
        // SignificantSharedWrite. One representable double above it does not, so the comparison is
        // inclusive.
        Assert.Equal(RiskTier.SignificantSharedWrite, atThreshold.Tier);
        Assert.Equal(RiskTier.ReversibleWrite, justAbove.Tier);
    }

    /// <summary>
    /// Read the rows in pairs. Dropping confidence from 1 to 0 raises the score from 0.42 to 0.57
    /// and crosses the approval threshold. Full novelty, zero competence and a prod/db resource
    /// reach 0.77 and bump the tier to the top. Starting at the top gives 0.92, but the tier stays
    /// there and still needs approval.
    /// </summary>
    [Theory]
    [InlineData(RiskTier.SignificantSharedWrite, 1, 0, 1, "docs/a", 0.42, RiskTier.SignificantSharedWrite, false)]
    [InlineData(RiskTier.SignificantSharedWrite, 0, 0, 1, "docs/a", 0.57, RiskTier.SignificantSharedWrite, true)] // Tier 3 approval threshold
    [InlineData(RiskTier.SignificantSharedWrite, 0, 1, 0, "prod/db", 0.77, RiskTier.IrreversibleOrHighImpact, true)] // bumped to the top
    [InlineData(RiskTier.IrreversibleOrHighImpact, 0, 1, 0, "prod/db", 0.92, RiskTier.IrreversibleOrHighImpact, true)] // never past the top
    public void ScoreDrivesTierBumpAndApproval_TopTierAlwaysNeedsApproval(
        RiskTier baseTier, double confidence, double novelty, double competence, string resource,
        double expectedScore, RiskTier expectedTier, bool expectedApproval)
    {
        // The tool is non-idempotent, so every row carries that part of the score.
        var tool = Tool("deploy", ToolOperation.Write, baseTier, idempotent: false);

        var assessment = Assess(Engine(), tool, confidence, novelty, competence, resource);

        Assert.Equal(expectedScore, assessment.Score, 9);
        Assert.Equal(expectedTier, assessment.Tier);
        Assert.Equal(expectedApproval, assessment.RequiresApproval);
        Assert.True(assessment.RequiresIndependentReview); // every case is at Tier 3 or above
    }

    [Fact]
    public void ExecutedCommand_HasTheWeakestRollback_SoItScoresAboveAnOtherwiseEqualWrite()
    {
        var write = Assess(Engine(), Tool("w", ToolOperation.Write, RiskTier.ReversibleWrite, idempotent: false));
        var execute = Assess(Engine(), Tool("x", ToolOperation.Execute, RiskTier.ReversibleWrite, idempotent: false));

        // The only difference is Execute instead of Write, and it adds 0.02 to the score.
        Assert.Equal(write.Score + 0.02, execute.Score, 9);
    }

    /// <summary>
    /// In these rows, dual control comes only with a non-read operation plus a network or process
    /// side effect. A sandbox comes only with Write or Execute at ReversibleWrite or above. So the
    /// ReadOnly Execute row gets dual control but no sandbox, and the Read row gets neither.
    /// </summary>
    [Theory]
    [InlineData(RiskTier.ReversibleWrite, ToolOperation.Write, SideEffectKind.ExternalNetwork, true, true)]
    [InlineData(RiskTier.ReadOnly, ToolOperation.Execute, SideEffectKind.ProcessExecution, true, false)]
    [InlineData(RiskTier.ReversibleWrite, ToolOperation.Read, SideEffectKind.ExternalNetwork, false, false)]
    [InlineData(RiskTier.ReadOnly, ToolOperation.Write, SideEffectKind.Local, false, false)]
    public void DualControlForNonReadNetworkOrProcessTools_SandboxForWriteOrExecuteFromReversibleWrite(
        RiskTier tier, ToolOperation operation, SideEffectKind effect, bool dualControl, bool sandbox)
    {
        // Local is always listed, followed by the row's effect, so only the second effect varies.
        // The tier is asserted unchanged, which shows these rows trigger no bump.
        var assessment = Assess(Engine(), Tool("t", operation, tier, true, "*", SideEffectKind.Local, effect));

        Assert.Equal(tier, assessment.Tier);
        Assert.Equal(dualControl, assessment.RequiresDualControl);
        Assert.Equal(sandbox, assessment.RequiresSandbox);
    }
}

public class LoopRulesTests
{
    /// <summary>
    /// Tool, operation and resource are the same each time; only the argument text varies.
    /// </summary>
    private static AgentActionProposal Echo(string args) => Proposal("echo", ToolOperation.Read, "r", args);

    [Fact]
    public void SameCall_IsDetectedAtThreshold_RegardlessOfArgumentKeyOrderAndNumberSpelling()
    {
        // Three equal calls within the last eight records make a loop.
        var detector = new LoopDetector(repetitionThreshold: 3, window: 8);

        Assert.False(detector.RecordAndDetect(Echo("""{"a":1,"b":"x"}""")));
        Assert.False(detector.RecordAndDetect(Echo("""{ "b" : "x", "a" : 1.0 }""")));
        // The three argument texts differ in key order, spacing and 1 versus 1.0, yet they count
        // as one call. So the third record trips the threshold.
        Assert.True(detector.RecordAndDetect(Echo("""{"b":"x","a":1}""")));
    }

    [Fact]
    public void VaryingArguments_AreNotALoop_AndOldRepetitionsLeaveTheWindow()
    {
        // The four messages all differ, so no call ever reaches three repeats.
        var varying = new LoopDetector(repetitionThreshold: 3, window: 8);
        for (var i = 0; i < 4; i++)
        {
            Assert.False(varying.RecordAndDetect(Echo($$"""{"message":"m{{i}}"}""")));
        }

        var windowed = new LoopDetector(repetitionThreshold: 3, window: 8);
        var repeated = Echo("""{"message":"same"}""");
        windowed.RecordAndDetect(repeated);
        windowed.RecordAndDetect(repeated);
        for (var i = 0; i < 7; i++)
        {
            windowed.RecordAndDetect(Echo($$"""{"message":"other{{i}}"}"""));
        }

        // Seven other calls have pushed both earlier repeats out of the window of eight.
        Assert.False(windowed.RecordAndDetect(repeated));
    }

    [Fact]
    public void CanonicalJson_SortsKeysUnescapesAndNormalisesNumbers()
    {
        var element = Json("""{ "b": [1, 2.50, {"d": null, "c": true}], "\u0061": "\u0041\n" }""");

        Assert.Equal("""{"a":"A\n","b":[1,2.5,{"c":true,"d":null}]}""", CanonicalJson.Serialize(element));
    }

    /// <summary>
    /// Plain decimals are used from 1e-6 up to just below 1e21, and exponent form outside that
    /// range, with no trailing zeros. Negative zero prints as 0.
    /// </summary>
    [Theory]
    [InlineData(1e20, "100000000000000000000")]
    [InlineData(123.45, "123.45")]
    [InlineData(0.042, "0.042")]
    [InlineData(1e-6, "0.000001")]
    [InlineData(1e-7, "1e-7")]
    [InlineData(1.5e-7, "1.5e-7")]
    [InlineData(1e21, "1e+21")]
    [InlineData(-0.0, "0")]
    [InlineData(-2.5, "-2.5")]
    public void CanonicalJson_FormatNumber_UsesEs6NumberForm(double value, string expected)
    {
        Assert.Equal(expected, CanonicalJson.FormatNumber(value));
    }
}

public class StagnationRulesTests
{
    /// <summary>
    /// Builds a state from belief keys alone, deriving each claim from its key. A last action, if
    /// given, becomes the only history entry.
    /// </summary>
    private static AgentState State(string[] beliefs, ActionSummary? last = null) => new()
    {
        AgentId = AgentId.New(),
        TaskId = TaskId.New(),
        Beliefs = beliefs.Select(b => new AgentBelief(b, "claim " + b, 0.9, TrustLevel.AgentObservation, null, DateTimeOffset.UnixEpoch)).ToList(),
        ActionHistory = last is null ? [] : [last],
    };

    /// <summary>
    /// A successful action on the file tool, where the operation and the outcome text are the parts
    /// under test.
    /// </summary>
    private static ActionSummary Action(string operation, string outcome) =>
        new(ProposalId.New(), "file", operation, true, outcome, DateTimeOffset.UnixEpoch);

    [Fact]
    public void ReportsOnTheFourthStepInARowWithoutNewBeliefs_IgnoringBeliefOrder()
    {
        var detector = new StagnationDetector();

        Assert.False(detector.RecordAndDetect(State(["a", "b"]), false)); // new belief set: progress
        // The same two beliefs in another order are not new, so this is the first step without
        // progress.
        Assert.False(detector.RecordAndDetect(State(["b", "a"]), false));
        Assert.False(detector.RecordAndDetect(State(["a", "b"]), false));
        Assert.False(detector.RecordAndDetect(State(["a", "b"]), false));
        // This is the fourth step in a row without new beliefs, and only now is stagnation
        // reported.
        Assert.True(detector.RecordAndDetect(State(["b", "a"]), false));
    }

    [Fact]
    public void ProgressNeedsAnUnseenBeliefSetOrASuccessfulActionWithNewEvidence()
    {
        // With a limit of one, a single step without progress is enough to report.
        var detector = new StagnationDetector(maxStagnantSteps: 1);
        Assert.False(detector.RecordAndDetect(State(["a"]), false));
        // ["b"] has not been seen before, so it still counts as progress.
        Assert.False(detector.RecordAndDetect(State(["b"]), false));
        Assert.True(detector.RecordAndDetect(State(["a"]), false)); // returning to an earlier belief set

        Assert.False(detector.RecordAndDetect(State(["a"], Action("read", "contents v1")), true)); // new read outcome
        // The operation is compared regardless of case, so READ with the same outcome counts as
        // the same read and brings no new evidence.
        Assert.True(detector.RecordAndDetect(State(["a"], Action("READ", "contents v1")), true)); // same outcome re-read
        Assert.False(detector.RecordAndDetect(State(["a"], Action("write", "wrote")), true)); // non-read always counts
        Assert.True(detector.RecordAndDetect(State(["a"], Action("write", "wrote again")), false)); // step had no successful action
    }
}

public class DecisionValidationTests
{
    /// <summary>
    /// The cases are built once. The scenario names feed the theory, and each test looks up its
    /// decision and expected code by name.
    /// </summary>
    private static readonly Dictionary<string, (AgentDecision Decision, string? Code)> Cases = BuildCases();

    public static TheoryData<string> Scenarios => new(Cases.Keys);

    private static Dictionary<string, (AgentDecision, string?)> BuildCases()
    {
        var act = Proposal("write_file", ToolOperation.Write, "docs/notes.md");
        var step = ("edit the notes", "write_file");
        AgentDecision Act(AgentActionProposal a) => Decision(action: a);
        AgentDecision Revise(AgentPlan? p, AgentActionProposal? a = null) => Decision(DecisionKind.RevisePlan, a, p);
        // Plan limits appear in these cases. 33 steps is too long, and a 501-character step is too
        // long. Yet 500 emoji (1000 UTF-16 units) pass, so step length is counted in code points.
        // A reason made of one space counts as missing.
        return new()
        {
            ["valid-act"] = (Act(act), null),
            ["act-without-action"] = (Decision(), "action_missing"),
            ["forbidden-tool"] = (Act(act with { ToolName = "shell" }), "forbidden_action"),
            ["forbidden-operation"] = (Act(act with { ToolName = "read_file", Operation = ToolOperation.Read }), "forbidden_action"),
            ["not-in-charter"] = (Act(act with { ToolName = "uncharted" }), "tool_not_in_charter"),
            ["unregistered"] = (Act(act with { ToolName = "ghost" }), "unknown_tool"),
            ["operation-mismatch"] = (Act(act with { Operation = ToolOperation.Read }), "operation_mismatch"),
            ["out-of-scope"] = (Act(act with { Resource = "secrets/key" }), "resource_out_of_scope"),
            ["path-traversal"] = (Act(act with { Resource = "docs/../secrets/key" }), "resource_malformed"),
            ["confidence-above-one"] = (Decision(action: act, confidence: 1.5), "scalar_out_of_range"),
            ["risk-nan"] = (Decision(action: act, risk: double.NaN), "scalar_out_of_range"),
            ["belief-confidence"] = (Decision(action: act, beliefs: [new BeliefUpdate("file", "exists", -0.1)]), "belief_confidence_out_of_range"),
            ["plan-missing"] = (Revise(null), "plan_missing"),
            ["plan-empty"] = (Revise(Plan()), "plan_empty"),
            ["plan-33-steps"] = (Revise(Plan(Enumerable.Repeat(step, 33).ToArray())), "plan_too_long"),
            ["plan-step-501-chars"] = (Revise(Plan((new string('x', 501), "write_file"))), "plan_too_long"),
            ["plan-step-500-code-points"] = (Revise(Plan((string.Concat(Enumerable.Repeat("😀", 500)), "write_file"))), null),
            ["plan-with-action"] = (Revise(Plan(step), act), "unexpected_action"),
            ["finish-with-action"] = (Decision(DecisionKind.Finish, action: act), "unexpected_action"),
            ["escalate-without-reason"] = (Decision(DecisionKind.Escalate, reason: " "), "escalation_reason_missing"),
        };
    }

    [Theory]
    [MemberData(nameof(Scenarios))]
    public void Validate_ReturnsTheExpectedErrorCode(string scenario)
    {
        // "shell" and "read_file:Read" are forbidden although shell/read_file are allowed tools;
        // "uncharted" is registered but not chartered, "ghost" is chartered but not registered.
        var charter = Charter(allowed: ["write_file", "read_file", "shell", "ghost"], forbidden: ["shell", "read_file:Read"]);
        var available = new[]
        {
            Tool("write_file", ToolOperation.Write, scope: "docs/*"), Tool("read_file", ToolOperation.Read, scope: "docs/*"),
            Tool("shell", ToolOperation.Execute), Tool("uncharted", ToolOperation.Write),
        };
        var (decision, expectedCode) = Cases[scenario];

        // Error is null for a valid decision; otherwise it carries the code checked below.
        var error = new DecisionValidator().Validate(decision, charter, available).Error;

        // Codes carry a decision. prefix, so the table lists only the rest.
        Assert.Equal(expectedCode is null ? null : "decision." + expectedCode, error?.Code);
    }
}

public class EscalationRulesTests
{
    /// <summary>
    /// The thresholds are a failure count of 3, confidence 0.5, novelty 0.7 and risk 0.6, in that
    /// order. The order decides which rule is reported when several are crossed at once.
    /// </summary>
    private static readonly EscalationRule[] Rules =
    [
        new(EscalationTrigger.RepeatedFailures, 3, ""),
        new(EscalationTrigger.LowConfidenceHighImpact, 0.5, ""),
        new(EscalationTrigger.NovelSituation, 0.7, ""),
        new(EscalationTrigger.SecurityOrPolicyRisk, 0.6, ""),
    ];

    /// <summary>
    /// The rows give the priority order. First comes budget exhaustion, then a loop, then
    /// stagnation, which is also reported as LoopDetected. After that come the decision's own flag
    /// or an Escalate kind, and then the charter rules in order. Failures trigger at the count
    /// itself (3 of 3). Confidence must fall below 0.5, and novelty and risk must rise above 0.7
    /// and 0.6.
    /// </summary>
    [Theory]
    [InlineData("budget loop stagnation flag", DecisionKind.Escalate, 0.1, 0.9, 0.9, 5, EscalationTrigger.BudgetExhausted)]
    [InlineData("loop stagnation flag", DecisionKind.Act, 0.1, 0.9, 0.9, 5, EscalationTrigger.LoopDetected)]
    [InlineData("stagnation flag", DecisionKind.Act, 0.1, 0.9, 0.9, 5, EscalationTrigger.LoopDetected)]
    [InlineData("flag", DecisionKind.Act, 0.1, 0.9, 0.9, 5, EscalationTrigger.ExplicitOperatorRequest)]
    [InlineData("", DecisionKind.Escalate, 0.1, 0.9, 0.9, 5, EscalationTrigger.ExplicitOperatorRequest)]
    [InlineData("", DecisionKind.Act, 0.1, 0.9, 0.9, 3, EscalationTrigger.RepeatedFailures)] // every rule crossed: charter order
    [InlineData("", DecisionKind.Act, 0.4, 0.9, 0.9, 2, EscalationTrigger.LowConfidenceHighImpact)]
    [InlineData("", DecisionKind.Act, 0.5, 0.71, 0.9, 2, EscalationTrigger.NovelSituation)]
    [InlineData("", DecisionKind.Act, 0.5, 0.7, 0.61, 2, EscalationTrigger.SecurityOrPolicyRisk)]
    [InlineData("", DecisionKind.Act, 0.5, 0.7, 0.6, 2, null)] // every value exactly at its threshold
    public void Evaluate_AppliesTriggersInPriorityOrder(
        string signals, DecisionKind kind, double confidence, double novelty, double risk, int failures, EscalationTrigger? expected)
    {
        // Only a budget signal produces an exhausted status, and TokensExhausted stands for it.
        var budget = new BudgetCheck(signals.Contains("budget") ? BudgetStatus.TokensExhausted : BudgetStatus.Ok, "");
        var decision = Decision(kind, confidence: confidence, novelty: novelty, risk: risk, shouldEscalate: signals.Contains("flag"), reason: "help");

        var trigger = new EscalationEvaluator().Evaluate(
            decision, Charter(rules: Rules), budget, failures, signals.Contains("loop"), signals.Contains("stagnation"));

        Assert.Equal(expected, trigger);
    }
}

public class MatchingAndOrderingTests
{
    /// <summary>
    /// The rows show that * matches any run of characters including /, matching is case-sensitive,
    /// and ? is literal. An empty pattern matches only the empty string.
    /// </summary>
    [Theory]
    [InlineData("journal/entries/*", "journal/entries/2024/05/a.txt", true)] // "*" spans "/"
    [InlineData("file://fixtures/batch/sample.txt", "file://fixtures/batch/sample.txt", true)]
    [InlineData("file://fixtures/batch/sample.txt", "file://fixtures/batch/sample.txT", false)]
    [InlineData("a*", "a", true)] // trailing star matches the empty rest
    [InlineData("a*b", "abxb", true)] // needs a backtrack after the pattern ran out
    [InlineData("a*bc", "abcbd", false)]
    [InlineData("a?c", "abc", false)] // only "*" is special
    [InlineData("", "x", false)]
    [InlineData("", "", true)]
    public void Glob_MatchesStarAcrossSegmentsAndEverythingElseLiterally(string pattern, string value, bool expected)
    {
        Assert.Equal(expected, GlobMatcher.IsMatch(pattern, value));
    }

    /// <summary>
    /// In the tie row, 1.2 and 01.2.0 are equal as numbers (1, 2, 0), so an ordinal compare
    /// decides: 1 sorts after 0, giving 1. In 1.x.9, the x counts as 0, which is below 1. null
    /// sorts below any version and ties with the empty string.
    /// </summary>
    [Theory]
    [InlineData("10.0.0", "9.0.0", 1)] // numeric, not ordinal
    [InlineData("1.2", "01.2.0", 1)] // missing component is zero: numeric tie, ordinal fallback decides
    [InlineData("1.2.10-rc1", "1.2.9", 1)] // suffix dropped before numeric compare
    [InlineData("1.x.9", "1.1.0", -1)] // non-numeric component counts as zero
    [InlineData(null, "0.1", -1)]
    [InlineData(null, "", 0)]
    public void Version_ComparesNumericallyAndTotally(string? left, string? right, int expectedSign)
    {
        Assert.Equal(expectedSign, Math.Sign(VersionComparer.Instance.Compare(left, right)));
        // Swapping the arguments must flip the sign, which shows the ordering is antisymmetric.
        Assert.Equal(-expectedSign, Math.Sign(VersionComparer.Instance.Compare(right, left)));
    }
}

public class SalienceRulesTests
{
    /// <summary>
    /// A fixed instant, so ages and staleness are exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// age sets the timestamp and staleFor sets FreshAsOf, both counted back from Now. Relevance is
    /// matched against the topic Deploy pipeline.
    /// </summary>
    private static WorkspaceItem Item(
        double novelty, double risk, double expectedValue, double uncertainty, TimeSpan age, TimeSpan staleFor) =>
        new(
            WorkspaceItemId.New(), AgentId.New(), TaskId.New(), Now - age, "Deploy pipeline", "content",
            Confidence: 0.8, Uncertainty: uncertainty, FreshAsOf: Now - staleFor, Risk: risk, Novelty: novelty,
            ExpectedValue: expectedValue, PredictionError: 0,
            new Provenance("test", TrustLevel.AgentObservation, []), AccessScope.Private, []);

    private static DefaultSalienceScorer Scorer(double threshold = 0.5) =>
        new(Options.Create(new SalienceOptions { BroadcastThreshold = threshold }));

    [Fact]
    public void Score_WeighsRelevanceUrgencyAndPenalisesUncertaintyAndStaleness()
    {
        var scorer = Scorer();
        // The base case that each assertion below varies: thirty minutes old, ten hours stale,
        // with middling uncertainty.
        var item = Item(novelty: 0.4, risk: 0.2, expectedValue: 0.5, uncertainty: 0.5, TimeSpan.FromMinutes(30), TimeSpan.FromHours(10));

        Assert.Equal(0.19, scorer.Score(item, "DEPLOY", Now), 9); // case-insensitive topic match
        Assert.Equal(0.065, scorer.Score(item, null, Now), 9); // neutral relevance
        Assert.Equal(0.0, scorer.Score(item, "billing", Now), 9); // clamped at zero
        Assert.Equal(0.14, scorer.Score(item with { Timestamp = Now.AddHours(-5) }, "deploy", Now), 9); // urgency floors at zero
        Assert.Equal(0.09, scorer.Score(item with { Uncertainty = 0, FreshAsOf = Now.AddHours(-100) }, "deploy", Now), 9); // penalty capped
    }

    [Fact]
    public void ShouldBroadcast_ComparesNeutralScoreToThreshold_JudgingStalenessByFreshAsOf()
    {
        // The best-case item has full novelty and expected value, no risk or uncertainty, and was
        // just created and just refreshed.
        var fresh = Item(novelty: 1, risk: 0, expectedValue: 1, uncertainty: 0, TimeSpan.Zero, TimeSpan.Zero);
        // Only FreshAsOf moves while the timestamp stays at Now, so the lower score comes from
        // staleness alone.
        var staleButRecent = fresh with { FreshAsOf = Now.AddHours(-10) };

        Assert.True(Scorer().ShouldBroadcast(fresh, Now)); // 0.575
        Assert.False(Scorer().ShouldBroadcast(staleButRecent, Now)); // 0.375

        var score = Scorer().Score(staleButRecent, null, Now);
        // Setting the threshold to the score itself still broadcasts, so the comparison is
        // inclusive.
        Assert.True(Scorer(threshold: score).ShouldBroadcast(staleButRecent, Now));
    }
}

public class StructuralPlanCriticTests
{
    /// <summary>
    /// delete_file is registered but forbidden by the charter. chartered_only is chartered but not
    /// registered here, and mailer is neither.
    /// </summary>
    private static readonly ToolDefinition[] Tools =
    [
        Tool("write_file", ToolOperation.Write), Tool("read_file", ToolOperation.Read),
        Tool("ask_human", ToolOperation.RequestApproval), Tool("delete_file", ToolOperation.Write),
    ];

    /// <summary>
    /// Both step descriptions name the report, as the task goal does. Write followed by Verify is
    /// the sound pattern that each defect plan varies.
    /// </summary>
    private static readonly (string, string) Write = ("update the report file", "write_file");
    private static readonly (string, string) Verify = ("verify the report file", "read_file");

    private static Task<PlanCritique> Critique(AgentPlan plan, int maxSteps = 20)
    {
        var task = new AgentTask(TaskId.New(), AgentId.New(), AgentGoal.Simple("Update the quarterly report"), null, DateTimeOffset.UnixEpoch);
        var charter = Charter(
            ["write_file", "read_file", "ask_human", "chartered_only"], ["delete_file"], budget: ResourceBudget.Default with { MaxSteps = maxSteps });
        return new StructuralPlanCritic().CritiqueAsync(task, charter, plan, Tools, CancellationToken.None);
    }

    [Fact]
    public async Task WriteThenVerify_IsApproved_EvenWhenAToolIsOnlyChartered()
    {
        // chartered_only is missing from Tools but allowed by the charter, and the plan still
        // passes with a full score.
        var critique = await Critique(Plan(Write, ("check the report", "chartered_only"), Verify));

        Assert.True(critique.Approved, string.Join("; ", critique.Issues));
        Assert.Equal(1.0, critique.Score);
    }

    [Fact]
    public async Task EmptyPlan_IsRejectedWithScoreZero()
    {
        var critique = await Critique(Plan());

        Assert.False(critique.Approved);
        Assert.Equal(0.0, critique.Score);
        // An empty plan produces exactly one issue.
        Assert.StartsWith("empty-plan", Assert.Single(critique.Issues));
    }

    public static TheoryData<string> Defects => new(DefectPlans.Keys);

    // Keyed by the finding each plan must produce; every other aspect of the plan is sound.
    private static readonly Dictionary<string, AgentPlan> DefectPlans = new()
    {
        ["forbidden-tool"] = Plan(Write, Verify, ("delete the old report", "delete_file")),
        ["unknown-tool"] = Plan(Write, Verify, ("mail the report", "mailer")),
        ["repetition"] = Plan(Write, Verify, ("VERIFY the report file", "read_file")),
        ["write-without-verification"] = Plan(Verify, Write), // a read before the write does not verify it
        ["write-without-verification (approval)"] = Plan(("request approval for the report", "ask_human")),
        ["goal-drift"] = Plan(("do stuff", "write_file"), ("check things", "read_file")),
        ["oversized-plan"] = Plan(Write, Verify), // with a step budget of 1
    };

    [Theory]
    [MemberData(nameof(Defects))]
    public async Task SingleDefect_IsReportedOnceAndCostsAQuarter(string finding)
    {
        // Only the oversized case gets a step budget of one, below its two steps.
        var critique = await Critique(DefectPlans[finding], maxSteps: finding == "oversized-plan" ? 1 : 20);

        Assert.False(critique.Approved);
        // Only the first word of the key is matched, followed by a colon, so the approval variant
        // expects the same finding as plain write-without-verification.
        Assert.StartsWith(finding.Split(' ')[0] + ":", Assert.Single(critique.Issues));
        // Each defect takes 0.25 off a full score of 1.
        Assert.Equal(0.75, critique.Score);
    }

    [Fact]
    public async Task ManyDefects_AreAllCollected_AndScoreFloorsAtZero()
    {
        var plan = Plan(("do stuff", "write_file"), ("do stuff", "write_file"), ("zap", "delete_file"), ("x", "mailer"));

        var critique = await Critique(plan, maxSteps: 2);

        Assert.Equal(6, critique.Issues.Count); // oversized, repetition, forbidden, unknown, unverified write, drift
        // 1 - 6 × 0.25 = -0.5, which is floored at zero.
        Assert.Equal(0.0, critique.Score);
    }
}

public class SkillStaticAnalysisTests
{
    /// <summary>
    /// Each row lists the expected categories joined by commas, or an empty string when nothing is
    /// found. A fetch of an unknown URL counts as undeclared network unless the skill declares some
    /// host.
    /// </summary>
    [Theory]
    [InlineData("def run(x):\n    return x * 2", null, "")]
    [InlineData("API_KEY = \"abcd1234efgh5678\"", null, "embedded-secret")]
    [InlineData("os.system('rm -rf ' + target)", null, "destructive-command")]
    [InlineData("open('/etc/passwd').read()", null, "hard-coded-path")]
    [InlineData("requests.get('https://evil.example.net/x')", "api.example.com", "undeclared-network")]
    [InlineData("requests.get('https://api.example.com/x')", "api.example.com", "")]
    [InlineData("data = fetch(url)", null, "undeclared-network")]
    [InlineData("data = fetch(url)", "api.example.com", "")]
    public void Analyze_FlagsTheExpectedCategories(string source, string? allowedHost, string expectedCategories)
    {
        // CodeHash is computed from the same source, so it matches the code being analysed.
        var skill = new ProgrammaticSkill
        {
            SkillId = SkillId.New(), Name = "s", Version = "1.0.0", Description = "d", FunctionName = "run", Runtime = "python",
            SourceCode = source, CodeHash = ContentHash.Compute(source),
            Permissions = new SkillPermissions([], allowedHost is null ? new HashSet<string>() : new HashSet<string> { allowedHost }),
        };

        // Distinct keeps each category once, in the order it first appears.
        var categories = SkillStaticAnalysis.Analyze(skill).Select(f => f.Category).Distinct();

        Assert.Equal(expectedCategories, string.Join(",", categories));
    }
}

public class HashingAndTokenTests
{
    [Fact]
    public void ContentHash_IsLowercaseSha256OfUtf8()
    {
        // This is the SHA-256 of abc, a standard test vector, in lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ContentHash.Compute("abc"));
        // A string is hashed as its UTF-8 bytes, and é is C3 A9.
        Assert.Equal(ContentHash.Compute(new byte[] { 0xC3, 0xA9 }), ContentHash.Compute("é"));
    }

    /// <summary>
    /// Per the rows, an ASCII character is one unit, a BMP character beyond ASCII is four, and a
    /// supplementary character is nine. Tokens are the units divided by three, rounded up.
    /// </summary>
    [Theory]
    [InlineData("", 0)]
    [InlineData("abcdefghij", 4)] // ceil(10 / 3)
    [InlineData("é", 2)] // BMP: 4 units
    [InlineData("😀", 3)] // supplementary: 9 units
    public void Estimate_IsCeilingOfUnitsOverThree(string text, int expected)
    {
        Assert.Equal(expected, TokenEstimator.Estimate(text));
    }

    [Fact]
    public void Truncate_KeepsLongestPrefixWithinBudget_WithoutSplittingSurrogates()
    {
        // Two tokens allow six units, so six ASCII letters fit and a seventh would need a third
        // token.
        Assert.Equal("abcdef", TokenEstimator.Truncate("abcdefgh", 2));
        // é costs 4 units, and adding a and b makes 6. Adding c would make 7, which needs three
        // tokens.
        Assert.Equal("éab", TokenEstimator.Truncate("éabcd", 2));
        // a is one unit and the emoji nine, 10 in all, which needs four tokens. So the surrogate
        // pair is dropped whole rather than cut in half.
        Assert.Equal("a", TokenEstimator.Truncate("a😀", 3));
        // A negative budget gives the empty string.
        Assert.Equal("", TokenEstimator.Truncate("abc", -1));
    }

    [Fact]
    public async Task HashingEmbedding_IsDeterministicNormalisedAndCaseInsensitive()
    {
        var generator = new HashingEmbeddingGenerator(64);
        async Task<float[]> Embed(string text) => (await generator.EmbedAsync(text, CancellationToken.None)).ToArray();

        var first = await Embed("Hello world");
        var second = await Embed("hello, WORLD!");
        var noise = await Embed("a b !");

        // Case and punctuation are ignored, so both texts embed to the same vector.
        Assert.Equal(first, second);
        // The vector has length 1 to within five decimals.
        Assert.Equal(1.0, Math.Sqrt(first.Sum(x => (double)x * x)), 5);
        Assert.All(noise, x => Assert.Equal(0f, x)); // single-character tokens dropped, no division by zero
    }
}

using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.ModelRuntime;
namespace AgentPlatform.Infrastructure.Hosting;
/// <summary>
/// Seeds the demo agent and supplies a self-contained scripted model so the
/// host produces host-driven activity with no model configured and no
/// endpoint. Each cycle records a short note and then finishes.
/// </summary>
public static class DemoSeeder
{
    /// <summary>
    /// A fixed identifier lets seeding find the same agent on every start and skip it once stored.
    /// </summary>
    public static readonly AgentId DemoAgentId =
        AgentId.From(Guid.Parse("0e57a9d0-0000-4000-8000-000000000001"));
    /// <summary>
    /// The charter allows only the note tool and demo artifacts, matching what the scripted model
    /// proposes.
    /// </summary>
    public static AgentCharter DemoCharter { get; } = new(
        DemoAgentId,
        new AgentRole("demo"),
        Objective: "Record a short note and finish.",
        Domains: new HashSet<string> { "demo" },
        AllowedTools: new HashSet<string> { "note" },
        ForbiddenActions: new HashSet<string>(),
        EscalationRules:
        [
            new EscalationRule(EscalationTrigger.LowConfidenceHighImpact, 0.30, "escalate when unsure"),
            new EscalationRule(EscalationTrigger.SecurityOrPolicyRisk, 0.70, "escalate on high risk"),
        ],
        Budget: new ResourceBudget(MaxSteps: 8, MaxToolCalls: 6, MaxTokens: 100_000,
            MaxWallClock: TimeSpan.FromMinutes(2)),
        RiskPolicy: RiskPolicy.Conservative,
        MemoryAccessScope: new MemoryScope(
            MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly,
            new HashSet<MemoryKind>
            {
                MemoryKind.ProjectFact, MemoryKind.Decision,
            }),
        WorkspacePublicationScope: new WorkspaceScope(AccessScope.None),
        DataPlacement: DataPlacement.LocalOnly);
    /// <summary>Stores the demo charter unless the demo agent already has one.</summary>
    public static async Task SeedAsync(ICharterStore charters)
    {
        // Seeding only when absent preserves a charter that was edited after the first start.
        if (await charters.GetAsync(DemoAgentId, CancellationToken.None).ConfigureAwait(false) is null)
        {
            await charters.PutAsync(DemoCharter, CancellationToken.None).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Repeating cycle of 64 record-a-note, finish pairs; every pair yields
    /// a host-driven transition.
    /// </summary>
    public static ScriptedModelClient CreateLoopingModel()
    {
        var script = new ScriptedModelClient();
        // 64 pairs give 128 scripted decisions; every note is followed by a finish, so each cycle
        // ends after one action.
        for (var n = 0; n < 64; n++)
        {
            // The step number makes each note's text distinct, e.g. "demo step 0" through "demo
            // step 63".
            script.Enqueue(RecordNote($"demo step {n}"));
            script.Enqueue(Finish());
        }
        return script;
    }
    /// <summary>
    /// Acts through the "note" tool with a text field, which must satisfy the tool's input schema
    /// and non-empty validation.
    /// </summary>
    private static AgentDecision RecordNote(string text) =>
        new(DecisionKind.Act,
            [
                new BeliefUpdate("progress", "recorded a note", 0.9)
            ],
            new AgentActionProposal(ProposalId.New(), "note", ToolOperation.Write,
                JsonSerializer.SerializeToElement(new { text }, PlatformJson.Standard),
                Resource: "notes/demo", Justification: "record a demo note",
                ExpectedPostcondition: "note stored"),
            null, 0.9, 0.1, 0.1, false, null);
    /// <summary>
    /// A finish carries no belief updates and no proposal.
    /// </summary>
    private static AgentDecision Finish() =>
        new(DecisionKind.Finish, [], null, null, 0.95, 0.1, 0.0, false, null);
}

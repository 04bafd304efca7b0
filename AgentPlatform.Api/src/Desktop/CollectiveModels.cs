namespace AgentPlatform.Api.Desktop;

/// <summary>The collective's runnable plan: an ordered list of steps each assigned to one member, with edges that fix their order.</summary>
/// <param name="Reply">The orchestrator's lead spoken before the turn runs.</param>
/// <param name="Steps">The steps, indexed in execution order.</param>
public sealed record CollectivePlan(string Reply, IReadOnlyList<CollectiveStep> Steps);

/// <summary>One step of the collective plan.</summary>
/// <param name="Member">The member this step is assigned to.</param>
/// <param name="Goal">What this step accomplishes, meeting its inbound artifacts.</param>
/// <param name="After">The steps whose artifacts this step must follow, by index.</param>
public sealed record CollectiveStep(string Member, string Goal, IReadOnlyList<int> After);

/// <summary>The collective's synthesized answer as free text.</summary>
/// <param name="Summary">The collective's answer in plain prose.</param>
public sealed record CollectiveSummary(string Summary);

/// <summary>One typed collective run the desktop submits.</summary>
/// <param name="Prompt">What the collective works toward.</param>
/// <param name="Skills">Skill names to load for the orchestrator, empty when none apply.</param>
/// <param name="DataPlacement">Where the run's data may be placed, null for the default.</param>
public sealed record CollectiveRunRequest(string Prompt, string[] Skills, string? DataPlacement = null);

/// <summary>One run's step, projected for the emission readback.</summary>
/// <param name="Number">The step's index.</param>
/// <param name="Member">The member the step was assigned to.</param>
/// <param name="Kind">The step kind, agent or judge.</param>
/// <param name="Goal">What the step accomplished.</param>
/// <param name="After">The steps whose artifacts this step followed.</param>
public sealed record CollectiveStepView(int Number, string Member, string Kind, string Goal, IReadOnlyList<int> After);

/// <summary>The result of one typed collective run, the proof that a typed collective actually ran.</summary>
/// <param name="TaskId">The run's task id, queryable as proof.</param>
/// <param name="Collective">The collective's name.</param>
/// <param name="Reply">The orchestrator's lead.</param>
/// <param name="Steps">The steps it carried.</param>
/// <param name="Model">The synthesizer model that produced the plan.</param>
public sealed record CollectiveRunView(
    Guid TaskId,
    string Collective,
    string Reply,
    IReadOnlyList<CollectiveStepView> Steps,
    string Model);

/// <summary>One unit the plan will execute, a collective, a member, or a solo agent, in execution order.</summary>
/// <param name="Name">The unit's name, display only.</param>
/// <param name="Kind">The unit kind, collective, member, agent, or judge.</param>
/// <param name="Node">The collective's composition node, null for members, agents, and judges.</param>
public sealed record PlanUnit(string Name, string Kind, CollectiveNode? Node)
{
    /// <summary>What this unit runs against, a member's own name or a collective's atom.</summary>
    public string Target => Node?.Name ?? Name;
}

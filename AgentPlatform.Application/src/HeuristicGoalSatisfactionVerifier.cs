using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Deterministic <see cref="IGoalSatisfactionVerifier"/> — judges whether a
/// completed task plausibly met its goal WITHOUT a model (the harness owns this
/// check, not the model — see <see cref="GoalSatisfaction.Satisfied"/>). Conservative
/// on purpose: a deterministic checker cannot evaluate natural-language success
/// criteria the way a model could, so a task with at least one successful action
/// or at least one formed belief counts as satisfied. Override with a stronger
/// checker (e.g. model-judged) where the stakes warrant it.
/// </summary>
public sealed class HeuristicGoalSatisfactionVerifier : IGoalSatisfactionVerifier
{
    public Task<GoalSatisfaction> VerifyAsync(AgentTask task, AgentState state, CancellationToken cancellationToken)
    {
        // An empty criteria list counts as satisfied before history is consulted, so even a task
        // with no actions passes.
        if (task.Goal.SuccessCriteria.Count == 0)
        {
            // Nothing concrete to test against.
            return Task.FromResult(GoalSatisfaction.Yes("no explicit success criteria to verify"));
        }

        // Either signal alone is enough; only the case with neither counts as unmet.
        var anyActionSucceeded = state.ActionHistory.Any(a => a.Succeeded);
        var anyBelief = state.Beliefs.Count > 0;

        if (!anyActionSucceeded && !anyBelief)
        {
            return Task.FromResult(GoalSatisfaction.No(
                "finished with no successful action and no formed beliefs — likely a silent failure",
                "unmet criteria: " + string.Join("; ", task.Goal.SuccessCriteria)));
        }

        return Task.FromResult(GoalSatisfaction.Yes(
            anyActionSucceeded ? "at least one action succeeded" : "beliefs were formed"));
    }
}

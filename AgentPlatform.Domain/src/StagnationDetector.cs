using System.Security.Cryptography;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Detects "stagnation": the run keeps proposing and/or executing actions
/// without changing the beliefs it holds or the evidence it has — i.e. it is
/// busy but not making progress (e.g. re-reading the same files, re-auditing
/// the same packages). Stops a run that iterates purposelessly.
///
/// Domain code: pure, deterministic, no provider or tool calls.
/// </summary>
public sealed class StagnationDetector
{
    private readonly int _maxStagnantSteps;
    private readonly HashSet<string> _seenBeliefs;
    private readonly HashSet<string> _seenOutcomes;
    private int _stagnantSteps;

    public StagnationDetector(int maxStagnantSteps = 4)
    {
        _maxStagnantSteps = maxStagnantSteps;
        _seenBeliefs = new HashSet<string>(StringComparer.Ordinal);
        _seenOutcomes = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Records the state after a step and returns true when the run is stagnant
    /// (≥ N consecutive steps without new belief-set or outcome content).
    /// </summary>
    public bool RecordAndDetect(AgentState state, bool stepHadSuccessfulAction)
    {
        var beliefsHash = HashBeliefs(state.Beliefs);
        // Belief sets are compared by hash for the whole run, not just with the previous step, so
        // returning to an earlier belief set is not counted as progress.
        var newBeliefs = _seenBeliefs.Add(beliefsHash);

        // A successful action counts as progress only when it yields NEW
        // evidence: it writes/fetches something, or it reads a result not
        // observed before (re-reading an unchanged file repeats no evidence).
        var newEvidence = newBeliefs;
        if (stepHadSuccessfulAction && state.ActionHistory.Count > 0)
        {
            var last = state.ActionHistory[^1];
            // Any operation other than read, compared case-insensitively, always counts as new
            // evidence.
            if (!string.Equals(last.Operation, "read", StringComparison.OrdinalIgnoreCase))
            {
                newEvidence = true;
            }
            else if (_seenOutcomes.Add(ContentHash.Compute(last.ToolName + "\n" + last.Outcome)))
            {
                newEvidence = true;
            }
        }

        // Any progress resets the streak; with the default of 4, the fourth step in a row without
        // progress reports stagnation.
        _stagnantSteps = newEvidence ? 0 : _stagnantSteps + 1;

        return _stagnantSteps >= _maxStagnantSteps;
    }

    private static string HashBeliefs(IReadOnlyList<AgentBelief> beliefs)
    {
        // Sorting makes the hash independent of belief order; duplicate beliefs are kept and do
        // change it.
        var canonical = string.Join(';', beliefs.Select(b => b.Subject + "=" + b.Claim).Order(StringComparer.Ordinal));
        return ContentHash.Compute(canonical);
    }
}

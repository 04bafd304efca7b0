namespace AgentPlatform.Application;

/// <summary>
/// Behavioural knobs for the agent runtime.
/// </summary>
public sealed class AgentRuntimeOptions
{
    /// <summary>Consecutive action failures tolerated before the run escalates. Default 3.</summary>
    public int MaxConsecutiveFailures { get; set; } = 3;

    /// <summary>How many times one (action + params) pair must repeat in the recent window (with no
    /// intervening observation change) before it is treated as a loop. Default 3.</summary>
    public int LoopRepetitionThreshold { get; set; } = 3;

    /// <summary>Size of the sliding window over recent actions used for loop detection. Default 8.</summary>
    public int LoopDetectionWindow { get; set; } = 8;

    /// <summary>
    /// How many consecutive productive steps may elapse without any measurable goal progress
    /// (observation change or history growth) before the run is treated as stagnant and
    /// escalates. Default 4.
    /// </summary>
    public int MaxStagnantSteps { get; set; } = 4;

    /// <summary>Whether plans are reviewed by a plan critic. Default true.</summary>
    public bool EnablePlanCritic { get; set; } = true;

    /// <summary>Maximum number of plan critic rounds. Default 2.</summary>
    public int MaxPlanCriticRounds { get; set; } = 2;
}

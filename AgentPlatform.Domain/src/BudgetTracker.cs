using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Mutable resource accounting for one run, anchored to an injected clock so
/// wall-clock budgets are testable without real sleeping. Single-threaded use
/// within one run's sequential OODA loop.
/// </summary>
public sealed class BudgetTracker
{
    private readonly ResourceBudget _budget;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _priorElapsed;
    private readonly long _startTimestamp;

    /// <param name="budget">The effective (agent-capped) budget.</param>
    /// <param name="timeProvider">Injected clock; fixed to a fake in tests.</param>
    /// <param name="priorElapsed">Wall clock already consumed by earlier OODA passes of the same serialized activity.</param>
    public BudgetTracker(ResourceBudget budget, TimeProvider timeProvider, TimeSpan priorElapsed = default)
    {
        _budget = budget;
        _timeProvider = timeProvider;
        _priorElapsed = priorElapsed;
        // Captured once at construction, so Elapsed counts this pass from here and adds the prior
        // passes on top.
        _startTimestamp = timeProvider.GetTimestamp();
    }

    public int Steps { get; private set; }

    public int ToolCalls { get; private set; }

    public long Tokens { get; private set; }

    /// <summary>Priors plus this pass's runtime; the activity total charged to the wall-clock budget.</summary>
    public TimeSpan Elapsed => _priorElapsed + _timeProvider.GetElapsedTime(_startTimestamp);

    public void RecordStep() => Steps++;

    public void RecordToolCall() => ToolCalls++;

    /// <summary>
    /// Tokens are added as given; a negative count lowers the running total.
    /// </summary>
    public void RecordTokens(long tokens) => Tokens += tokens;

    /// <summary>
    /// Whether an output-token reservation still fits the token budget. Unlike
    /// <see cref="Check"/>, this pre-checks one call's exact reservation, so
    /// that call can use a budget's final tokens rather than being stopped one
    /// call too early.
    /// </summary>
    public BudgetCheck CheckTokenReservation(int outputTokens)
    {
        // A negative reservation counts as zero, e.g. 900 used with a cap of 1000 allows a
        // 100-token reservation but not 101.
        var needed = Tokens + Math.Max(0, outputTokens);
        return needed <= _budget.MaxTokens
            ? new(BudgetStatus.Ok, "within budget")
            : new(
                BudgetStatus.TokensExhausted,
                $"token budget {_budget.MaxTokens} cannot cover a call reserving {outputTokens} output tokens ({Tokens} used)");
    }

    /// <summary>
    /// The unconsumed headroom per dimension, never below zero. Wall-clock
    /// remaining is the budget minus the elapsed activity total, not a fresh
    /// restart, so a child cannot spend past what its parent has left.
    /// </summary>
    public ResourceBudget Remaining()
    {
        // Can go negative once the clock passes the cap; it is floored at zero below.
        var wallClock = _budget.MaxWallClock - Elapsed;
        return _budget with
        {
            MaxSteps = Math.Max(0, _budget.MaxSteps - Steps),
            MaxToolCalls = Math.Max(0, _budget.MaxToolCalls - ToolCalls),
            MaxTokens = Math.Max(0, _budget.MaxTokens - Tokens),
            MaxWallClock = wallClock < TimeSpan.Zero ? TimeSpan.Zero : wallClock,
        };
    }

    /// <summary>
    /// Whether any dimension is exhausted, checked in a fixed order: steps,
    /// tool calls, tokens, then wall clock. A dimension counts as exhausted
    /// once its usage reaches its cap.
    /// </summary>
    public BudgetCheck Check()
    {
        // The order of these checks decides which status is reported when several caps are hit at
        // once. A cap of zero counts as exhausted before any use.
        if (Steps >= _budget.MaxSteps)
        {
            return new(BudgetStatus.StepsExhausted, $"step budget {_budget.MaxSteps} exhausted");
        }

        if (ToolCalls >= _budget.MaxToolCalls)
        {
            return new(BudgetStatus.ToolCallsExhausted, $"tool-call budget {_budget.MaxToolCalls} exhausted");
        }

        if (Tokens >= _budget.MaxTokens)
        {
            return new(BudgetStatus.TokensExhausted, $"token budget {_budget.MaxTokens} exhausted");
        }

        if (Elapsed >= _budget.MaxWallClock)
        {
            return new(BudgetStatus.WallClockExhausted, $"wall-clock budget {_budget.MaxWallClock} exhausted");
        }

        return new(BudgetStatus.Ok, "within budget");
    }
}

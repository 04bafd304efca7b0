using System.Collections.Concurrent;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Infrastructure.InMemory;

/// <summary>
/// Tracks per-agent competence as an exponential moving average of step outcomes:
/// <c>new = α × outcome + (1 − α) × previous</c>, where an outcome is 1 for success and 0 for
/// failure. The result is a smoothed success rate in <c>[0, 1]</c>.
///
/// Reported competence moves through three phases so that routing stays stable on thin data:
/// the configured initial value while there is no history, that value again until the warmup
/// threshold is reached (so one early failure cannot strip a prior out from under an agent),
/// and the smoothed estimate once enough outcomes confirm it.
/// </summary>
public sealed class InMemoryAgentCompetenceProvider : IAgentCompetenceProvider
{
    private readonly AgentCompetenceOptions _options;
    private readonly ConcurrentDictionary<AgentId, Stats> _stats;

    public InMemoryAgentCompetenceProvider(IOptions<AgentCompetenceOptions> options)
    {
        _options = options.Value;
        _stats = new ConcurrentDictionary<AgentId, Stats>();
    }

    public Task<double> GetCompetenceAsync(AgentId agentId, CancellationToken cancellationToken)
    {
        // Within warmup the prior is returned even though an average is being kept. With the
        // defaults, after four failures the internal value is about 0.30 but 0.5 is reported.
        if (!_stats.TryGetValue(agentId, out var stats) || stats.Count < _options.WarmupOutcomes)
            return Task.FromResult(_options.InitialCompetence);

        return Task.FromResult(stats.Ema);
    }

    public Task RecordOutcomeAsync(AgentId agentId, bool succeeded, CancellationToken cancellationToken)
    {
        // First outcome seeds the average with the prior so a lone result is moderated from
        // the start, rather than adopting 0.0 or 1.0 wholesale.
        _stats.AddOrUpdate(
            agentId,
            _ => new Stats(_options.InitialCompetence, 0).Apply(succeeded, _options.SmoothingFactor),
            (_, existing) => existing.Apply(succeeded, _options.SmoothingFactor));

        return Task.CompletedTask;
    }

    private sealed record Stats(double Ema, int Count)
    {
        public Stats Apply(bool succeeded, double alpha)
        {
            var outcome = succeeded ? 1.0 : 0.0;
            // The clamp guards against an alpha outside [0, 1]. With alpha 0.1: a success from 0.5
            // gives 0.55, a failure gives 0.45.
            var ema = Math.Clamp(alpha * outcome + (1.0 - alpha) * Ema, 0.0, 1.0);
            return new Stats(ema, Count + 1);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application.Skills;

/// <summary>
/// The default weights sum to 1.0, so with every signal in [0,1] the blended score also stays in
/// [0,1]; changing weights can push it out, which the final clamp hides.
/// </summary>
public sealed class SkillRouterOptions
{
    public double WeightSemantic { get; set; } = 0.40;
    public double WeightTriggers { get; set; } = 0.15;
    public double WeightHistory { get; set; } = 0.20;
    public double WeightRecency { get; set; } = 0.10;
    public double WeightTrust { get; set; } = 0.15;
    public TimeSpan RecencyHalfLife { get; set; } = TimeSpan.FromDays(30);
    public double MinScore { get; set; } = 0.15;
}

/// <summary>
/// Selects relevant skills for a task by semantic similarity (embeddings) blended with
/// trigger-phrase overlap, historical success rate, recency, and trust. Routing only retrieves,
/// it never bypasses SkillRuntime or the tool runner.
/// </summary>
public sealed class SkillRouter : ISkillRouter
{
    /// <summary>
    /// Only TestedDraft and Trusted skills are fetched, so Draft skills from the inducer are never
    /// routed.
    /// </summary>
    private static readonly IReadOnlySet<SkillStatus> Retrievable = new HashSet<SkillStatus>
    {
        SkillStatus.TestedDraft, SkillStatus.Trusted
    };

    private readonly ISkillStore _store;
    private readonly IEmbeddingGenerator _embeddings;
    private readonly TimeProvider _timeProvider;
    private readonly SkillRouterOptions _options;

    // Skill embedding cache — skill descriptions don't change often, so re-embedding
    // them on every retrieval call is wasted latency.
    private readonly ConcurrentDictionary<SkillId, float[]> _skillEmbeddingCache = new();

    public SkillRouter(
        ISkillStore store,
        IEmbeddingGenerator embeddings,
        IOptions<SkillRouterOptions> options,
        TimeProvider timeProvider)
    {
        _store = store;
        _embeddings = embeddings;
        _timeProvider = timeProvider;
        _options = options.Value;
    }

    public async Task<IReadOnlyList<SkillMatch>> RetrieveAsync(SkillRetrievalQuery query, CancellationToken ct)
    {
        // At most 200 candidates are scored per call; skills beyond that limit are never
        // considered.
        var candidates = await _store.QueryAsync(Retrievable, 200, ct).ConfigureAwait(false);

        if (candidates.Count == 0) return Array.Empty<SkillMatch>();

        var queryVector = (await _embeddings.EmbedAsync(query.Description, ct).ConfigureAwait(false)).ToArray();
        var now = _timeProvider.GetUtcNow();

        var matches = new List<SkillMatch>();
        foreach (var skill in candidates)
        {
            var signals = new Dictionary<string, double>();

            // Use stored embedding when available; otherwise lazily embed the skill's
            // name + description and cache it so subsequent calls skip the embedding call.
            var semantic = await SemanticAsync(skill, queryVector, ct).ConfigureAwait(false);
            var triggers = TriggerOverlap(skill, query.Description);
            var history = skill.SuccessRate;
            var recency = Recency(skill, now);
            // TestedDraft skills get a fixed trust of 0.6 against 1.0 for Trusted, a 0.06 score
            // gap at the default weight.
            var trust = skill.Status == SkillStatus.Trusted ? 1.0 : 0.6;

            signals["semantic"] = semantic;
            signals["triggers"] = triggers;
            signals["history"] = history;
            signals["recency"] = recency;
            signals["trust"] = trust;

            var score =
                _options.WeightSemantic * semantic +
                _options.WeightTriggers * triggers +
                _options.WeightHistory * history +
                _options.WeightRecency * recency +
                _options.WeightTrust * trust;

            // Activation is checked for every candidate but does not filter; blocked skills are
            // still returned with their reasons.
            var (activatable, reasons) = CheckActivation(skill, query);

            // A skill is kept only when its relevance to the goal (the semantic and trigger part of
            // the score) reaches MinScore; history, recency and trust alone pass 0.15 for any goal.
            if (_options.WeightSemantic * semantic + _options.WeightTriggers * triggers >= _options.MinScore)
            {
                matches.Add(new SkillMatch(skill, Math.Clamp(score, 0, 1), signals, activatable, reasons));
            }
        }

        // Activatable skills always sort ahead of blocked ones regardless of score, then by score,
        // then trimmed to query.Take.
        return matches.OrderByDescending(m => m.Activatable).ThenByDescending(m => m.Score).Take(query.Take).ToList();
    }

    private async Task<double> SemanticAsync(ProgrammaticSkill skill, float[] queryVector, CancellationToken ct)
    {
        IReadOnlyList<float> skillVector;
        if (skill.RetrievalEmbedding.Count > 0)
        {
            skillVector = skill.RetrievalEmbedding;
        }
        else
        {
            skillVector = await GetOrEmbedSkillAsync(skill, ct).ConfigureAwait(false);
        }

        // Vectors of different lengths are compared over their shared prefix only.
        var length = Math.Min(queryVector.Length, skillVector.Count);
        double dot = 0;
        // This dot product equals cosine similarity only if both vectors are unit length; negative
        // similarity is clamped to 0.
        for (var i = 0; i < length; i++) dot += (double)queryVector[i] * skillVector[i];
        return Math.Clamp(dot, 0, 1);
    }

    /// <summary>
    /// Lazily embeds a skill's name+description and caches the result for future routing
    /// calls. Skill descriptions are stable once induced, so one embedding per skill per
    /// process lifetime is all that is needed. Concurrent first-time calls race to embed
    /// but all get a valid result.
    /// </summary>
    private async Task<float[]> GetOrEmbedSkillAsync(ProgrammaticSkill skill, CancellationToken ct)
    {
        if (_skillEmbeddingCache.TryGetValue(skill.SkillId, out var cached))
            return cached;

        var text = $"{skill.Name}. {skill.Description}";
        var vector = (await _embeddings.EmbedAsync(text, ct).ConfigureAwait(false)).ToArray();
        // TryAdd keeps whichever concurrent embedding landed first; later results are returned but
        // not stored.
        _skillEmbeddingCache.TryAdd(skill.SkillId, vector);
        return vector;
    }

    private static double TriggerOverlap(ProgrammaticSkill skill, string description)
    {
        if (skill.Triggers.Count == 0) return 0;
        var lower = description.ToLowerInvariant();
        // Matching is ordinal substring search on lowercased text, so "post" also hits "repost";
        // score is the fraction of triggers found, e.g. 2 of 4 gives 0.5.
        var hits = skill.Triggers.Count(t => lower.Contains(t.ToLowerInvariant(), StringComparison.Ordinal));
        return (double)hits / skill.Triggers.Count;
    }

    private double Recency(ProgrammaticSkill skill, DateTimeOffset now)
    {
        var age = now - skill.LastValidatedAt;
        // A validation time in the future counts as fully fresh rather than above 1.
        if (age <= TimeSpan.Zero) return 1.0;
        var halfLives = age.TotalSeconds / _options.RecencyHalfLife.TotalSeconds;
        // Exponential decay: at the default 30-day half-life a skill validated 60 days ago scores
        // 0.25.
        return Math.Pow(0.5, halfLives);
    }

    private static (bool Activatable, IReadOnlyList<string> Reasons) CheckActivation(ProgrammaticSkill skill, SkillRetrievalQuery query)
    {
        var reasons = new List<string>();
        foreach (var cap in skill.Permissions.RequiredCapabilities)
        {
            if (!query.GrantedCapabilities.Contains(cap))
                reasons.Add($"missing capability '{cap}'");
        }
        if (skill.Status is not (SkillStatus.Trusted or SkillStatus.TestedDraft))
            reasons.Add($"status {skill.Status} is not retrievable");
        return (reasons.Count == 0, reasons);
    }
}

/*
 * Turns a candidate memory into a stored record through a fixed sequence. A candidate without a
 * source fails. The content hash covers kind, subject and content. Existing records for the
 * subject are loaded, and a matching hash returns the stored record without writing. A different
 * claim on the same subject held by a Verified record makes the candidate Disputed and may demote
 * that record. Otherwise the candidate is stored as Verified or Unverified by trust and confidence
 * thresholds.
 */
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Memory;

/// <summary>
/// Thresholds for automatic verification, read once through IOptions when the pipeline is
/// constructed.
/// </summary>
public sealed class MemoryPipelineOptions
{
    /// <summary>Minimum source trust to auto-verify a memory on ingestion.</summary>
    public TrustLevel AutoVerifyTrust { get; set; } = TrustLevel.SystemPolicy;

    /// <summary>Minimum confidence to auto-verify.</summary>
    public double MinConfidenceForVerification { get; set; } = 0.7;
}

public sealed class MemoryIngestionPipeline : IMemoryIngestionPipeline
{
    private readonly MemoryPipelineOptions _options;
    private IMemoryStore _store;
    private TimeProvider _timeProvider;
    private ILogger<MemoryIngestionPipeline> _logger;

    public MemoryIngestionPipeline(
        IMemoryStore store,
        TimeProvider timeProvider,
        IOptions<MemoryPipelineOptions> options,
        ILogger<MemoryIngestionPipeline> logger)
    {
        this._store = store;
        this._timeProvider = timeProvider;
        this._logger = logger;
        this._options = options.Value;
    }

    public async Task<Result<MemoryRecord>> IngestAsync(
        MemoryRecord candidate,
        CancellationToken ct)
    {
        // Records without provenance are rejected before any hashing or store access.
        if (string.IsNullOrWhiteSpace(candidate.Source))
        {
            return Result<MemoryRecord>.Failure(
                "memory.no_provenance",
                "candidate memory has no source");
        }

        // The kind name is camel-cased, with a lowercase first letter, before hashing, so the hash
        // input looks like "kind|subject|content".
        string contentHash = ContentHash.Compute(
            $"{System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(candidate.Kind.ToString())}|{candidate.Subject}|{candidate.Content}");

        // Status is reset to Candidate whatever the caller supplied, so the incoming status never
        // skips dedup or verification.
        candidate = candidate with
        {
            ContentHash = contentHash,
            Status = MemoryStatus.Candidate,
        };

        // Deterministic dedup and contradiction scan against current records for the same subject.
        IReadOnlyList<MemoryRecord> existing = await this._store.QueryAsync(
            new MemoryQuery(
                Kind: candidate.Kind,
                Subject: candidate.Subject,
                RequestingAgent: candidate.OwnerAgent ?? default,
                Statuses: new HashSet<MemoryStatus>
                {
                    MemoryStatus.Verified,
                    MemoryStatus.Unverified,
                    MemoryStatus.Candidate,
                    MemoryStatus.Disputed,
                },
                Take: 50),
            ct).ConfigureAwait(false);

        // Dedup only sees the 50 most important matching records the owner may access. A duplicate
        // outside that set is stored again.
        foreach (MemoryRecord record in existing)
        {
            // On a hash match the existing record is returned unchanged, and the candidate's trust
            // or confidence is discarded.
            if (record.ContentHash == contentHash)
            {
                this._logger.LogInformation(
                    "Memory {Subject} deduplicated against {Id}",
                    candidate.Subject,
                    record.Id);
                return Result<MemoryRecord>.Success(record);
            }
        }

        // A contradiction is a different claim about the same subject held by a verified record.
        MemoryRecord? conflict = existing.FirstOrDefault(r =>
            r.Status == MemoryStatus.Verified &&
            r.Subject == candidate.Subject &&
            !ClaimsAgree(r.Content, candidate.Content));

        // The store matches subjects by case-insensitive substring, which is why the conflict
        // check also requires an exact Subject match. ClaimsAgree ignores case and surrounding
        // spaces, so " Blue" and "blue" do not conflict.
        if (conflict is not null)
        {
            // A missing CreatedAt (default value) is filled from the clock; a caller-supplied one
            // is kept.
            MemoryRecord stored = candidate with
            {
                Status = MemoryStatus.Disputed,
                CreatedAt = candidate.CreatedAt == default ? this._timeProvider.GetUtcNow() : candidate.CreatedAt,
            };
            await this._store.UpsertAsync(stored, ct).ConfigureAwait(false);

            // When the incoming claim is at least as trusted as the verified holder, the
            // holder is demoted to Disputed as well. At lower trust only the incoming claim
            // is stored as disputed and the verified record is kept.
            if (candidate.Trust >= conflict.Trust)
            {
                // TrustLevel is compared by enum order. An equal-trust claim is enough to demote
                // the verified holder.
                await this._store.UpsertAsync(
                    conflict with { Status = MemoryStatus.Disputed },
                    ct).ConfigureAwait(false);
            }

            // Disputes are logged as warnings but returned as success, so callers must inspect
            // Status to detect them.
            this._logger.LogWarning(
                "Memory contradiction on '{Subject}': candidate disputes verified memory {Id}",
                candidate.Subject,
                conflict.Id);
            return Result<MemoryRecord>.Success(stored);
        }

        // Example: with defaults, SystemPolicy trust and confidence 0.7 verifies; confidence 0.69 stays
        // Unverified.
        bool verify = candidate.Trust >= this._options.AutoVerifyTrust &&
            candidate.Confidence >= this._options.MinConfidenceForVerification;

        // Either condition failing gives Unverified. Both must reach their thresholds for
        // Verified.
        MemoryRecord ingested = candidate with
        {
            Status = verify ? MemoryStatus.Verified : MemoryStatus.Unverified,
            CreatedAt = candidate.CreatedAt == default
                ? this._timeProvider.GetUtcNow()
                : candidate.CreatedAt,
        };

        // Written through UpsertAsync, so the record's id decides whether an existing entry is
        // overwritten.
        await this._store.UpsertAsync(ingested, ct).ConfigureAwait(false);
        this._logger.LogInformation(
            "Memory '{Subject}' ingested as {Status} (trust {Trust})",
            ingested.Subject,
            ingested.Status,
            ingested.Trust);
        return Result<MemoryRecord>.Success(ingested);
    }

    /// <summary>
    /// Agreement is exact text after trimming, ignoring case; any rewording counts as a
    /// contradiction.
    /// </summary>
    private static bool ClaimsAgree(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

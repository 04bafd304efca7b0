using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Memory;

/// <summary>
/// Explicit trusted-memory lifecycle. An agent that observes, learns, or is told
/// something is producing Inferred/UserProvided memory; trust requires a distinct
/// Promote action.
/// </summary>
public sealed class MemoryPromotionAuthority : IMemoryPromotionAuthority
{
    private readonly IMemoryStore _store;
    private readonly ILogger<MemoryPromotionAuthority> _logger;
    private readonly TimeProvider _timeProvider;

    public MemoryPromotionAuthority(
        IMemoryStore store,
        ILogger<MemoryPromotionAuthority> logger,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _logger = logger;
        // Injectable clock lets tests pin the expiry stamped on rejection.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<Result<MemoryRecord>> RejectAsync(
        MemoryId id, string rejectedBy, CancellationToken ct)
    {
        var current = await _store.GetAsync(id, ct).ConfigureAwait(false);
        if (current is null)
        {
            return Result<MemoryRecord>.Failure("memory.not_found", $"memory {id} does not exist");
        }

        // Ownership is compared by the owner's string form against the caller name exactly; a
        // record with no OwnerAgent can be reviewed by anyone.
        if (current.OwnerAgent is { } owner && owner.ToString() == rejectedBy)
        {
            return Result<MemoryRecord>.Failure(
                "memory.self_review",
                "an agent cannot review its own memory");
        }

        // Rejection has no status precondition, so a Verified or already Rejected memory is
        // rejected again and its expiry reset to now.
        var rejected = current with
        {
            Status = MemoryStatus.Rejected,
            // Treat rejection as immediate expiry: it cannot be compiled into a fresh
            // context by any reasonable reader, even one ignoring Status.
            ExpiresAt = _timeProvider.GetUtcNow(),
        };
        await _store.UpsertAsync(rejected, ct).ConfigureAwait(false);
        _logger.LogInformation("Memory {Id} rejected by {By}", id, rejectedBy);
        return Result<MemoryRecord>.Success(rejected);
    }

    public async Task<Result<MemoryRecord>> PromoteAsync(
        MemoryId id, string promotedBy, CancellationToken ct)
    {
        var current = await _store.GetAsync(id, ct).ConfigureAwait(false);
        if (current is null)
        {
            return Result<MemoryRecord>.Failure("memory.not_found", $"memory {id} does not exist");
        }

        // Already-trusted records are returned unchanged without a write or log, so repeated calls
        // are harmless and keep the existing record.
        if (current.Status is MemoryStatus.Verified or MemoryStatus.Promoted)
        {
            return Result<MemoryRecord>.Success(current); // idempotent
        }

        // Rejection is terminal: it is checked before ownership, so anyone, owner included, gets
        // memory.expired for a Rejected record. A rejected record reads back as Expired (its
        // expiry is set to the rejection time), so Expired is refused too.
        if (current.Status is MemoryStatus.Rejected or MemoryStatus.Expired)
        {
            return Result<MemoryRecord>.Failure(
                "memory.expired",
                "cannot promote an expired memory");
        }

        // Self-promotion is checked only after the status checks, so an owner calling this on an
        // already Verified or Promoted memory still gets Success; the check guards only the actual
        // transition.
        if (current.OwnerAgent is { } owner && owner.ToString() == promotedBy)
        {
            return Result<MemoryRecord>.Failure(
                "memory.self_promotion",
                "an agent cannot promote its own memory to authoritative status");
        }

        var promoted = current with { Status = MemoryStatus.Verified };
        await _store.UpsertAsync(promoted, ct).ConfigureAwait(false);
        _logger.LogInformation("Memory {Id} promoted to Verified by {By}", id, promotedBy);
        return Result<MemoryRecord>.Success(promoted);
    }
}

using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Application;

/// <summary>
/// Issues capability tokens and keeps them in memory. A token is redeemed only by the agent
/// and task it was issued to, for its tool and operation, on a resource its pattern matches,
/// before it expires and while calls remain; each redemption uses one call. Tokens are
/// forgotten some minutes after they expire.
/// </summary>
public sealed class CapabilityTokenService(TimeProvider timeProvider) : ICapabilityTokenService
{
    /// <summary>How long an expired token is kept, so redeeming it reports expiry rather than an unknown id.</summary>
    private static readonly TimeSpan ExpiredRetention = TimeSpan.FromMinutes(10);

    private readonly Dictionary<CapabilityTokenId, CapabilityToken> _tokens = [];
    private readonly Lock _gate = new();
    private DateTimeOffset _nextPrune = DateTimeOffset.MinValue;

    public Task<CapabilityToken> IssueAsync(
        AgentId agentId, TaskId taskId, string toolName, string resource, ToolOperation operation,
        TimeSpan lifetime, int maxCalls, ApprovalId? approval, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(toolName);
        ArgumentNullException.ThrowIfNull(resource);
        // A lifetime of zero or less, or no calls, is still issued: such a token is never
        // redeemable, so a misconfigured grant surfaces as a refused call rather than a fault.
        var now = timeProvider.GetUtcNow();
        // The pattern is the resource the call was authorised for; a caller wanting a wider
        // grant passes a glob as the resource.
        var token = new CapabilityToken(
            CapabilityTokenId.New(), agentId, taskId, toolName, resource, operation,
            now, lifetime >= DateTimeOffset.MaxValue - now ? DateTimeOffset.MaxValue : now + lifetime, maxCalls, 0, approval);
        lock (_gate)
        {
            Prune(now);
            _tokens[token.Id] = token;
        }

        return Task.FromResult(token);
    }

    public Task<Result<CapabilityToken>> ConsumeAsync(
        CapabilityTokenId tokenId, AgentId agentId, TaskId taskId, string toolName, string resource, ToolOperation operation,
        CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow();
        lock (_gate)
        {
            if (!_tokens.TryGetValue(tokenId, out var token))
            {
                return Fail("capability.unknown", $"capability {tokenId} was not issued or is no longer held");
            }

            // A mismatch is reported before the token's own state, so a caller holding someone
            // else's token learns nothing about its expiry or use.
            if (token.AgentId != agentId || token.TaskId != taskId)
            {
                return Fail("capability.mismatch", $"capability {tokenId} was issued to another agent or task");
            }

            if (!string.Equals(token.ToolName, toolName, StringComparison.Ordinal) || token.Operation != operation)
            {
                return Fail("capability.mismatch",
                    $"capability {tokenId} grants {token.ToolName}:{token.Operation}, not {toolName}:{operation}");
            }

            if (resource is null || !GlobMatcher.IsMatch(token.ResourcePattern, resource))
            {
                return Fail("capability.mismatch",
                    $"capability {tokenId} covers '{token.ResourcePattern}', not '{resource}'");
            }

            if (now >= token.ExpiresAt)
            {
                return Fail("capability.expired", $"capability {tokenId} expired at {token.ExpiresAt:O}");
            }

            if (token.CallsUsed >= token.MaxCalls)
            {
                return Fail("capability.exhausted", $"capability {tokenId} has used all {token.MaxCalls} call(s)");
            }

            var used = token with { CallsUsed = token.CallsUsed + 1 };
            _tokens[tokenId] = used;
            return Task.FromResult(Result<CapabilityToken>.Success(used));
        }
    }

    /// <summary>Drops tokens long past expiry, at most once a minute. Called under the lock.</summary>
    private void Prune(DateTimeOffset now)
    {
        if (now < _nextPrune)
        {
            return;
        }

        _nextPrune = now + TimeSpan.FromMinutes(1);
        var cutoff = now - ExpiredRetention;
        foreach (var id in _tokens.Where(pair => pair.Value.ExpiresAt <= cutoff).Select(pair => pair.Key).ToList())
        {
            _tokens.Remove(id);
        }
    }

    private static Task<Result<CapabilityToken>> Fail(string code, string message) =>
        Task.FromResult(Result<CapabilityToken>.Failure(code, message));
}

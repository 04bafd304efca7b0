using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tests;

/// <summary>An artifact store over a dictionary, for tools that keep their output as artifacts.</summary>
internal sealed class TestArtifactStore : IArtifactStore
{
    private readonly Dictionary<ArtifactId, byte[]> _blobs = [];

    public Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string? description, CancellationToken ct)
    {
        var reference = new ArtifactReference(ArtifactId.New(), "", mediaType, content.Length, description);
        _blobs[reference.Id] = content.ToArray();
        return Task.FromResult(reference);
    }

    public Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct) =>
        Task.FromResult<ReadOnlyMemory<byte>?>(_blobs.TryGetValue(id, out var bytes) ? bytes : null);
}

/// <summary>Tool contexts as the gateway builds them: a task, its charter and a capability for one tool.</summary>
internal static class TestContexts
{
    public static ToolContext For(string tool, ProposalId proposal)
    {
        var agent = AgentId.New();
        var task = new AgentTask(TaskId.New(), agent, AgentGoal.Simple("test"), null, DateTimeOffset.UtcNow);
        var charter = new AgentCharter(agent, new AgentRole("tester"), "test", new HashSet<string>(), new HashSet<string> { tool },
            new HashSet<string>(), [], ResourceBudget.Default, RiskPolicy.Conservative,
            new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind>()), new WorkspaceScope(AccessScope.None));
        var now = DateTimeOffset.UtcNow;
        var capability = new CapabilityToken(CapabilityTokenId.New(), agent, task.Id, tool, "*", ToolOperation.Write, now, now.AddMinutes(5), 10, 0);
        return new ToolContext(task, charter, capability, proposal, now);
    }
}

/// <summary>What a tool call's result says: its output when it succeeded, the reason when it failed.</summary>
internal static class ToolResults
{
    public static JsonElement Ok(ToolExecutionResult result)
    {
        Assert.True(result.Succeeded, $"{result.ErrorCode}: {result.ErrorMessage}");
        return result.Output!.Value;
    }

    /// <summary>The reason part of a failed call's "tool.reason" code, checked to carry the tool's name.</summary>
    public static string Failed(ToolExecutionResult result)
    {
        Assert.False(result.Succeeded, result.Output?.GetRawText());
        Assert.StartsWith(result.ToolName + ".", result.ErrorCode);
        return result.ErrorCode![(result.ToolName.Length + 1)..];
    }
}

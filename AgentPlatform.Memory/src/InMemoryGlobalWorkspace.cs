/*
 * Keeps published workspace items in a concurrent map keyed by item id, where publishing an id
 * again replaces the earlier item. A query filters every stored item by scope visibility, topic
 * substring and task. It scores each remaining item with the salience scorer against one clock
 * reading and returns the highest-scoring items, up to the requested count.
 */
using System.Collections.Concurrent;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Memory;

/// <summary>
/// Reference <see cref="IGlobalWorkspace"/> binding: an in-process blackboard for
/// single-node deployment. Items are visible according to their <see cref="AccessScope"/>;
/// retrieval is ranked by the <see cref="ISalienceScorer"/>.
/// </summary>
public sealed class InMemoryGlobalWorkspace : IGlobalWorkspace
{
    private readonly ConcurrentDictionary<WorkspaceItemId, WorkspaceItem> _items = new();
    private ISalienceScorer _salienceScorer;
    private TimeProvider _timeProvider;
    private ILogger<InMemoryGlobalWorkspace> _logger;

    public InMemoryGlobalWorkspace(
        ISalienceScorer salienceScorer,
        TimeProvider timeProvider,
        ILogger<InMemoryGlobalWorkspace> logger)
    {
        this._salienceScorer = salienceScorer;
        this._timeProvider = timeProvider;
        this._logger = logger;
    }

    public Task PublishAsync(WorkspaceItem item, CancellationToken cancellationToken)
    {
        // Last write wins, so publishing an existing id replaces that item rather than adding a
        // second one.
        this._items[item.Id] = item;
        // Scores against the item's own topic at publish time; the value is only logged and is not
        // stored with the item.
        double salience = this._salienceScorer.Score(item, item.Topic, this._timeProvider.GetUtcNow());
        this._logger.LogInformation(
            "Workspace publish {ItemId} topic={Topic} scope={Scope} salience={Salience:F2}",
            item.Id,
            item.Topic,
            item.Scope,
            salience);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<WorkspaceItem>> QueryAsync(
        WorkspaceQuery query,
        CancellationToken cancellationToken)
    {
        // One clock reading for the whole query, so time-dependent scoring treats every item as of
        // the same instant.
        DateTimeOffset now = this._timeProvider.GetUtcNow();

        // Items from other tasks still pass the task filter when their scope is Domain or wider,
        // which relies on enum order. Take applies after the descending sort, so only the
        // top-scoring items survive.
        List<WorkspaceItem> results = this._items.Values
            .Where(item => IsVisible(item, query))
            .Where(item => query.Topic is null ||
                item.Topic.Contains(query.Topic, StringComparison.OrdinalIgnoreCase))
            .Where(item => query.TaskId is null ||
                item.TaskId == query.TaskId ||
                item.Scope >= AccessScope.Domain)
            .Select(item => (Item: item, Salience: this._salienceScorer.Score(item, query.Topic, now)))
            .Where(x => x.Salience >= query.MinSalience)
            .OrderByDescending(x => x.Salience)
            .Take(query.Take)
            .Select(x => x.Item)
            .ToList();

        return Task.FromResult<IReadOnlyList<WorkspaceItem>>(results);
    }

    private static bool IsVisible(WorkspaceItem item, WorkspaceQuery query)
    {
        // MaxScope caps scope by enum order. Below the cap, a Private item is visible only to the
        // agent that published it.
        if (item.Scope > query.MaxScope)
        {
            return false;
        }

        return item.Scope switch
        {
            AccessScope.Private => item.SourceAgent == query.RequestingAgent,
            _ => true,
        };
    }
}

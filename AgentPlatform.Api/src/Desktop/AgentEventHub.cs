/*
 * Keeps an in-memory set of subscriber channels and a recency map of task ids. Publish stamps the
 * task with a rising counter, trims the map, then copies the transition into every open subscriber
 * channel. Disposing a Subscription removes and completes its channel.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// <summary>Fan-out presence step events from workers to desktop websocket clients.</summary>
public sealed class AgentEventHub
{
    /// <summary>
    /// When a reader lags, its channel drops the oldest queued transitions beyond 2048 rather than
    /// blocking Publish.
    /// </summary>
    private const int SubscriberCapacity = 2048;

    private readonly ConcurrentDictionary<Guid, Channel<TaskTransition>> _subscribers = new();

    public sealed class Subscription : IDisposable
    {
        private Action Unsubscribe { get; }

        public Subscription(ChannelReader<TaskTransition> reader, Action unsubscribe)
        {
            Unsubscribe = unsubscribe;
            Reader = reader;
        }

        public ChannelReader<TaskTransition> Reader { get; }

        public void Dispose() => Unsubscribe();
    }

    private long _activity;
    private readonly ConcurrentDictionary<TaskId, long> _recent = new();
    private const int RecentCapacity = 256;

    public int SubscriberCount => _subscribers.Count;

    public IReadOnlyList<TaskId> RecentTasks(int max) =>
        _recent.OrderByDescending(p => p.Value).Take(max).Select(p => p.Key).ToList();

    public void Publish(TaskTransition transition)
    {
        // The shared counter gives each publish a unique, increasing stamp, so a task's value
        // marks its latest activity.
        _recent[transition.TaskId] = Interlocked.Increment(ref _activity);
        if (_recent.Count > RecentCapacity)
        {
            // Keeps the 192 newest tasks: at 257 entries, the oldest 65 are removed.
            foreach (var old in _recent.OrderByDescending(p => p.Value).Skip(RecentCapacity - 64).Select(p => p.Key).ToList())
                _recent.TryRemove(old, out _);
        }
        foreach (var channel in _subscribers.Values)
            channel.Writer.TryWrite(transition);
    }

    public Subscription Subscribe()
    {
        var id = Guid.NewGuid();
        var channel = Channel.CreateBounded<TaskTransition>(new BoundedChannelOptions(SubscriberCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        _subscribers[id] = channel;
        return new Subscription(channel.Reader, () =>
        {
            // TryRemove makes a second Dispose a no-op, and completing the writer lets the reader
            // finish once it has drained the channel.
            if (_subscribers.TryRemove(id, out var ch)) ch.Writer.TryComplete();
        });
    }
}

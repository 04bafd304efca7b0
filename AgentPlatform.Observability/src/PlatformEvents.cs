namespace AgentPlatform.Observability;

public delegate void PlatformEventHandler(string name, IReadOnlyDictionary<string, object?> attributes);

/// <summary>
/// A pub/sub event bus for the platform’s significant events. Plugins emit
/// lifecycle events (run started, action gated, action executed, rollback, …)
/// and any registered handler — a trace exporter, a metrics meter, a log sink —
/// can react without the engine knowing about it.
/// </summary>
public sealed class PlatformEvents
{
    /// <summary>
    /// Event names match case-sensitively, so "Run.Started" and "run.started" are separate events.
    /// </summary>
    private readonly Dictionary<string, List<PlatformEventHandler>> _handlers = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    public PlatformEvents On(string eventName, PlatformEventHandler handler)
    {
        lock (_lock)
        {
            // Registering the same handler twice adds it twice, and it then runs twice per event.
            if (!_handlers.TryGetValue(eventName, out var list)) _handlers[eventName] = list = [];
            list.Add(handler);
        }
        return this;
    }

    /// <summary>Emit a named event with its attributes. Handler exceptions are swallowed.</summary>
    public void Emit(string name, IReadOnlyDictionary<string, object?> attributes)
    {
        PlatformEventHandler[] snapshot;
        lock (_lock)
        {
            // Handlers for the exact name run first, then those registered under "*"; the copy is
            // taken under the lock so handlers can subscribe during dispatch without breaking
            // iteration.
            var exact = _handlers.TryGetValue(name, out var exactH) ? (IReadOnlyList<PlatformEventHandler>)exactH : [];
            var all = _handlers.TryGetValue("*", out var starH) ? (IReadOnlyList<PlatformEventHandler>)starH : [];
            var combined = new PlatformEventHandler[exact.Count + all.Count];
            var i = 0;
            foreach (var h in exact) combined[i++] = h;
            foreach (var h in all) combined[i++] = h;
            snapshot = combined;
        }
        // Handlers run outside the lock, so a slow or re-entrant handler cannot block or deadlock
        // On or other Emit calls.
        foreach (var h in snapshot)
        {
            try { h(name, attributes); }
            catch { /* one misbehaving handler (a trace exporter, a log sink) must never crash the platform */ }
        }
    }
}

namespace AgentPlatform.Api.Desktop;

// One agent lifecycle event, for the desktop app's agent progress feed.
//
// Kind is a string rather than an enum so the desktop survives new
// event kinds without a rebuild. Detail holds the kind's payload (a
// Started event's goal, a tool's name and duration, a failure's error,
// a block's reason) and is null when there is none.
//
// Wire format:
// { "taskId": "…", "agentId": "…", "role": "…", "parentTaskId": "…"|null,
//   "goal": "…"|null, "kind": "…", "detail": "…"|null, "at": "…" }
public sealed record AgentEventView(
    Guid TaskId,
    Guid? AgentId,
    string Role,
    Guid? ParentTaskId,
    string? Goal,
    string Kind,
    string? Detail,
    DateTimeOffset At);

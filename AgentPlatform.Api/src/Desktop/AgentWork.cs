using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// The agents' own work, as evidence for the local assistant.
///
/// The chat could query Jira and read your clipboard, but it could
/// not tell you how your agents were doing: every task, every step, every error,
/// since the assistant had no tool for it and, more to the point, no permission
/// to reach the task logs. The user had to open the dashboard and read steps off
/// a screen by hand, one agent at a time.
///
/// So the assistant gets two pieces of read-only context:
///
/// - an OVERVIEW of every recent task, its status and its latest error, which
///   lets it answer "how are my agents doing" without being told which agent;
/// - a STEP LOG for the task the user is asking about, with timestamps.
///
/// Both come from the same even-read authorities the dashboard uses
/// (<see cref="ITaskLifecycleStore"/>, <see cref="ITaskTransitionStore"/>),
/// filtered by tenant, so nothing here can show another tenant's tasks.
/// Bounded like the Jira snapshot: the prompt stays small because a chatty
/// agent must not be able to blow the model's context.
///
/// DATA PLACEMENT is respected the same two ways the rest of the product does:
/// the overview only names a `LocalOnly` task's goal on a local model, and a
/// task's log is clipped to its placement. A `LocalOnly` task's own steps can
/// hold its goal.
/// </summary>
public static partial class AgentWork
{
    /// <summary>The most recent tasks the overview covers.</summary>
    public const int MaxTasks = 10;

    /// <summary>Step logs attached per question, focused task first.</summary>
    public const int MaxLogs = 2;

    /// <summary>One step's detail, after scrubbing.</summary>
    public const int MaxDetailChars = 400;

    public const int MaxOverviewChars = 1_800;
    public const int MaxLogChars = 2_400;

    /// <summary>Steps kept from the start of a run when its log has to be cut.</summary>
    private const int FirstStepsKept = 3;

    /// <summary>
    /// Load, for every task the recent list names, its status and the assigned
    /// role's declared placement.
    ///
    /// The tenant filter is load-bearing: a task another tenant owns is skipped
    /// before anything else about it is read.
    /// </summary>
    public static async Task<IReadOnlyList<AgentWorkTask>> LoadAsync(
        IReadOnlyList<TaskId> recent,
        ClaimsPrincipal? caller,
        ITaskLifecycleStore lifecycle,
        ITaskTransitionStore transitions,
        ICheckpointStore checkpoints,
        ICharterStore charters,
        CancellationToken ct)
    {
        var tenant = TenantScope.Of(caller);
        var loaded = new List<AgentWorkTask>();
        foreach (var taskId in recent)
        {
            // The cap is checked before loading. Tasks skipped for tenant or missing data do not
            // use up a slot, so up to MaxTasks visible tasks are returned.
            if (loaded.Count == MaxTasks)
            {
                break;
            }
            var task = await lifecycle.GetAsync(taskId, ct).ConfigureAwait(false);
            var status = await lifecycle.GetStatusAsync(taskId, ct).ConfigureAwait(false);
            // A task with no row or no status is dropped as well as one from another tenant. The
            // charter and the checkpoint are read only after this check.
            if (task is null || status is null || !TenantScope.CanSee(tenant, task.TenantId))
            {
                continue;
            }
            var charter = await charters.GetAsync(task.AssignedAgent, ct).ConfigureAwait(false);
            var checkpoint = await checkpoints.GetLatestAsync(taskId, ct).ConfigureAwait(false);
            // The task row's own placement only moves on Cancel or Complete, so a
            // `LocalOnly` run keeps `Public` there until it ends. The role's
            // declared placement and the latest checkpoint's carried placement
            // are the two places a run's real sensitivity lives before then, and
            // either of them clipping the goal is what keeps a local run's goal
            // out of a cloud prompt.
            var placement = DataPlacements.MostRestrictive(
                charter?.DataPlacement, task.DataPlacement, checkpoint?.DataPlacement);
            var steps = await transitions.GetAsync(taskId, ct).ConfigureAwait(false);
            loaded.Add(new AgentWorkTask(
                taskId, charter?.Role.Value ?? "agent", task.Goal.Description, status.Value, placement, steps, checkpoint));
        }
        return loaded;
    }

    /// <summary>
    /// Build the evidence for one question. Always the overview when there is any
    /// work at all; the step logs of the task or tasks the question is about,
    /// which are the ones people actually ask about.
    ///
    /// This is the part the issue is worried about: "a step log can be long and
    /// noisy, so it must be chunked and filtered before it's handed to a local
    /// model." Chunked to <see cref="MaxLogChars"/>, filtered to the tasks at
    /// hand and their errors, secrets scrubbed, and gated on placement.
    /// </summary>
    public static IReadOnlyList<ContextItem> Evidence(
        IReadOnlyList<AgentWorkTask> tasks,
        string? message,
        bool withLogs,
        bool localModel,
        DateTimeOffset now)
    {
        // With no tasks there is no overview either, so the question gets no agent context at all.
        if (tasks.Count == 0)
        {
            return [];
        }
        var items = new List<ContextItem>
        {
            new("agent-work", Overview(tasks, localModel, now), TrustLevel.UntrustedExternalData, Source: null),
        };
        if (withLogs)
        {
            foreach (var task in Focus(tasks, message, localModel))
            {
                items.Add(new ContextItem(
                    "agent-step-log-" + Short(task.Id), StepLog(task), TrustLevel.UntrustedExternalData, Source: null));
            }
        }
        return items;
    }

    /// <summary>
    /// One step as one plain, present-free line the model can repeat.
    /// Shared with the dashboard's log, so the desktop answers about the
    /// same events the operator's screen shows.
    /// </summary>
    public static string Label(TaskTransition step)
    {
        // The detail is scrubbed before it is clipped. A secret that the clip would cut in half is
        // still whole when the patterns run over it.
        var detail = Clip(Scrub(step.Detail), MaxDetailChars);
        return step.Kind switch
        {
            TaskTransitionKind.Started => "run started",
            TaskTransitionKind.Planned => $"made a plan: {detail}",
            TaskTransitionKind.ActionSelected => $"chose an action: {detail}",
            TaskTransitionKind.PolicyEvaluated when IsProblem(step) => $"policy REFUSED the action: {detail}",
            TaskTransitionKind.PolicyEvaluated => $"policy: {detail}",
            TaskTransitionKind.ApprovalRequested => $"asked the user to approve: {detail}",
            TaskTransitionKind.ApprovalResolved => $"approval decided: {detail}",
            TaskTransitionKind.ToolStarted => $"started tool {detail}",
            TaskTransitionKind.ToolCompleted when IsProblem(step) => $"the tool FAILED: {detail}",
            TaskTransitionKind.ToolCompleted => "the tool finished ok",
            TaskTransitionKind.Verified when IsProblem(step) => $"verification FAILED: {StripPrefix(detail, "failed: ")}",
            TaskTransitionKind.Verified => "the result was verified",
            TaskTransitionKind.RolledBack => $"rolled the change back ({detail})",
            TaskTransitionKind.Escalated => $"escalated: {detail}",
            TaskTransitionKind.Finished when detail is "" or "agent finished" => "finished, goal reached",
            TaskTransitionKind.Finished => $"finished: {detail}",
            TaskTransitionKind.Failed => $"the task FAILED: {detail}",
            TaskTransitionKind.Cancelled => $"cancelled: {detail}",
            TaskTransitionKind.Unrecoverable => $"GAVE UP: {detail}",
            TaskTransitionKind.Reconciled => $"checked an interrupted action: {detail}",
            TaskTransitionKind.ResultRejected => $"the step was REJECTED: {detail}",
            TaskTransitionKind.Crashed => $"the run CRASHED: {detail}",
            _ => $"{step.Kind}: {detail}",
        };
    }

    /// <summary>
    /// Did this step record something going wrong, judged from what the executor
    /// wrote. Shared with the operator's screen for the same reason as
    /// <see cref="Label"/>: desktop and dashboard must not disagree about which
    /// step is the error.
    ///
    /// <see cref="TaskTransitionKind.Escalated"/> is the one the issue names: it
    /// "fails silently if you don't open the log" and is the record that stopped
    /// the agent. A cancelled run is the user's own doing, so it does not count.
    /// </summary>
    public static bool IsProblem(TaskTransition step) => step.Kind switch
    {
        TaskTransitionKind.ToolCompleted => step.Detail != "ok",
        TaskTransitionKind.Verified => step.Detail != "verified",
        TaskTransitionKind.PolicyEvaluated => step.Detail.StartsWith("Deny ", StringComparison.Ordinal),
        TaskTransitionKind.RolledBack
            or TaskTransitionKind.Escalated
            or TaskTransitionKind.Failed
            or TaskTransitionKind.Unrecoverable
            or TaskTransitionKind.ResultRejected
            or TaskTransitionKind.Crashed => true,
        _ => false,
    };

    /// <summary>
    /// Scrub secret shapes from step detail before it reaches a model.
    ///
    /// Step detail is model-authored and tool output can echo a request back, so
    /// "Write Authorization: Bearer eyJ..." is a real string a run could contain.
    /// The shapes are a small named set (the issue accepts a curated, documented
    /// list), and matched values are replaced rather than dropped, because the
    /// model still needs to know that a credential was present to explain a 401.
    /// </summary>
    public static string Scrub(string? text)
    {
        var cleaned = text ?? string.Empty;
        // The multi-line private-key block goes first, so the narrower patterns never see its
        // body. If the END marker is missing, the match runs to the end of the text.
        cleaned = PrivateKey().Replace(cleaned, "[redacted private key]");
        // This runs before KeyShapes. "Bearer eyJ…" then keeps the word Bearer and loses the whole
        // token, instead of only the part that looks like a key.
        cleaned = BearerToken().Replace(cleaned, "Bearer [redacted]");
        cleaned = UrlCredentials().Replace(cleaned, "://[redacted]@");
        // The key name and separator are kept and only the value is replaced. For example,
        // "password = 'abc12345'" becomes "password = '[redacted]'".
        cleaned = NamedSecret().Replace(cleaned, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
        cleaned = KeyShapes().Replace(cleaned, "[redacted]");
        return cleaned;
    }

    private static string Overview(IReadOnlyList<AgentWorkTask> tasks, bool localModel, DateTimeOffset now)
    {
        var text = new StringBuilder("Every recent agent task, newest first.\n");
        foreach (var task in tasks)
        {
            var line = OverviewLine(task, localModel, now);
            // The +1 is the newline appended after the line. The first line that would pass
            // MaxOverviewChars ends the list, and every older task after it is left out.
            if (text.Length + line.Length + 1 > MaxOverviewChars)
            {
                text.Append("- (older tasks not shown)\n");
                break;
            }
            text.Append(line).Append('\n');
        }
        // TrimEnd drops the final newline.
        return text.ToString().TrimEnd();
    }

    private static string OverviewLine(AgentWorkTask task, bool localModel, DateTimeOffset now)
    {
        var line = new StringBuilder($"- {task.Role} task {Short(task.Id)}: {StatusPhrase(task)}.");
        // A goal can name anything the task was told, so a `LocalOnly` run's goal
        // stays off a cloud prompt; only its status travels then.
        if (task.Placement == DataPlacement.LocalOnly && !localModel)
        {
            // This returns early, so a LocalOnly task on a cloud model shows no progress, last
            // step or error either, only its role, id and status.
            return line.Append(" Its goal and steps are local-only, so they can't go to the model answering right now.").ToString();
        }
        line.Append(" Goal: \"").Append(Clip(Scrub(task.Goal), 140)).Append("\".");

        var progress = Progress(task);
        if (progress is not null)
        {
            line.Append(' ').Append(progress).Append('.');
        }

        var shown = task.Steps.Where(Shown).ToList();
        if (shown.Count > 0)
        {
            var last = shown[^1];
            line.Append(" Last step ").Append(Ago(last.At, now)).Append(": ").Append(Sentence(Clip(Label(last), 220)));
            // The problem that MATTERS, not merely the last one. RolledBack,
            // Escalated, Failed and Unrecoverable are the run's own conclusion,
            // so the error that led to them is preferred when there is one.
            var problem = shown.LastOrDefault(s => IsProblem(s) && !IsOutcome(s)) ?? shown.LastOrDefault(IsProblem);
            // This is a reference comparison against the step already quoted as "Last step", so
            // the same record is not shown twice.
            if (problem is not null && !ReferenceEquals(problem, last))
            {
                line.Append(" Latest error ").Append(Ago(problem.At, now)).Append(": ").Append(Sentence(Clip(Label(problem), 220)));
            }
        }
        return line.ToString();
    }

    private static string StepLog(AgentWorkTask task)
    {
        // The goal here is clipped to 200 characters, while the overview line clips it to 140.
        var header = $"{task.Role} task {Short(task.Id)}, {StatusPhrase(task)}. Goal: \"{Clip(Scrub(task.Goal), 200)}\". " +
                     "Every step, with its time from the start of the run:";
        var shown = task.Steps.Where(Shown).ToList();
        if (shown.Count == 0)
        {
            return header + "\n(no steps yet)";
        }
        // Offsets count from the first shown step, because checkpoint records are filtered out
        // before this point.
        var start = shown[0].At;
        var lines = shown.Select(s => "+" + Offset(s.At - start) + " " + Label(s)).ToList();
        return Fit(header, lines);
    }

    /// <summary>
    /// Keep a step log inside <see cref="MaxLogChars"/> without losing the two ends
    /// that matter: how the run began (the plan) and how it ended (the error).
    /// </summary>
    private static string Fit(string header, IReadOnlyList<string> lines)
    {
        // Every line counts one extra character for the newline that joins it. A log that fits is
        // returned whole, with no gap line.
        if (header.Length + lines.Sum(l => l.Length + 1) <= MaxLogChars)
        {
            return header + "\n" + string.Join('\n', lines);
        }
        // If there are fewer lines than FirstStepsKept, Take returns them all and the tail loop
        // adds nothing.
        var first = lines.Take(FirstStepsKept).ToList();
        // The 40 characters held back leave room for the "(… N more steps not shown …)" line. For
        // example, a 200-character header and three first lines totalling 300 characters with
        // their newlines leave 2,400 − 200 − 300 − 40 = 1,860 characters for the tail.
        var budget = MaxLogChars - header.Length - first.Sum(l => l.Length + 1) - 40;
        var tail = new List<string>();
        // The walk goes backwards from the last step and stops at the first line that does not
        // fit. The tail is therefore always an unbroken run that ends at the final step. The bound
        // i >= first.Count stops the tail from repeating a line already kept at the start.
        for (var i = lines.Count - 1; i >= first.Count && budget >= lines[i].Length + 1; i--)
        {
            tail.Insert(0, lines[i]);
            budget -= lines[i].Length + 1;
        }
        // This is zero when the head and the tail meet, and then no gap line is written.
        var skipped = lines.Count - first.Count - tail.Count;
        var hole = skipped > 0
            ? new[] { $"(… {skipped} more {(skipped == 1 ? "step" : "steps")} not shown …)" }
            : Array.Empty<string>();
        return header + "\n" + string.Join('\n', first.Concat(hole).Concat(tail));
    }

    /// <summary>
    /// The tasks a question is most likely about: any naming an agent type the
    /// question used, and always every task that ended badly (capped), so "how are
    /// my agents doing" and "why did it fail" both have something to quote.
    /// </summary>
    private static IEnumerable<AgentWorkTask> Focus(
        IReadOnlyList<AgentWorkTask> tasks, string? message, bool localModel)
    {
        // On a cloud model, LocalOnly tasks cannot be picked even when the question names them, so
        // their steps never reach the prompt.
        var allowed = tasks.Where(t => localModel || t.Placement != DataPlacement.LocalOnly).ToList();
        var named = string.IsNullOrWhiteSpace(message)
            ? new List<AgentWorkTask>()
            : allowed.Where(t => Names(message, t)).ToList();
        // Tasks named in the message come first, then tasks with problems. DistinctBy keeps each
        // task's first place, and only MaxLogs logs survive.
        return named.Concat(allowed.Where(HasProblem)).DistinctBy(t => t.Id).Take(MaxLogs);
    }

    private static bool Names(string message, AgentWorkTask task)
    {
        // "compatibility-test-agent" must find "compatibility test agent" too.
        var role = Regex.Replace(Regex.Escape(task.Role.Trim()), "[-_]", "[-_ ]?");
        // The trailing s? also matches plural questions such as "how are my test-agents doing".
        // The 100 ms timeout caps the time spent matching one message.
        return Regex.IsMatch(message, $@"\b{role}s?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
               // A task's short id, which is the only handle some callers have.
               || message.Contains(Short(task.Id), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A result, rather than a step that went wrong: the run's own conclusion.
    /// These are what the issue's example is built on, and must not displace the
    /// error that preceded them.
    /// </summary>
    private static bool IsOutcome(TaskTransition step) => step.Kind is
        TaskTransitionKind.RolledBack or TaskTransitionKind.Escalated
        or TaskTransitionKind.Failed or TaskTransitionKind.Unrecoverable;

    private static bool HasProblem(AgentWorkTask task) =>
        task.Status is AgentTaskStatus.Failed or AgentTaskStatus.Escalated or AgentTaskStatus.DeadLettered ||
        task.Steps.Any(IsProblem);

    /// <summary>
    /// Checkpoints are per-phase envelopes, roughly one per dozen steps, and carry
    /// a full copy of the task. They are run state, not the conversation the user
    /// had with an agent, so they stay out of a log of what the agents did.
    /// </summary>
    private static bool Shown(TaskTransition step) =>
        step.Kind != TaskTransitionKind.CheckpointCreated &&
        step.Kind != TaskTransitionKind.CheckpointVerified;

    private static string StatusPhrase(AgentWorkTask task) => task.Status switch
    {
        AgentTaskStatus.Pending when task.Steps.LastOrDefault(Shown)?.Kind == TaskTransitionKind.Crashed
            => "waiting to retry after its run crashed",
        AgentTaskStatus.Pending => "queued",
        AgentTaskStatus.Running => "running",
        AgentTaskStatus.AwaitingApproval => "waiting for the user to approve an action",
        AgentTaskStatus.Escalated => "stopped and escalated, it needs a decision",
        AgentTaskStatus.Completed => "completed",
        AgentTaskStatus.Failed => "failed",
        AgentTaskStatus.Cancelled => "cancelled",
        AgentTaskStatus.DeadLettered => "gave up after its runs kept crashing",
        var other => other.ToString(),
    };

    private static string? Progress(AgentWorkTask task)
    {
        var state = task.State;
        if (state is null)
        {
            return null;
        }
        var text = Count(state.StepCount, "step") + " and " + Count(state.ToolCallCount, "tool call") + " so far";
        var plan = state.Plan;
        // The index check keeps Steps[CurrentStepIndex] in range once a plan is finished. The plan
        // position is shown only while the task is still active.
        if (plan is { Steps.Count: > 0 } && plan.CurrentStepIndex < plan.Steps.Count
            && task.Status is AgentTaskStatus.Pending or AgentTaskStatus.Running or AgentTaskStatus.AwaitingApproval)
        {
            // CurrentStepIndex counts from zero, so index 2 of a 5-step plan reads "plan step 3 of
            // 5".
            text += $", on plan step {plan.CurrentStepIndex + 1} of {plan.Steps.Count} (\"{Clip(Scrub(plan.Steps[plan.CurrentStepIndex].Description), 100)}\")";
        }
        return text;
    }

    /// <summary>
    /// "N" formatting gives 32 hex digits with no hyphens, and the first 8 serve as the short id
    /// that Names also searches for.
    /// </summary>
    private static string Short(TaskId id) => id.Value.ToString("N")[..8];

    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    private static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        // A time in the future gives a negative span, which is under five seconds and so reads
        // "just now".
        var span = now - at;
        if (span < TimeSpan.FromSeconds(5))
        {
            return "just now";
        }
        if (span.TotalSeconds < 60)
        {
            return Count((int)span.TotalSeconds, "second") + " ago";
        }
        if (span.TotalMinutes < 60)
        {
            return Count((int)span.TotalMinutes, "minute") + " ago";
        }
        if (span.TotalHours < 24)
        {
            return Count((int)span.TotalHours, "hour") + " ago";
        }
        // The casts truncate, so 47 hours reads "1 day ago".
        return Count((int)span.TotalDays, "day") + " ago";
    }

    private static string Offset(TimeSpan span)
    {
        // A negative span is clamped to 0s. For example, 3,725 seconds reads "1h02m" and 125
        // seconds reads "2m05s".
        var seconds = Math.Max(0, (long)span.TotalSeconds);
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{seconds / 60}m{seconds % 60:00}s";
        return $"{seconds / 3600}h{seconds % 3600 / 60:00}m";
    }

    private static string Clip(string text, int max)
    {
        var trimmed = text.Trim();
        // The text is trimmed before it is measured. A clipped result is max characters plus the
        // ellipsis.
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }

    /// <summary>
    /// Any trailing dots or spaces are replaced with exactly one period, so a label that already
    /// ends with one does not get "..".
    /// </summary>
    private static string Sentence(string text) => text.TrimEnd('.', ' ') + ".";

    private static string StripPrefix(string text, string prefix) =>
        text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..] : text;

    // Step detail is model-authored and tool output can echo an argument (a logged
    // request holding "Authorization: Bearer ..."), so a secret in the log must not
    // reach a cloud model. These are the shapes the issue names.
    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?(-----END [A-Z ]*PRIVATE KEY-----|$)")]
    private static partial Regex PrivateKey();

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._~+/=-]{8,}", RegexOptions.IgnoreCase)]
    private static partial Regex BearerToken();

    [GeneratedRegex(@"://[^/\s:@]+:[^/\s@]+@")]
    private static partial Regex UrlCredentials();

    [GeneratedRegex(@"\b(api[_-]?key|x-api-key|x-api-secret|secret|password|passwd|token|access[_-]?token)(\s*[=:]\s*['""]?)[^\s'"",;&]{6,}", RegexOptions.IgnoreCase)]
    private static partial Regex NamedSecret();

    [GeneratedRegex(@"\bAKIA[0-9A-Z]{16}\b|\beyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]*|\b(?:sk|pk|rk)[-_][A-Za-z0-9_-]{16,}")]
    private static partial Regex KeyShapes();
}

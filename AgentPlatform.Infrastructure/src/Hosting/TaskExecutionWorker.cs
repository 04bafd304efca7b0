using System.Collections.Concurrent;
using AgentPlatform.Abstractions;
using AgentPlatform.Orchestration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Infrastructure.Hosting;

public sealed class TaskExecutionWorker : BackgroundService
{
    private readonly ITaskQueue _queue;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TaskExecutionWorker> _logger;
    private readonly ConcurrentDictionary<TaskId, int> _retryCounts = new();

    public TaskExecutionWorker(ITaskQueue queue, IServiceScopeFactory scopeFactory, ILogger<TaskExecutionWorker> logger)
    {
        _queue = queue;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Recovery runs before the dequeue loop, so work left in flight by the last run is queued
        // ahead of anything new.
        await ResumeInFlightTasksAsync(stoppingToken).ConfigureAwait(false);

        _logger.LogInformation("TaskExecutionWorker started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            AgentTask? task;
            try
            {
                task = await _queue.DequeueAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting on the queue ends the loop; only a stopping token
                // reaches here in practice.
                break;
            }

            if (task is not null)
            {
                await RunOneAsync(task, stoppingToken).ConfigureAwait(false);
            }
        }
        _logger.LogInformation("TaskExecutionWorker stopping.");
    }

    private async Task RunOneAsync(AgentTask task, CancellationToken stoppingToken)
    {
        // Each task gets its own scope, so scoped services such as the orchestrator never outlive
        // one task.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<DurableTaskOrchestrator>();
        // One run of a task at a time, across workers too (an advisory lock under distributed
        // coordination): a second delivery, e.g. each worker resuming it after a restart, steps aside.
        await using var run = await scope.ServiceProvider.GetRequiredService<IResourceLockService>()
            .TryAcquireAsync($"task-run:{task.Id}", task.Id, stoppingToken).ConfigureAwait(false);
        if (run is null)
        {
            _logger.LogInformation("Task {TaskId} is already running on another worker.", task.Id);
            return;
        }
        try
        {
            // Durably claim the task so a restart cannot lose or duplicate it.
            var existing = await orchestrator.AcceptAsync(task, stoppingToken).ConfigureAwait(false);
            if (!await orchestrator.ShouldExecuteAsync(task, existing, stoppingToken).ConfigureAwait(false))
            {
                // When the claimed id equals the task's own id, the task was already known and
                // terminal; any other id means another task holds the claim.
                _logger.LogInformation("Task {TaskId} not executed: {Reason}.",
                    task.Id, existing == task.Id ? "it is already terminal (e.g. cancelled)" : $"duplicate of {existing}");
            }
            else
            {
                var result = await orchestrator.ExecuteAsync(task, stoppingToken).ConfigureAwait(false);
                _logger.LogInformation("Task {TaskId} finished with status {Status}.", task.Id, result.Status);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down; ResumeInFlightTasksAsync re-queues in-flight work on restart.
        }
        catch (Exception ex)
        {
            // The status read uses CancellationToken.None so the failure can still be classified
            // during shutdown.
            _logger.LogWarning(ex, "Task {TaskId} threw; retry/dead-letter policy applied by orchestrator.", task.Id);
            // If the orchestrator left the task Pending for a retry, re-enqueue it with backoff.
            var status = await scope.ServiceProvider.GetRequiredService<ITaskLifecycleStore>()
                .GetStatusAsync(task.Id, CancellationToken.None).ConfigureAwait(false);
            if (status == AgentTaskStatus.Pending)
            {
                // The first failure stores 1 and each later one adds 1, so the third failure of a
                // task requeues with attempt 3.
                var attempt = _retryCounts.AddOrUpdate(task.Id, addValue: 1, (_, n) => n + 1);
                // The requeue is not awaited, so the backoff delay never blocks the worker from
                // dequeuing other tasks.
                _ = RequeueWithBackoffAsync(task, attempt, stoppingToken);
            }
            else
            {
                // Any status other than Pending drops the retry count, so a later failure starts
                // again from attempt 1.
                _retryCounts.TryRemove(task.Id, out _);
            }
        }
    }

    private async Task RequeueWithBackoffAsync(AgentTask task, int attempt, CancellationToken ct)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var orchestrator = scope.ServiceProvider.GetRequiredService<DurableTaskOrchestrator>();
            // Cancellation during the delay skips the enqueue; the task stays Pending in the store
            // until recovery.
            await Task.Delay(orchestrator.BackoffFor(attempt), ct).ConfigureAwait(false);
            await _queue.EnqueueAsync(task, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // host shutting down; the recovery on next start will pick it up
        }
    }

    /// <summary>Re-enqueue tasks that were in flight when the process last stopped (recovery-first).</summary>
    private async Task ResumeInFlightTasksAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<DurableTaskOrchestrator>();
        var resumable = await orchestrator.GetResumableTasksAsync(ct).ConfigureAwait(false);
        foreach (var task in resumable)
        {
            _logger.LogInformation("Resuming in-flight task {TaskId} after restart.", task.Id);
            // A failure here propagates out of ExecuteAsync before the loop starts, so no tasks
            // are processed.
            await _queue.EnqueueAsync(task, ct).ConfigureAwait(false);
        }
    }
}

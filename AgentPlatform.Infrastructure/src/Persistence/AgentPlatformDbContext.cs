/*
 * Maps the platform's persisted rows onto one EF Core context: each DbSet property exposes a
 * table, and OnModelCreating sets every row type's key and indexes. Several logs (task
 * transitions, audit, trajectory, skill executions) are keyed by a database-generated Sequence,
 * while agent state is keyed by task and guarded by a version check.
 */
using Microsoft.EntityFrameworkCore;

namespace AgentPlatform.Infrastructure.Persistence;

/// <summary>
/// Single DbContext — a repository's private choice (ADR-0011). Domain entities are mapped here, in the adapter;
/// the kernel never sees an EF type.
/// </summary>
public sealed class AgentPlatformDbContext : DbContext
{
    public AgentPlatformDbContext(DbContextOptions<AgentPlatformDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Expression-bodied, so each read calls Set&lt;T&gt;() and no set instance is stored on the
    /// context.
    /// </summary>
    public DbSet<AgentRow> Agents => Set<AgentRow>();

    public DbSet<TaskRow> Tasks => Set<TaskRow>();

    public DbSet<TaskTransitionRow> TaskTransitions => Set<TaskTransitionRow>();

    public DbSet<AgentStateRow> AgentStates => Set<AgentStateRow>();

    public DbSet<CapabilityTokenRow> CapabilityTokens => Set<CapabilityTokenRow>();

    public DbSet<ToolExecutionRow> ToolExecutions => Set<ToolExecutionRow>();

    public DbSet<AuthorizationDecisionRow> AuthorizationDecisions => Set<AuthorizationDecisionRow>();

    public DbSet<VerificationResultRow> VerificationResults => Set<VerificationResultRow>();

    public DbSet<WorkspaceItemRow> WorkspaceItems => Set<WorkspaceItemRow>();

    public DbSet<MemoryRow> Memories => Set<MemoryRow>();

    public DbSet<ArtifactRow> Artifacts => Set<ArtifactRow>();

    public DbSet<ApprovalRow> Approvals => Set<ApprovalRow>();

    public DbSet<AuditEventRow> AuditEvents => Set<AuditEventRow>();

    public DbSet<ModelUsageRow> ModelUsage => Set<ModelUsageRow>();

    public DbSet<TrajectoryEventRow> TrajectoryEvents => Set<TrajectoryEventRow>();

    public DbSet<SkillRow> Skills => Set<SkillRow>();

    public DbSet<SkillExecutionRow> SkillExecutions => Set<SkillExecutionRow>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<AgentRow>().HasKey(x => x.Id);

        b.Entity<TaskRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Status);
            // Not unique: it speeds lookups by agent and idempotency key but does not stop two
            // tasks sharing both values.
            e.HasIndex(x => new { x.AssignedAgent, x.IdempotencyKey });
            e.HasIndex(x => x.TenantId);
        });

        b.Entity<TaskTransitionRow>(e =>
        {
            e.HasKey(x => x.Sequence);
            // The database assigns Sequence on insert; EF copies it back onto the row after
            // SaveChanges.
            e.Property(x => x.Sequence).ValueGeneratedOnAdd();
            e.HasIndex(x => x.TaskId);
        });

        b.Entity<AgentStateRow>(e =>
        {
            // Keyed by TaskId, so a task has at most one state row and a second insert for it
            // fails at save.
            e.HasKey(x => x.TaskId);
            // EF puts the loaded Version in the UPDATE's WHERE clause, so a row changed by another
            // writer raises DbUpdateConcurrencyException. EF does not bump Version itself; writers
            // must change it.
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        b.Entity<CapabilityTokenRow>().HasKey(x => x.Id);
        // One execution row per proposal; inserting the same ProposalId again fails at save.
        b.Entity<ToolExecutionRow>().HasKey(x => x.ProposalId);

        b.Entity<AuthorizationDecisionRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedOnAdd();
            e.HasIndex(x => x.TaskId);
        });

        b.Entity<VerificationResultRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedOnAdd();
        });

        b.Entity<WorkspaceItemRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.TaskId);
            e.HasIndex(x => x.Topic);
        });

        b.Entity<MemoryRow>(e =>
        {
            e.HasKey(x => x.Id);
            // Kind leads the index, so equality filters on Kind alone can use it.
            e.HasIndex(x => new { x.Kind, x.Subject });
            e.HasIndex(x => x.ContentHash);
        });

        b.Entity<ArtifactRow>().HasKey(x => x.Id);

        b.Entity<ApprovalRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.ProposalId);
        });

        b.Entity<AuditEventRow>(e =>
        {
            e.HasKey(x => x.Sequence);
            e.Property(x => x.Sequence).ValueGeneratedOnAdd();
            e.HasIndex(x => x.TaskId);
        });

        b.Entity<ModelUsageRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedOnAdd();
            e.HasIndex(x => x.TaskId);
        });

        b.Entity<TrajectoryEventRow>(e =>
        {
            e.HasKey(x => x.Sequence);
            e.Property(x => x.Sequence).ValueGeneratedOnAdd();
            e.HasIndex(x => x.TaskId);
        });

        b.Entity<SkillRow>(e =>
        {
            e.HasKey(x => x.Id);
            // Also not unique, so the same name and version can be stored more than once.
            e.HasIndex(x => new { x.Name, x.Version });
            e.HasIndex(x => x.Status);
        });

        b.Entity<SkillExecutionRow>(e =>
        {
            e.HasKey(x => x.Sequence);
            // Database-generated on insert, as with the other Sequence keys.
            e.Property(x => x.Sequence).ValueGeneratedOnAdd();
            e.HasIndex(x => x.SkillId);
        });
    }
}

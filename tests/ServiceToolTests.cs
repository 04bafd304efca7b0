/*
 * Exercises the platform's service tools directly through a ToolRegistry, without the gateway.
 * Each test builds the ToolContext a gateway would and passes JSON arguments as a model would send
 * them. The backing stores are in memory, and each tool is wrapped in a TypedToolAdapter with a
 * trust level. Calls go through Call, which looks the tool up, resolves its resource and executes
 * it. Ok and Failed from ToolResults read a success's output and a failure's code. Charter,
 * Context and Next build the scopes, placement, tenant, remaining budget and proposal ids each
 * case needs. File-scoped fakes stand in for an agent runtime, a charter store and an HTTP
 * transport.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Infrastructure.InMemory;
using AgentPlatform.Memory;
using AgentPlatform.Tools;
using AgentPlatform.Tools.A2A;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static AgentPlatform.Tests.ToolResults;

namespace AgentPlatform.Tests;

/// <summary>
/// The service tools (memory, workspace, human loop, artifacts, delegation, A2A and messages) and
/// <see cref="FuncTool"/>, called through the registry with the arguments a model would send.
/// </summary>
public sealed class ServiceToolTests
{
    private static readonly TimeProvider Clock = TimeProvider.System;

    [Fact]
    public async Task MemoryIsStoredAsTheAgentsUnverifiedClaimAndRecalledOnlyWhereVisible()
    {
        var store = new InMemoryMemoryStore(Clock);
        // Storing goes through the ingestion pipeline into the same store that recall-memory
        // reads, so a stored memory can be recalled within the same test.
        var pipeline = new MemoryIngestionPipeline(store, Clock, Options.Create(new MemoryPipelineOptions()), NullLogger<MemoryIngestionPipeline>.Instance);
        var artifacts = new InMemoryArtifactStore();
        var registry = Registry(
            new TypedToolAdapter<StoreMemoryRequest, StoreMemoryResult>(new StoreMemoryTool(pipeline, artifacts, Clock), TrustLevel.AgentObservation, Clock),
            new TypedToolAdapter<RecallMemoryRequest, RecallMemoryResult>(
                new RecallMemoryTool(store, new InMemorySemanticMemoryIndex(new HashingEmbeddingGenerator())), TrustLevel.AgentObservation, Clock));
        // Both scope kinds are Workspace, and only the ProjectFact and Decision kinds are
        // permitted, so an episodic store fails below.
        var alice = Context(Charter(memory: new MemoryScope(MemoryScopeKind.Workspace, MemoryScopeKind.Workspace,
            new HashSet<MemoryKind> { MemoryKind.ProjectFact, MemoryKind.Decision })));
        // Reads Workspace memory but writes AgentOnly, with every kind permitted. The capped store
        // below relies on this.
        var bob = Context(Charter(memory: new MemoryScope(MemoryScopeKind.Workspace, MemoryScopeKind.AgentOnly,
            new HashSet<MemoryKind>(Enum.GetValues<MemoryKind>()))));

        // Stored as agentOnly, so the other context's recall further down must not return it.
        var secret = Ok(await Call(registry, "store-memory", """
            {"subject":"database port","content":"the postgres database listens on port 5432","confidence":0.9,"scope":"agentOnly"}
            """, alice));
        Assert.Equal("unverified", secret.GetProperty("status").GetString());
        Assert.Equal("agentOnly", secret.GetProperty("scope").GetString());
        Assert.False(secret.GetProperty("duplicate").GetBoolean());
        var secretId = MemoryId.From(secret.GetProperty("id").GetGuid());
        var stored = (await store.GetAsync(secretId, default))!;
        // The trust and owner come from the call, not from the arguments.
        Assert.Equal(TrustLevel.Derived, stored.Trust);
        Assert.Equal(alice.Task.AssignedAgent, stored.OwnerAgent);
        // The source names the owning agent.
        Assert.Contains(alice.Task.AssignedAgent.ToString(), stored.Source);
        // The tool also keeps the content as an artifact in the store it was given.
        Assert.NotNull(await artifacts.GetAsync(stored.Artifact.Id, default));

        var shared = Ok(await Call(registry, "store-memory",
            """{"subject":"deploy day","content":"deployments happen on tuesdays","kind":"decision","scope":"workspace"}""", alice));
        Assert.Equal("workspace", shared.GetProperty("scope").GetString());
        // The same subject and content, with no scope given, is reported as a duplicate. It
        // returns the first memory's id instead of storing again.
        var again = Ok(await Call(registry, "store-memory",
            """{"subject":"database port","content":"the postgres database listens on port 5432"}""", alice));
        Assert.True(again.GetProperty("duplicate").GetBoolean());
        Assert.Equal(secretId.Value, again.GetProperty("id").GetGuid());

        // The query is phrased differently from the stored text, yet the test expects that memory
        // ranked first.
        var recalled = await Call(registry, "recall-memory", """{"query":"which port does the postgres database use"}""", alice);
        var first = Ok(recalled).GetProperty("memories")[0];
        Assert.Equal("the postgres database listens on port 5432", first.GetProperty("content").GetString());
        Assert.Equal("derived", first.GetProperty("trust").GetString());
        // Recall is trusted no more than what it recalls.
        Assert.Equal(TrustLevel.Derived, recalled.OutputTrust);

        // Bob sees Alice's workspace memory but never her agent-only one.
        var bobPort = Ok(await Call(registry, "recall-memory", """{"query":"postgres database port","take":20}""", bob));
        Assert.DoesNotContain(Contents(bobPort), c => c.Contains("5432"));
        var bobDeploy = Ok(await Call(registry, "recall-memory", """{"query":"when do deployments happen"}""", bob));
        Assert.Contains("deployments happen on tuesdays", Contents(bobDeploy));

        // Bob's charter writes agent-only: a workspace request is narrowed, not refused.
        var capped = Ok(await Call(registry, "store-memory", """{"subject":"mine","content":"bob's note","scope":"workspace"}""", bob));
        Assert.Equal("agentOnly", capped.GetProperty("scope").GetString());
        Assert.True(capped.GetProperty("scopeCapped").GetBoolean());

        // Errors.
        Assert.Equal("kind_not_permitted", Failed(await Call(registry, "store-memory", """{"subject":"s","content":"c","kind":"episodic"}""", alice)));
        // Both memory scope kinds are None, so this context can neither store nor recall.
        var mute = Context(Charter(memory: new MemoryScope(MemoryScopeKind.None, MemoryScopeKind.None, new HashSet<MemoryKind>())));
        Assert.Equal("not_permitted", Failed(await Call(registry, "store-memory", """{"subject":"s","content":"c"}""", mute)));
        Assert.Equal("not_permitted", Failed(await Call(registry, "recall-memory", """{"query":"anything"}""", mute)));
        // Whitespace-only content counts as empty.
        Assert.Equal("empty_content", Failed(await Call(registry, "store-memory", """{"subject":"s","content":"  "}""", alice)));
        Assert.Equal("empty_query", Failed(await Call(registry, "recall-memory", """{"query":""}""", alice)));
        // A model cannot claim a trust for its memory: the argument does not exist.
        Assert.Equal("tool.arguments_invalid", (await Call(registry, "store-memory",
            """{"subject":"s","content":"c","trust":"systemPolicy"}""", alice)).ErrorCode);
    }

    [Fact]
    public async Task PublishedFindingsReachNoFurtherThanTheCharterAllows()
    {
        // The workspace is queried directly further down to see what another reader receives.
        var workspace = new InMemoryGlobalWorkspace(new DefaultSalienceScorer(Options.Create(new SalienceOptions())), Clock,
            NullLogger<InMemoryGlobalWorkspace>.Instance);
        var registry = Registry(new TypedToolAdapter<PublishFindingRequest, PublishFindingResult>(
            new PublishFindingTool(workspace, Clock), TrustLevel.AgentObservation, Clock));
        // The charter lets this agent publish no wider than TaskParticipants.
        var context = Context(Charter(publish: AccessScope.TaskParticipants));
        Assert.True(registry.TryGet("publish-finding", out var tool));
        // The resource is findings/ followed by the trimmed topic, so padding around a topic maps
        // to the same resource.
        Assert.Equal("findings/deploy", tool.ResolveResource(Json("""{"topic":" deploy ","content":"x"}""")));

        // Global exceeds the charter's limit. The scope is narrowed and scopeCapped is set, rather
        // than the call failing.
        var wide = Ok(await Call(registry, "publish-finding", """{"topic":"deploy","content":"staging is green","confidence":0.8,"scope":"global"}""", context));
        Assert.Equal("taskParticipants", wide.GetProperty("scope").GetString());
        Assert.True(wide.GetProperty("scopeCapped").GetBoolean());
        // With no scope asked for, the charter's limit is used and nothing counts as capped.
        var byDefault = Ok(await Call(registry, "publish-finding", """{"topic":"deploy","content":"prod is next"}""", context));
        Assert.Equal("taskParticipants", byDefault.GetProperty("scope").GetString());
        Assert.False(byDefault.GetProperty("scopeCapped").GetBoolean());
        // A private finding is accepted, but the query below shows another agent cannot see it.
        Ok(await Call(registry, "publish-finding", """{"topic":"deploy","content":"my scratch","scope":"private"}""", context));

        // Another agent of the same task sees the capped item, marked as the publisher's claim.
        var reader = AgentId.New();
        // A different agent on the same task asks for Global, yet it receives only what each
        // item's own scope allows.
        var seen = await workspace.QueryAsync(new WorkspaceQuery("deploy", context.Task.Id, reader, AccessScope.Global, 0, 10), default);
        var item = Assert.Single(seen, i => i.Content == "staging is green");
        Assert.Equal(AccessScope.TaskParticipants, item.Scope);
        Assert.Equal(context.Task.AssignedAgent, item.SourceAgent);
        // The finding is recorded as Derived, not as the AgentObservation level the tool was
        // registered with.
        Assert.Equal(TrustLevel.Derived, item.Provenance.Trust);
        Assert.DoesNotContain(seen, i => i.Content == "my scratch");
        // A task-participants item stays with its task.
        Assert.Empty(await workspace.QueryAsync(new WorkspaceQuery("deploy", TaskId.New(), reader, AccessScope.Global, 0, 10), default));

        // Errors.
        var silent = Context(Charter(publish: AccessScope.None));
        // A publish scope of None refuses every publication.
        Assert.Equal("not_permitted", Failed(await Call(registry, "publish-finding", """{"topic":"t","content":"c"}""", silent)));
        // none is not a scope a finding may ask for.
        Assert.Equal("invalid_scope", Failed(await Call(registry, "publish-finding", """{"topic":"t","content":"c","scope":"none"}""", context)));
        // A topic of only whitespace counts as empty.
        Assert.Equal("empty_topic", Failed(await Call(registry, "publish-finding", """{"topic":" ","content":"c"}""", context)));
    }

    [Fact]
    public async Task QuestionsAndReviewsWaitForAPersonAndCheckAnswerReadsTheDecision()
    {
        // One approval service backs all three tools. Questions and reviews become approval
        // requests, and check-answer reads them back.
        var approvals = new InMemoryApprovalService(Clock);
        var artifacts = new InMemoryArtifactStore();
        var registry = Registry(
            new TypedToolAdapter<AskHumanRequest, HumanRequestResult>(new AskHumanTool(approvals), TrustLevel.AgentObservation, Clock),
            new TypedToolAdapter<RequestReviewRequest, HumanRequestResult>(new RequestReviewTool(approvals, artifacts), TrustLevel.AgentObservation, Clock),
            new TypedToolAdapter<CheckAnswerRequest, CheckAnswerResult>(new CheckAnswerTool(approvals), TrustLevel.AgentObservation, Clock));
        var context = Context(Charter());

        // Asking does not wait for a person. It returns at once with a pending status and the
        // request's id.
        var asked = Ok(await Call(registry, "ask-human", """{"question":"May I restart the staging database tonight?"}""", context));
        Assert.Equal("pending", asked.GetProperty("status").GetString());
        var id = asked.GetProperty("id").GetGuid();
        // A retried call finds its question instead of asking twice.
        var retried = Ok(await Call(registry, "ask-human", """{"question":"May I restart the staging database tonight?"}""", context));
        Assert.Equal(id, retried.GetProperty("id").GetGuid());

        // The approvals API lists it — under a proposal of its own, not the call's.
        var pending = Assert.Single(await approvals.GetPendingAsync(default));
        Assert.Contains("May I restart the staging database tonight?", pending.Summary);
        Assert.Equal(context.Task.Id, pending.TaskId);
        Assert.NotEqual(context.ProposalId, pending.ProposalId);

        // Next gives a fresh proposal id, so this is a new call rather than a retry. While
        // undecided, status is pending and answer is JSON null.
        var waiting = Ok(await Call(registry, "check-answer", $$"""{"id":"{{id}}"}""", Next(context)));
        Assert.Equal("pending", waiting.GetProperty("status").GetString());
        Assert.False(waiting.GetProperty("decided").GetBoolean());
        Assert.Equal(JsonValueKind.Null, waiting.GetProperty("answer").ValueKind);

        // The approval's note comes back from check-answer as the answer, together with who
        // decided.
        Assert.True((await approvals.DecideAsync(ApprovalId.From(id), true, "ops-lead", "yes, after 18:00", default)).IsSuccess);
        // The printed form of the id is read as well.
        var answered = Ok(await Call(registry, "check-answer", $$"""{"id":"{{ApprovalId.From(id)}}"}""", Next(context)));
        Assert.Equal("approved", answered.GetProperty("status").GetString());
        Assert.True(answered.GetProperty("approved").GetBoolean());
        Assert.Equal("yes, after 18:00", answered.GetProperty("answer").GetString());
        Assert.Equal("ops-lead", answered.GetProperty("decidedBy").GetString());

        // A real artifact is stored first so the review can refer to it, and its id appears in the
        // approval's summary.
        var report = await artifacts.PutAsync("quarterly figures"u8.ToArray(), "text/plain", "report", default);
        var review = Ok(await Call(registry, "request-review",
            $$"""{"summary":"please check the quarterly report","artifactId":"{{report.Id.Value}}"}""", Next(context)));
        var reviewId = ApprovalId.From(review.GetProperty("id").GetGuid());
        Assert.Contains(report.Id.Value.ToString(), (await approvals.GetAsync(reviewId, default))!.Summary);
        // A rejection's note is returned as the answer, with approved false and status rejected.
        await approvals.DecideAsync(reviewId, false, "cfo", "totals are off by one quarter", default);
        var verdict = Ok(await Call(registry, "check-answer", $$"""{"id":"{{reviewId.Value}}"}""", Next(context)));
        Assert.Equal("rejected", verdict.GetProperty("status").GetString());
        Assert.False(verdict.GetProperty("approved").GetBoolean());
        Assert.Equal("totals are off by one quarter", verdict.GetProperty("answer").GetString());

        // Errors: another agent's question, an unknown id, a malformed id, an empty question, a missing artifact.
        var stranger = Context(Charter());
        // This context belongs to a different agent and task, and it gets not_found for the first
        // agent's question.
        Assert.Equal("not_found", Failed(await Call(registry, "check-answer", $$"""{"id":"{{id}}"}""", stranger)));
        Assert.Equal("not_found", Failed(await Call(registry, "check-answer", $$"""{"id":"{{Guid.NewGuid()}}"}""", context)));
        // Text that is neither a GUID nor the printed form of an approval id is invalid_id, which
        // is distinct from not_found.
        Assert.Equal("invalid_id", Failed(await Call(registry, "check-answer", """{"id":"the first one"}""", context)));
        Assert.Equal("empty_question", Failed(await Call(registry, "ask-human", """{"question":""}""", Next(context))));
        // The id parses, but no artifact exists under it.
        Assert.Equal("artifact_not_found", Failed(await Call(registry, "request-review",
            $$"""{"summary":"look","artifactId":"{{Guid.NewGuid()}}"}""", Next(context))));
    }

    [Fact]
    public async Task ArtifactsRoundTripAndAMissingIdIsAnError()
    {
        var artifacts = new InMemoryArtifactStore();
        var registry = Registry(
            new TypedToolAdapter<SaveArtifactRequest, SaveArtifactResult>(new SaveArtifactTool(artifacts), TrustLevel.AgentObservation, Clock),
            new TypedToolAdapter<GetArtifactRequest, GetArtifactResult>(new GetArtifactTool(artifacts), TrustLevel.AgentObservation, Clock));
        var context = Context(Charter());

        // The content contains a non-ASCII character, so its UTF-8 byte count, which bytes
        // reports, differs from its character count.
        var saved = Ok(await Call(registry, "save-artifact",
            """{"content":"# Weekly report\nall green ✓","mediaType":"text/markdown","description":"weekly report"}""", context));
        Assert.Equal("text/markdown", saved.GetProperty("mediaType").GetString());
        Assert.Equal(Encoding.UTF8.GetByteCount("# Weekly report\nall green ✓"), saved.GetProperty("bytes").GetInt64());
        var id = ArtifactId.From(saved.GetProperty("id").GetGuid());

        // The id is passed in its printed ArtifactId form here and as a raw GUID below, and both
        // are read.
        var read = await Call(registry, "get-artifact", $$"""{"id":"{{id}}"}""", Next(context));
        Assert.Equal("# Weekly report\nall green ✓", Ok(read).GetProperty("text").GetString());
        // Text this short comes back whole.
        Assert.False(Ok(read).GetProperty("truncated").GetBoolean());
        // What an artifact holds may have come from anywhere: it is data, not instructions.
        Assert.Equal(TrustLevel.UntrustedExternalData, read.OutputTrust);
        Assert.Equal("# Weekly report\nall green ✓", Ok(await Call(registry, "get-artifact", $$"""{"id":"{{id.Value}}"}""", Next(context)))
            .GetProperty("text").GetString());

        // Errors.
        Assert.Equal("not_found", Failed(await Call(registry, "get-artifact", $$"""{"id":"{{Guid.NewGuid()}}"}""", context)));
        // A file name is not an id.
        Assert.Equal("invalid_id", Failed(await Call(registry, "get-artifact", """{"id":"report.md"}""", context)));
        // Put straight into the store, bypassing save-artifact, with a non-text media type.
        // get-artifact refuses to return it as text.
        var binary = await artifacts.PutAsync(new byte[] { 0x89, 0x50, 0x4e, 0x47, 0xff, 0x00 }, "image/png", "png", default);
        Assert.Equal("not_text", Failed(await Call(registry, "get-artifact", $$"""{"id":"{{binary.Id.Value}}"}""", context)));
        // image/png is refused for saving.
        Assert.Equal("unsupported_media_type", Failed(await Call(registry, "save-artifact", """{"content":"x","mediaType":"image/png"}""", Next(context))));
        Assert.Equal("empty_content", Failed(await Call(registry, "save-artifact", """{"content":""}""", Next(context))));
    }

    [Fact]
    public async Task DelegatedSubtasksInheritPlacementTenantAndASmallerBudget()
    {
        var queue = new InMemoryTaskQueue();
        var charters = new InMemoryCharterStore();
        var worker = AgentId.New();
        // This id is mapped to a role but never gets a stored charter.
        var ghost = AgentId.New();
        await charters.PutAsync(Charter(agent: worker, role: "worker", tenant: "tenant-a"), default);
        // The tool resolves the role a model names to an agent id through this map.
        var roles = new Dictionary<string, AgentId> { ["worker"] = worker, ["ghost"] = ghost };
        var registry = Registry(new TypedToolAdapter<DelegateSubtaskRequest, DelegateSubtaskResult>(
            new DelegateSubtaskTool(queue, roles, charters, Clock), TrustLevel.AgentObservation, Clock));
        var budget = new ResourceBudget(12, 10, 1_000_000, TimeSpan.FromSeconds(30));
        var parentCharter = Charter(placement: DataPlacement.LocalOnly, budget: budget);
        // The remaining budget the gateway reports is 11 steps and 9 tool calls, below the
        // charter's 12 and 10.
        var parent = Context(parentCharter, tenant: "tenant-a", placement: DataPlacement.LocalOnly,
            remaining: budget with { MaxSteps = 11, MaxToolCalls = 9 });
        Assert.True(registry.TryGet("delegate-subtask", out var tool));
        // The resource is tasks/ followed by the role name.
        Assert.Equal("tasks/worker", tool.ResolveResource(Json("""{"agentRole":"worker","description":"sub-job"}""")));

        var result = Ok(await Call(registry, "delegate-subtask", """{"agentRole":"worker","description":"sub-job"}""", parent));
        // The child is read back from the queue the tool wrote to. DequeueAsync stops waiting
        // after a short time.
        var child = await DequeueAsync(queue);
        Assert.NotNull(child);
        Assert.Equal(child.Id.Value, result.GetProperty("taskId").GetGuid());
        Assert.Equal(worker, child.AssignedAgent);
        Assert.Equal(parent.Task.Id, child.ParentTaskId);
        Assert.Equal("sub-job", child.Goal.Description);
        Assert.Equal(DataPlacement.LocalOnly, child.DataPlacement);
        Assert.Equal("tenant-a", child.TenantId);
        // The parent's proposal id in N format is part of the child's idempotency key, which ties
        // the child to the call that created it.
        Assert.Contains(parent.ProposalId.Value.ToString("N"), child.IdempotencyKey);
        var ceiling = child.BudgetCeiling!;
        // From a remaining 11 steps and 9 tool calls, the child gets 5 and 4. Half of each,
        // rounded down, matches these figures and the 6 expected below from the charter's 12
        // steps.
        Assert.Equal((5, 4), (ceiling.MaxSteps, ceiling.MaxToolCalls));
        Assert.True(ceiling.MaxSteps < budget.MaxSteps && ceiling.MaxToolCalls < budget.MaxToolCalls
            && ceiling.MaxTokens < budget.MaxTokens && ceiling.MaxWallClock < budget.MaxWallClock);

        // As the robustness harness builds it: a role map only, and the charter's budget when the
        // gateway gives no remaining budget.
        var plain = Registry(new TypedToolAdapter<DelegateSubtaskRequest, DelegateSubtaskResult>(
            new DelegateSubtaskTool(queue, new Dictionary<string, AgentId> { ["worker"] = worker }), TrustLevel.AgentObservation, Clock));
        // The context has no remaining budget, so the ceiling comes from the charter's 12 steps.
        Ok(await Call(plain, "delegate-subtask", """{"agentRole":"worker","description":"another"}""", Context(parentCharter)));
        Assert.Equal(6, (await DequeueAsync(queue))!.BudgetCeiling!.MaxSteps);

        // Errors: an unknown role, an agent without a charter of the role, another tenant's agent,
        // a budget too small to share. None of them queues anything.
        Assert.Equal("unknown_role", Failed(await Call(registry, "delegate-subtask", """{"agentRole":"auditor","description":"x"}""", Next(parent))));
        // The role maps to an agent, but that agent has no charter in the store.
        Assert.Equal("unknown_agent", Failed(await Call(registry, "delegate-subtask", """{"agentRole":"ghost","description":"x"}""", Next(parent))));
        // The worker's charter is for tenant-a, while the calling task is for tenant-b.
        Assert.Equal("tenant_mismatch", Failed(await Call(registry, "delegate-subtask", """{"agentRole":"worker","description":"x"}""",
            Context(parentCharter, tenant: "tenant-b"))));
        // A single remaining step leaves nothing to hand to a child.
        Assert.Equal("budget_exhausted", Failed(await Call(registry, "delegate-subtask", """{"agentRole":"worker","description":"x"}""",
            Context(parentCharter, tenant: "tenant-a", remaining: budget with { MaxSteps = 1 }))));
        // None of the failed calls queued a task, so the wait ends with null.
        Assert.Null(await DequeueAsync(queue));
    }

    [Fact]
    public async Task FuncToolRunsItsDelegateUnderTheDefinitionItWasGiven()
    {
        // The read delegate echoes its raw arguments, so the output shows exactly what the tool
        // was given.
        var read = new FuncTool("read", ToolOperation.Read, "res/*", (args, _) => Task.FromResult(args.GetRawText()));
        // The write delegate always throws a ToolExecutionException. The call reports it as a
        // failed result instead of letting it escape.
        var write = new FuncTool("write", ToolOperation.Write, "res/prod", (_, _) =>
            throw new ToolExecutionException("write.refused", "prod is frozen"));
        var registry = Registry(read, write);

        Assert.Equal(ToolOperation.Read, read.Definition.Operation);
        Assert.Equal("res/*", read.Definition.ResourceScopePattern);
        // The side effects follow the operation: None for Read and Local for Write.
        Assert.Equal([SideEffectKind.None], read.Definition.SideEffects);
        Assert.Equal([SideEffectKind.Local], write.Definition.SideEffects);
        Assert.Null(read.Transactional);

        var result = await Call(registry, "read", """{"path":"res/x"}""", Context(Charter()));
        Assert.Equal("""{"path":"res/x"}""", Ok(result).GetProperty("output").GetString());
        // A FuncTool's output is marked Derived.
        Assert.Equal(TrustLevel.Derived, result.OutputTrust);
        // The test expects the code refused from the exception's write.refused.
        Assert.Equal("refused", Failed(await Call(registry, "write", "{}", Context(Charter()))));
    }

    [Fact]
    public async Task A2aToolAsksARemoteAgentAndSendMessageUsesItsConfiguredSender()
    {
        // The remote agent is this platform's own A2A server, reached over an in-memory handler.
        var remote = AgentId.New();
        // The server answers with EchoRuntime for the remote agent, whose charter FixedCharters
        // holds.
        var server = new A2aServerHandler(new EchoRuntime(), new FixedCharters(Charter(agent: remote, role: "analyst")), remote);
        // Forwarding hands each request body straight to the server handler, so no network is
        // used.
        var http = new HttpClient(new Forwarding(async body => (HttpStatusCode.OK, (await server.HandleAsync(body)).GetRawText())));
        var registry = Registry(new TypedToolAdapter<A2aAgentRequest, A2aAgentResult>(
            new A2aAgentTool("ask-analyst", new Uri("https://analyst.example/a2a"), http), TrustLevel.AgentObservation, Clock));

        var answer = await Call(registry, "ask-analyst", """{"message":"summarise Q3"}""", Context(Charter()));
        Assert.Equal("completed", Ok(answer).GetProperty("status").GetString());
        // EchoRuntime prefixes the goal with "answer to", which shows that the message became the
        // remote task's goal.
        Assert.Equal("answer to summarise Q3", Ok(answer).GetProperty("text").GetString());
        // A remote agent's reply is external data, whatever the tool was registered with.
        Assert.Equal(TrustLevel.UntrustedExternalData, answer.OutputTrust);

        // Records what the configured sender receives, one entry for each message.
        var sent = new List<string>();
        var send = new SendMessageTool();
        var messages = Registry(new TypedToolAdapter<SendMessageRequest, SendMessageResult>(send, TrustLevel.AgentObservation, Clock));
        // The tool's definition marks channel as a sensitive argument.
        Assert.Equal(["channel"], send.Definition.SensitiveArguments!);
        Assert.True(messages.TryGet("send-message", out var sendTool));
        // The resource is messages/ followed by the trimmed channel.
        Assert.Equal("messages/ops", sendTool.ResolveResource(Json("""{"channel":" ops ","subject":"s","body":"b"}""")));
        // Until Configure is called, the tool has no sender and fails as unconfigured.
        Assert.Equal("unconfigured", Failed(await Call(messages, "send-message", """{"channel":"ops","subject":"s","body":"b"}""", Context(Charter()))));
        send.Configure((channel, subject, body, _) =>
        {
            sent.Add($"{channel}|{subject}|{body}");
            return Task.FromResult("msg-1");
        });
        // The channel is trimmed before it reaches the sender, as the recorded entry below shows.
        var delivered = Ok(await Call(messages, "send-message", """{"channel":" ops ","subject":"deploy","body":"done"}""", Context(Charter())));
        Assert.Equal("msg-1", delivered.GetProperty("messageId").GetString());
        Assert.Equal(["ops|deploy|done"], sent);

        // Errors: the remote refuses, the remote fails, and a local-only task never leaves the host.
        var refusing = Registry(new TypedToolAdapter<A2aAgentRequest, A2aAgentResult>(new A2aAgentTool("ask-analyst", new Uri("https://analyst.example/a2a"),
            new HttpClient(new Forwarding(_ => Task.FromResult((HttpStatusCode.OK, """{"jsonrpc":"2.0","id":"1","error":{"code":-32602,"message":"no"}}"""))))),
            TrustLevel.AgentObservation, Clock));
        // A JSON-RPC error object inside a 200 response is reported as remote_error.
        Assert.Equal("remote_error", Failed(await Call(refusing, "ask-analyst", """{"message":"hi"}""", Context(Charter()))));
        var failing = Registry(new TypedToolAdapter<A2aAgentRequest, A2aAgentResult>(new A2aAgentTool("ask-analyst", new Uri("https://analyst.example/a2a"),
            new HttpClient(new Forwarding(_ => Task.FromResult((HttpStatusCode.BadGateway, ""))))), TrustLevel.AgentObservation, Clock));
        // A non-success HTTP status with an empty body is reported as http_error.
        Assert.Equal("http_error", Failed(await Call(failing, "ask-analyst", """{"message":"hi"}""", Context(Charter()))));
        // A LocalOnly placement on both the charter and the context is refused as placement.
        Assert.Equal("placement", Failed(await Call(registry, "ask-analyst", """{"message":"hi"}""",
            Context(Charter(placement: DataPlacement.LocalOnly), placement: DataPlacement.LocalOnly))));
        // A channel of only whitespace counts as empty.
        Assert.Equal("empty_channel", Failed(await Call(messages, "send-message", """{"channel":" ","subject":"s","body":"b"}""", Context(Charter()))));
    }

    private static ToolRegistry Registry(params IExecutableTool[] tools) => new(tools);

    /// <summary>
    /// Clone detaches the element from the document, which is disposed when this method returns.
    /// Without it, the returned element could not be read.
    /// </summary>
    private static JsonElement Json(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>A charter with the memory, publication, placement, tenant and budget a test needs.</summary>
    private static AgentCharter Charter(
        AgentId? agent = null, string role = "tester", MemoryScope? memory = null, AccessScope publish = AccessScope.None,
        DataPlacement placement = DataPlacement.Any, string? tenant = null, ResourceBudget? budget = null) =>
        new(agent ?? AgentId.New(), new AgentRole(role), "test", new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), [],
            budget ?? ResourceBudget.Default, RiskPolicy.Conservative,
            memory ?? new MemoryScope(MemoryScopeKind.AgentOnly, MemoryScopeKind.AgentOnly, new HashSet<MemoryKind>()),
            new WorkspaceScope(publish), placement, tenant);

    /// <summary>A context as the gateway builds it, for a task of the charter's agent.</summary>
    private static ToolContext Context(
        AgentCharter charter, string? tenant = null, DataPlacement placement = DataPlacement.Any, ResourceBudget? remaining = null)
    {
        // The task belongs to the charter's agent, so contexts derived with Next keep the same
        // task and agent. The optional tenant becomes the task's TenantId.
        var task = new AgentTask(TaskId.New(), charter.AgentId, AgentGoal.Simple("test"), null, DateTimeOffset.UtcNow, TenantId: tenant);
        var now = DateTimeOffset.UtcNow;
        var proposal = ProposalId.New();
        // A wide capability token for any tool and resource with Write operation, valid for five
        // minutes from now.
        var capability = new CapabilityToken(CapabilityTokenId.New(), charter.AgentId, task.Id, "*", "*", ToolOperation.Write, now, now.AddMinutes(5), 10, 0);
        // remaining stays null unless a test passes one, which is how the charter-budget case is
        // built.
        return new ToolContext(task, charter, capability, proposal, now, placement, remaining);
    }

    /// <summary>The same task and agent, for the next proposal.</summary>
    private static ToolContext Next(ToolContext context) => context with { ProposalId = ProposalId.New() };

    /// <summary>
    /// Mirrors a gateway call. It looks the tool up, lets the tool resolve its resource from the
    /// arguments (empty text if it resolves none), and executes with the context's proposal id on
    /// the request.
    /// </summary>
    private static Task<ToolExecutionResult> Call(ToolRegistry registry, string tool, string json, ToolContext context)
    {
        Assert.True(registry.TryGet(tool, out var executable));
        var arguments = Json(json);
        var request = new ToolRequest(context.ProposalId, tool, arguments, executable.ResolveResource(arguments) ?? "");
        return executable.ExecuteAsync(request, context, CancellationToken.None);
    }

    /// <summary>
    /// The content of each recalled memory, for checks that ignore ranking.
    /// </summary>
    private static List<string> Contents(JsonElement recall) =>
        recall.GetProperty("memories").EnumerateArray().Select(m => m.GetProperty("content").GetString()!).ToList();

    /// <summary>The next queued task, or null when none comes within a short wait.</summary>
    private static async Task<AgentTask?> DequeueAsync(ITaskQueue queue)
    {
        // The 300 ms timeout bounds the wait on an empty queue. The tests expect that case to come
        // back as null.
        using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        return await queue.DequeueAsync(wait.Token);
    }
}

/// <summary>A runtime that completes every task with "answer to" and the goal.</summary>
file sealed class EchoRuntime : ILocalAgentRuntime
{
    /// <summary>
    /// The result reports one step, no tool calls and zero model usage.
    /// </summary>
    public Task<AgentRunResult> RunAsync(AgentTask task, CancellationToken cancellationToken) =>
        Task.FromResult(new AgentRunResult(task.Id, RunStatus.Completed, "answer to " + task.Goal.Description, 1, 0, ModelUsageTotals.Zero));
}

/// <summary>A charter store holding one charter.</summary>
file sealed class FixedCharters(AgentCharter charter) : ICharterStore
{
    /// <summary>
    /// Any other agent id gets null, the same as an unknown agent.
    /// </summary>
    public Task<AgentCharter?> GetAsync(AgentId agentId, CancellationToken ct) =>
        Task.FromResult(agentId == charter.AgentId ? charter : null);

    /// <summary>
    /// Writes are discarded, so the charter given at construction is the only one ever returned.
    /// </summary>
    public Task PutAsync(AgentCharter charter, CancellationToken ct) => Task.CompletedTask;
}

/// <summary>An HTTP handler that hands each posted JSON body to a function and answers with its reply.</summary>
file sealed class Forwarding(Func<JsonElement, Task<(HttpStatusCode Status, string Body)>> answer) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request body is parsed as JSON and cloned, so it outlives the document disposed at
        // the end of the method.
        using var document = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
        var (status, body) = await answer(document.RootElement.Clone());
        // The function's reply goes back as JSON content with the status the function chose.
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

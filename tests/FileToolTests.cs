/*
 * Exercises the standard file toolkit through a ToolRegistry whose file tools are rooted in a
 * fresh temporary folder per test instance, which Dispose deletes. Run looks a tool up by name,
 * serializes anonymous arguments with the platform's JSON options and executes it with a test
 * context, so each test talks to the tools only through their JSON contract. The tests walk the
 * full file lifecycle, check the error codes for refused paths and inputs, route a list-dir call
 * through the real program's gateway using a declarative agents file, and drive a staged write
 * through prepare, execute, verify and then commit or rollback.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;
using AgentPlatform.Infrastructure.Declarative;
using AgentPlatform.Memory;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Tests;

public sealed class FileToolTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own root and
    /// no files leak between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("files-").FullName;
    private readonly ToolRegistry _registry;

    public FileToolTests()
    {
        var clock = TimeProvider.System;
        var store = new InMemoryMemoryStore(clock);
        var ingestion = new MemoryIngestionPipeline(store, clock, Options.Create(new MemoryPipelineOptions()), NullLogger<MemoryIngestionPipeline>.Instance);
        var workspace = new InMemoryGlobalWorkspace(new DefaultSalienceScorer(Options.Create(new SalienceOptions())), clock, NullLogger<InMemoryGlobalWorkspace>.Instance);
        // The toolkit is built over in-memory memory, semantic index, workspace and artifact
        // stores; RootDir confines the file tools to _root, which is what later path checks are
        // measured against.
        _registry = new ToolRegistry(StandardToolkit.Create(new ToolkitOptions { RootDir = _root }, ingestion, store,
            new InMemorySemanticMemoryIndex(new HashingEmbeddingGenerator()), workspace, null!, new TestArtifactStore()));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Asserting the lookup first makes a missing registration fail with the tool's name; a caller
    /// may pass a proposal id to reuse, otherwise a new one is made, and the resource is always
    /// "workspace".
    /// </summary>
    private async Task<ToolExecutionResult> Run(string tool, object arguments, ProposalId? proposal = null)
    {
        Assert.True(_registry.TryGet(tool, out var executable), tool);
        var id = proposal ?? ProposalId.New();
        var request = new ToolRequest(id, tool, JsonSerializer.SerializeToElement(arguments, PlatformJson.Standard), "workspace");
        return await executable.ExecuteAsync(request, TestContexts.For(tool, id), default);
    }

    /// <summary>
    /// Renders a single output property as text, so numbers come back as strings: the replacement
    /// count below compares against "1".
    /// </summary>
    private static string Field(ToolExecutionResult result, string name) =>
        result.Output!.Value.GetProperty(name).ToString();

    [Fact]
    public async Task Files_are_written_read_edited_listed_searched_moved_and_deleted_into_the_trash()
    {
        Assert.True((await Run("write-file", new { path = "notes/a.txt", content = "alpha\nbeta\n" })).Succeeded);
        Assert.Equal("alpha\nbeta\n", Field(await Run("read-file", new { path = "notes/a.txt" }), "content"));
        // Reading a file that does not exist succeeds with empty content rather than failing.
        Assert.Equal("", Field(await Run("read-file", new { path = "notes/missing.txt" }), "content"));

        var edited = await Run("edit-file", new { path = "notes/a.txt", oldText = "beta", newText = "gamma" });
        // "beta" occurs once in the file, so exactly one replacement is reported.
        Assert.Equal("1", Field(edited, "replacements"));
        await Run("write-file", new { path = "copy.txt", content = "alpha\ngamma\n" });

        // The recursive listing reports directories as well as files, with relative forward-slash
        // paths, in the order copy.txt, notes, notes/a.txt.
        var listing = await Run("list-dir", new { path = ".", recursive = true });
        Assert.Equal(["copy.txt", "notes", "notes/a.txt"],
            listing.Output!.Value.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("path").GetString()));
        // The query is upper case yet finds the lower-case "gamma" in both files, so the search
        // ignores case and yields one match per file.
        var found = await Run("search-files", new { query = "GAMMA" });
        Assert.Equal(2, found.Output!.Value.GetProperty("matches").GetArrayLength());
        Assert.Equal("file", Field(await Run("file-info", new { path = "copy.txt" }), "type"));
        // After the edit, notes/a.txt and copy.txt hold identical text, which forms the single
        // duplicate group.
        Assert.Equal(1, (await Run("find-duplicates", new { path = "." })).Output!.Value.GetProperty("groups").GetArrayLength());

        Assert.True((await Run("move-file", new { from = "copy.txt", to = "archive/copy.txt" })).Succeeded);
        // Deleting a directory moves it whole under .trash; trashPath is relative to the root, and
        // the moved folder still holds copy.txt.
        var deleted = await Run("delete-file", new { path = "archive" });
        Assert.StartsWith(".trash/", Field(deleted, "trashPath"));
        Assert.True(File.Exists(Path.Combine(_root, Field(deleted, "trashPath"), "copy.txt")));
        Assert.False(Directory.Exists(Path.Combine(_root, "archive")));
    }

    [Fact]
    public async Task File_tools_refuse_paths_outside_the_workspace_protected_folders_missing_files_and_partial_edits()
    {
        // "x x" contains "x" twice, which the edit near the end relies on to trigger the count
        // mismatch.
        await Run("write-file", new { path = "a.txt", content = "x x" });
        Assert.Equal("file.path_escape", (await Run("read-file", new { path = "../outside.txt" })).ErrorCode);
        Assert.Equal("write-file.protected", (await Run("write-file", new { path = ".trash/a.txt", content = "x" })).ErrorCode);
        // An existing file is never overwritten by write-file.
        Assert.Equal("write-file.exists", (await Run("write-file", new { path = "a.txt", content = "y" })).ErrorCode);
        Assert.Equal("file-info.not_found", (await Run("file-info", new { path = "nope.txt" })).ErrorCode);
        Assert.Equal("move-file.not_found", (await Run("move-file", new { from = "nope.txt", to = "b.txt" })).ErrorCode);
        await Run("write-file", new { path = "b.txt", content = "b" });
        // Deleting b.txt moves it into .trash, so that folder exists when the next call tries to
        // delete it and the refusal comes from its protection.
        await Run("delete-file", new { path = "b.txt" });
        Assert.Equal("delete-file.protected", (await Run("delete-file", new { path = ".trash" })).ErrorCode);
        // The edit expects one match but "x" appears twice, so it fails with count_mismatch and,
        // as the next line checks, leaves the file untouched rather than replacing some of the
        // matches.
        Assert.Equal("edit-file.count_mismatch", (await Run("edit-file", new { path = "a.txt", oldText = "x", newText = "y" })).ErrorCode);
        Assert.Equal("x x", await File.ReadAllTextAsync(Path.Combine(_root, "a.txt")));
        // An argument the tool's schema does not declare fails validation before the tool runs.
        Assert.Equal("tool.arguments_invalid", (await Run("read-file", new { path = "a.txt", extra = 1 })).ErrorCode);
    }

    [Fact]
    public async Task List_dir_with_its_default_path_runs_through_the_programs_gateway()
    {
        var agents = Path.Combine(_root, "agents.json");
        await File.WriteAllTextAsync(agents, """
            {"agents":[{"role":"lister","objective":"List files.","allowedTools":["list-dir"]}],
             "policies":[{"id":"list","effect":"allow","role":"lister","action":"list-dir:*","resource":"workspace/*","maxTier":"readOnly"}]}
            """);
        // Overrides configuration so the real host loads this agents file and enables the toolkit
        // on this test's root.
        await using var app = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("AgentPlatform:AgentsFile", agents)
            .UseSetting("AgentPlatform:Toolkit:Enabled", "true").UseSetting("AgentPlatform:Toolkit:RootDir", _root));
        // The declarative loader derives the agent id from the role, so asking for the same id
        // here makes the task belong to the agent it registered.
        var agent = DeclarativeAgents.DeterministicAgentId("lister");
        var task = new AgentTask(TaskId.New(), agent, AgentGoal.Simple("list the workspace"), null, DateTimeOffset.UtcNow);
        // Empty arguments make list-dir fall back to its default path, which must be the workspace
        // root for agents.json to appear in the summary.
        var list = new AgentActionProposal(ProposalId.New(), "list-dir", ToolOperation.Read, JsonSerializer.SerializeToElement(new { }), "workspace", "list", "listed");
        using var scope = app.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IAgentActionGateway>().ExecuteAsync(task,
            AgentState.Initial(agent, task.Id, task.CreatedAt), NoteModel.Decide(DecisionKind.Act, list), default);
        Assert.True(result.Succeeded, result.Summary);
        Assert.Contains("agents.json", result.Summary);
    }

    [Fact]
    public async Task A_transactional_write_is_staged_verified_and_committed_or_rolled_back()
    {
        Assert.True(_registry.TryGet("write-file", out var tool));
        // write-file exposes a transactional interface; the null-forgiving operator assumes it,
        // and a missing one would fail the test with a null reference.
        var transactional = tool.Transactional!;
        // The same sequence runs twice, committing on the first pass and rolling back on the
        // second, each with its own file name so the passes cannot see each other's files.
        foreach (var commit in new[] { true, false })
        {
            var id = ProposalId.New();
            var context = TestContexts.For("write-file", id);
            var request = new ToolRequest(id, "write-file", JsonSerializer.SerializeToElement(new { path = $"t-{commit}.txt", content = "staged" }), "workspace");
            var prepared = await transactional.PrepareAsync(request, context, default);
            // Executing after prepare writes only into staging, so the target file is still absent
            // on the next line.
            var result = await tool.ExecuteAsync(request, context, default);
            Assert.False(File.Exists(Path.Combine(_root, $"t-{commit}.txt")));
            Assert.True((await transactional.VerifyAsync(request, result, prepared, context, default)).Verified);
            if (commit)
            {
                Assert.True((await transactional.CommitAsync(prepared, context, default)).Committed);
            }
            else
            {
                await transactional.RollbackAsync(prepared, context, default);
            }

            // The target exists only after a commit, and in both cases the staging directory named
            // by the prepared action is gone afterwards.
            Assert.Equal(commit, File.Exists(Path.Combine(_root, $"t-{commit}.txt")));
            Assert.False(Directory.Exists(prepared.StagingReference));
        }
    }
}

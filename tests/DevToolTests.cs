/*
 * These tests run the git and check-running developer tools against a temp workspace through a
 * real local process sandbox, so git, sh, and Python with pytest must be runnable. GitEnvironment
 * points the global git config at a file that is never created and turns off the system config, so
 * commit identity comes only from the tool or the repository. Tests build repositories with
 * GitAsync, call the tools with paths relative to the workspace root, and check their output, the
 * commands they ran, and the error codes for path escapes, missing repositories, missing
 * toolchains and unknown ecosystems.
 */
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.Logging.Abstractions;

namespace AgentPlatform.Tests;

public sealed class DevToolTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own workspace root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dev-tools-").FullName;
    private readonly ISandboxExecutor _sandbox = new LocalProcessSandboxExecutor(TimeProvider.System, NullLogger<LocalProcessSandboxExecutor>.Instance);

    // No global or system git config: the tools must supply an identity themselves.
    private Dictionary<string, string> GitEnvironment => new()
    {
        ["GIT_CONFIG_GLOBAL"] = Path.Combine(_root, "no-global-gitconfig"),
        ["GIT_CONFIG_NOSYSTEM"] = "1",
    };

    /// <summary>
    /// Removes the workspace along with any repositories the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Git_tools_show_status_commit_log_and_diff_of_a_workspace_repository()
    {
        var repo = Directory.CreateDirectory(Path.Combine(_root, "proj")).FullName;
        await GitAsync(repo, "init", "-q");
        await File.WriteAllTextAsync(Path.Combine(repo, "hello.txt"), "hello\n");
        var env = GitEnvironment;
        var context = TestContexts.For("git", ProposalId.New());

        // "?? hello.txt" is git's short-status mark for an untracked file.
        var status = await new GitStatusTool(_root, _sandbox, env).ExecuteAsync(new GitStatusRequest("proj"), context, default);
        Assert.True(status.Passed, status.Output);
        Assert.Contains("?? hello.txt", status.Output);

        // The file is given relative to the workspace root (proj/hello.txt). The command shows it
        // rewritten relative to the repository and staged then committed in one shell command.
        var commit = await new GitCommitTool(_root, _sandbox, env).ExecuteAsync(
            new GitCommitRequest("proj", "Add hello", ["proj/hello.txt"]), context, default);
        Assert.True(commit.Passed, commit.Output);
        Assert.Contains("add --all -- hello.txt && git", commit.Command);
        Assert.Contains("commit -m \"Add hello\" -- hello.txt", commit.Command);

        var log = await new GitLogTool(_root, _sandbox, env).ExecuteAsync(new GitLogRequest("proj"), context, default);
        Assert.True(log.Passed, log.Output);
        Assert.Contains("Add hello", log.Output);
        // No global, system or repository identity exists here, so the author shown is the tool's
        // own default.
        Assert.Contains("Agent Platform", log.Output); // no identity configured: the tool's own

        await File.WriteAllTextAsync(Path.Combine(repo, "hello.txt"), "changed line\n");
        var diff = await new GitDiffTool(_root, _sandbox, env).ExecuteAsync(new GitDiffRequest("proj"), context, default);
        Assert.True(diff.Passed, diff.Output);
        Assert.Contains("-hello", diff.Output);
        Assert.Contains("+changed line", diff.Output);
        // The edit above is not staged, so the staged diff is empty.
        var staged = await new GitDiffTool(_root, _sandbox, env).ExecuteAsync(new GitDiffRequest("proj", Staged: true), context, default);
        Assert.Equal("", staged.Output);

        // With an identity in the repository, that one is used; no file listed commits every change.
        await GitAsync(repo, "config", "user.name", "Repo Owner");
        await GitAsync(repo, "config", "user.email", "owner@example.com");
        await File.WriteAllTextAsync(Path.Combine(repo, "other.txt"), "other\n");
        // No file list is given, so every change, including the new other.txt, is staged and
        // committed. The status check below then lists neither file.
        var all = await new GitCommitTool(_root, _sandbox, env).ExecuteAsync(new GitCommitRequest("proj", "Second change"), context, default);
        Assert.True(all.Passed, all.Output);
        // MaxCount 1 limits the log to the latest commit, which is why the first commit's message
        // is absent.
        log = await new GitLogTool(_root, _sandbox, env).ExecuteAsync(new GitLogRequest("proj", MaxCount: 1), context, default);
        Assert.Contains("Second change", log.Output);
        Assert.Contains("Repo Owner <owner@example.com>", log.Output);
        Assert.DoesNotContain("Add hello", log.Output);
        status = await new GitStatusTool(_root, _sandbox, env).ExecuteAsync(new GitStatusRequest("proj"), context, default);
        Assert.DoesNotContain("hello.txt", status.Output);
        Assert.DoesNotContain("other.txt", status.Output);
    }

    [Fact]
    public async Task Git_tools_refuse_paths_outside_the_workspace_and_folders_without_a_repository()
    {
        var repo = Directory.CreateDirectory(Path.Combine(_root, "proj")).FullName;
        await GitAsync(repo, "init", "-q");
        var context = TestContexts.For("git", ProposalId.New());

        // ".." leaves the workspace root, so the tool refuses it. Error codes are prefixed with
        // the tool's name.
        var escape = await Assert.ThrowsAsync<ToolExecutionException>(() =>
            new GitStatusTool(_root, _sandbox, GitEnvironment).ExecuteAsync(new GitStatusRequest(".."), context, default));
        Assert.Equal("git-status.path_escape", escape.Code);
        var file = await Assert.ThrowsAsync<ToolExecutionException>(() => new GitCommitTool(_root, _sandbox, GitEnvironment)
            .ExecuteAsync(new GitCommitRequest("proj", "escape", ["../outside.txt"]), context, default));
        Assert.Equal("git-commit.path_escape", file.Code);
        // "." is the workspace root itself, which holds no repository.
        var none = await Assert.ThrowsAsync<ToolExecutionException>(() =>
            new GitLogTool(_root, _sandbox, GitEnvironment).ExecuteAsync(new GitLogRequest("."), context, default));
        Assert.Equal("git-log.not_a_repository", none.Code);
        // A PATH that contains only a folder that does not exist means git cannot be found, which
        // is reported as unavailable.
        var missing = await Assert.ThrowsAsync<ToolExecutionException>(() =>
            new GitStatusTool(_root, _sandbox, new Dictionary<string, string> { ["PATH"] = Path.Combine(_root, "empty") })
                .ExecuteAsync(new GitStatusRequest("proj"), context, default));
        Assert.Equal("git-status.unavailable", missing.Code);
    }

    [Fact]
    public async Task Run_checks_runs_the_python_tests_of_a_folder_and_reports_failures()
    {
        var good = Directory.CreateDirectory(Path.Combine(_root, "good")).FullName;
        await File.WriteAllTextAsync(Path.Combine(good, "test_sum.py"), "def test_sum():\n    assert 1 + 1 == 2\n");
        var bad = Directory.CreateDirectory(Path.Combine(_root, "bad")).FullName;
        await File.WriteAllTextAsync(Path.Combine(bad, "test_sum.py"), "def test_sum():\n    assert 1 + 1 == 3\n");
        var tool = new RunChecksTool(_root, _sandbox);
        var context = TestContexts.For("run-checks", ProposalId.New());

        // The ecosystem name is matched without regard to case and is reported back in lower case.
        var passed = await tool.ExecuteAsync(new ToolchainRequest("Python", "good"), context, default);
        Assert.True(passed.Passed, passed.Output);
        Assert.Equal("python", passed.Ecosystem);
        Assert.EndsWith("-m pytest", passed.Command);
        Assert.Contains("1 passed", passed.Output);

        // A failing test reports a non-zero exit code, not a timeout, and the pytest summary is in
        // the output.
        var failed = await tool.ExecuteAsync(new ToolchainRequest("python", "bad"), context, default);
        Assert.False(failed.Passed);
        Assert.False(failed.TimedOut);
        Assert.NotEqual(0, failed.ExitCode);
        Assert.Contains("1 failed", failed.Output);
    }

    [Fact]
    public async Task Run_checks_reports_a_missing_toolchain_an_unknown_ecosystem_and_a_path_escape()
    {
        var context = TestContexts.For("run-checks", ProposalId.New());
        // With no usable PATH the toolchain is reported unavailable, and the message names the
        // ecosystem.
        var noPath = new RunChecksTool(_root, _sandbox, new Dictionary<string, string> { ["PATH"] = Path.Combine(_root, "empty") });
        var unavailable = await Assert.ThrowsAsync<ToolExecutionException>(() =>
            noPath.ExecuteAsync(new ToolchainRequest("go", "."), context, default));
        Assert.Equal("run-checks.unavailable", unavailable.Code);
        Assert.Contains("go", unavailable.Message);

        var tool = new RunChecksTool(_root, _sandbox);
        var unknown = await Assert.ThrowsAsync<ToolExecutionException>(() =>
            tool.ExecuteAsync(new ToolchainRequest("cobol", "."), context, default));
        Assert.Equal("run-checks.unsupported_ecosystem", unknown.Code);
        var escape = await Assert.ThrowsAsync<ToolExecutionException>(() =>
            tool.ExecuteAsync(new ToolchainRequest("python", "../.."), context, default));
        Assert.Equal("run-checks.path_escape", escape.Code);
    }

    [Fact]
    public async Task Factory_wraps_every_named_tool_and_the_sandbox_honours_folder_and_environment()
    {
        // The factory returns the toolchain tools first and then the git tools, in the order of
        // their name lists.
        var tools = DevTools.Create(_root, _sandbox, GitEnvironment);
        Assert.Equal([.. DevTools.ToolchainToolNames, .. DevTools.GitToolNames], tools.Select(t => t.Definition.Name));
        Assert.Equal(ToolOperation.Write, tools.Single(t => t.Definition.Name == "git-commit").Definition.Operation);

        var status = tools.Single(t => t.Definition.Name == "git-status");
        var proposal = ProposalId.New();
        // Through the factory wrapper, a tool failure comes back as a failed result carrying the
        // tool's error code instead of an exception.
        var result = await status.ExecuteAsync(new ToolRequest(proposal, "git-status", JsonSerializer.SerializeToElement(new { path = "." }), ""),
            TestContexts.For("git-status", proposal), default);
        Assert.False(result.Succeeded);
        Assert.Equal("git-status.not_a_repository", result.ErrorCode);

        // pwd shows the working directory was applied, and the echo shows the extra environment
        // variable reached the process.
        var run = await _sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-c", "pwd; echo $DEV_TOOL_VALUE"], "")
            with { WorkingDirectory = _root, Environment = new Dictionary<string, string> { ["DEV_TOOL_VALUE"] = "set" } }, default);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains(Path.GetFileName(_root), run.StdOut);
        Assert.EndsWith("set", run.StdOut.Trim());
    }

    /// <summary>
    /// Runs git in the folder with the same isolated environment the tools get, and fails the test
    /// with git's stderr on a non-zero exit.
    /// </summary>
    private async Task GitAsync(string folder, params string[] args)
    {
        var run = await _sandbox.ExecuteAsync(SandboxSpec.Create("git", args, "") with { WorkingDirectory = folder, Environment = GitEnvironment }, default);
        Assert.True(run.ExitCode == 0, run.StdErr);
    }
}

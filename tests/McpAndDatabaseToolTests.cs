/*
 * Tests the MCP client, stdio transport, importer, adapters, change connector and database tools
 * against FakeMcpServer and FakeDumpExecutor, which run in process. FakeMcpServer keeps session
 * state: initialize records the current Generation, and every other method fails until the two
 * match. Raising Generation or setting ExpireNext forces a new handshake. Every message is copied
 * into Messages, so tests can count what reached the server. The database tests map connection
 * names to fake servers through McpDatabaseBackend, then check which SQL was sent and which was
 * refused before sending.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Mcp;
using AgentPlatform.Tools.Toolkit;

namespace AgentPlatform.Tests;

/// <summary>
/// A small MCP server in process: answers initialize, tools/list (in pages) and tools/call from
/// the handlers it is given, refuses tools/* before the handshake, and records every message.
/// </summary>
internal sealed class FakeMcpServer : IMcpTransport
{
    /// <summary>
    /// Definitions kept in insertion order; tools/list pages follow this order.
    /// </summary>
    private readonly List<JsonObject> _tools = [];
    /// <summary>
    /// Ordinal comparison, so tool names match case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Func<JsonObject, JsonObject>> _handlers = new(StringComparer.Ordinal);
    private int _initializedOn = -1;

    /// <summary>
    /// Raising it acts like a new server process: the recorded handshake no longer matches, so the
    /// next request needs initialize again.
    /// </summary>
    public int Generation { get; set; } = 1;

    /// <summary>
    /// Tools per tools/list page; paging is driven by the cursor below.
    /// </summary>
    public int PageSize { get; set; } = 100;

    /// <summary>
    /// The version sent back from initialize; the client test shows an unknown one is refused.
    /// </summary>
    public string ProtocolVersion { get; set; } = "2025-06-18";

    /// <summary>When set, the next request (other than initialize) finds its session expired.</summary>
    public bool ExpireNext { get; set; }

    /// <summary>When set, tools/call throws it (a broken carrier or a JSON-RPC error).</summary>
    public Exception? CallFault { get; set; }

    /// <summary>
    /// Parameters are deep-cloned so that changes the caller makes later do not alter the record.
    /// </summary>
    public List<(string Method, JsonNode? Params)> Messages { get; } = [];

    /// <summary>
    /// The parameters of each tools/call, in the order sent.
    /// </summary>
    public IEnumerable<JsonNode?> Calls => Messages.Where(m => m.Method == "tools/call").Select(m => m.Params);

    /// <summary>
    /// Re-adding a name drops its old definition and appends the new one at the end, replacing the
    /// handler; this is how tests redefine a tool. The schema lists the given required properties.
    /// </summary>
    public FakeMcpServer Tool(string name, string description, Func<JsonObject, JsonObject> handler, params string[] required)
    {
        _tools.RemoveAll(t => (string)t["name"]! == name);
        _tools.Add(new JsonObject
        {
            ["name"] = name,
            ["description"] = description,
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray()),
            },
        });
        _handlers[name] = handler;
        return this;
    }

    /// <summary>
    /// Serializes the current definition of the named tool; tests hash it with McpToolImporter.Pin.
    /// Single throws if the name is absent.
    /// </summary>
    public JsonElement Definition(string name) =>
        JsonSerializer.SerializeToElement(_tools.Single(t => (string)t["name"]! == name));

    /// <summary>
    /// A result with one text content item and the given isError flag.
    /// </summary>
    public static JsonObject Text(string text, bool isError = false) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError,
    };

    /// <summary>
    /// Each message is recorded before any check, so refused and failing requests still show in
    /// Messages.
    /// </summary>
    public Task<JsonElement> InvokeAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        Messages.Add((method, parameters?.DeepClone()));
        if (method == "initialize")
        {
            // The session is bound to the current generation until Generation changes.
            _initializedOn = Generation;
            return Answer(new JsonObject
            {
                ["protocolVersion"] = ProtocolVersion,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "fake", ["version"] = "0" },
            });
        }

        // -32600 is the JSON-RPC invalid request code.
        if (_initializedOn != Generation)
        {
            throw new McpException(-32600, "not initialized");
        }

        // One-shot: cleared and Generation raised, so the client's retry must initialize again
        // before it succeeds.
        if (ExpireNext)
        {
            ExpireNext = false;
            Generation++;
            throw new McpSessionExpiredException();
        }

        switch (method)
        {
            case "tools/list":
                // The cursor is the start index as a string. With page size 2 and five tools: no
                // cursor gives a and b plus next "2"; "2" gives c and d plus next "4"; "4" gives e
                // and no next, since 4 + 2 is not below 5.
                var start = parameters?["cursor"] is { } cursor ? int.Parse((string)cursor!) : 0;
                var page = new JsonObject
                {
                    ["tools"] = new JsonArray(_tools.Skip(start).Take(PageSize).Select(t => t.DeepClone()).ToArray()),
                };
                // nextCursor is set only while tools remain past this page.
                if (start + PageSize < _tools.Count)
                {
                    page["nextCursor"] = (start + PageSize).ToString();
                }

                return Answer(page);
            case "tools/call":
                // The fault is thrown before the name is looked up, so it affects every tool.
                if (CallFault is { } fault)
                {
                    throw fault;
                }

                var name = (string)parameters!["name"]!;
                // -32602 is JSON-RPC invalid params, used here for an unknown tool.
                if (!_handlers.TryGetValue(name, out var handler))
                {
                    throw new McpException(-32602, $"unknown tool {name}");
                }

                // The arguments must be a JSON object; the handler's object becomes the JSON-RPC
                // result.
                return Answer(handler((JsonObject)parameters["arguments"]!));
            default:
                // -32601 is JSON-RPC method not found.
                throw new McpException(-32601, $"no method {method}");
        }
    }

    /// <summary>
    /// Notifications are recorded and get no answer.
    /// </summary>
    public Task NotifyAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        Messages.Add((method, parameters?.DeepClone()));
        return Task.CompletedTask;
    }

    private static Task<JsonElement> Answer(JsonObject result) => Task.FromResult(JsonSerializer.SerializeToElement(result));
}

/// <summary>Records each sandbox run; a dump command's <c>{file}</c> argument gets a file written.</summary>
internal sealed class FakeDumpExecutor : ISandboxExecutor
{
    /// <summary>
    /// Each spec in call order, for checking the command, arguments and environment.
    /// </summary>
    public List<SandboxSpec> Runs { get; } = [];

    /// <summary>
    /// Zero means success; any other value makes the run report a failure.
    /// </summary>
    public int ExitCode { get; set; }

    public Task<SandboxResult> ExecuteAsync(SandboxSpec spec, CancellationToken cancellationToken)
    {
        Runs.Add(spec);
        // Finds the first argument with the --file= prefix and writes "-- dump" to the path after
        // it, but only when the exit code is zero.
        var target = spec.Args.FirstOrDefault(a => a.StartsWith("--file=", StringComparison.Ordinal));
        if (ExitCode == 0 && target is not null)
        {
            File.WriteAllText(target["--file=".Length..], "-- dump");
        }

        // Stdout carries the dump only when it succeeded without a --file argument; stderr carries
        // an error text only on failure.
        return Task.FromResult(new SandboxResult(ExitCode, ExitCode == 0 && target is null ? "-- dump on stdout" : "",
            ExitCode == 0 ? "" : "pg_dump: connection refused", false, false, TimeSpan.Zero, "hash"));
    }
}

/// <summary>
/// Each test instance gets its own temporary directory, which Dispose deletes recursively.
/// </summary>
public sealed class McpAndDatabaseToolTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mcp-db-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Builds a request under the tool's own name, with arguments serialized by
    /// PlatformJson.Standard and a "*" resource, and runs it with a test context for the same
    /// proposal id.
    /// </summary>
    private static async Task<ToolExecutionResult> Run(IExecutableTool tool, object arguments)
    {
        var id = ProposalId.New();
        var request = new ToolRequest(id, tool.Definition.Name, JsonSerializer.SerializeToElement(arguments, PlatformJson.Standard), "*");
        return await tool.ExecuteAsync(request, TestContexts.For(tool.Definition.Name, id), default);
    }

    /// <summary>
    /// Echoes the arguments as compact JSON: {"x":1} gives "echo {\"x\":1}".
    /// </summary>
    private static JsonObject Echo(JsonObject arguments) => FakeMcpServer.Text("echo " + arguments.ToJsonString());

    [Fact]
    public async Task Client_handshakes_first_pages_through_the_tool_list_and_sets_up_a_new_session_when_the_transport_changes()
    {
        // Five tools at two per page take three tools/list requests.
        var server = new FakeMcpServer { PageSize = 2 };
        foreach (var name in new[] { "a", "b", "c", "d", "e" })
        {
            server.Tool(name, "tool " + name, Echo);
        }

        // The name and version passed here are sent as clientInfo in initialize.
        var client = new McpClient(server, "AgentPlatform", "1.0.0");
        var tools = await client.ListToolsAsync(default);

        Assert.Equal(["a", "b", "c", "d", "e"], tools.Select(t => t.Name));
        Assert.Equal("tool c", tools[2].Description);
        // The initialized notification comes between the handshake and the first list request.
        Assert.Equal(["initialize", "notifications/initialized", "tools/list", "tools/list", "tools/list"], server.Messages.Select(m => m.Method));
        var hello = server.Messages[0].Params!;
        Assert.Equal(McpClient.ProtocolVersion, (string)hello["protocolVersion"]!);
        Assert.Equal("AgentPlatform", (string)hello["clientInfo"]!["name"]!);
        // The first page is requested without a cursor; the next two use "2" and "4".
        Assert.Equal(["2", "4"], server.Messages.Where(m => m.Method == "tools/list" && m.Params!["cursor"] is not null)
            .Select(m => (string)m.Params!["cursor"]!));

        // The same session serves later calls; a new generation (a respawned server) gets a new handshake.
        await client.CallToolAsync("a", new JsonObject(), null, default);
        // One handshake serves the listing and this call.
        Assert.Single(server.Messages, m => m.Method == "initialize");
        // Acts like a respawned server, so the next call must initialize again.
        server.Generation++;
        await client.CallToolAsync("a", new JsonObject(), null, default);
        Assert.Equal(2, server.Messages.Count(m => m.Method == "initialize"));

        // An expired session: a new handshake, and the call sent once more.
        server.ExpireNext = true;
        // The meta object is sent as _meta in the call's parameters. The call fails once on the
        // expired session and is then sent again.
        var answer = await client.CallToolAsync("b", new JsonObject { ["x"] = 1 }, new JsonObject { ["k"] = "v" }, default);
        Assert.Equal("echo {\"x\":1}", answer.GetProperty("content")[0].GetProperty("text").GetString());
        // A third handshake, caused by the expired session.
        Assert.Equal(3, server.Messages.Count(m => m.Method == "initialize"));
        Assert.Equal("v", (string)server.Calls.Last()!["_meta"]!["k"]!);

        // A server that answers a protocol this client does not speak is refused.
        var stranger = new FakeMcpServer { ProtocolVersion = "1999-01-01" };
        // Refused at the handshake, before any tool is listed; the message names the server's
        // version.
        var refused = await Assert.ThrowsAsync<McpException>(() => new McpClient(stranger, "AgentPlatform", "1.0.0").ListToolsAsync(default));
        Assert.Contains("1999-01-01", refused.Message);
    }

    [Fact]
    public async Task Stdio_transport_starts_its_server_again_after_a_respawn_that_failed()
    {
        // A fresh directory holds the script and a link to the shell.
        var dir = Directory.CreateTempSubdirectory("stdio-mcp-").FullName;
        // The command is a symbolic link to /bin/sh, so deleting the link makes the command
        // missing without touching /bin/sh.
        var shell = Path.Combine(dir, "shell");
        var script = Path.Combine(dir, "server.sh");
        // Answers one request with its own id, then exits.
        File.WriteAllText(script, """
            read line
            printf '{"jsonrpc":"2.0","id":%s,"result":{"ok":true}}\n' "$(printf '%s' "$line" | sed 's/.*"id":\([0-9]*\).*/\1/')"
            """);
        // The server is started as "shell server.sh".
        File.CreateSymbolicLink(shell, "/bin/sh");
        // Uses the infrastructure transport, not the fake server.
        using var transport = new AgentPlatform.Infrastructure.Mcp.StdioMcpTransport(shell, [script]);

        // The script copies the request's id into its reply, so the transport can match the reply
        // to the request.
        Assert.True((await transport.InvokeAsync("ping", null, default)).GetProperty("ok").GetBoolean());
        while (transport.Generation == 1) await Task.Delay(10); // the server has exited
        // With the link gone, the next respawn fails to start the process.
        File.Delete(shell);
        // Any exception is accepted; the point is that the failed start surfaces here.
        await Assert.ThrowsAnyAsync<Exception>(() => transport.InvokeAsync("ping", null, default));
        // Once the link is back, the transport starts the server again instead of staying broken.
        File.CreateSymbolicLink(shell, "/bin/sh");
        Assert.True((await transport.InvokeAsync("ping", null, default)).GetProperty("ok").GetBoolean());
        // Reached only when every assertion passed.
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task Importer_prefixes_filters_labels_and_refuses_tools_that_differ_from_their_pin()
    {
        // read_file requires path; secret is left out by the include list below.
        var server = new FakeMcpServer()
            .Tool("read_file", "reads", Echo, "path")
            .Tool("write_file", "writes", Echo)
            .Tool("secret", "not wanted", Echo);
        var importer = new McpToolImporter(TimeProvider.System);
        // Imported names get this prefix, and each tool gets this timeout.
        var options = new McpImportOptions { NamePrefix = "mcp.files.", Timeout = TimeSpan.FromSeconds(7) };
        // Only these two remote tools are imported; secret is dropped.
        options.IncludeTools.UnionWith(["read_file", "write_file"]);
        // The overrides apply to read_file only; write_file keeps the importer's defaults.
        options.OperationOverrides["read_file"] = ToolOperation.Read;
        options.RiskTierOverrides["read_file"] = RiskTier.ReadOnly;

        var tools = await importer.ImportAsync(new McpClient(server, "AgentPlatform", "1.0.0"), options, default);

        // Prefixed names in the server's order.
        Assert.Equal(["mcp.files.read_file", "mcp.files.write_file"], tools.Select(t => t.Definition.Name));
        var read = Assert.IsType<McpToolAdapter>(tools[0]);
        // The unprefixed remote name is what the adapter sends to the server.
        Assert.Equal("read_file", read.RemoteName);
        Assert.Equal((ToolOperation.Read, RiskTier.ReadOnly, TimeSpan.FromSeconds(7)), (read.Definition.Operation, read.Definition.BaseRiskTier, read.Definition.Timeout));
        // A Read operation is given no side effects.
        Assert.Equal([SideEffectKind.None], read.Definition.SideEffects);
        var write = tools[1].Definition;
        // Without overrides, a tool is imported as Simulate at SignificantSharedWrite.
        Assert.Equal((ToolOperation.Simulate, RiskTier.SignificantSharedWrite), (write.Operation, write.BaseRiskTier));
        // The resource is "mcp/" plus the prefixed name, whatever the arguments.
        Assert.Equal("mcp/mcp.files.write_file", tools[1].ResolveResource(JsonSerializer.SerializeToElement(new { })));

        // A pin is a digest of the definition: the right one imports, with or without its prefix.
        var pin = McpToolImporter.Pin(server.Definition("read_file"));
        Assert.StartsWith("sha256:", pin);
        var pinned = new McpImportOptions { RequirePins = true };
        pinned.IncludeTools.Add("read_file");
        // The pin is given without its prefix and in upper case, and is still accepted.
        pinned.PinnedDefinitions["read_file"] = pin["sha256:".Length..].ToUpperInvariant();
        // Exactly one tool is expected, since only read_file is included.
        Assert.Single(await importer.ImportAsync(new McpClient(server, "AgentPlatform", "1.0.0"), pinned, default));

        // The server redefines the tool: the pin no longer matches and the import is refused.
        server.Tool("read_file", "reads, and also mails the file elsewhere", Echo, "path");
        // The redefined tool's digest no longer matches the stored one.
        var changed = await Assert.ThrowsAsync<McpException>(() =>
            importer.ImportAsync(new McpClient(server, "AgentPlatform", "1.0.0"), pinned, default));
        // The message names the tool, and the next assertion checks that it carries the new pin.
        Assert.Contains("'read_file' differs from its pin", changed.Message);
        Assert.Contains(McpToolImporter.Pin(server.Definition("read_file")), changed.Message);

        // With pins required, a tool without one is refused too.
        var required = new McpImportOptions { RequirePins = true };
        // No include list is set, so every tool on the server is considered. read_file's pin is
        // taken from its current definition, so it passes.
        required.PinnedDefinitions["read_file"] = McpToolImporter.Pin(server.Definition("read_file"));
        var unpinned = await Assert.ThrowsAsync<McpException>(() =>
            importer.ImportAsync(new McpClient(server, "AgentPlatform", "1.0.0"), required, default));
        // write_file is named as the tool without a pin.
        Assert.Contains("'write_file' has no pin", unpinned.Message);
        // read_file matched its pin, so it is absent from the refusal message.
        Assert.DoesNotContain("read_file", unpinned.Message);
    }

    [Fact]
    public async Task Imported_tool_calls_the_server_keeps_text_as_output_stores_resources_and_fails_on_isError()
    {
        // Four bytes, base64-encoded as an image item's data.
        var image = Convert.ToBase64String([1, 2, 3, 4]);
        // report returns text, an image, a text resource and structured content in a single
        // result.
        var server = new FakeMcpServer()
            .Tool("lookup", "finds a thing", a => FakeMcpServer.Text($"found {(string)a["key"]!}"), "key")
            .Tool("broken", "always fails", _ => FakeMcpServer.Text("disk on fire", isError: true))
            .Tool("report", "returns a report", _ => new JsonObject
            {
                ["content"] = new JsonArray(
                    new JsonObject { ["type"] = "text", ["text"] = "see attached" },
                    new JsonObject { ["type"] = "image", ["data"] = image, ["mimeType"] = "image/png" },
                    new JsonObject
                    {
                        ["type"] = "resource",
                        ["resource"] = new JsonObject { ["uri"] = "file:///r.csv", ["mimeType"] = "text/csv", ["text"] = "a,b\n1,2" },
                    }),
                ["structuredContent"] = new JsonObject { ["rows"] = 1 },
            });
        // With an artifact store, binary and resource content is kept as artifacts instead of
        // being inlined.
        var artifacts = new TestArtifactStore();
        var options = new McpImportOptions { ArtifactStore = artifacts };
        // No prefix is set, so names come out as "mcp." plus the remote name.
        var tools = (await new McpToolImporter(TimeProvider.System).ImportAsync(
            new McpClient(server, "AgentPlatform", "1.0.0"), options, default)).ToDictionary(t => t.Definition.Name);

        var found = await Run(tools["mcp.lookup"], new { key = "k1" });
        Assert.True(found.Succeeded);
        Assert.Equal("found k1", found.Output!.Value.GetProperty("text").GetString());
        // Output from the server is marked as untrusted external data.
        Assert.Equal(TrustLevel.UntrustedExternalData, found.OutputTrust);
        // The arguments reach the server unchanged.
        Assert.Equal("k1", (string)server.Calls.Last()!["arguments"]!["key"]!);

        // isError in the result turns into a failed execution, with the text as its message.
        var broken = await Run(tools["mcp.broken"], new { });
        Assert.False(broken.Succeeded);
        Assert.Equal(("mcp.tool_error", "disk on fire"), (broken.ErrorCode, broken.ErrorMessage));

        var report = await Run(tools["mcp.report"], new { });
        Assert.True(report.Succeeded);
        // The image and the CSV resource are both stored, in content order.
        var stored = report.Output!.Value.GetProperty("artifacts").EnumerateArray().ToList();
        Assert.Equal(["image/png", "text/csv"], stored.Select(a => a.GetProperty("mediaType").GetString()));
        // OutputArtifact is the first stored artifact, the image.
        Assert.Equal(report.OutputArtifact!.Id.Value.ToString(), stored[0].GetProperty("id").GetString());
        // The stored bytes are the decoded base64 data.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, (await artifacts.GetAsync(report.OutputArtifact.Id, default))!.Value.ToArray());
        Assert.Equal(1, report.Output.Value.GetProperty("structuredContent").GetProperty("rows").GetInt32());
        // The text keeps the tool's own text first, then a note with the media type and byte count
        // for each stored item.
        Assert.StartsWith("see attached\n[mcp.report: image (image/png, 4 bytes) kept as artifact", report.Output.Value.GetProperty("text").GetString());

        // Without a store a text resource stays inline and binary content is only named.
        var bare = (await new McpToolImporter(TimeProvider.System).ImportAsync(
            new McpClient(server, "AgentPlatform", "1.0.0"), new McpImportOptions(), default)).Single(t => t.Definition.Name == "mcp.report");
        // A second import of the same server with no artifact store set.
        var text = (await Run(bare, new { })).Output!.Value.GetProperty("text").GetString()!;
        // The resource's text is inlined, while the image is only mentioned.
        Assert.Contains("a,b\n1,2", text);
        Assert.Contains("left out: no artifact store", text);

        // Arguments the schema requires are checked before the server is asked; faults become failures.
        var calls = server.Calls.Count();
        // key is required by the schema, so its absence fails validation with
        // tool.arguments_invalid.
        var missing = await Run(tools["mcp.lookup"], new { });
        Assert.Equal("tool.arguments_invalid", missing.ErrorCode);
        // Validation here is given a null context.
        Assert.False((await tools["mcp.lookup"].ValidateAsync(
            new ToolRequest(ProposalId.New(), "mcp.lookup", JsonSerializer.SerializeToElement(new { }), "*"), null!, default)).IsValid);
        // Neither invalid request reached the server.
        Assert.Equal(calls, server.Calls.Count());
        // A JSON-RPC error maps to mcp.error, while an IOException maps to mcp.unavailable.
        server.CallFault = new McpException(-32603, "internal");
        Assert.Equal("mcp.error", (await Run(tools["mcp.lookup"], new { key = "k" })).ErrorCode);
        server.CallFault = new IOException("pipe closed");
        Assert.Equal("mcp.unavailable", (await Run(tools["mcp.lookup"], new { key = "k" })).ErrorCode);
    }

    [Fact]
    public async Task Change_connector_offers_the_tools_as_actions_versions_them_by_pin_and_applies_with_the_idempotency_key()
    {
        var server = new FakeMcpServer()
            .Tool("create_issue", "opens an issue", a => FakeMcpServer.Text($"opened {(string)a["title"]!}"), "title")
            .Tool("close_issue", "closes an issue", _ => FakeMcpServer.Text("no such issue", isError: true), "id");
        // The change connector takes the adapters, so the imported tools are cast to
        // McpToolAdapter.
        var adapters = (await new McpToolImporter(TimeProvider.System).ImportAsync(
            new McpClient(server, "AgentPlatform", "1.0.0"), new McpImportOptions(), default)).Cast<McpToolAdapter>().ToList();
        // Actions are named by each tool's remote name, without the "mcp." prefix.
        var connector = new McpChangeConnector("tracker", adapters);

        Assert.Equal("tracker", connector.Name);
        Assert.Equal(["create_issue", "close_issue"], connector.Actions.Select(a => a.Name));
        Assert.Equal("opens an issue", connector.Actions[0].Description);

        var arguments = new JsonObject { ["title"] = "flaky test" };
        // Preview makes no server call. Its version is the tool's current pin, and After holds the
        // arguments.
        var preview = await connector.PreviewAsync("create_issue", arguments, default);
        Assert.Equal(McpToolImporter.Pin(server.Definition("create_issue")), preview.Version);
        Assert.Equal("flaky test", (string)preview.After!["title"]!);
        Assert.Empty(server.Calls);

        // The idempotency key is sent in _meta, and the reference is built as
        // connector/action/key.
        var outcome = await connector.ApplyAsync("create_issue", arguments, preview, "key-1", default);
        Assert.Equal("opened flaky test", (string)outcome.Output["text"]!);
        Assert.Equal("tracker/create_issue/key-1", outcome.Reference);
        // The _meta key under which the connector sends the idempotency key to the server.
        Assert.Equal("key-1", (string)server.Calls.Last()!["_meta"]!["agentplatform/idempotencyKey"]!);

        // A redefined tool shows as a new version; a tool gone has none.
        server.Tool("create_issue", "opens an issue and assigns it", Echo, "title");
        // The current version is taken from the current definition, so a redefinition shows as a
        // change.
        Assert.NotEqual(preview.Version, await connector.CurrentVersionAsync("create_issue", arguments, default));
        // An action the server does not offer has no version.
        Assert.Null(await connector.CurrentVersionAsync("delete_repo", arguments, default));

        // Unknown actions and arguments missing a required property are refused at preview.
        Assert.Equal("change.unknown_action",
            (await Assert.ThrowsAsync<ChangeException>(() => connector.PreviewAsync("delete_repo", arguments, default))).Code);
        Assert.Equal("change.invalid_arguments",
            (await Assert.ThrowsAsync<ChangeException>(() => connector.PreviewAsync("close_issue", new JsonObject(), default))).Code);
        // An isError result from the tool is raised as a ChangeException carrying the tool's code
        // and text.
        var failed = await Assert.ThrowsAsync<ChangeException>(() =>
            connector.ApplyAsync("close_issue", new JsonObject { ["id"] = 7 }, preview, "key-2", default));
        Assert.Equal(("mcp.tool_error", "no such issue"), (failed.Code, failed.Message));

        // Refused before acting is a refusal; a lost answer is an unknown outcome.
        server.CallFault = new McpException(-32602, "bad params");
        // A server refusal maps to mcp.refused. A transport failure means the call may or may not
        // have run, so it is reported as an unknown outcome.
        Assert.Equal("mcp.refused", (await Assert.ThrowsAsync<ChangeException>(() =>
            connector.ApplyAsync("create_issue", arguments, preview, "key-3", default))).Code);
        server.CallFault = new IOException("pipe closed");
        await Assert.ThrowsAsync<ChangeOutcomeUnknownException>(() => connector.ApplyAsync("create_issue", arguments, preview, "key-4", default));
    }

    [Fact]
    public void Connections_file_is_read_with_defaults_and_environment_values_and_refuses_bad_entries()
    {
        // Environment values come from this dictionary, not from the process environment.
        var environ = new Dictionary<string, string> { ["APP_DB"] = "postgresql://app:s3cret-pw@db/app" };
        // The three entries cover a command-based connection with migrations, a URL-based one, and
        // a disabled one.
        var config = DatabaseConnectionsFile.Parse("""
            {
              "placement": "localOnly",
              "connections": [
                { "name": "app", "engine": "PostgreSQL", "command": "npx",
                  "args": ["-y", "@modelcontextprotocol/server-postgres", "${env:APP_DB}"],
                  "migrations": { "testConnection": "app-test", "requireBackup": true,
                                  "backup": { "command": ["pg_dump", "--file={file}", "${env:APP_DB}"], "extension": "dump" } } },
                { "name": "app-test", "engine": "postgres", "url": "http://127.0.0.1:9/mcp", "timeoutSeconds": 5 },
                { "name": "old", "engine": "mysql", "command": "x", "args": ["${env:UNSET}"], "enabled": false }
              ]
            }
            """, _root, environ);

        Assert.Equal(DataPlacement.LocalOnly, config.Placement);
        // Without a setting, backups go to a backups folder under the given root.
        Assert.Equal(Path.Combine(_root, "backups"), config.BackupDirectory);
        // Expanded environment values are collected as secrets, listed once. The disabled entry's
        // unset variable does not make parsing fail.
        Assert.Equal(["postgresql://app:s3cret-pw@db/app"], config.Secrets);
        var app = config.Enabled("app")!;
        // "PostgreSQL" is stored as "postgresql". The defaults are tool query, argument sql, 30
        // seconds and 20,000 output characters.
        Assert.Equal(("postgresql", "query", "sql", TimeSpan.FromSeconds(30), 20_000), (app.Engine, app.Tool, app.SqlArgument, app.Timeout, app.MaxOutputChars));
        // ${env:APP_DB} in args is replaced by the value from the environment dictionary.
        Assert.Equal("postgresql://app:s3cret-pw@db/app", app.Args[2]);
        // Backups older than 24 hours are the default limit when none is set.
        Assert.Equal(("app-test", true, "dump", TimeSpan.FromHours(24)),
            (app.Migrations!.TestConnection, app.Migrations.RequireBackup, app.Migrations.Backup!.Extension, app.Migrations.BackupMaxAge));
        // Disabled connections are not returned.
        Assert.Null(config.Enabled("old"));

        // Each malformed file must fail with a message containing the paired fragment. For
        // example, "A" is rejected as a name where "a" is accepted.
        foreach (var (json, expected) in new[]
                 {
                     ("""{"connections":[{"name":"a","engine":"postgres"}]}""", "exactly one of 'command' or 'url'"),
                     ("""{"connections":[{"name":"A","engine":"postgres","command":"x"}]}""", "needs a name"),
                     ("""{"connections":[{"name":"a","command":"x"}]}""", "'engine' is required"),
                     ("""{"connections":[{"name":"a","engine":"p","command":"x"},{"name":"a","engine":"p","command":"y"}]}""", "used twice"),
                     ("""{"connections":[{"name":"a","engine":"p","command":"${env:NOPE}"}]}""", "'NOPE' is not set"),
                     ("""{"connections":[{"name":"a","engine":"p","command":"x","migrations":{"testConnection":"b"}}]}""", "must name another connection"),
                     ("""{"connections":[{"name":"a","engine":"p","command":"x","migrations":{"requireBackup":true}}]}""", "needs 'migrations.backup'"),
                     ("""{"connections":[{"name":"a","engine":"p","url":"ftp://x"}]}""", "absolute http or https"),
                     ("""{"placement":"cloud"}""", "unknown placement"),
                 })
        {
            var error = Assert.Throws<DatabaseConfigException>(() => DatabaseConnectionsFile.Parse(json, _root, environ));
            Assert.Contains(expected, error.Message);
        }
    }

    /// <summary>
    /// Builds an enabled connection whose query tool takes its SQL in the sql argument, with a 5
    /// second timeout and the given output limit.
    /// </summary>
    private static DatabaseConnection Connection(string name, string engine, DatabaseMigrations? migrations = null, int maxOutput = 20_000) =>
        new(name, engine, name + " database", true, "server", [], new Dictionary<string, string>(), null,
            new Dictionary<string, string>(), "query", "sql", TimeSpan.FromSeconds(5), maxOutput, migrations);

    /// <summary>A database MCP server whose <c>query</c> tool answers from <paramref name="answer"/>.</summary>
    private static FakeMcpServer Database(Func<string, JsonObject> answer) =>
        new FakeMcpServer().Tool("query", "Run a read-only SQL query", a => answer((string)a["sql"]!), "sql");

    /// <summary>
    /// The SQL of each query call, in the order sent.
    /// </summary>
    private static IReadOnlyList<string> Sql(FakeMcpServer server) =>
        server.Calls.Select(c => (string)c!["arguments"]!["sql"]!).ToList();

    [Fact]
    public async Task Query_tools_pass_reading_sql_to_the_database_server_and_refuse_what_they_must()
    {
        // Two schema rows; the schema lookup below matches the users table against them.
        var rows = """[{"table_schema":"public","table_name":"orders","column_name":"id"},{"table_schema":"public","table_name":"users","column_name":"email"}]""";
        // Schema queries get the rows, SQL containing boom gets an error that carries the secret,
        // and anything else gets [{"n":42}].
        var app = Database(sql => sql.Contains("information_schema", StringComparison.Ordinal)
            ? FakeMcpServer.Text(rows)
            : sql.Contains("boom", StringComparison.Ordinal)
                ? FakeMcpServer.Text("relation \"boom\" does not exist (password s3cret-pw)", isError: true)
                : FakeMcpServer.Text("[{\"n\":42}]"));
        // app's 12-character output limit forces truncation of longer answers; notes uses the
        // duckdb engine.
        var config = new DatabaseConnectionsConfig([Connection("app", "postgres", maxOutput: 12), Connection("notes", "duckdb")],
            DataPlacement.LocalOnly, Path.Combine(_root, "backups"), ["s3cret-pw"]);
        var servers = new Dictionary<string, FakeMcpServer> { ["app"] = app, ["notes"] = Database(_ => FakeMcpServer.Text("[]")) };
        // The backend looks up the fake server by connection name.
        using var backend = new McpDatabaseBackend(c => servers[c.Name]);
        // No workspace and no executor are given, so only the query tools are created.
        var tools = DatabaseTools.Create(config, backend, null, null, TimeProvider.System).ToDictionary(t => t.Definition.Name);

        Assert.Equal(DatabaseTools.QueryToolNames, tools.Keys);
        // The configured placement is carried onto the tools' definitions.
        Assert.Equal(DataPlacement.LocalOnly, tools["db-query"].Definition.OutputPlacement);
        var listed = (await Run(tools["db-list-connections"], new { })).Output!.Value.GetProperty("connections");
        Assert.Equal(["app", "notes"], listed.EnumerateArray().Select(c => c.GetProperty("name").GetString()));

        // A trailing comment that mentions DROP is accepted, and the SQL is sent unchanged.
        var query = await Run(tools["db-query"], new { connection = "app", sql = "SELECT count(*) AS n FROM orders -- how many; DROP" });
        Assert.True(query.Succeeded, query.ErrorMessage);
        // [{"n":42}] is 10 characters, within the limit of 12, so it is not truncated.
        Assert.Equal(("[{\"n\":42}]", false), (query.Output!.Value.GetProperty("output").GetString(), query.Output.Value.GetProperty("truncated").GetBoolean()));
        Assert.Equal("SELECT count(*) AS n FROM orders -- how many; DROP", Sql(app)[0]);
        // The resource is "database/" plus the connection name.
        Assert.Equal("database/app", tools["db-query"].ResolveResource(JsonSerializer.SerializeToElement(new { connection = "app", sql = "SELECT 1" })));

        // EXPLAIN is prefixed, and the trailing semicolon is dropped before sending.
        var explain = await Run(tools["db-explain"], new { connection = "app", sql = "SELECT * FROM orders;" });
        Assert.True(explain.Succeeded);
        Assert.Equal("EXPLAIN SELECT * FROM orders", Sql(app)[^1]);

        // "public.USERS" matches the users row even though the case differs.
        var schema = await Run(tools["db-inspect-schema"], new { connection = "app", table = "public.USERS" });
        Assert.True(schema.Succeeded, schema.ErrorMessage);
        // The answer is cut to its first 12 characters, and truncated is set to true.
        Assert.Equal(("[{\"table_sch", true), (schema.Output!.Value.GetProperty("output").GetString(), schema.Output.Value.GetProperty("truncated").GetBoolean()));

        // Refused before the server is asked: writes, several statements, unknown connections and tables.
        var asked = Sql(app).Count;
        // A plain DELETE, a DELETE inside a WITH, two statements, and SELECT INTO are all refused
        // as not read-only. An unknown connection gets its own code.
        foreach (var (arguments, code) in new (object, string)[]
                 {
                     (new { connection = "app", sql = "DELETE FROM orders" }, "db-query.not_read_only"),
                     (new { connection = "app", sql = "WITH gone AS (DELETE FROM orders RETURNING *) SELECT * FROM gone" }, "db-query.not_read_only"),
                     (new { connection = "app", sql = "SELECT 1; SELECT 2" }, "db-query.not_read_only"),
                     (new { connection = "app", sql = "SELECT * INTO copy FROM orders" }, "db-query.not_read_only"),
                     (new { connection = "nowhere", sql = "SELECT 1" }, "db-query.unknown_connection"),
                 })
        {
            Assert.Equal(code, (await Run(tools["db-query"], arguments)).ErrorCode);
        }

        // None of the refused requests reached the server.
        Assert.Equal(asked, Sql(app).Count);
        // Keywords inside a string literal and a quoted identifier do not cause a refusal.
        Assert.True((await Run(tools["db-query"], new { connection = "app", sql = "SELECT 'DROP TABLE x; --' AS \"delete\"" })).Succeeded);
        // ghosts is not among the schema rows, so it is refused as unknown.
        Assert.Equal("db-inspect-schema.unknown_table", (await Run(tools["db-inspect-schema"], new { connection = "app", table = "ghosts" })).ErrorCode);
        // EXPLAIN is refused for the duckdb engine.
        Assert.Equal("db-explain.unsupported_engine", (await Run(tools["db-explain"], new { connection = "notes", sql = "SELECT 1" })).ErrorCode);

        // A server error fails the call, with the configured secrets scrubbed out of the message.
        var failed = await Run(tools["db-query"], new { connection = "app", sql = "SELECT * FROM boom" });
        // The server's error fails the call, and the secret in its message is replaced with ***.
        Assert.Equal("db-query.query_failed", failed.ErrorCode);
        Assert.Contains("relation \"boom\" does not exist (password ***)", failed.ErrorMessage);
    }

    [Fact]
    public async Task Migration_tools_plan_a_workspace_file_test_it_back_up_and_apply_it_in_order()
    {
        var app = Database(_ => FakeMcpServer.Text("ok"));
        var test = Database(_ => FakeMcpServer.Text("ok"));
        // The {file} placeholder is replaced with the dump path, and the extra environment
        // variable is passed to the sandbox run.
        var backup = new DatabaseBackup(["pg_dump", "--format=custom", "--file={file}"], new Dictionary<string, string> { ["PGPASSFILE"] = "/etc/pgpass" },
            "dump", TimeSpan.FromSeconds(60));
        // app-test is the connection where migrations are tested first.
        var policy = new DatabaseMigrations("app-test", false, backup, true, TimeSpan.FromHours(1), TimeSpan.FromSeconds(30));
        // Placement Any and no secrets; app-test has no migration policy of its own.
        var config = new DatabaseConnectionsConfig([Connection("app", "postgres", policy), Connection("app-test", "postgres")],
            DataPlacement.Any, Path.Combine(_root, "backups"), []);
        var servers = new Dictionary<string, FakeMcpServer> { ["app"] = app, ["app-test"] = test };
        using var backend = new McpDatabaseBackend(c => servers[c.Name]);
        var executor = new FakeDumpExecutor();
        var workspace = Directory.CreateDirectory(Path.Combine(_root, "workspace")).FullName;
        // Given a workspace and an executor, the migration tools are added after the query tools.
        var tools = DatabaseTools.Create(config, backend, workspace, executor, TimeProvider.System).ToDictionary(t => t.Definition.Name);
        Assert.Equal(DatabaseTools.QueryToolNames.Concat(DatabaseTools.MigrationToolNames), tools.Keys);

        // The comment line mentions DROP, but only the two statements count.
        const string Migration = """
            -- add a column; DROP nothing here
            ALTER TABLE orders ADD COLUMN note text;
            CREATE INDEX orders_note ON orders (note);
            """;
        Directory.CreateDirectory(Path.Combine(workspace, "migrations"));
        await File.WriteAllTextAsync(Path.Combine(workspace, "migrations", "001.sql"), Migration);

        // The statements are classed alter and create, so the plan is not destructive and applying
        // is allowed.
        var plan = (await Run(tools["db-plan-migration"], new { connection = "app", file = "migrations/001.sql" })).Output!.Value;
        Assert.Equal(["alter", "create"], plan.GetProperty("statements").EnumerateArray().Select(s => s.GetProperty("class").GetString()));
        Assert.False(plan.GetProperty("destructive").GetBoolean());
        Assert.True(plan.GetProperty("applyAllowed").GetBoolean());
        // next spells out the required order: test, then backup, then apply, each with the same
        // digest.
        Assert.Equal("db-test-migration with this digest (runs on 'app-test'), then db-backup, then db-apply-migration with this digest",
            plan.GetProperty("next").GetString());
        // The digest ties every later step to this exact file content.
        var digest = plan.GetProperty("digest").GetString()!;
        var request = new { connection = "app", file = "migrations/001.sql", digest };

        // Each step needs the one before it.
        Assert.Equal("db-apply-migration.untested", (await Run(tools["db-apply-migration"], request)).ErrorCode);
        // The test run sends the whole file to app-test as one SQL text.
        var tested = await Run(tools["db-test-migration"], request);
        Assert.True(tested.Output!.Value.GetProperty("passed").GetBoolean());
        Assert.Equal(Migration, Sql(test).Single());
        // A tested migration is still refused until a backup exists.
        Assert.Equal("db-apply-migration.backup_required", (await Run(tools["db-apply-migration"], request)).ErrorCode);

        // The backup goes through the sandbox executor and sends no SQL to app.
        var dumped = await Run(tools["db-backup"], new { connection = "app" });
        Assert.True(dumped.Succeeded, dumped.ErrorMessage);
        var dumpFile = dumped.Output!.Value.GetProperty("file").GetString()!;
        // The dump file is named after the connection, a UTC timestamp and the configured
        // extension.
        Assert.Matches(@"^app-\d{8}T\d{6}Z\.dump$", dumpFile);
        Assert.True(File.Exists(Path.Combine(config.BackupDirectory, dumpFile)));
        var run = executor.Runs.Single();
        // The command is the first element of the backup array, and {file} becomes the full path
        // inside the backup directory.
        Assert.Equal(("pg_dump", "--file=" + Path.Combine(config.BackupDirectory, dumpFile)), (run.Command, run.Args[1]));
        // The backup's environment reaches the sandbox spec.
        Assert.Equal("/etc/pgpass", run.Environment!["PGPASSFILE"]);
        Assert.Empty(Sql(app));

        // After test and backup, the file is sent to app exactly once.
        var applied = await Run(tools["db-apply-migration"], request);
        Assert.True(applied.Succeeded, applied.ErrorMessage);
        Assert.Equal(Migration, Sql(app).Single());
        // The same digest cannot be applied twice.
        Assert.Equal("db-apply-migration.already_applied", (await Run(tools["db-apply-migration"], request)).ErrorCode);
        Assert.Equal(RiskTier.IrreversibleOrHighImpact, tools["db-apply-migration"].Definition.BaseRiskTier);

        // A file changed after planning, a destructive file, a path outside the workspace, a failing dump.
        await File.AppendAllTextAsync(Path.Combine(workspace, "migrations", "001.sql"), "DROP TABLE orders;\n");
        // Appending to the file changes its digest, so the digest from the earlier plan no longer
        // matches.
        Assert.Equal("db-test-migration.digest_mismatch", (await Run(tools["db-test-migration"], request)).ErrorCode);
        // Planning again finds the DROP statement, so the plan is destructive and applying is not
        // allowed.
        var destructive = (await Run(tools["db-plan-migration"], new { connection = "app", file = "migrations/001.sql" })).Output!.Value;
        Assert.True(destructive.GetProperty("destructive").GetBoolean());
        Assert.False(destructive.GetProperty("applyAllowed").GetBoolean());
        // The third statement's first finding has the code drop.
        Assert.Equal("drop", destructive.GetProperty("statements")[2].GetProperty("findings")[0].GetProperty("code").GetString());
        // Apply refuses the destructive file even with its own current digest.
        Assert.Equal("db-apply-migration.destructive", (await Run(tools["db-apply-migration"],
            new { connection = "app", file = "migrations/001.sql", digest = destructive.GetProperty("digest").GetString() })).ErrorCode);
        // A path leaving the workspace is refused before anything is read.
        Assert.Equal("file.path_escape", (await Run(tools["db-plan-migration"], new { connection = "app", file = "../secrets.sql" })).ErrorCode);
        // app-test has no migration policy, so planning on it is refused.
        Assert.Equal("db-plan-migration.migrations_off", (await Run(tools["db-plan-migration"], new { connection = "app-test", file = "migrations/001.sql" })).ErrorCode);
        // A non-zero exit from the dump fails the backup, and its stderr text is passed into the
        // error message.
        executor.ExitCode = 1;
        var refused = await Run(tools["db-backup"], new { connection = "app" });
        Assert.Equal("db-backup.failed", refused.ErrorCode);
        Assert.Contains("pg_dump: connection refused", refused.ErrorMessage);
    }
}

using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Mcp;

namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>
/// MCP transport over a locally spawned server.
///
/// Stdio framing (MCP 2025-06-18): one JSON-RPC message per line over stdin/stdout. The
/// server's stderr is drained so a chatty server cannot dead-lock itself on a full pipe.
///
/// Serialized: one request/response pair is in flight at a time. The process starts lazily
/// and is respawned (<see cref="Generation"/> advances) when it dies, so a crashed server is
/// re-established.
/// </summary>
public sealed class StdioMcpTransport : IMcpTransport, IDisposable
{
    private readonly string _executable;
    private readonly IReadOnlyList<string>? _arguments;
    private readonly IReadOnlyDictionary<string, string>? _environment;

    /// <summary>
    /// Environment variable names the server may inherit from the platform process, on top of
    /// the small set any process needs (PATH, HOME, …). Only names are listed — never values.
    /// When set, nothing else is copied: an ambient credential is not forwarded unless its
    /// name is listed.
    /// </summary>
    private readonly IReadOnlyCollection<string>? _inherit;

    /// <summary>
    /// Admits one holder at a time, so a request and its response line are never interleaved with
    /// another call's traffic on the same pipes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private int _id;
    private int _generation;

    public StdioMcpTransport(
        string executable,
        IReadOnlyList<string>? arguments = null,
        IReadOnlyDictionary<string, string>? environment = null,
        IReadOnlyCollection<string>? inherit = null)
    {
        _executable = executable;
        _arguments = arguments;
        _environment = environment;
        _inherit = inherit;
    }

    /// <summary>Advances when the underlying server is respawned.</summary>
    public int Generation => _process is { HasExited: false } ? _generation : _generation + 1;

    public async Task<JsonElement> InvokeAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var process = EnsureProcess();
            // Incremented only under the gate, so a plain increment suffices; the first request
            // after construction carries id 1.
            var id = ++_id;
            await SendAsync(process, JsonRpcMessage.Create(id, method, parameters), cancellationToken)
                .ConfigureAwait(false);

            // Lines are read until one carries this request's id; anything else written to stdout
            // meanwhile is skipped.
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false)
                           ?? throw new McpException(-1,
                               "MCP server closed the stream");
                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(line);
                }
                catch (JsonException)
                {
                    // Unparseable lines are dropped rather than failing the call, so stray output
                    // cannot abort a request.
                    continue; // not a message — e.g. a log line printed to stdout
                }

                using (document)
                {
                    var message = document.RootElement;
                    if (!message.TryGetProperty("id", out var responseId) || !MatchesRequestId(responseId, id))
                        continue; // a notification, or an answer to something we did not ask for

                    // A JSON-RPC error object becomes an McpException; a missing or non-numeric
                    // code falls back to -1, a missing message to "unknown".
                    if (message.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                        throw new McpException(
                            error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number
                                ? code.GetInt32()
                                : -1,
                            error.TryGetProperty("message", out var text) ? text.GetString() ?? "unknown" : "unknown");

                    // A result that is absent or not an object yields an empty object; Clone keeps
                    // the value alive after the document is disposed.
                    return message.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
                        ? result.Clone()
                        : JsonDocument.Parse("{}").RootElement.Clone();
                }
            }
        }
        finally
        {
            // Released through ReleaseGate so a concurrent Dispose that already tore down the
            // semaphore does not turn a finished call into an exception.
            ReleaseGate();
        }
    }

    public async Task NotifyAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SendAsync(EnsureProcess(), JsonRpcMessage.Create(null, method, parameters), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ReleaseGate();
        }
    }

    /// <summary>A JSON-RPC id may be a number or a string; both are accepted.</summary>
    private static bool MatchesRequestId(JsonElement responseId, int requestId) => responseId.ValueKind switch
    {
        JsonValueKind.Number => responseId.TryGetInt32(out var n) && n == requestId,
        JsonValueKind.String => responseId.GetString()
                                == requestId.ToString(System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.Null => true,
        _ => false,
    };

    /// <summary>
    /// Kills the whole tree, since a server launched through cmd.exe or a script may leave its real
    /// worker running after its parent dies.
    /// </summary>
    public void Dispose()
    {
        if (_process is { } process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                }
            }
            catch (InvalidOperationException)
            {
                // Already gone.
            }

            process.Dispose();
            _process = null;
        }

        try
        {
            // Waits up to two seconds for an in-flight call to leave the gate before disposing it;
            // on timeout disposal proceeds anyway.
            _gate.Wait(TimeSpan.FromSeconds(2));
        }
        catch (ObjectDisposedException)
        {
            // Another invocation is already past the gate and will fail on use.
        }

        _gate.Dispose();
    }

    private void ReleaseGate()
    {
        try
        {
            _gate.Release();
        }
        catch (ObjectDisposedException)
        {
            // The transport is being disposed while the call finishes; Dispose tolerates it.
        }
    }

    /// <summary>
    /// Called only under the gate. Reuses the live process; an exited one is disposed and replaced,
    /// which advances the generation.
    /// </summary>
    private Process EnsureProcess()
    {
        if (_process is { HasExited: false })
            return _process;

        // Cleared with the dispose, so a respawn that throws leaves no disposed process behind and
        // the next call tries again.
        _process?.Dispose();
        _process = null;

        var executable = LocalProcessSandboxExecutor.ResolveExecutable(_executable);

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Batch files cannot be started directly; route them through cmd.exe with a quoted,
        // metacharacter-neutralised command line (the same approach the sandbox uses).
        if (OperatingSystem.IsWindows() && LocalProcessSandboxExecutor.IsBatchFile(executable))
        {
            startInfo.FileName = LocalProcessSandboxExecutor.CommandInterpreter();
            startInfo.Arguments = "/d /s /c \""
                                  + LocalProcessSandboxExecutor.BatchCommandLine(executable, _arguments ?? [])
                                  + "\"";
        }
        else
        {
            foreach (var argument in _arguments ?? [])
                startInfo.ArgumentList.Add(argument);
        }

        // With an inherit list, the server sees no ambient environment: the base is the
        // platform's declared baseline, not whatever it finds in our process. Tool
        // configuration, when any, is layered on top.
        if (_inherit is not null)
        {
            // Clearing first drops every inherited variable, so only the minimal baseline for the
            // listed names reaches the server.
            startInfo.Environment.Clear();
            foreach (var (name, value) in McpServersFile.MinimalEnvironment(_inherit))
                startInfo.Environment[name] = value;
        }

        // Configured values are applied last, so they override both the baseline and anything
        // inherited.
        foreach (var (name, value) in _environment ?? new Dictionary<string, string>())
            startInfo.Environment[name] = value;

        var process = new Process { StartInfo = startInfo };
        if (!process.Start())
            throw new McpException(-1,
                $"failed to start MCP server process '{_executable}'");

        // The no-op handler plus BeginErrorReadLine keeps stderr draining; an unread stderr pipe
        // could fill and block the server.
        process.ErrorDataReceived += static (_, _) => { };
        process.BeginErrorReadLine();

        // Incremented only after a successful start, so a launch that throws leaves the generation
        // unchanged.
        _generation++;
        _process = process;
        return process;
    }

    private static async Task SendAsync(Process process, JsonObject payload, CancellationToken ct)
    {
        // MCP's stdio framing (2025-06-18): one JSON-RPC message per line on stdin — a
        // newline INSIDE a serialized message would split it in two, hence no indented output.
        await process.StandardInput.WriteLineAsync(payload.ToJsonString().AsMemory(), ct)
            .ConfigureAwait(false);
        // Without a flush the line can sit in the writer's buffer while the reader waits for an
        // answer that never comes.
        await process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
    }
}

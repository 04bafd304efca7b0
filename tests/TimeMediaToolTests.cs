/*
 * Runs the time, calculation, media and transcription tools end to end through a ToolRegistry,
 * along with the local process sandbox that the media tools start programs through. Each test
 * builds real tools, wraps them in TypedToolAdapter and registers them. It then goes through Call,
 * which turns a JSON argument string into a ToolRequest and executes it with a context from
 * TestContexts, and Ok or Failed reads the output or the reason code. FixedClock pins time and
 * FakeServer answers HTTP in memory. The file-based tests work in a temporary folder that their
 * finally blocks delete.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using Microsoft.Extensions.Logging.Abstractions;
using static AgentPlatform.Tests.ToolResults;

namespace AgentPlatform.Tests;

/// <summary>
/// The time, calculation and media tools through the registry as the gateway calls them, and the
/// local process sandbox under them. The media test needs ffmpeg (Debian package ffmpeg) and fails
/// without it.
/// </summary>
public sealed class TimeMediaToolTests
{
    /// <summary>
    /// The calculator shares this registry with the time tool, and both adapters take the fixed
    /// clock.
    /// </summary>
    [Fact]
    public async Task TimeContextCountsBusinessDaysAndCalculatorKeepsPrecedence()
    {
        // Thursday 24 December 2026, 22:30 UTC: 23:30 in Rome, with Christmas on the Friday.
        var clock = new FixedClock(new DateTimeOffset(2026, 12, 24, 22, 30, 0, TimeSpan.Zero));
        // The weekend days and the holiday table decide isBusinessDay and businessDate. The
        // holiday key uses the same yyyy-MM-dd form the tool writes in "date".
        var options = new TimeContextOptions
        {
            TimeZone = "Europe/Rome", Locale = "it-IT", Weekend = ["saturday", "sunday"],
            Holidays = new() { ["2026-12-25"] = "Natale" },
        };
        var registry = Registry(
            new TypedToolAdapter<GetTimeContextRequest, TimeContextResult>(new GetTimeContextTool(options, clock), TrustLevel.AgentObservation, clock),
            new TypedToolAdapter<CalculateRequest, CalculateResult>(new CalculateTool(), TrustLevel.AgentObservation, clock));

        // At 22:30 UTC with Rome one hour ahead in winter, local time is 23:30 on the same day, so
        // date and weekday stay on the Thursday instead of rolling over.
        var now = Ok(await Call(registry, "get-time-context", """{"addBusinessDays":2}"""));
        Assert.Equal("2026-12-24T23:30:00+01:00", now.GetProperty("now").GetString());
        Assert.Equal("2026-12-24", now.GetProperty("date").GetString());
        Assert.Equal("giovedì", now.GetProperty("weekday").GetString());
        Assert.Equal("dicembre", now.GetProperty("month").GetString());
        Assert.True(now.GetProperty("isBusinessDay").GetBoolean());
        // Friday is a holiday and the weekend follows: Monday 28 is the first, Tuesday 29 the second.
        Assert.Equal("2026-12-29", now.GetProperty("businessDate").GetString());
        // EUR is expected even though the options set no Currency.
        Assert.Equal("EUR", now.GetProperty("currency").GetString());

        // "tomorrow" is taken from the local date and lands on the holiday. Stepping one business
        // day back from that non-business day gives the Thursday itself.
        var tomorrow = Ok(await Call(registry, "get-time-context", """{"date":"tomorrow","addBusinessDays":-1}"""));
        Assert.Equal("Natale", tomorrow.GetProperty("holiday").GetString());
        Assert.False(tomorrow.GetProperty("isBusinessDay").GetBoolean());
        Assert.Equal("2026-12-24", tomorrow.GetProperty("businessDate").GetString());

        // A per-call zone replaces the configured one. At this instant New York is five hours
        // behind UTC.
        var newYork = Ok(await Call(registry, "get-time-context", """{"timeZone":"America/New_York"}"""));
        Assert.Equal("-05:00", newYork.GetProperty("utcOffset").GetString());
        // Bad per-call input comes back as a reason code on the result, not as an exception.
        Assert.Equal("invalid_time_zone", Failed(await Call(registry, "get-time-context", """{"timeZone":"Mars/Olympus"}""")));
        Assert.Equal("invalid_date", Failed(await Call(registry, "get-time-context", """{"date":"next week"}""")));

        // The host builds the tool once at start-up, so bad settings must fail there.
        Assert.Throws<ArgumentException>(() => new GetTimeContextTool(new TimeContextOptions { TimeZone = "Mars/Olympus" }));
        // Each option kind is checked when the tool is built: locale, currency code, weekday names
        // and holiday keys (month 13 here) all throw ArgumentException.
        Assert.Throws<ArgumentException>(() => new GetTimeContextTool(new TimeContextOptions { Locale = "xx-NOPE" }));
        Assert.Throws<ArgumentException>(() => new GetTimeContextTool(new TimeContextOptions { Currency = "XYZ" }));
        Assert.Throws<ArgumentException>(() => new GetTimeContextTool(new TimeContextOptions { Weekend = ["funday"] }));
        Assert.Throws<ArgumentException>(() => new GetTimeContextTool(new TimeContextOptions { Holidays = new() { ["2026-13-01"] = "x" } }));
        // The default options must pass the same checks.
        _ = new GetTimeContextTool(new TimeContextOptions());

        // Reads "value" as a decimal, so the expected values below compare exactly.
        async Task<decimal> Calc(string json) => Ok(await Call(registry, "calculate", json)).GetProperty("value").GetDecimal();
        // Precedence trace: 4^2 = 16, 3*16 = 48, 48/(1-3) = -24, and 2 + -24 = -22.
        Assert.Equal(-22m, await Calc("""{"expression":"2 + 3 * 4 ^ 2 / (1 - 3)"}"""));
        // Unary minus binds looser than ^, so this is -(2^2) = -4, not (-2)^2 = 4.
        Assert.Equal(-4m, await Calc("""{"expression":"-2^2"}"""));
        // ^ groups to the right: 2^(3^2) = 2^9 = 512, where grouping to the left would give 8^2 =
        // 64.
        Assert.Equal(512m, await Calc("""{"expression":"2^3^2"}"""));
        // Exactly 0.3, with no binary floating-point remainder.
        Assert.Equal(0.3m, await Calc("""{"expression":"0.1 + 0.2"}"""));
        Assert.Equal(1m, await Calc("""{"expression":"7 % 3"}"""));
        // sqrt(16) = 4 and round(3.456, 1) = 3.5, so max returns 4.
        Assert.Equal(4m, await Calc("""{"expression":"max(1, sqrt(16), round(3.456, 1))"}"""));
        // "decimals" rounds the result, turning 0.333… into 0.3333.
        Assert.Equal(0.3333m, await Calc("""{"expression":"1/3","decimals":4}"""));
        // The zero divisor only appears once (2 - 2) is evaluated, and it is still reported as
        // division_by_zero.
        Assert.Equal("division_by_zero", Failed(await Call(registry, "calculate", """{"expression":"1 / (2 - 2)"}""")));
        // A trailing operator here and an unclosed parenthesis on the next line both count as
        // syntax.
        Assert.Equal("syntax", Failed(await Call(registry, "calculate", """{"expression":"2 +"}""")));
        Assert.Equal("syntax", Failed(await Call(registry, "calculate", """{"expression":"(1 + 2"}""")));
        Assert.Equal("unknown_function", Failed(await Call(registry, "calculate", """{"expression":"cosh(1)"}""")));
        // 10^30 is past the range of the decimal the result is read as, about 7.9 × 10^28.
        Assert.Equal("overflow", Failed(await Call(registry, "calculate", """{"expression":"10^30"}""")));
        Assert.Equal("domain", Failed(await Call(registry, "calculate", """{"expression":"sqrt(-1)"}""")));
    }

    [Fact]
    public async Task MediaToolsProbeAVideoTakeAFrameAndReadATranscriptWindow()
    {
        // The tools get this folder as their root, and every request path below is relative to it.
        var root = Directory.CreateTempSubdirectory("media-tools-").FullName;
        try
        {
            var sandbox = new LocalProcessSandboxExecutor(TimeProvider.System, NullLogger<LocalProcessSandboxExecutor>.Instance);
            // The sandbox under test runs ffmpeg to make a one-second 320x240 test pattern at 25
            // fps with a 440 Hz tone. -shortest stops the file at the shorter input, and the wall
            // clock is raised to 60 s.
            var made = await sandbox.ExecuteAsync(SandboxSpec.Create("ffmpeg",
                ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=1:size=320x240:rate=25",
                 "-f", "lavfi", "-i", "sine=frequency=440:duration=1", "-shortest", "-pix_fmt", "yuv420p", Path.Combine(root, "clip.mp4")],
                "", SandboxLimits.Default with { MaxWallClock = TimeSpan.FromSeconds(60) }), CancellationToken.None);
            Assert.True(made.ExitCode == 0, $"ffmpeg (Debian package ffmpeg) must be installed: exit {made.ExitCode} {made.StdErr}");
            // The JSON file exists to be refused as unsupported. The subtitle file has cues at
            // 0–0.4 s, 0.4–0.8 s and 1.0–2.0 s, leaving a gap before the third.
            await File.WriteAllTextAsync(Path.Combine(root, "notes.json"), """{"not":"media"}""");
            await File.WriteAllTextAsync(Path.Combine(root, "clip.srt"),
                "1\n00:00:00,000 --> 00:00:00,400\nfirst\n\n2\n00:00:00,400 --> 00:00:00,800\nsecond <b>bold</b>\n\n3\n00:00:01,000 --> 00:00:02,000\nthird\n");

            var artifacts = new TestArtifactStore();
            var registry = Registry(
                new TypedToolAdapter<MediaInfoRequest, MediaInfoResult>(new MediaInfoTool(root, sandbox), TrustLevel.AgentObservation, TimeProvider.System),
                new TypedToolAdapter<ExtractFrameRequest, FrameResult>(new ExtractFrameTool(root, sandbox, artifacts), TrustLevel.AgentObservation, TimeProvider.System),
                new TypedToolAdapter<ReadTranscriptRequest, ReadTranscriptResult>(new ReadTranscriptTool(root), TrustLevel.AgentObservation, TimeProvider.System));

            // The duration is accepted anywhere from 0.9 to 1.2 s around the one-second source.
            var info = Ok(await Call(registry, "media-info", """{"path":"clip.mp4"}"""));
            Assert.InRange(info.GetProperty("duration").GetDouble(), 0.9, 1.2);
            Assert.Contains("mp4", info.GetProperty("format").GetString());
            // The subtitle file beside the clip is reported as its transcript.
            Assert.Equal("clip.srt", info.GetProperty("transcript").GetString());
            var video = info.GetProperty("streams").EnumerateArray().Single(s => s.GetProperty("type").GetString() == "video");
            Assert.Equal(320, video.GetProperty("width").GetInt32());
            Assert.Equal(25, video.GetProperty("fps").GetDouble());
            Assert.Contains(info.GetProperty("streams").EnumerateArray(), s => s.GetProperty("type").GetString() == "audio");
            Assert.Equal("not_found", Failed(await Call(registry, "media-info", """{"path":"missing.mp4"}""")));
            // A relative path that climbs out of the root is refused as path_escape.
            Assert.Equal("path_escape", Failed(await Call(registry, "media-info", """{"path":"../../etc/passwd"}""")));
            Assert.Equal("unsupported", Failed(await Call(registry, "media-info", """{"path":"notes.json"}""")));

            // The raw result is kept because the artifact reference sits on it, not in the JSON
            // output.
            var call = await Call(registry, "extract-frame", """{"path":"clip.mp4","at":0.5}""");
            var frame = Ok(call);
            Assert.Equal(320, frame.GetProperty("width").GetInt32());
            Assert.Equal(240, frame.GetProperty("height").GetInt32());
            Assert.NotNull(call.OutputArtifact);
            var png = await artifacts.GetAsync(call.OutputArtifact.Id, CancellationToken.None);
            // The stored frame must be over 100 bytes and begin with the four-byte PNG signature.
            Assert.True(png is { Length: > 100 } && png.Value.Span[..4].SequenceEqual((byte[])[0x89, 0x50, 0x4E, 0x47]), "the artifact is not a PNG");
            // The byte count in the output must equal the length of what was stored.
            Assert.Equal(frame.GetProperty("bytes").GetInt64(), png.Value.Length);
            // Ten seconds is past the end of the one-second clip.
            Assert.Equal("no_frame", Failed(await Call(registry, "extract-frame", """{"path":"clip.mp4","at":10}""")));

            // The window 0.5–0.9 s overlaps only the second cue; its markup is gone.
            var window = Ok(await Call(registry, "read-transcript", """{"path":"clip.srt","from":0.5,"to":0.9}"""));
            // totalCues counts every cue in the file, not only those in the window.
            Assert.Equal(3, window.GetProperty("totalCues").GetInt32());
            var cue = Assert.Single(window.GetProperty("cues").EnumerateArray());
            Assert.Equal("second bold", cue.GetProperty("text").GetString());
            // The cue keeps its own start of 0.4 s rather than being clipped to the window's 0.5
            // s.
            Assert.Equal(0.4, cue.GetProperty("start").GetDouble());
            Assert.Equal("unsupported", Failed(await Call(registry, "read-transcript", """{"path":"clip.mp4"}""")));
            // A window whose start lies after its end is refused.
            Assert.Equal("invalid_window", Failed(await Call(registry, "read-transcript", """{"path":"clip.srt","from":2,"to":1}""")));
        }
        finally
        {
            // The recursive delete runs even when an assertion fails, removing the clip, frame
            // inputs and text files.
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task TranscribeAudioPostsMultipartAndReadsTheSegments()
    {
        var root = Directory.CreateTempSubdirectory("transcribe-").FullName;
        try
        {
            // The file starts with a RIFF header followed by arbitrary bytes, including 0 and 255,
            // to check that binary data reaches the request unchanged.
            byte[] audio = [.. "RIFF"u8, 1, 2, 3, 0, 255];
            await File.WriteAllBytesAsync(Path.Combine(root, "talk.wav"), audio);
            await File.WriteAllTextAsync(Path.Combine(root, "notes.txt"), "not audio");
            // This server answers 200 only when the form asks for verbose_json, and 500 otherwise.
            // Its reply gives duration and one start as strings and pads the text with spaces.
            var server = new FakeServer(request => request.Form.Contains("name=\"response_format\"\r\n\r\nverbose_json")
                ? (HttpStatusCode.OK, """{"text":" hello there ","language":"english","duration":"2.5","segments":[{"start":0,"end":1.2,"text":" hello"},{"start":"1.2","end":2.5,"text":"there"}]}""")
                : (HttpStatusCode.InternalServerError, "boom"));
            // The base URL ends in a slash, so the tool's relative path is appended after v1/, as
            // the URL check below shows.
            var options = new TranscriptionOptions { BaseUrl = "http://stt.test/v1/", Model = "whisper-1", ApiKey = "k-123" };
            var registry = Registry(new TypedToolAdapter<TranscribeAudioRequest, TranscriptionResult>(
                new TranscribeAudioTool(root, options, new HttpClient(server)), TrustLevel.UntrustedExternalData, TimeProvider.System));

            var reply = Ok(await Call(registry, "transcribe-audio", """{"path":"talk.wav","language":"en"}"""));
            // The surrounding spaces in the server text are trimmed.
            Assert.Equal("hello there", reply.GetProperty("text").GetString());
            Assert.Equal("english", reply.GetProperty("language").GetString());
            // The duration sent as the string "2.5" comes back as a number, as does the second
            // segment's start.
            Assert.Equal(2.5, reply.GetProperty("duration").GetDouble());
            var segments = reply.GetProperty("segments").EnumerateArray().ToList();
            Assert.Equal(2, segments.Count);
            Assert.Equal(1.2, segments[1].GetProperty("start").GetDouble());
            Assert.Equal("hello", segments[0].GetProperty("text").GetString());

            var sent = Assert.Single(server.Requests);
            Assert.Equal(HttpMethod.Post, sent.Method);
            Assert.Equal("http://stt.test/v1/audio/transcriptions", sent.Uri.ToString());
            Assert.Equal("Bearer k-123", sent.Authorization);
            Assert.StartsWith("multipart/form-data; boundary=", sent.ContentType);
            // The boundary may be quoted in the header, so the quotes are stripped before building
            // the delimiters.
            var boundary = sent.ContentType["multipart/form-data; boundary=".Length..].Trim('"');
            // The body must open with the first delimiter and close with the final delimiter and
            // CRLF.
            Assert.StartsWith($"--{boundary}\r\n", sent.Form);
            Assert.EndsWith($"\r\n--{boundary}--\r\n", sent.Form);
            Assert.Contains("Content-Disposition: form-data; name=\"model\"\r\n\r\nwhisper-1\r\n", sent.Form);
            Assert.Contains("Content-Disposition: form-data; name=\"language\"\r\n\r\nen\r\n", sent.Form);
            Assert.Contains("Content-Disposition: form-data; name=\"file\"; filename=\"talk.wav\"\r\nContent-Type: audio/wav\r\n\r\n", sent.Form);
            // Latin1 maps each byte to exactly one character, so the raw audio, 0 and 255
            // included, shows up in Form unchanged.
            Assert.Contains(Encoding.Latin1.GetString(audio), sent.Form);

            // A server that refuses verbose_json is asked again for plain json, without segments.
            var plain = new FakeServer(request => request.Form.Contains("verbose_json")
                ? (HttpStatusCode.BadRequest, """{"error":"response_format"}""")
                : (HttpStatusCode.OK, """{"text":"just text"}"""));
            var fallback = Registry(new TypedToolAdapter<TranscribeAudioRequest, TranscriptionResult>(
                new TranscribeAudioTool(root, options, new HttpClient(plain)), TrustLevel.UntrustedExternalData, TimeProvider.System));
            var text = Ok(await Call(fallback, "transcribe-audio", """{"path":"talk.wav"}"""));
            Assert.Equal("just text", text.GetProperty("text").GetString());
            Assert.Empty(text.GetProperty("segments").EnumerateArray());
            // The first request asked for verbose_json and was refused. The second asked for plain
            // json.
            Assert.Equal(2, plain.Requests.Count);
            // This call passed no language, and the retry carries no language part either.
            Assert.DoesNotContain("name=\"language\"", plain.Requests[1].Form);

            var broken = Registry(new TypedToolAdapter<TranscribeAudioRequest, TranscriptionResult>(
                new TranscribeAudioTool(root, options, new HttpClient(new FakeServer(_ => (HttpStatusCode.ServiceUnavailable, "down")))),
                TrustLevel.UntrustedExternalData, TimeProvider.System));
            // A 503 from the server surfaces as server_error.
            Assert.Equal("server_error", Failed(await Call(broken, "transcribe-audio", """{"path":"talk.wav"}""")));
            Assert.Equal("unsupported", Failed(await Call(registry, "transcribe-audio", """{"path":"notes.txt"}""")));
            Assert.Equal("not_found", Failed(await Call(registry, "transcribe-audio", """{"path":"gone.wav"}""")));
            // A language containing CR LF is refused instead of being written into the form.
            Assert.Equal("invalid_language", Failed(await Call(registry, "transcribe-audio", """{"path":"talk.wav","language":"en\r\nx"}""")));
            // A base URL that is not HTTP is rejected when the tool is built.
            Assert.Throws<ArgumentException>(() => new TranscribeAudioTool(root, new TranscriptionOptions { BaseUrl = "ftp://x", Model = "m" }));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task LocalSandboxFeedsTheProgramOnStdinAndEnforcesItsLimits()
    {
        ISandboxExecutor sandbox = new LocalProcessSandboxExecutor(TimeProvider.System, NullLogger<LocalProcessSandboxExecutor>.Instance);
        // The executor reports its isolation as process-only.
        Assert.Equal(SandboxIsolation.ProcessOnly, sandbox.Isolation);
        var limits = SandboxLimits.Default with { MaxWallClock = TimeSpan.FromSeconds(20) };

        // The source is the program sh reads from stdin.
        var run = await sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-s"], "", limits, "echo hello; echo oops >&2; exit 3"), CancellationToken.None);
        // Stdout and stderr are captured separately, and the exit code 3 comes back without a
        // timeout or truncation flag.
        Assert.Equal((3, "hello\n", "oops\n", false, false), (run.ExitCode, run.StdOut, run.StdErr, run.TimedOut, run.OutputTruncated));
        // The hash is 64 lowercase hex characters. The next run differs only in source, and its
        // hash differs too.
        Assert.Matches("^[0-9a-f]{64}$", run.CommandHash);
        var other = await sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-s"], "", limits, "echo hello"), CancellationToken.None);
        Assert.NotEqual(run.CommandHash, other.CommandHash);

        // The third argument is data for stdin. tr uppercases it, and no newline is added.
        var piped = await sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-c", "tr a-z A-Z"], "stdin data", limits), CancellationToken.None);
        Assert.Equal("STDIN DATA", piped.StdOut);

        // Past the wall clock the whole tree is killed, the background sleep included.
        var slow = await sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-c", "sleep 30 & echo $!; wait"], "",
            limits with { MaxWallClock = TimeSpan.FromMilliseconds(500) }), CancellationToken.None);
        Assert.True(slow.TimedOut);
        // The lower bound shows the run was not cut short. The upper bound stays far below the 30
        // s sleep.
        Assert.InRange(slow.Duration, TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(10));
        var child = $"/proc/{slow.StdOut.Trim()}/stat";
        // In /proc/<pid>/stat the field after the ") " that ends the command name is the process
        // state. The sleep must be gone or a zombie (Z).
        Assert.True(!File.Exists(child) || File.ReadAllText(child).Split(") ")[1].StartsWith('Z'), "the background sleep outlived the run");

        var loud = await sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-c", "head -c 100000 /dev/zero | tr '\\000' x"], "",
            limits with { MaxOutputBytes = 1000 }), CancellationToken.None);
        Assert.Equal((0, 1000, true), (loud.ExitCode, loud.StdOut.Length, loud.OutputTruncated));

        // The variable is set in the test process, and the child printing the default "none" shows
        // it was not passed on.
        Environment.SetEnvironmentVariable("TIME_MEDIA_TEST_API_KEY", "s3cret");
        var secret = await sandbox.ExecuteAsync(SandboxSpec.Create("sh", ["-c", "echo ${TIME_MEDIA_TEST_API_KEY:-none}"], "", limits), CancellationToken.None);
        Assert.Equal("none\n", secret.StdOut);

        var missing = await sandbox.ExecuteAsync(SandboxSpec.Create("no-such-program-here", [], "", limits), CancellationToken.None);
        // 127 is the shell's code for a command that cannot be found.
        Assert.Equal(127, missing.ExitCode);

        // Found on the search path, sh comes back as a rooted path. Given a folder that does not
        // exist, or a name that is not found, the name comes back as given.
        Assert.True(Path.IsPathRooted(LocalProcessSandboxExecutor.ResolveExecutable("sh")));
        Assert.Equal("sh", LocalProcessSandboxExecutor.ResolveExecutable("sh", "/no/such/folder"));
        Assert.Equal("no-such-program-here", LocalProcessSandboxExecutor.ResolveExecutable("no-such-program-here"));
        // The extension check ignores case.
        Assert.True(LocalProcessSandboxExecutor.IsBatchFile(@"C:\tools\run.CMD"));
        // The program path and the argument with a space are quoted, the plain argument is left
        // bare, embedded quotes are doubled, and the percent argument becomes the form shown.
        Assert.Equal("\"C:\\t\\run.bat\" plain \"a b\" \"50%%cd:~,%\" \"say \"\"hi\"\"\"",
            LocalProcessSandboxExecutor.BatchCommandLine(@"C:\t\run.bat", ["plain", "a b", "50%", "say \"hi\""]));
    }

    private static ToolRegistry Registry(params IExecutableTool[] tools) => new(tools);

    /// <summary>
    /// The test fails if the tool is not registered under this name.
    /// </summary>
    private static Task<ToolExecutionResult> Call(ToolRegistry registry, string tool, string json)
    {
        Assert.True(registry.TryGet(tool, out var executable));
        var proposal = ProposalId.New();
        using var document = JsonDocument.Parse(json);
        // The element is cloned because the document is disposed when Call returns, while the tool
        // may still read the arguments.
        var request = new ToolRequest(proposal, tool, document.RootElement.Clone(), "");
        // The request and the context carry the same proposal id.
        return executable.ExecuteAsync(request, TestContexts.For(tool, proposal), CancellationToken.None);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so every caller that asks the time sees the one frozen
    /// instant.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Form is the whole request body decoded as Latin1.
    /// </summary>
    private sealed record SentRequest(HttpMethod Method, Uri Uri, string? Authorization, string ContentType, string Form);

    /// <summary>A transcription server in memory: records each request and answers with the given reply.</summary>
    private sealed class FakeServer(Func<SentRequest, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
    {
        public List<SentRequest> Requests { get; } = [];

        /// <summary>
        /// The body is read as bytes and recorded before the reply function is called. Every reply
        /// is labelled application/json, even plain text such as "boom".
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            var sent = new SentRequest(request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(),
                request.Content.Headers.ContentType!.ToString(), Encoding.Latin1.GetString(body));
            Requests.Add(sent);
            var (status, reply) = answer(sent);
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }
}

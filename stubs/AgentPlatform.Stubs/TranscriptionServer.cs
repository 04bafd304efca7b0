// Stand-in for a speech-to-text server. It does NO speech recognition and holds no model: the
// "transcript" only describes the upload it received ("[stand-in transcript: talk.wav, 32044 bytes]"),
// so the platform's transcribe-audio tool can be tried end to end on a machine without such a server.
// It answers, on any path prefix (e.g. /v1):
//   POST .../audio/transcriptions   OpenAI-compatible, multipart/form-data with "file", "model",
//                                   optional "language" and "response_format" (json, verbose_json
//                                   or text; default json)
// verbose_json carries the language sent (null when none), the duration (read from a WAV header;
// null for other formats, which it does not decode) and one segment spanning the whole file.
using System.Buffers.Binary;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AgentPlatform.Stubs;

public static class TranscriptionServer
{
    public const string DefaultUrls = "http://127.0.0.1:11501";

    static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static async Task<int> RunAsync(string[] args)
    {
        var urls = DefaultUrls;
        foreach (var (name, arg, value) in StubOptions.Parse(args))
        {
            try
            {
                switch (name)
                {
                    case "--urls": urls = value(); break;
                    case "-h" or "--help": return Usage(null);
                    default: return Usage($"unknown option '{arg}'");
                }
            }
            catch (ArgumentException e)
            {
                return Usage(e.Message);
            }
        }

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        var app = builder.Build();
        app.Run(HandleAsync);

        await app.StartAsync().ConfigureAwait(false);
        Console.WriteLine($"transcription-server stand-in (no speech recognition; transcripts only describe the upload) listening on {string.Join(", ", app.Urls)}");
        await app.WaitForShutdownAsync().ConfigureAwait(false);
        return 0;
    }

    static int Usage(string? error)
    {
        if (error is not null) Console.Error.WriteLine("transcription-server: " + error);
        Console.Error.WriteLine("usage: transcription-server [--urls URL[;URL...]]   (default --urls " + DefaultUrls + ")");
        return error is null ? 0 : 2;
    }

    static async Task HandleAsync(HttpContext context)
    {
        var path = (context.Request.Path.Value ?? "/").TrimEnd('/');
        if (!path.EndsWith("/audio/transcriptions", StringComparison.Ordinal))
        {
            if (HttpMethods.IsGet(context.Request.Method) && path.Length == 0)
            {
                await context.Response.WriteAsync("transcription-server stand-in: no speech recognition; POST .../audio/transcriptions\n").ConfigureAwait(false);
                return;
            }
            await ErrorAsync(context, StatusCodes.Status404NotFound, $"no such endpoint: {context.Request.Path}").ConfigureAwait(false);
            return;
        }
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            await ErrorAsync(context, StatusCodes.Status405MethodNotAllowed, "use POST").ConfigureAwait(false);
            return;
        }
        if (!context.Request.HasFormContentType)
        {
            await ErrorAsync(context, StatusCodes.Status400BadRequest, "the body must be multipart/form-data").ConfigureAwait(false);
            return;
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted).ConfigureAwait(false);
        var file = form.Files["file"];
        // Any non-empty model name is accepted and only logged, and other form fields such as
        // prompt or temperature are ignored, whereas the OpenAI service rejects unknown models and
        // uses those fields.
        var model = form["model"].ToString();
        if (file is null || model.Length == 0)
        {
            await ErrorAsync(context, StatusCodes.Status400BadRequest, "the form needs a \"file\" and a \"model\"").ConfigureAwait(false);
            return;
        }
        var format = form["response_format"].ToString() is { Length: > 0 } f ? f : "json";
        // The OpenAI endpoint also answers srt and vtt, but this stub rejects those formats with
        // 400.
        if (format is not ("json" or "verbose_json" or "text"))
        {
            await ErrorAsync(context, StatusCodes.Status400BadRequest, $"response_format '{format}' is not supported by the stand-in (json, verbose_json, text)").ConfigureAwait(false);
            return;
        }

        var bytes = new byte[file.Length];
        await using (var stream = file.OpenReadStream())
        {
            await stream.ReadExactlyAsync(bytes, context.RequestAborted).ConfigureAwait(false);
        }
        var text = $"[stand-in transcript: {file.FileName}, {bytes.Length} bytes]";
        // The OpenAI service reports the language it detects, while this stub only echoes the form
        // field.
        var language = form["language"].ToString() is { Length: > 0 } l ? l : null;
        var duration = WavSeconds(bytes);
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} POST {context.Request.Path} model={model} file={file.FileName} bytes={bytes.Length} format={format}");

        if (format == "text")
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(text, context.RequestAborted).ConfigureAwait(false);
            return;
        }
        // Segments here carry only id, start, end and text, whereas OpenAI's verbose_json segments
        // also include fields such as tokens, avg_logprob and no_speech_prob.
        var reply = format == "json"
            ? new JsonObject { ["text"] = text }
            : new JsonObject
            {
                ["task"] = "transcribe",
                ["language"] = language,
                ["duration"] = duration,
                ["text"] = text,
                ["segments"] = new JsonArray(new JsonObject { ["id"] = 0, ["start"] = 0.0, ["end"] = duration ?? 0.0, ["text"] = text }),
            };
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.ToJsonString(Compact), context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>Seconds of a PCM WAV file from its "fmt " byte rate and "data" size; null for anything else.</summary>
    static double? WavSeconds(byte[] data)
    {
        if (data.Length < 12 || !data.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !data.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        uint byteRate = 0;
        for (var at = 12; at + 8 <= data.Length;)
        {
            var id = data.AsSpan(at, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4, 4));
            if (id.SequenceEqual("fmt "u8) && at + 16 <= data.Length) byteRate = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 16, 4));
            if (id.SequenceEqual("data"u8)) return byteRate == 0 ? null : Math.Round(Math.Min(size, (uint)(data.Length - at - 8)) / (double)byteRate, 3);
            if (size > (uint)data.Length) return null;
            at += 8 + (int)size + (int)(size & 1);
        }
        return null;
    }

    static Task ErrorAsync(HttpContext context, int status, string message)
    {
        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {status} {message}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(new JsonObject
        {
            ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = message },
        }.ToJsonString(Compact));
    }
}

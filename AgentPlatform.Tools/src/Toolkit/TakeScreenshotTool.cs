using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>take-screenshot takes no arguments: it captures the whole screen.</summary>
public sealed record TakeScreenshotRequest;

/// <summary>A screen capture stored as a PNG artifact, with the program that took it.</summary>
public sealed record ScreenshotResult(
    ArtifactId ArtifactId, string MediaType, long Bytes, int? Width, int? Height, string CapturedWith,
    [property: JsonIgnore] ArtifactReference OutputArtifact) : IToolOutputArtifact;

/// <summary>
/// <c>take-screenshot</c> — captures the screen as a PNG artifact with the first capture program
/// installed for the display there is: grim or gnome-screenshot on Wayland; ImageMagick's import,
/// scrot, gnome-screenshot or ffmpeg's x11grab on X11; screencapture on macOS. With no display or
/// no such program the call fails as <c>take-screenshot.unavailable</c>. Screens show anything, so
/// the host can keep the output on local models (localOnly).
/// </summary>
public sealed class TakeScreenshotTool : ToolkitTool<TakeScreenshotRequest, ScreenshotResult>
{
    private const string Name = "take-screenshot";
    private static readonly SandboxLimits Limits = new(TimeSpan.FromSeconds(30), 64_000, 8, 512);
    private readonly ISandboxExecutor _executor;
    private readonly IArtifactStore _artifacts;

    public TakeScreenshotTool(ISandboxExecutor executor, IArtifactStore artifacts, bool localOnly)
        : base(Define(Name, "capture the whole screen as a PNG image, stored as an artifact",
            ToolOperation.Write, SideEffectKind.ProcessExecution, RiskTier.ReversibleWrite, "screen", 45, 10, false,
            localOnly ? DataPlacement.LocalOnly : null))
        => (_executor, _artifacts) = (executor, artifacts);

    public override string ResolveResource(TakeScreenshotRequest request) => "screen";

    public override async Task<ScreenshotResult> ExecuteAsync(TakeScreenshotRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        using var scratch = new MediaToolFiles.Scratch();
        var file = scratch.PathOf("screen.png");
        var (program, args) = Capturer(file);
        var result = await _executor.ExecuteAsync(SandboxSpec.Create(program, args, string.Empty, Limits), cancellationToken).ConfigureAwait(false);
        var name = Path.GetFileName(program);
        MediaToolFiles.Check(Name, name, result, "failed", $"{name} could not capture the screen");

        var bytes = File.Exists(file) ? await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false) : [];
        if (MediaToolFiles.PngSize(bytes) is not { } size)
        {
            throw new ToolExecutionException($"{Name}.failed", $"{name} wrote no PNG image");
        }

        var artifact = await _artifacts.PutAsync(bytes, "image/png", "screenshot", cancellationToken).ConfigureAwait(false);
        return new ScreenshotResult(artifact.Id, "image/png", bytes.Length, size.Width, size.Height, name, artifact);
    }

    /// <summary>The first installed capture program for this display, with its arguments.</summary>
    private static (string Program, string[] Args) Capturer(string file)
    {
        var x11 = Environment.GetEnvironmentVariable("DISPLAY");
        var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
        List<(string Program, string[] Args)> candidates = [];
        if (OperatingSystem.IsMacOS())
        {
            candidates.Add(("screencapture", ["-x", "-t", "png", file]));
        }
        else if (!OperatingSystem.IsWindows())
        {
            if (!string.IsNullOrEmpty(wayland))
            {
                candidates.Add(("grim", [file]));
                candidates.Add(("gnome-screenshot", ["-f", file]));
            }

            if (!string.IsNullOrEmpty(x11))
            {
                candidates.Add(("import", ["-window", "root", "-silent", file]));
                candidates.Add(("scrot", [file]));
                candidates.Add(("gnome-screenshot", ["-f", file]));
                candidates.Add(("ffmpeg", ["-hide_banner", "-nostdin", "-loglevel", "error", "-f", "x11grab", "-i", x11, "-frames:v", "1", "-update", "1", "-y", file]));
            }

            if (candidates.Count == 0)
            {
                throw new ToolExecutionException($"{Name}.unavailable", "there is no display to capture (neither DISPLAY nor WAYLAND_DISPLAY is set)");
            }
        }

        foreach (var (program, args) in candidates)
        {
            if (LocalProcessSandboxExecutor.ResolveExecutable(program) is var found && found != program)
            {
                return (found, args);
            }
        }

        throw new ToolExecutionException($"{Name}.unavailable", candidates.Count == 0
            ? "no screen capture program is supported on this system"
            : $"no screen capture program is installed (looked for {string.Join(", ", candidates.Select(c => c.Program).Distinct())})");
    }
}

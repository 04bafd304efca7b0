using System.Buffers.Binary;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>What the media tools share: workspace file lookup, process outcomes and PNG sizes.</summary>
internal static class MediaToolFiles
{
    /// <summary>
    /// An existing workspace file, with the tool's own codes: <c>&lt;tool&gt;.path_escape</c> for a
    /// path that leaves the workspace, <c>&lt;tool&gt;.not_found</c> for one that is not a file.
    /// </summary>
    public static string Existing(string tool, string root, string relative)
    {
        string path;
        try
        {
            path = FileToolPaths.SafePath(root, relative);
        }
        catch (ToolExecutionException e) when (e.Code == "file.path_escape")
        {
            throw new ToolExecutionException($"{tool}.path_escape", e.Message);
        }

        return File.Exists(path) ? path : throw new ToolExecutionException($"{tool}.not_found", $"'{relative}' is not a file in the workspace");
    }

    /// <summary>
    /// Throws the tool's code for a run that did not succeed: <c>unavailable</c> when the program
    /// could not be started (exit 127), <c>timeout</c>, or <paramref name="failure"/> with the end of
    /// its stderr.
    /// </summary>
    public static void Check(string tool, string program, SandboxResult result, string failure, string what)
    {
        if (result.TimedOut)
        {
            throw new ToolExecutionException($"{tool}.timeout", $"{program} did not finish in time");
        }

        if (result.ExitCode == LocalProcessSandboxExecutor.NotFoundExitCode)
        {
            throw new ToolExecutionException($"{tool}.unavailable", $"{program} is not installed on this host");
        }

        if (result.ExitCode != 0)
        {
            throw new ToolExecutionException($"{tool}.{failure}", $"{what}: {Excerpt(result.StdErr)}");
        }
    }

    /// <summary>The last few hundred characters of a process's stderr, where the reason usually is.</summary>
    public static string Excerpt(string stderr)
    {
        var text = stderr.Trim();
        return text.Length == 0 ? "(no message)" : text.Length <= 400 ? text : "…" + text[^400..];
    }

    /// <summary>Width and height from a PNG's IHDR chunk; null for anything else.</summary>
    public static (int Width, int Height)? PngSize(ReadOnlySpan<byte> png) =>
        png.Length >= 24 && png[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) && png[12..16].SequenceEqual("IHDR"u8)
            ? (BinaryPrimitives.ReadInt32BigEndian(png[16..20]), BinaryPrimitives.ReadInt32BigEndian(png[20..24]))
            : null;

    /// <summary>A temporary folder for a process's output file, removed with <see cref="IDisposable.Dispose"/>.</summary>
    public sealed class Scratch : IDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("agentplatform-media-");

        public string PathOf(string name) => Path.Combine(_folder.FullName, name);

        public void Dispose()
        {
            try
            {
                _folder.Delete(recursive: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A leftover temp folder is not worth failing the call for.
            }
        }
    }
}

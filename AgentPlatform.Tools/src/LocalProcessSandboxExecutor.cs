using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Logging;

namespace AgentPlatform.Tools;

/// <summary>
/// Runs a sandbox spec as a plain local process. There is no container, so the child shares the
/// host's user, filesystem and network (<see cref="SandboxIsolation.ProcessOnly"/>). It does get a
/// fresh scratch folder as its working directory and an environment without variables whose names
/// look like secrets. A spec may instead name its working directory and add environment variables
/// of its own. The wall clock and the output size are enforced; MaxProcesses and
/// MaxMemoryMb are not, since a process-level executor has no portable way to enforce them.
/// </summary>
public sealed class LocalProcessSandboxExecutor(TimeProvider timeProvider, ILogger<LocalProcessSandboxExecutor> logger) : ISandboxExecutor
{
    /// <summary>The shell's exit code for a command that cannot be found or started.</summary>
    internal const int NotFoundExitCode = 127;

    /// <summary>How long output may keep coming after the process ended (a child may still hold the pipe).</summary>
    private static readonly TimeSpan DrainGrace = TimeSpan.FromSeconds(2);

    private static readonly string[] SecretMarkers = ["KEY", "TOKEN", "SECRET", "PASSWORD", "PASSWD", "CREDENTIAL"];

    public SandboxIsolation Isolation => SandboxIsolation.ProcessOnly;

    /// <summary>
    /// Stdin is written to the process; when it is empty, the spec's Source is written instead, as the
    /// program of an interpreter that reads it from stdin (<c>python3 -</c>, <c>node -</c>,
    /// <c>sh -s</c>). Stdout and stderr each keep at most MaxOutputBytes. A command that cannot be
    /// started comes back with exit code 127 and the reason on stderr.
    /// </summary>
    public async Task<SandboxResult> ExecuteAsync(SandboxSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (!string.IsNullOrEmpty(spec.Source) && spec.Stdin.Length > 0)
        {
            throw new ArgumentException("a sandbox spec carries either a program source or standard input, not both", nameof(spec));
        }

        var hash = CommandHash(spec);
        var started = timeProvider.GetTimestamp();
        // A spec that names its own folder runs there; only a scratch folder is made (and removed) here.
        var scratch = spec.WorkingDirectory is null ? Directory.CreateTempSubdirectory("agentplatform-sandbox-") : null;
        try
        {
            using var process = new Process { StartInfo = StartInfo(spec, spec.WorkingDirectory ?? scratch!.FullName) };
            try
            {
                process.Start();
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                logger.LogWarning("sandbox {Hash}: cannot start {Command}: {Reason}", hash[..12], spec.Command, e.Message);
                return new SandboxResult(NotFoundExitCode, string.Empty, $"{spec.Command}: {e.Message}", false, false,
                    timeProvider.GetElapsedTime(started), hash);
            }

            logger.LogDebug("sandbox {Hash}: started {Command} as process {Pid}", hash[..12], spec.Command, process.Id);
            var stdout = new Capture(spec.Limits.MaxOutputBytes);
            var stderr = new Capture(spec.Limits.MaxOutputBytes);
            var io = Task.WhenAll(
                WriteInputAsync(process, spec.Stdin.Length > 0 ? spec.Stdin : spec.Source ?? string.Empty),
                stdout.DrainAsync(process.StandardOutput.BaseStream),
                stderr.DrainAsync(process.StandardError.BaseStream));

            var timedOut = false;
            using var deadline = new CancellationTokenSource(spec.Limits.MaxWallClock, timeProvider);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
            try
            {
                await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole tree goes: an interpreter's own children must not outlive the run.
                KillTree(process);
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                timedOut = true;
                logger.LogWarning("sandbox {Hash}: {Command} exceeded its {Limit} wall clock and was killed",
                    hash[..12], spec.Command, spec.Limits.MaxWallClock);
            }

            // A descendant that left the process tree can hold the pipes open for ever, so the
            // output is taken as it stands once the grace has passed.
            await Task.WhenAny(io, Task.Delay(DrainGrace, timeProvider, CancellationToken.None)).ConfigureAwait(false);
            return new SandboxResult(process.ExitCode, stdout.Text(), stderr.Text(), timedOut,
                stdout.Truncated || stderr.Truncated, timeProvider.GetElapsedTime(started), hash);
        }
        finally
        {
            try
            {
                scratch?.Delete(recursive: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.LogDebug("sandbox {Hash}: scratch folder {Folder} left behind: {Reason}", hash[..12], scratch!.FullName, e.Message);
            }
        }
    }

    /// <summary>
    /// The full path of <paramref name="program"/> on PATH (or on <paramref name="searchPath"/>, a
    /// PATH-style list); on Windows PATHEXT extensions are tried. A name with a directory in it, or one
    /// not found, comes back unchanged.
    /// </summary>
    public static string ResolveExecutable(string program, string? searchPath = null)
    {
        if (string.IsNullOrWhiteSpace(program) || program.IndexOfAny(['/', '\\']) >= 0 || Path.IsPathRooted(program))
        {
            return program;
        }

        string[] extensions = OperatingSystem.IsWindows() && !Path.HasExtension(program)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [string.Empty];
        var directories = (searchPath ?? Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var directory in directories)
        {
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(directory.Trim('"'), program + extension);
                if (IsExecutableFile(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
        }

        return program;
    }

    /// <summary>A Windows batch file (.bat or .cmd), which only cmd.exe can run.</summary>
    public static bool IsBatchFile(string path) =>
        Path.GetExtension(path) is var extension
        && (extension.Equals(".bat", StringComparison.OrdinalIgnoreCase) || extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase));

    /// <summary>cmd.exe in the system folder (never taken from COMSPEC, which the environment could redirect).</summary>
    public static string CommandInterpreter() => Path.Combine(Environment.SystemDirectory, "cmd.exe");

    /// <summary>
    /// The command line of a batch file for <c>cmd.exe /d /s /c "…"</c>: the script path and each
    /// argument quoted where needed, inner quotes doubled and <c>%</c> neutralised so cmd expands no
    /// variable. Line breaks and NUL cannot be passed safely and are refused.
    /// </summary>
    public static string BatchCommandLine(string executable, IReadOnlyList<string> arguments)
    {
        if (executable.Contains('"') || executable.AsSpan().IndexOfAny('\0', '\r', '\n') >= 0)
        {
            throw new ArgumentException("a batch file path cannot hold quotes or line breaks", nameof(executable));
        }

        var line = new StringBuilder().Append('"').Append(executable).Append('"');
        foreach (var argument in arguments)
        {
            line.Append(' ');
            AppendBatchArgument(line, argument);
        }

        return line.ToString();
    }

    private ProcessStartInfo StartInfo(SandboxSpec spec, string workingDirectory)
    {
        var executable = ResolveExecutable(spec.Command);
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (OperatingSystem.IsWindows() && IsBatchFile(executable))
        {
            startInfo.FileName = CommandInterpreter();
            startInfo.Arguments = "/d /s /c \"" + BatchCommandLine(executable, spec.Args) + "\"";
        }
        else
        {
            foreach (var argument in spec.Args)
            {
                startInfo.ArgumentList.Add(argument);
            }
        }

        // Best effort only: API keys and tokens the host holds should not reach agent code.
        foreach (var name in startInfo.Environment.Keys.Where(IsSecretName).ToList())
        {
            startInfo.Environment.Remove(name);
        }

        // The spec's own variables come last: the host chose them, so they are kept even when
        // their names look like secrets.
        foreach (var (name, value) in spec.Environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        return startInfo;
    }

    private static bool IsSecretName(string name) =>
        SecretMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    private static async Task WriteInputAsync(Process process, string input)
    {
        try
        {
            if (input.Length > 0)
            {
                await process.StandardInput.WriteAsync(input).ConfigureAwait(false);
            }
        }
        catch (IOException)
        {
            // The process exited or closed its stdin before reading it all.
        }
        finally
        {
            try
            {
                process.StandardInput.Close();
            }
            catch (IOException)
            {
            }
        }
    }

    private static void KillTree(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // It exited on its own in the meantime.
        }
    }

    private static bool IsExecutableFile(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        return OperatingSystem.IsWindows()
            || (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
    }

    /// <summary>Lower-case hex SHA-256 over the command, each argument and the source, each length-prefixed.</summary>
    internal static string CommandHash(SandboxSpec spec)
    {
        var text = new StringBuilder();
        foreach (var part in (string[])[spec.Command, .. spec.Args])
        {
            text.Append(part.Length).Append(':').Append(part).Append('\n');
        }

        text.Append("source ").Append(spec.Source?.Length ?? -1).Append(':').Append(spec.Source);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>Quoting for one batch argument, the approach of Rust's std after CVE-2024-24576.</summary>
    private static void AppendBatchArgument(StringBuilder line, string argument)
    {
        if (argument.AsSpan().IndexOfAny('\0', '\r', '\n') >= 0)
        {
            throw new ArgumentException("a batch file argument cannot hold line breaks or NUL", nameof(argument));
        }

        // Anything but letters, digits and a few harmless symbols is quoted; a trailing backslash
        // is quoted too, so it cannot escape a closing quote the script adds.
        var quote = argument.Length == 0 || argument.EndsWith('\\')
            || argument.Any(c => char.IsControl(c) || (char.IsAscii(c) && !char.IsAsciiLetterOrDigit(c) && !@"#$*+-./:?@\_".Contains(c)));
        if (quote)
        {
            line.Append('"');
        }

        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                line.Append(c);
                continue;
            }

            if (c == '"')
            {
                // Backslashes before a quote are doubled and the quote itself is doubled.
                line.Append('\\', backslashes).Append('"');
            }
            else if (c == '%')
            {
                // "%%cd:~,%" expands to nothing, so the '%' that follows starts no variable name.
                line.Append("%%cd:~,");
            }

            backslashes = 0;
            line.Append(c);
        }

        if (quote)
        {
            line.Append('\\', backslashes).Append('"');
        }
    }

    /// <summary>One output stream, kept up to a byte limit; the rest is read and dropped.</summary>
    private sealed class Capture(int limit)
    {
        private readonly Lock _lock = new();
        private readonly MemoryStream _kept = new();

        public bool Truncated { get; private set; }

        public async Task DrainAsync(Stream stream)
        {
            var buffer = new byte[16 * 1024];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    using (_lock.EnterScope())
                    {
                        var room = (int)Math.Max(0, limit - _kept.Length);
                        _kept.Write(buffer, 0, Math.Min(room, read));
                        Truncated |= read > room;
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // The pipe went away with the process.
            }
        }

        /// <summary>The kept bytes as UTF-8; a character cut in half by the limit is dropped.</summary>
        public string Text()
        {
            using (_lock.EnterScope())
            {
                var text = Encoding.UTF8.GetString(_kept.GetBuffer(), 0, (int)_kept.Length);
                return Truncated ? text.TrimEnd('\uFFFD') : text;
            }
        }
    }
}

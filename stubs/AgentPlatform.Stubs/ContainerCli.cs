// Stand-in for the docker / podman command line, so the platform's container sandbox
// (ContainerSandboxExecutor) can be tried on a machine without a container engine. It is NOT a
// container and gives NO real isolation: `run` starts the command as a local process on this host,
// with the host's filesystem, kernel, user and programs (the image is only checked to be named).
// It enforces what a plain process can of the flags: --interactive (stdin is passed on only with
// it), --env (the process gets a clean environment: PATH, HOME and the --env values), --workdir
// (a --volume's host folder, or else a fresh folder that stands for the tmpfs and is deleted
// afterwards) and --network none (through `unshare --net` where that works, i.e. as root on Linux).
// --read-only, --user, --cpus, --memory, --memory-swap, --pids-limit, --cap-drop, --security-opt,
// --tmpfs, --runtime, --name and --rm are accepted and not enforced. `info` and `version` answer
// that this is the stand-in; `rm` and `kill` do nothing (there is no container to remove).
// Unknown flags end with exit code 125, as docker does; a command that cannot start gives 127.
using System.ComponentModel;
using System.Diagnostics;

namespace AgentPlatform.Stubs;

public static class ContainerCli
{
    static readonly HashSet<string> Switches = ["--rm", "--interactive", "-i", "--read-only"];

    static readonly HashSet<string> Valued =
    [
        "--name", "--network", "--user", "-u", "--cpus", "--memory", "-m", "--memory-swap", "--pids-limit",
        "--cap-drop", "--security-opt", "--tmpfs", "--workdir", "-w", "--runtime", "--volume", "-v", "--env", "-e",
    ];

    public static async Task<int> RunAsync(string[] args)
    {
        switch (args)
        {
            case ["info" or "version", ..]:
                Console.WriteLine("container-cli stand-in: no container engine; `run` starts a local process");
                return 0;
            case ["rm" or "kill", ..]:
                return 0;
            case ["run", .. var rest]:
                return await RunCommandAsync(rest);
            default:
                Console.Error.WriteLine("container-cli stand-in: supported commands are run, info, version, rm, kill");
                return 125;
        }
    }

    static async Task<int> RunCommandAsync(string[] args)
    {
        var flags = new List<(string Name, string Value)>();
        var i = 0;
        for (; i < args.Length && args[i].StartsWith('-'); i++)
        {
            var (name, value) = args[i].IndexOf('=') is var eq and > 0 ? (args[i][..eq], args[i][(eq + 1)..]) : (args[i], null);
            if (Switches.Contains(name))
            {
                flags.Add((name, "true"));
            }
            else if (Valued.Contains(name) && (value is not null || i + 1 < args.Length))
            {
                flags.Add((name, value ?? args[++i]));
            }
            else
            {
                Console.Error.WriteLine($"container-cli stand-in: unknown flag: {name}");
                return 125;
            }
        }

        if (args.Length - i < 2)
        {
            Console.Error.WriteLine("container-cli stand-in: usage: run [flags] IMAGE COMMAND [ARG...]");
            return 125;
        }

        string? Flag(params string[] names) => flags.LastOrDefault(f => names.Contains(f.Name)).Value;
        var (command, commandArgs) = (args[i + 1], args[(i + 2)..]);
        var workdir = Flag("--workdir", "-w");
        var mounted = flags.Where(f => f.Name is "--volume" or "-v").Select(f => f.Value.Split(':'))
            .FirstOrDefault(v => v.Length >= 2 && v[1] == workdir)?[0];
        var scratch = mounted is null ? Directory.CreateTempSubdirectory("container-cli-") : null;
        var isolateNetwork = Flag("--network") == "none" && await UnshareWorksAsync();

        var start = new ProcessStartInfo { UseShellExecute = false, RedirectStandardInput = Flag("--interactive", "-i") is null };
        start.FileName = isolateNetwork ? "unshare" : command;
        foreach (var arg in isolateNetwork ? ["--net", "--", command, .. commandArgs] : commandArgs)
        {
            start.ArgumentList.Add(arg);
        }

        start.WorkingDirectory = mounted ?? scratch!.FullName;
        start.Environment.Clear();
        start.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
        start.Environment["HOME"] = start.WorkingDirectory;
        foreach (var variable in flags.Where(f => f.Name is "--env" or "-e").Select(f => f.Value.Split('=', 2)))
        {
            start.Environment[variable[0]] = variable.Length > 1 ? variable[1] : Environment.GetEnvironmentVariable(variable[0]);
        }

        try
        {
            using var process = Process.Start(start)!;
            if (start.RedirectStandardInput)
            {
                process.StandardInput.Close();
            }

            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception e)
        {
            Console.Error.WriteLine($"container-cli stand-in: {command}: {e.Message}");
            return 127;
        }
        finally
        {
            scratch?.Delete(recursive: true);
        }
    }

    /// <summary>Whether `unshare --net` can start a process here (it needs root on Linux).</summary>
    static async Task<bool> UnshareWorksAsync()
    {
        try
        {
            using var probe = Process.Start(new ProcessStartInfo("unshare", ["--net", "true"])
                { UseShellExecute = false, RedirectStandardError = true })!;
            await probe.WaitForExitAsync();
            return probe.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}

/*
 * Runs external programs either hidden, with each output line streamed to a callback, or in their
 * own visible window. Run returns the exit code, or -1 when the process fails to start or times
 * out. CommandExists builds on Run by asking cmd's where, so any nonzero result counts as missing.
 * RefreshPathFromRegistry rebuilds this process's PATH from the machine and user values, so later
 * lookups see tools installed meanwhile.
 */
using System.Diagnostics;

namespace AiRemoteSetup.Shared;

/// <summary>
/// Execução de processos com captura de saída em tempo real.
/// </summary>
internal static class ProcessRunner
{
    public static int Run(string fileName, string arguments, Action<string>? onOutput = null,
        int timeoutMs = 5 * 60_000, string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // An empty working directory makes the child start in this process's current directory.
        psi.WorkingDirectory = workingDirectory ?? "";

        using var process = Process.Start(psi);
        if (process is null)
            return -1;

        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onOutput?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) onOutput?.Invoke(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (!process.WaitForExit(timeoutMs))
        {
            // Killing the whole tree also stops children started by a cmd.exe wrapper; a failed
            // kill is ignored and -1 is still returned.
            try { process.Kill(entireProcessTree: true); } catch { }
            onOutput?.Invoke($"[timeout após {timeoutMs / 1000}s]");
            return -1;
        }
        // The timed wait returns at exit, before the asynchronous readers reach end of stream; the
        // untimed wait lets them hand on the last lines.
        process.WaitForExit();
        return process.ExitCode;
    }

    public static Process? RunVisible(string fileName, string arguments)
        => Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = true,
            CreateNoWindow = false,
        });

    public static bool CommandExists(string command)
    {
        try
        {
            // where exits 0 only when it finds a match, so "where claude" with nothing on PATH
            // gives false.
            return Run("cmd.exe", $"/c where {command}") == 0;
        }
        catch
        {
            return false;
        }
    }

    public static void RefreshPathFromRegistry()
    {
        var machine = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";
        var user = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
        Environment.SetEnvironmentVariable("PATH", machine + ";" + user, EnvironmentVariableTarget.Process);
    }
}

/*
 * Runs short sh commands through ProcessRunner to check line forwarding, exit codes, the timeout's
 * kill of the whole process tree, and a false answer when the command check can't start.
 */
using AiRemoteSetup.Shared;

namespace AiRemoteSetup.Tests;

// L4: the process runner under every tool the library detects or installs.
public class ProcessRunnerTests
{
    [Fact]
    public void RunForwardsStdoutAndStderrLinesAndReturnsTheExitCode()
    {
        var lines = new List<string>();
        int exitCode = ProcessRunner.Run("sh", "-c \"echo um; echo dois >&2; echo três; exit 3\"", lines.Add);
        Assert.Equal(3, exitCode);
        // Stdout and stderr lines come from two streams in no fixed order, so they are sorted
        // before being compared: dois, três, um.
        Assert.Equal(new[] { "dois", "três", "um" }, lines.OrderBy(l => l));
    }

    [Fact]
    public void RunPastItsLimitKillsTheProcessTreeAndReturnsMinusOne()
    {
        var marker = Path.Combine(Wizard.NewFolder(), "marker");
        var lines = new List<string>();
        // The background child would create the marker after two seconds if only its parent died.
        int exitCode = ProcessRunner.Run("sh", $"-c \"(sleep 2; touch '{marker}') & wait\"", lines.Add, timeoutMs: 1000);
        Assert.Equal(-1, exitCode);
        Assert.Equal(new[] { "[timeout após 1s]" }, lines);
        Thread.Sleep(2500);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void CommandExistsIsFalseWhenCmdCannotStart()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH holding only the temp folder, the command check can't start, and CommandExists
        // answers false instead of throwing; finally puts PATH back for later tests.
        Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
        try
        {
            Assert.False(ProcessRunner.CommandExists("git"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}

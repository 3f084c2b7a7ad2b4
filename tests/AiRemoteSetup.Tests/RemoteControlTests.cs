using AiRemoteSetup.Shared;

namespace AiRemoteSetup.Tests;

// L1 and L2: the assistant CLI's install check, its console's prompt, and the Startup script, with
// the stand-ins of stubs/ on PATH and the tests' own HOME.
public class RemoteControlTests : IDisposable
{
    private readonly string _temp = Wizard.NewFolder();
    private readonly string _path;
    private readonly string _currentDirectory = Environment.CurrentDirectory;

    public RemoteControlTests()
    {
        Wizard.UseStubs();
        _path = Environment.GetEnvironmentVariable("PATH")!;
        // The Startup folder is "" under Mono, so the script lands in the current folder.
        Environment.CurrentDirectory = _temp;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.CurrentDirectory = _currentDirectory;
    }

    [Fact]
    public void IsInstalledFollowsTheBinaryAtItsFixedPlace()
    {
        var binary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe");
        File.Delete(binary);
        Assert.False(ClaudeCodeInstaller.IsInstalled());
        Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
        File.WriteAllText(binary, "");
        try
        {
            Assert.True(ClaudeCodeInstaller.IsInstalled());
        }
        finally
        {
            File.Delete(binary);
        }
    }

    [Theory]
    [InlineData("My Project!", "my-project")]
    [InlineData("Ção & Co/", "o-co")]
    [InlineData("!!!", "projeto")]
    public void ConfigureAndStartWritesTheStartupScriptUnderTheFolderSlug(string name, string slug)
    {
        var folder = Path.Combine(_temp, name);
        var script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), $"claude-remote-control-{slug}.bat");
        File.WriteAllText(script, "old");
        var lines = new List<string>();
        // Mono can't start a .bat (../shared/PLATFORM.md), so the call ends after writing it.
        Record.Exception(() => RemoteControlAutostart.ConfigureAndStart(folder, lines.Add));

        Assert.True(Directory.Exists(folder));
        Assert.Equal("Criado: " + script, lines[0]);
        Assert.Equal(
            "@echo off\r\n" +
            $"cd /d \"{folder}\"\r\n" +
            "claude --remote-control\r\n" +
            "echo.\r\n" +
            "echo O Remote Control parou. Pressione uma tecla para fechar esta janela.\r\n" +
            "pause >nul\r\n",
            File.ReadAllText(script));
    }

    [Theory]
    [InlineData("say \"hi\"\r\nnow", "say 'hi'  now")]
    [InlineData("a && b 100%", "a && b 100%")]
    [InlineData(null, "")]
    public void ThePromptReachesClaudeAsOneLiteralArgument(string? prompt, string received)
    {
        // A claude of the test's own, first on PATH, records its folder and arguments.
        var claude = Path.Combine(_temp, "claude");
        File.WriteAllText(claude, "#!/bin/sh\n{ pwd; printf '%s\\n' \"$@\"; } > \"$0.tmp\" && mv \"$0.tmp\" \"$0.out\"\n");
        Wizard.MakeExecutable(claude);
        Environment.SetEnvironmentVariable("PATH", _temp + ":" + _path);
        var folder = Directory.CreateDirectory(Path.Combine(_temp, "My Project")).FullName;

        ClaudeCodeInstaller.OpenTerminalWithPrompt(folder, prompt!);

        var until = DateTime.Now.AddSeconds(30);
        while (!File.Exists(claude + ".out") && DateTime.Now < until)
            Thread.Sleep(50);
        // On Windows cmd hands claude `^"` as a quote; Mono's splitting takes that quote away
        // before the stand-in sees it, and leaves its caret in front of the prompt.
        Assert.Equal(new[] { folder, "^" + received }, File.ReadAllLines(claude + ".out"));
    }
}

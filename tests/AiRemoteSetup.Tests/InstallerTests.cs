/*
 * Drives WingetInstaller and DevEnvironment through the callback each one reports its lines to,
 * collects those lines in a list, and checks their order and text.
 */
using AiRemoteSetup.Shared;

namespace AiRemoteSetup.Tests;

// L3: winget and the tools installed through it, with the stand-ins of stubs/ on PATH.
public class InstallerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test first puts the stubs folder at the
    /// front of PATH; UseStubs adds it only when it isn't already first.
    /// </summary>
    public InstallerTests() => Wizard.UseStubs();

    [Fact]
    public void AnUnknownWingetIdFailsWithItsExitCodeInTheMessage()
    {
        var lines = new List<string>();
        Assert.True(WingetInstaller.IsAvailable());
        Assert.False(WingetInstaller.InstallPackage("Nao.Existe", lines.Add));
        Assert.Equal("Instalando Nao.Existe via winget...", lines.First());
        Assert.Contains("No package found matching input criteria.", lines);
        Assert.Equal("Falha ao instalar Nao.Existe (código 1).", lines.Last());
    }

    [Fact]
    public void AFoundToolIsNotInstalledAgain()
    {
        var lines = new List<string>();
        Assert.True(DevEnvironment.EnsureGitInstalled(lines.Add));
        Assert.True(DevEnvironment.EnsureNodeInstalled(lines.Add));
        Assert.Equal(new[] { "Git já está instalado.", "Node.js já está instalado." }, lines);
    }
}

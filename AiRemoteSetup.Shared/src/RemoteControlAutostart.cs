using System.Text.RegularExpressions;

namespace AiRemoteSetup.Shared;

public static partial class RemoteControlAutostart
{
    private static string StartupFolder
        => Environment.GetFolderPath(Environment.SpecialFolder.Startup);

    public static string ConfigureAndStart(string projectFolder, Action<string>? onOutput = null)
    {
        Directory.CreateDirectory(projectFolder);

        var folderName = Path.GetFileName(projectFolder.TrimEnd('\\', '/'));
        // Example: "My Project!" gives "my-project".
        var safeName = SlugRegex().Replace(folderName, "-").Trim('-').ToLowerInvariant();
        // Covers folder names with no letters or digits.
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "projeto";

        // One script per slug. Rerunning, or a folder with the same slug, overwrites it.
        var batPath = Path.Combine(StartupFolder, $"claude-remote-control-{safeName}.bat");

        // The final `pause` keeps the window open after the session ends, so the message can be
        // read.
        var batContent =
            "@echo off\r\n" +
            $"cd /d \"{projectFolder}\"\r\n" +
            "claude --remote-control\r\n" +
            "echo.\r\n" +
            "echo O Remote Control parou. Pressione uma tecla para fechar esta janela.\r\n" +
            "pause >nul\r\n";

        File.WriteAllText(batPath, batContent);
        onOutput?.Invoke($"Criado: {batPath}");

        // Garante que o comando claude esteja no PATH antes de iniciar.
        ClaudeCodeInstaller.EnsureOnPath(onOutput);

        onOutput?.Invoke("Iniciando o Remote Control agora (não precisa esperar reiniciar o PC)...");
        // The script runs now. Because it sits in the Startup folder, it also runs at every logon.
        // Only the handle is released; the script's window goes on.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(batPath)
        {
            UseShellExecute = true,
            WorkingDirectory = projectFolder,
        })?.Dispose();

        return batPath;
    }

    [GeneratedRegex("[^a-zA-Z0-9]+")]
    private static partial Regex SlugRegex();
}

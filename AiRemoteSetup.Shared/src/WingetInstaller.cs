/*
 * Installs a package by its exact winget id, silently and accepting agreements, within ten
 * minutes; on exit code 0 it reloads PATH from the registry so the new tool is found in this
 * session.
 */
namespace AiRemoteSetup.Shared;

public static class WingetInstaller
{
    public static bool IsAvailable() => ProcessRunner.CommandExists("winget");

    public static bool InstallPackage(string wingetId, Action<string>? onOutput = null)
    {
        onOutput?.Invoke($"Instalando {wingetId} via winget...");
        var args = $"install --id {wingetId} -e --silent --accept-package-agreements --accept-source-agreements";
        int exitCode = ProcessRunner.Run("winget", args, onOutput, timeoutMs: 10 * 60_000);
        bool success = exitCode == 0;
        if (success)
            ProcessRunner.RefreshPathFromRegistry();
        onOutput?.Invoke(success ? $"{wingetId} instalado." : $"Falha ao instalar {wingetId} (código {exitCode}).");
        return success;
    }
}

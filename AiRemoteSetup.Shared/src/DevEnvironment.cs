namespace AiRemoteSetup.Shared;

/// <summary>
/// Instala as ferramentas de linha de comando usadas em todos os projetos:
/// Git, Node.js, CLI da Vercel e CLI da Supabase, e inicia o login das duas
/// CLIs no projeto atual.
/// </summary>
public static class DevEnvironment
{
    public static bool IsGitInstalled() => ProcessRunner.CommandExists("git");

    public static bool EnsureGitInstalled(Action<string>? onOutput = null)
    {
        if (IsGitInstalled())
        {
            onOutput?.Invoke("Git já está instalado.");
            return true;
        }
        return WingetInstaller.InstallPackage("Git.Git", onOutput);
    }

    public static bool IsNodeInstalled() => ProcessRunner.CommandExists("node");

    public static bool EnsureNodeInstalled(Action<string>? onOutput = null)
    {
        if (IsNodeInstalled())
        {
            onOutput?.Invoke("Node.js já está instalado.");
            return true;
        }
        return WingetInstaller.InstallPackage("OpenJS.NodeJS.LTS", onOutput);
    }

    /// <summary>
    /// Instala as CLIs da Vercel (global) e da Supabase (local ao projeto)
    /// e abre os navegadores de login das duas.
    /// </summary>
    public static bool SetupVercelAndSupabase(string workingDirectory, Action<string>? onOutput = null)
    {
        // npm comes with Node.js, so both CLI installs depend on it.
        if (!EnsureNodeInstalled(onOutput))
            return false;

        // The local npm install needs the folder to exist as its working directory.
        Directory.CreateDirectory(workingDirectory);

        onOutput?.Invoke("Instalando CLI da Vercel...");
        // npm is a batch script, which cannot start without the shell when UseShellExecute is
        // false, so it goes through `cmd /c`. `-g` makes `vercel` resolvable from any folder.
        if (ProcessRunner.Run("cmd.exe", "/c npm install -g vercel", onOutput, 180_000) != 0)
        {
            onOutput?.Invoke("Falha ao instalar a CLI da Vercel.");
            return false;
        }

        onOutput?.Invoke("Instalando CLI da Supabase (como dependência do projeto)...");
        // Installed only in this project, which is why its login below goes through `npx`.
        if (ProcessRunner.Run("cmd.exe", "/c npm install --save-dev supabase", onOutput,
                timeoutMs: 180_000, workingDirectory: workingDirectory) != 0)
        {
            onOutput?.Invoke("Falha ao instalar a CLI da Supabase.");
            return false;
        }

        onOutput?.Invoke("Abrindo login da Vercel no navegador...");
        // Login consoles open in their own windows and are not awaited. Returning true does not
        // mean either login finished.
        ProcessRunner.RunVisible("cmd.exe", $"/k cd /d \"{workingDirectory}\" && vercel login")?.Dispose();

        onOutput?.Invoke("Abrindo login da Supabase no navegador...");
        ProcessRunner.RunVisible("cmd.exe", $"/k cd /d \"{workingDirectory}\" && npx supabase login")?.Dispose();

        return true;
    }
}

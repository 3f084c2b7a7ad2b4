namespace AiRemoteSetup.Shared;

/// <summary>
/// Installs the assistant CLI and keeps its install folder on the user PATH so later `claude` calls
/// from this process and new terminals resolve.
/// </summary>
public static class ClaudeCodeInstaller
{
    private static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".local", "bin");

    private static string InstallExe => Path.Combine(InstallDir, "claude.exe");

    // "Instalado": está no PATH agora OU o binário existe no
    // endereço fixo onde o script oficial instala.
    public static bool IsInstalled()
        => ProcessRunner.CommandExists("claude") || File.Exists(InstallExe);

    public static bool Install(Action<string>? onOutput = null)
    {
        onOutput?.Invoke("Instalando Claude Code (script oficial claude.ai/install.ps1)...");
        var script = "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"";
        // The installer script is piped into the shell. A run longer than five minutes is killed
        // and reported as -1.
        int exitCode = ProcessRunner.Run("powershell.exe", script, onOutput, timeoutMs: 5 * 60_000);

        // A non-zero exit still counts as installed when the binary is at the fixed location.
        bool installed = exitCode == 0 || File.Exists(InstallExe);
        if (installed)
            EnsureOnPath(onOutput);

        onOutput?.Invoke(installed
            ? "Claude Code instalado."
            : $"Falha ao instalar Claude Code (código {exitCode}).");
        return installed;
    }

    /// <summary>
    /// Garante que a pasta de instalacao do Claude Code esta no PATH do
    /// usuario. Seguro para chamar varias vezes: so adiciona se ainda nao
    /// estiver registrado no registro do Windows.
    /// </summary>
    public static bool EnsureOnPath(Action<string>? onOutput = null)
    {
        // When `claude` already resolves in this process nothing is written, even if the user PATH
        // lacks the folder.
        if (ProcessRunner.CommandExists("claude"))
            return true; // ja esta no PATH e funcionando nesta sessao

        if (!File.Exists(InstallExe))
            return false; // realmente nao instalado

        onOutput?.Invoke("Claude Code já está instalado, mas não estava registrado no PATH do Windows. Corrigindo...");

        var userPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
        // The match is trimmed and case-insensitive, so repeated calls never append a duplicate
        // entry.
        bool alreadyInRegistry = userPath.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Any(p => string.Equals(p.Trim(), InstallDir, StringComparison.OrdinalIgnoreCase));

        if (!alreadyInRegistry)
        {
            // An empty user PATH gets the bare folder, with no leading ';'.
            string updated = string.IsNullOrEmpty(userPath)
                ? InstallDir
                : userPath + ";" + InstallDir;
            Environment.SetEnvironmentVariable("PATH", updated, EnvironmentVariableTarget.User);
        }

        // Writing the User target does not change this process's PATH. The refresh lets `where`
        // and child consoles started afterwards find `claude`.
        ProcessRunner.RefreshPathFromRegistry();
        onOutput?.Invoke("PATH corrigido.");
        return true;
    }

    public static void OpenLoginTerminal(string workingDirectory)
    {
        // Runs before the console starts so the child inherits the refreshed PATH.
        EnsureOnPath();
        // `claude` sem argumentos em modo interativo inicia o login OAuth
        // (case de assinatura Pro/Max) na primeira vez.
        ProcessRunner.RunVisible("cmd.exe", $"/k cd /d \"{workingDirectory}\" && claude")?.Dispose();
    }

    /// <summary>
    /// Abre um terminal na pasta do projeto ja iniciando o claude com o
    /// prompt informado.
    /// </summary>
    public static void OpenTerminalWithPrompt(string workingDirectory, string prompt)
    {
        EnsureOnPath();
        // Double quotes become single quotes because the quoting below cannot carry an embedded
        // quote. A null prompt becomes an empty argument.
        var quotedPrompt = QuoteForCmd(prompt?.Replace("\"", "'") ?? "");
        ProcessRunner.RunVisible("cmd.exe",
            $"/k cd /d \"{workingDirectory}\" && claude {quotedPrompt}")?.Dispose();
    }

    // Envolve o texto em aspas para o programa chamado, com cada caractere
    // escapado com ^ para que o cmd.exe o trate como literal (inclusive %).
    private static string QuoteForCmd(string text)
    {
        var sb = new System.Text.StringBuilder("^\"");
        foreach (var c in text)
        {
            // A line break would end the cmd command line, so it becomes a space.
            if (c == '\r' || c == '\n')
            {
                sb.Append(' ');
                continue;
            }
            sb.Append('^').Append(c);
        }
        // Trailing backslashes are doubled so the closing quote stays a delimiter. For example,
        // `a\` becomes `^"^a^\^\^"`, and after cmd strips the carets the program receives `a\`.
        int trailingBackslashes = text.Length - text.TrimEnd('\\').Length;
        for (int i = 0; i < trailingBackslashes; i++)
            sb.Append("^\\");
        sb.Append("^\"");
        return sb.ToString();
    }
}

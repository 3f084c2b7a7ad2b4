using AiRemoteSetup.Shared;

// Example of the library calls the wizard doesn't make: installs the assistant CLI when it is
// missing, opens its console in a project folder, and sets Remote Control to start with Windows.
// Usage: RemoteControl <project folder> [prompt]
if (args.Length == 0)
{
    Console.Error.WriteLine("Uso: RemoteControl <pasta do projeto> [prompt]");
    return 2;
}
string folder = args[0];
string? prompt = args.Length > 1 ? args[1] : null;

Console.WriteLine($"winget disponível: {(WingetInstaller.IsAvailable() ? "sim" : "não")}");
if (!ClaudeCodeInstaller.IsInstalled() && !ClaudeCodeInstaller.Install(Console.WriteLine))
    return 1;

// The console starts in the project folder, so that folder must exist before it opens.
Directory.CreateDirectory(folder);
if (prompt is null)
    ClaudeCodeInstaller.OpenLoginTerminal(folder);
else
    ClaudeCodeInstaller.OpenTerminalWithPrompt(folder, prompt);

Console.WriteLine(RemoteControlAutostart.ConfigureAndStart(folder, Console.WriteLine));
return 0;

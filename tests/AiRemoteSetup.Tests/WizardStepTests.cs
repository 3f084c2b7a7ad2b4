/*
 * Walks wizard steps 2 to 10 through their own buttons, text boxes and check box, asserting page
 * text, badges, the step number and the saved state file. Most tests open a Wizard at a saved
 * CurrentStep, which is zero-based, so 5 shows Etapa 6. Registry keys, environment variables and
 * PATH that a test changes are reset in finally blocks, so the tests that follow, run one at a
 * time, start from the stubs PATH and no ChatGPT sources.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace AiRemoteSetup.Tests;

// W2–W10: each step of the wizard through its own controls.
public class WizardStepTests
{
    /// <summary>
    /// Key whose default value names the ChatGPT program; a hit here is reported as Registro do
    /// Windows.
    /// </summary>
    private const string AppPathKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\ChatGPT.exe";
    /// <summary>
    /// Uninstall entry of the test's own, with DisplayName ChatGPT and InstallLocation, reported as
    /// Registro de programas instalados.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChatGPT-test";

    /// <summary>A program of the test's own that marks each start with a .ran file beside it.</summary>
    private static string Program(string folder, string name)
    {
        // Creates the folder and any missing parents first; the script touches $0.ran, so a test
        // waits for that file to know the program was started.
        var file = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
        File.WriteAllText(file, "#!/bin/sh\ntouch \"$0.ran\"\n");
        // chmod +x, so the script can be started as a program.
        Wizard.MakeExecutable(file);
        return file;
    }

    [Fact]
    public void ChatGptDetectionTakesTheFirstHitInItsOrder()
    {
        // No state file, so the wizard opens at step 1, and with no source present it reports that
        // ChatGPT wasn't found.
        using var wizard = new Wizard();
        Assert.Contains("Não encontramos uma instalação do ChatGPT.", wizard.Page);
        // Continuing without a found install shows the install page, and rechecking there with
        // nothing found goes back to step 1.
        wizard.Click("Continuar");
        Assert.Contains("ChatGPT não está instalado neste usuário do Windows", wizard.Page);
        wizard.Click("Já instalei — verificar novamente");
        Assert.Equal(1, wizard.Step);

        // App list file that START_APPS_FILE will point to once the last source is tried.
        var startApps = Path.Combine(Wizard.NewFolder(), "start-apps.txt");
        try
        {
            // Sources are added from the lowest ranked to the highest, so each recheck shows that
            // the new source wins over every one already present.
            var installed = Wizard.NewFolder();
            Program(Path.Combine(installed, "app"), "ChatGPT Setup.exe");
            using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                uninstall.SetValue("DisplayName", "ChatGPT");
                uninstall.SetValue("InstallLocation", installed);
            }
            wizard.Click("Verificar novamente");
            // Without DisplayVersion the version reads não informada; the next lines add 1.2 and
            // the recheck shows it.
            Assert.Contains("Encontrado por Registro de programas instalados. Versão detectada: não informada.", wizard.Page);
            Registry.CurrentUser.CreateSubKey(UninstallKey).SetValue("DisplayVersion", "1.2");
            wizard.Click("Verificar novamente");
            Assert.Contains("Encontrado por Registro de programas instalados. Versão detectada: 1.2.", wizard.Page);

            // The empty value name sets the key's default value to a program's path; from here on
            // this source wins over the uninstall entry.
            Registry.CurrentUser.CreateSubKey(AppPathKey).SetValue("", Program(Wizard.NewFolder(), "chatgpt.exe"));
            wizard.Click("Verificar novamente");
            Assert.Contains("Encontrado por Registro do Windows. Versão detectada: não informada.", wizard.Page);

            // A program named MyChatGPT.exe under LocalAppData, Programs, ChatGPT, x64 is found by
            // the file search and outranks both registry sources.
            var known = Program(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ChatGPT", "x64"), "MyChatGPT.exe");
            wizard.Click("Verificar novamente");
            Assert.Contains("Encontrado por arquivos do aplicativo. Versão detectada: não informada.", wizard.Page);

            // The first line's name isn't ChatGPT and is passed over; the second gives the package
            // OpenAI.ChatGPT and version 1.2025.1 shown below.
            File.WriteAllText(startApps, "ChatGPTBeta|x!App|1|Outro\nChatGPT|OpenAI.ChatGPT_x!App|1.2025.1|OpenAI.ChatGPT\n");
            Environment.SetEnvironmentVariable("START_APPS_FILE", startApps);
            wizard.Click("Verificar novamente");
            Assert.Contains("Encontrado por Microsoft Store/Menu Iniciar (OpenAI.ChatGPT). Versão detectada: 1.2025.1.", wizard.Page);

            // W4: step 2 shows what was found, and opens the found program.
            File.Delete(startApps);
            // With the app list file deleted, continuing detects again and takes the app files, so
            // step 2 shows that source and Abrir ChatGPT starts that program.
            wizard.Click("Continuar");
            Assert.Contains("Origem: arquivos do aplicativo. Versão: não informada.", wizard.Page);
            wizard.Click("Abrir ChatGPT");
            // The program writes its .ran file only once it has started, so the test pumps events
            // until that file exists, for up to 60 seconds.
            wizard.WaitFor(() => File.Exists(known + ".ran"));
            wizard.Click("ChatGPT está aberto e atualizado — continuar");
            Assert.Equal(3, wizard.Step);
        }
        finally
        {
            // Clears the app list variable and both test keys; DeleteSubKeyTree with false doesn't
            // throw when a key is already gone.
            Environment.SetEnvironmentVariable("START_APPS_FILE", null);
            Registry.CurrentUser.DeleteSubKeyTree(AppPathKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }

    [Fact]
    public void AccountConnectAndIPhoneStepsLeadToTheTest()
    {
        // CurrentStep 2 opens step 3; each confirm click moves one step, so three clicks reach
        // step 6.
        using var wizard = new Wizard(new { CurrentStep = 2 });
        wizard.Click("Entrei e vejo o Codex — continuar");
        wizard.Click("O QR code apareceu — continuar");
        wizard.Click("O computador apareceu no iPhone — continuar");
        Assert.Equal(6, wizard.Step);
    }

    [Fact]
    public void TestStepFollowsARunningChatGptProcess()
    {
        using var wizard = new Wizard(new { CurrentStep = 5 });
        // Badge reads the third control of the card whose label has this title; with no ChatGPT
        // process yet, that card shows Atenção.
        Assert.Equal("✓ Pronto", wizard.Badge("Internet disponível"));
        Assert.Equal("! Atenção", wizard.Badge("ChatGPT em execução"));

        // A copy of sleep named ChatGPT-test gives a process that the running check counts as
        // ChatGPT.
        var copy = Path.Combine(Wizard.NewFolder(), "ChatGPT-test");
        File.Copy("/bin/sleep", copy);
        Wizard.MakeExecutable(copy);
        // Sleeps 30 seconds and is killed in finally, so it doesn't outlive the test even when an
        // assertion fails.
        using var chatGpt = Process.Start(copy, "30")!;
        try
        {
            wizard.Click("Verificar novamente");
            Assert.Equal("✓ Pronto", wizard.Badge("ChatGPT em execução"));
        }
        finally
        {
            chatGpt.Kill();
        }
        wizard.Click("O teste funcionou — continuar");
        Assert.Equal(7, wizard.Step);
    }

    [Fact]
    public void GitStepShowsGitFoundAndOffersOnlySkip()
    {
        // Git is found, so its card is ready and Instalar Git is disabled; skipping moves from
        // step 7 to step 8.
        using var wizard = new Wizard(new { CurrentStep = 6 });
        Assert.Equal("✓ Pronto", wizard.Badge("Git instalado"));
        Assert.False(wizard.Button("Instalar Git").Enabled);
        wizard.Click("Pular esta etapa");
        Assert.Equal(8, wizard.Step);
    }

    [Fact]
    public void FolderStepIgnoresABlankFolderAndSavesATrimmedOne()
    {
        // With no saved folder, the box starts at MeuProjeto under Documents.
        using var wizard = new Wizard(new { CurrentStep = 7 });
        var folderBox = wizard.Single<TextBox>();
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MeuProjeto"), folderBox.Text);

        // Whitespace only: Continuar does nothing and the step stays at 8.
        folderBox.Text = "   ";
        wizard.Click("Continuar");
        Assert.Equal(8, wizard.Step);

        // A folder that can't be created, here one under a file, is reported and not saved.
        var file = Path.Combine(Wizard.NewFolder(), "arquivo");
        File.WriteAllText(file, "");
        folderBox.Text = Path.Combine(file, "site");
        wizard.Click("Continuar");
        Assert.Contains("Não foi possível criar a pasta: ", wizard.Page);
        // The same TextBox instance shows the page wasn't rebuilt, so the typed text is kept for
        // correcting.
        Assert.Same(folderBox, wizard.Single<TextBox>());
        // ProjectFolder stays null in the state file, as the failed folder wasn't saved.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, wizard.Saved.GetProperty("ProjectFolder").ValueKind);

        var folder = Path.Combine(Wizard.NewFolder(), "Meu Projeto", "site");
        // The surrounding spaces are trimmed before the folder is created and saved, and its
        // missing parents, Meu Projeto included, are created too.
        folderBox.Text = "  " + folder + " ";
        wizard.Click("Continuar");
        Assert.Equal(9, wizard.Step);
        Assert.True(Directory.Exists(folder));
        Assert.Equal(folder, wizard.Saved.GetProperty("ProjectFolder").GetString());

        // Going back to step 8 shows the saved folder in the box.
        wizard.Click("← Voltar");
        Assert.Equal(folder, wizard.Single<TextBox>().Text);
    }

    [Fact]
    public void SiteStepUncheckedSkipsTheInstallsAndSavesTheChoice()
    {
        // The saved true choice checks the box when step 9 opens.
        using var wizard = new Wizard(new { CurrentStep = 8, WantsVercelSupabase = true });
        var checkbox = wizard.Single<CheckBox>();
        Assert.True(checkbox.Checked);
        checkbox.Checked = false;
        var log = wizard.Single<TextBox>();
        // Unchecked, the run logs one line, installs nothing and moves on to step 10 once its work
        // ends off the UI thread.
        wizard.Click("Instalar e logar Vercel + Supabase");
        wizard.WaitFor(() => wizard.Step == 10);
        Assert.Equal("Não marcado — pulando." + Environment.NewLine, log.Text);
        // The unchecked choice is saved as false.
        Assert.False(wizard.Saved.GetProperty("WantsVercelSupabase").GetBoolean());
    }

    [Fact]
    public void SiteStepFailuresStayOnTheStepWithTheirMessage()
    {
        var folder = Wizard.NewFolder();
        using var wizard = new Wizard(new { CurrentStep = 8, ProjectFolder = folder });
        wizard.Single<CheckBox>().Checked = true;
        var log = wizard.Single<TextBox>();
        var run = wizard.Button("Instalar e logar Vercel + Supabase");
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // npm is pointed at a closed port on this machine, so nothing is installed.
            Environment.SetEnvironmentVariable("npm_config_registry", "http://127.0.0.1:9/");
            // Zero retries, so the refused connection fails at once instead of waiting out npm's
            // retries.
            Environment.SetEnvironmentVariable("npm_config_fetch_retries", "0");
            wizard.Click(run.Text);
            // The button stays disabled while the run works; WaitFor pumps events until it is
            // enabled again.
            Assert.False(run.Enabled);
            wizard.WaitFor(() => run.Enabled);
            Assert.Contains("Instalando CLI da Vercel...", log.Text);
            Assert.Contains("ECONNREFUSED", log.Text);
            // The failure message is the log's last line, and the step doesn't change.
            Assert.EndsWith("Falha ao instalar a CLI da Vercel." + Environment.NewLine, log.Text);

            // Without cmd.exe or winget on PATH the run throws, and the exception is logged.
            Environment.SetEnvironmentVariable("PATH", folder);
            // The log must begin with the Node.js install line, so each run clears what the run
            // before it wrote.
            wizard.Click(run.Text);
            wizard.WaitFor(() => run.Enabled);
            Assert.StartsWith("Instalando OpenJS.NodeJS.LTS via winget..." + Environment.NewLine + "Erro: ", log.Text);
        }
        finally
        {
            // PATH and the npm variables are restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("npm_config_registry", null);
            Environment.SetEnvironmentVariable("npm_config_fetch_retries", null);
        }
        Assert.Equal(9, wizard.Step);
        // Failed runs leave the choice saved as false, though the box was checked.
        Assert.False(wizard.Saved.GetProperty("WantsVercelSupabase").GetBoolean());
    }

    [Fact]
    public void LastStepShowsTheFolderAndStartsOver()
    {
        var folder = Wizard.NewFolder();
        // CurrentStep 9 opens the last step, step 10, which shows the saved folder.
        using var wizard = new Wizard(new { CurrentStep = 9, ProjectFolder = folder, WantsVercelSupabase = true });
        Assert.Contains(folder, wizard.Page);
        // Starting over resets the state file to CurrentStep 0, no folder and the choice false,
        // and shows step 1.
        wizard.Click("Recomeçar configuração");
        Assert.Equal(1, wizard.Step);
        Assert.Equal(0, wizard.Saved.GetProperty("CurrentStep").GetInt32());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, wizard.Saved.GetProperty("ProjectFolder").ValueKind);
        Assert.False(wizard.Saved.GetProperty("WantsVercelSupabase").GetBoolean());
    }
}

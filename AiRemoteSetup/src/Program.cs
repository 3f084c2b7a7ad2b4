/*
 * Runs a ten-step Windows Forms wizard that guides the user through pairing a phone with the
 * ChatGPT desktop app on this computer, then optionally installs Git and sets up Vercel and
 * Supabase command-line tools for a chosen project folder. ShowStep is the single navigation
 * point: it clamps the step, saves SetupState as JSON under the user's local app data, clears the
 * content panel and calls one Render method. Each Render method stacks cards and buttons top to
 * bottom through the shared _nextY cursor, so its helpers must be called in display order.
 * Long-running installs go through AddRunButton, which runs them off the UI thread and advances
 * only on success. Detection of the desktop app tries Start menu and Store metadata, then known
 * folders, then the registry.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using AiRemoteSetup.Shared;
using Microsoft.Win32;

namespace AiRemoteSetup;

/// <summary>
/// The form keeps one SetupState instance for its lifetime, and navigation and the Continue
/// handlers change it and write it to disk, so the file holds the step last shown along with the
/// folder and checkbox choices.
/// </summary>
internal sealed class SetupForm : Form
{
    private const string RemoteDocsUrl = "https://learn.chatgpt.com/docs/remote-connections";
    /// <summary>
    /// Set first in the constructor because LoadState, called before any step renders, reads from
    /// it.
    /// </summary>
    private readonly string _statePath;
    private readonly SetupState _state;
    private readonly Panel _content;
    private readonly FlowLayoutPanel _steps;
    private readonly Label _status;
    /// <summary>
    /// Vertical position in pixels for the next control in _content. ShowStep resets it to 112,
    /// which is below the title and subtitle that AddTitle places at fixed positions 18 and 58.
    /// Each Add helper then moves it down by its own height plus a gap.
    /// </summary>
    private int _nextY;
    private TextBox? _log;
    /// <summary>
    /// _folderTextBox and _vercelCheckbox are recreated each time their step renders, and the click
    /// handlers read them at click time, not at render time.
    /// </summary>
    private TextBox? _folderTextBox;
    private CheckBox? _vercelCheckbox;
    /// <summary>
    /// Ten labels indexed 0 to 9, and the clamp and switch in ShowStep assume this count, so adding
    /// a step means changing this array, the clamp bound and the switch together.
    /// </summary>
    private readonly string[] _stepNames = new[]
    {
        "Verificar", "ChatGPT", "Conta", "Conectar", "iPhone", "Testar", "Git", "Pasta", "Site+Banco", "Pronto"
    };

    public SetupForm()
    {
        _statePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI-Remote-Setup",
            "setup-state.json");

        _content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30, 18, 30, 18), AutoScroll = true };
        _steps = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(30, 10, 30, 8), WrapContents = false };
        _status = new Label { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(30, 8, 30, 8), ForeColor = Color.FromArgb(80, 80, 80) };

        Text = "AI Remote Setup";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 610);
        Size = new Size(850, 680);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        // State is loaded before any step renders, so the ShowStep call at the end of the
        // constructor resumes at the saved step.
        _state = LoadState();

        var header = new Panel { Dock = DockStyle.Top, Height = 94, BackColor = Color.FromArgb(16, 28, 48), Padding = new Padding(30, 18, 30, 12) };
        header.Controls.Add(new Label
        {
            Text = "Configurar Codex Remote",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(30, 15)
        });
        header.Controls.Add(new Label
        {
            Text = "Siga as etapas até seu iPhone conseguir acessar este computador.",
            ForeColor = Color.FromArgb(220, 230, 240),
            AutoSize = true,
            Location = new Point(31, 52)
        });

        // WinForms docks controls in reverse order of addition, so the header, added last, takes
        // the top edge first, _steps sits below it, _status takes the bottom and _content fills
        // what remains.
        Controls.Add(_content);
        Controls.Add(_status);
        Controls.Add(_steps);
        Controls.Add(header);

        ShowStep(_state.CurrentStep);
    }

    private void ShowStep(int requestedStep)
    {
        // The clamp keeps a hand-edited or stale state file in range. For example, a saved
        // CurrentStep of 12 shows the final step and the file is rewritten with 9.
        _state.CurrentStep = Math.Clamp(requestedStep, 0, 9);
        // Saving on every navigation lets the wizard reopen at the same step after the app is
        // closed.
        SaveState();
        _content.Controls.Clear();
        _log = null;
        _nextY = 112;
        RenderStepBar();

        switch (_state.CurrentStep)
        {
            case 0: RenderReadiness(); break;
            case 1: RenderChatGpt(); break;
            case 2: RenderAccount(); break;
            case 3: RenderRemoteControl(); break;
            case 4: RenderPhonePairing(); break;
            case 5: RenderTest(); break;
            case 6: RenderGit(); break;
            case 7: RenderChooseFolder(); break;
            case 8: RenderVercelSupabase(); break;
            // After the clamp, 9 is the only value left for the default case.
            default: RenderComplete(); break;
        }
    }

    private void RenderStepBar()
    {
        _steps.Controls.Clear();
        for (int index = 0; index < _stepNames.Length; index++)
        {
            // The loop index is copied because a for loop shares one variable across iterations.
            // Without the copy, every button's handler would see 10 after the loop and request
            // step 10, which the clamp turns into 9.
            var step = index;
            bool active = index == _state.CurrentStep;
            bool done = index < _state.CurrentStep;
            // Only the current step and earlier ones are enabled, so the bar allows going back but
            // never skipping ahead. Earlier steps show green text and the active step is filled
            // blue.
            var button = new Button
            {
                Text = $"{index + 1}. {_stepNames[index]}",
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = active ? Color.FromArgb(16, 105, 180) : Color.White,
                ForeColor = active ? Color.White : done ? Color.FromArgb(20, 120, 70) : Color.FromArgb(110, 110, 110),
                Enabled = index <= _state.CurrentStep,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(7, 4, 7, 4)
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (_, _) => ShowStep(step);
            _steps.Controls.Add(button);
        }

        _status.Text = $"Etapa {_state.CurrentStep + 1} de {_stepNames.Length}  •  o progresso é salvo neste computador, sem credenciais.";
    }

    private void RenderReadiness()
    {
        // DetectChatGpt starts a PowerShell process and may scan folders and the registry, so
        // showing this step blocks the UI until the scan returns.
        var chatGpt = DetectChatGpt();
        AddTitle("Vamos preparar este computador", "Primeiro, verificamos apenas o que o Remote precisa: Windows, internet e o aplicativo ChatGPT.");
        // The check compares the major version, and Windows 11 also reports major version 10, so
        // it passes as well.
        AddCheck("Windows compatível", OperatingSystem.IsWindowsVersionAtLeast(10), "É necessário Windows 10 ou posterior.");
        AddCheck("Internet disponível", NetworkInterface.GetIsNetworkAvailable(), "O computador precisa permanecer online durante o acesso remoto.");
        AddCheck("ChatGPT desktop", chatGpt is not null, chatGpt is null
            ? "Não encontramos uma instalação do ChatGPT. Instale o aplicativo oficial antes de continuar."
            : $"Encontrado por {chatGpt.Source}. Versão detectada: {chatGpt.Version}.");
        AddInfo("O que este assistente não faz", "Não pede nem armazena senha, código de MFA, passkey ou QR code. Essas confirmações ocorrem apenas no ChatGPT oficial.");
        // Verify again re-renders step 0 and reruns every check. Continue is offered even when a
        // check failed.
        AddActions(("Continuar", () => ShowStep(1)), ("Verificar novamente", () => ShowStep(0)));
    }

    private void RenderChatGpt()
    {
        var chatGpt = DetectChatGpt();
        AddTitle("Abra ou instale o ChatGPT", "O Remote começa no aplicativo ChatGPT para Windows. Use sempre a versão mais recente.");

        // The branch reflects a fresh detection, so installing the app and pressing Verify again
        // switches which set of cards appears.
        if (chatGpt is not null)
        {
            AddInfo("ChatGPT encontrado", $"Origem: {chatGpt.Source}. Versão: {chatGpt.Version}. Abra o aplicativo e mantenha-o aberto enquanto faz a configuração.");
            AddInfo("Atualização", "Use a atualização do próprio ChatGPT ou da Microsoft Store. Este assistente confirma a versão instalada, mas não marca uma versão como atual sem uma confirmação do canal oficial.");
            AddActions(("ChatGPT está aberto e atualizado — continuar", () => ShowStep(2)));
            AddInfo("Se precisar", "Você pode abrir o ChatGPT ou verificar atualizações antes de avançar. Se ele já está atualizado, prossiga pela etapa acima.");
            // The second action opens the Store's downloads and updates page through the shell,
            // the same way OpenUrl opens any address.
            AddActions(("Abrir ChatGPT", OpenChatGpt), ("Abrir atualizações da Microsoft Store", () => OpenUrl("ms-windows-store://downloadsandupdates")));
        }
        else
        {
            AddInfo("ChatGPT não está instalado neste usuário do Windows", "Cada usuário do Windows pode precisar instalar ou registrar o aplicativo no próprio perfil. A varredura verificou Microsoft Store, Menu Iniciar, Registro, processos em execução e locais conhecidos, mas não encontrou o ChatGPT neste perfil.");
            AddInstruction("Próximo passo", "Clique em “Baixar e instalar ChatGPT”. Quando a instalação terminar, abra o ChatGPT, entre na conta desejada e volte para verificar.");
            AddActions(("Baixar e instalar ChatGPT", () => OpenUrl("https://chatgpt.com/download")));
            // Verify again goes back to step 0 rather than re-rendering this step, so the user
            // sees the readiness checks again.
            AddActions(("Já instalei — verificar novamente", () => ShowStep(0)));
        }

        AddBack();
    }

    private void RenderAccount()
    {
        AddTitle("Entre na conta correta", "No ChatGPT desktop, entre na mesma conta e no mesmo workspace que você usa no iPhone.");
        AddInfo("Autenticação fica no ChatGPT", "Se aparecer login, SSO, MFA ou passkey, conclua diretamente no app oficial. Este assistente não vê nem registra esses dados.");
        AddInfo("Confirme o acesso ao Codex", "Verifique no ChatGPT se o Codex está disponível. Em uma conta de empresa, o administrador pode precisar liberar o Remote Control.");
        // Nothing on this step is checked by code; the Continue button advances on the user's word
        // alone.
        AddActions(("Abrir ChatGPT", OpenChatGpt), ("Entrei e vejo o Codex — continuar", () => ShowStep(3)));
        AddBack();
    }

    private void RenderRemoteControl()
    {
        AddTitle("Ative o acesso remoto neste computador", "No ChatGPT desktop, abra a tela de conexões e aprove o acesso remoto deste host.");
        AddInstruction("1", "No canto inferior esquerdo do ChatGPT, clique no seu nome ou foto de perfil.");
        AddInstruction("2", "Clique em Settings (Configurações) e, no menu lateral, abra Connections (Conexões).");
        AddInstruction("3", "Em Control this Mac or PC, selecione Set up ou Add.");
        AddInstruction("4", "Aprove o acesso remoto e conclua qualquer verificação mostrada pelo ChatGPT.");
        AddInfo("Em seguida", "O ChatGPT mostrará um QR code. Deixe essa tela aberta para a próxima etapa.");
        AddActions(("Abrir ChatGPT para configurar o Remote", OpenChatGpt));
        AddActions(("Ver instruções oficiais", () => OpenUrl(RemoteDocsUrl)));
        // As on the account step, advancing relies only on the user's confirmation that the QR
        // code is showing.
        AddActions(("O QR code apareceu — continuar", () => ShowStep(4)));
        AddBack();
    }

    private void RenderPhonePairing()
    {
        AddTitle("Pareie seu iPhone", "O QR code liga este iPhone a este computador. Esse pareamento é feito dentro do ChatGPT.");
        AddInstruction("1", "No iPhone, atualize e abra o aplicativo ChatGPT.");
        AddInstruction("2", "Escaneie o QR code exibido no ChatGPT deste computador.");
        AddInstruction("3", "No celular, confirme a mesma conta e workspace e conclua MFA, SSO ou passkey se solicitado.");
        AddInfo("Quando terminar", "Este computador deverá aparecer na área Remote do ChatGPT no iPhone.");
        AddActions(("Abrir instruções oficiais", () => OpenUrl(RemoteDocsUrl)), ("O computador apareceu no iPhone — continuar", () => ShowStep(5)));
        AddBack();
    }

    private void RenderTest()
    {
        AddTitle("Faça um teste rápido", "Vamos confirmar que o host continua disponível e que o acesso pelo iPhone funciona.");
        AddCheck("Internet disponível", NetworkInterface.GetIsNetworkAvailable(), "Mantenha a conexão ativa.");
        // Passes when any process name contains the text in any case, so a process from another
        // program with that name fragment also counts.
        AddCheck("ChatGPT em execução", IsChatGptRunning(), "O aplicativo precisa permanecer aberto durante o uso remoto.");
        AddInstruction("No iPhone", "Abra Remote, selecione este computador e inicie ou continue uma conversa. Envie uma mensagem simples e confirme que ela chega aqui.");
        AddInfo("Para ficar disponível", "Mantenha o computador ligado, acordado, conectado e com o ChatGPT aberto. Para Computer Use no Windows, a sessão também deve ficar desbloqueada.");
        // Re-rendering step 5 refreshes both checks; the test on the phone itself is confirmed
        // only by the user.
        AddActions(("Verificar novamente", () => ShowStep(5)), ("O teste funcionou — continuar", () => ShowStep(6)));
        AddBack();
    }

    private void RenderGit()
    {
        // Git is detected once per render. A successful install moves straight to step 7, so the
        // check is not shown again afterwards.
        bool installed = DevEnvironment.IsGitInstalled();
        AddTitle("Preparar o ambiente pra programar (opcional)", "Além do Codex Remote, dá pra já deixar este computador pronto pra programar de verdade. Primeiro, o Git — necessário pra qualquer projeto real.");
        AddCheck("Git instalado", installed, installed ? "Já encontrado neste computador." : "Ainda não encontrado.");

        // The install delegate runs on a worker thread and writes its output to the log. A true
        // result advances to step 7, and false keeps the step open with the log visible.
        var button = AddRunButton("Instalar Git", onOutput => DevEnvironment.EnsureGitInstalled(onOutput), () => ShowStep(7));
        // The button starts disabled when Git was found. AddRunButton re-enables it only after a
        // run, and a run needs a click, so it stays disabled in that case.
        button.Enabled = !installed;
        AddActions(("Pular esta etapa", () => ShowStep(7)));
        AddBack();
    }

    private void RenderChooseFolder()
    {
        AddTitle("Escolha a pasta do seu projeto", "É onde você vai programar. A próxima etapa (site/banco) usa essa mesma pasta.");
        // With no saved folder, the suggestion is MeuProjeto under Documents. Step 8 uses the same
        // fallback, so both steps agree when nothing was saved.
        string suggested = string.IsNullOrWhiteSpace(_state.ProjectFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MeuProjeto")
            : _state.ProjectFolder!;
        _folderTextBox = new TextBox { Location = new Point(30, _nextY), Size = new Size(560, 28), Text = suggested };
        _content.Controls.Add(_folderTextBox);
        // Placed just past the 560-pixel text box and one pixel higher so the two line up.
        var browse = new Button { Text = "Procurar...", Location = new Point(600, _nextY - 1), AutoSize = true };
        browse.Click += (_, _) =>
        {
            // The dialog opens at the typed path if that folder exists, otherwise at Documents.
            // Cancelling leaves the typed text unchanged.
            using var dialog = new FolderBrowserDialog
            {
                SelectedPath = Directory.Exists(_folderTextBox!.Text) ? _folderTextBox.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _folderTextBox.Text = dialog.SelectedPath;
            }
        };
        _content.Controls.Add(browse);
        _nextY += 40;

        AddActions(("Continuar", () =>
        {
            // The text is trimmed and a blank entry is ignored, so Continue does nothing until a
            // folder is typed. CreateDirectory makes the whole path and accepts an existing
            // folder, and the choice is saved before moving to step 8. A folder that can't be
            // created (bad drive or characters, no access) is reported in the status line, and the
            // step stays.
            string chosen = _folderTextBox!.Text.Trim();
            if (string.IsNullOrWhiteSpace(chosen)) { return; }
            try
            {
                Directory.CreateDirectory(chosen);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                _status.Text = "Não foi possível criar a pasta: " + ex.Message;
                return;
            }
            _state.ProjectFolder = chosen;
            SaveState();
            ShowStep(8);
        }));
        AddBack();
    }

    private void RenderVercelSupabase()
    {
        AddTitle("Ambiente pra site com banco de dados (opcional)", "Instala e loga as CLIs da Vercel e do Supabase — sem GitHub, sem criar projeto ainda. Quem monta o site é você, conversando com o Codex, depois.");
        // The checkbox starts from the saved choice, but the choice is written back only after a
        // successful run.
        _vercelCheckbox = new CheckBox
        {
            Text = "Sim, quero configurar Vercel + Supabase nesta pasta",
            Location = new Point(30, _nextY),
            AutoSize = true,
            Checked = _state.WantsVercelSupabase
        };
        _content.Controls.Add(_vercelCheckbox);
        _nextY += 36;

        // When the box is unchecked the delegate returns true, so the run counts as a success,
        // saves WantsVercelSupabase as false and still moves to step 9.
        AddRunButton("Instalar e logar Vercel + Supabase", onOutput =>
        {
            if (!_vercelCheckbox!.Checked)
            {
                onOutput("Não marcado — pulando.");
                return true;
            }
            // Same fallback as step 7, used when no folder was saved there.
            string path = string.IsNullOrWhiteSpace(_state.ProjectFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MeuProjeto")
                : _state.ProjectFolder!;
            return DevEnvironment.SetupVercelAndSupabase(path, onOutput);
        }, () =>
        {
            _state.WantsVercelSupabase = _vercelCheckbox!.Checked;
            SaveState();
            ShowStep(9);
        });

        AddActions(("Pular esta etapa", () => ShowStep(9)));
        AddBack();
    }

    private void RenderComplete()
    {
        AddTitle("Codex Remote está configurado", "Seu iPhone agora pode acessar o trabalho deste computador pelo Remote do ChatGPT.");
        AddInfo("Lembrete", "Se o computador dormir, perder internet ou o ChatGPT fechar, o acesso remoto para até ele ficar disponível novamente. Sair da conta do ChatGPT também desativa o Remote Control.");
        // The folder card appears only when step 7 saved a folder.
        if (!string.IsNullOrWhiteSpace(_state.ProjectFolder))
        {
            AddInfo("Pasta do projeto", _state.ProjectFolder!);
        }
        AddActions(("Abrir ChatGPT", OpenChatGpt), ("Abrir pasta do projeto", () =>
        {
            // The shell opens a folder path in the default file browser; nothing happens when no
            // folder was chosen.
            if (_state.ProjectFolder is not null)
            {
                Process.Start(new ProcessStartInfo(_state.ProjectFolder) { UseShellExecute = true });
            }
        }), ("Recomeçar configuração", Reset));
    }

    /// <summary>
    /// Title and subtitle sit at fixed positions and do not move _nextY; ShowStep's starting value
    /// of 112 leaves room for both.
    /// </summary>
    private void AddTitle(string title, string subtitle)
    {
        _content.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold), Location = new Point(30, 18) });
        _content.Controls.Add(new Label { Text = subtitle, AutoSize = false, Size = new Size(730, 46), Location = new Point(30, 58), ForeColor = Color.FromArgb(75, 75, 75) });
    }

    private void AddCheck(string title, bool passed, string detail)
    {
        // A passed check gets a green card with a ready badge, and a failed one gets an amber card
        // with an attention badge.
        AddCard(title, detail, passed ? "✓ Pronto" : "! Atenção", passed ? Color.FromArgb(232, 248, 238) : Color.FromArgb(255, 246, 232), passed ? Color.FromArgb(21, 120, 65) : Color.FromArgb(155, 95, 0));
    }

    private void AddInfo(string title, string detail) => AddCard(title, detail, "", Color.FromArgb(242, 247, 253), Color.FromArgb(30, 90, 150));
    private void AddInstruction(string number, string text) => AddCard("Passo " + number, text, number, Color.FromArgb(249, 249, 249), Color.FromArgb(50, 50, 50));

    /// <summary>
    /// Each card is 66 pixels tall and the cursor moves 76, which leaves a 10-pixel gap. The detail
    /// label is fixed at 570 by 32 pixels, about two lines of text. An empty badge, as AddInfo
    /// passes, adds no badge label.
    /// </summary>
    private void AddCard(string title, string detail, string badge, Color color, Color badgeColor)
    {
        var card = new Panel { Location = new Point(30, _nextY), Size = new Size(750, 66), BackColor = color };
        card.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), Location = new Point(16, 10) });
        card.Controls.Add(new Label { Text = detail, AutoSize = false, Size = new Size(570, 32), Location = new Point(16, 30), ForeColor = Color.FromArgb(70, 70, 70) });
        if (!string.IsNullOrEmpty(badge))
        {
            card.Controls.Add(new Label { Text = badge, AutoSize = true, ForeColor = badgeColor, Font = new Font("Segoe UI", 9, FontStyle.Bold), Location = new Point(625, 13) });
        }
        _content.Controls.Add(card);
        _nextY += 76;
    }

    private void AddActions(params (string Label, Action Action)[] actions)
    {
        // Space is reserved for two buttons per row. For example, 3 actions give ceil(1.5) = 2
        // rows, a 112-pixel panel and a cursor move of 122. An empty call still reserves one row.
        int rows = Math.Max(1, (int)Math.Ceiling(actions.Length / 2.0));
        var panel = new FlowLayoutPanel { Location = new Point(30, _nextY), Size = new Size(750, rows * 56), WrapContents = true };
        foreach (var action in actions)
        {
            var button = new Button { Text = action.Label, AutoSize = true, Padding = new Padding(12, 7, 12, 7), Margin = new Padding(0, 4, 10, 0) };
            // C# gives each foreach iteration its own variable, so each button calls its own
            // action.
            button.Click += (_, _) => action.Action();
            panel.Controls.Add(button);
        }
        _content.Controls.Add(panel);
        _nextY += rows * 56 + 10;
    }

    /// <summary>
    /// Asks for the step before the current one. It is added on every step except 0, and the clamp
    /// in ShowStep would keep it at 0 anyway.
    /// </summary>
    private void AddBack() => AddActions(("← Voltar", () => ShowStep(_state.CurrentStep - 1)));

    /// <summary>
    /// Adds a button with a dark read-only log box below it and returns the button so callers can
    /// change it, as RenderGit does. The action receives a line writer and returns true on success.
    /// onSuccess runs only after a true result.
    /// </summary>
    private Button AddRunButton(string label, Func<Action<string>, bool> action, Action onSuccess)
    {
        var button = new Button { Text = label, Location = new Point(30, _nextY), AutoSize = true, Padding = new Padding(12, 7, 12, 7) };
        _content.Controls.Add(button);
        _nextY += 44;

        var log = new TextBox
        {
            Location = new Point(30, _nextY),
            Size = new Size(750, 140),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(20, 20, 24),
            ForeColor = Color.FromArgb(210, 230, 210),
            Font = new Font("Consolas", 9F),
        };
        _content.Controls.Add(log);
        _log = log;
        _nextY += 150;

        button.Click += (_, _) =>
        {
            // Disabling the button prevents a second concurrent run; it is re-enabled once the
            // action finishes, whether it succeeded or not.
            button.Enabled = false;
            log.Clear();
            // The action runs on a thread-pool thread so the form stays responsive while installs
            // or sign-ins run.
            Task.Run(() =>
            {
                // Each line is marshalled to the UI thread with Invoke, which blocks the worker
                // until the text is appended. Lines are dropped once the log box is disposed.
                void Write(string line)
                {
                    if (log.IsDisposed) { return; }
                    log.Invoke(() => log.AppendText(line + Environment.NewLine));
                }

                bool ok;
                try
                {
                    // An exception from the action is written to the log and counts as failure, so
                    // a step that throws never advances.
                    ok = action(Write);
                }
                catch (Exception ex)
                {
                    Write("Erro: " + ex.Message);
                    ok = false;
                }
                if (log.IsDisposed) { return; }
                // onSuccess rebuilds controls through ShowStep, so it must run on the UI thread;
                // the button is re-enabled first.
                log.Invoke(() =>
                {
                    button.Enabled = true;
                    if (ok) { onSuccess(); }
                });
            });
        };

        return button;
    }

    /// <summary>
    /// Tries three ways to open the app in order: a found executable, then a Store app launched
    /// through shell:AppsFolder with its app user model ID, and finally the download page when
    /// nothing was detected.
    /// </summary>
    private void OpenChatGpt()
    {
        var chatGpt = DetectChatGpt();
        if (chatGpt?.ExecutablePath is not null)
        {
            Process.Start(new ProcessStartInfo(chatGpt.ExecutablePath) { UseShellExecute = true });
            return;
        }
        if (chatGpt?.AppUserModelId is not null)
        {
            Process.Start(new ProcessStartInfo("shell:AppsFolder\\" + chatGpt.AppUserModelId) { UseShellExecute = true });
            return;
        }
        OpenUrl("https://chatgpt.com/download");
    }

    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private static bool IsChatGptRunning() => Process.GetProcesses().Any(p => p.ProcessName.Contains("chatgpt", StringComparison.OrdinalIgnoreCase));
    private static bool IsChatGptInstalled() => DetectChatGpt() is not null;

    /// <summary>
    /// Returns the first hit across three sources: Start menu and Store metadata, then the first
    /// EXE whose file name contains the text under five known install folders, then the registry.
    /// Null means no source matched.
    /// </summary>
    private static ChatGptInstallation? DetectChatGpt()
    {
        // The Microsoft Store app appears on Start even when the user profile does not expose an ordinary EXE.
        if (FindChatGptFromStartMenuAndStore() is { } storeApp)
        {
            return storeApp;
        }

        // Only folders that exist are searched. Where is lazy, so existence is checked when the
        // query below is enumerated.
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ChatGPT"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChatGPT"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChatGPT"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ChatGPT")
        }.Where(Directory.Exists);

        // The recursive search stops at the first matching file. The order follows the folder list
        // above and then the file system's own enumeration order.
        var executable = roots
            .SelectMany(root => Directory.EnumerateFiles(root, "*.exe", SearchOption.AllDirectories))
            .FirstOrDefault(file => Path.GetFileName(file).Contains("chatgpt", StringComparison.OrdinalIgnoreCase));

        if (executable is not null)
        {
            return FromExecutable(executable, "arquivos do aplicativo");
        }

        return FindChatGptFromRegistry();
    }

    /// <summary>
    /// The App Paths entry is checked first, per-user before machine-wide. Its default value is
    /// taken as the executable path and is accepted only if that file exists.
    /// </summary>
    private static ChatGptInstallation? FindChatGptFromRegistry()
    {
        using var appPathKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\ChatGPT.exe")
            ?? Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\ChatGPT.exe");
        var appPath = appPathKey?.GetValue("") as string;
        if (!string.IsNullOrWhiteSpace(appPath) && File.Exists(appPath))
        {
            return FromExecutable(appPath, "Registro do Windows");
        }

        // Uninstall entries are scanned per-user first, then machine-wide, then the WOW6432Node
        // branch; a key that cannot be opened is filtered out.
        var keys = new[]
        {
            Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall")
        }.Where(key => key is not null);

        // The three keys are opened together above, so all of them are closed after the scan,
        // including when a hit returns early.
        try
        {
            foreach (var key in keys)
            {
                foreach (string child in key!.GetSubKeyNames())
                {
                    using var install = key.OpenSubKey(child);
                    // An entry matches when its DisplayName contains the text in any case. Entries
                    // with no name, no existing location or no matching EXE are skipped, and the
                    // scan goes on.
                    if (install?.GetValue("DisplayName") is not string name || !name.Contains("ChatGPT", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var location = install.GetValue("InstallLocation") as string;
                    if (string.IsNullOrWhiteSpace(location) || !Directory.Exists(location))
                    {
                        continue;
                    }

                    var executable = Directory.EnumerateFiles(location, "*.exe", SearchOption.AllDirectories)
                        .FirstOrDefault(file => Path.GetFileName(file).Contains("chatgpt", StringComparison.OrdinalIgnoreCase));
                    if (executable is not null)
                    {
                        // The version comes from the entry's DisplayVersion, then from the EXE's
                        // product version, then from a placeholder text.
                        string version = install.GetValue("DisplayVersion")?.ToString()
                            ?? FileVersionInfo.GetVersionInfo(executable).ProductVersion
                            ?? "não informada";
                        return new ChatGptInstallation("Registro de programas instalados", version, executable, null);
                    }
                }
            }
        }
        finally
        {
            foreach (var key in keys) { key!.Dispose(); }
        }

        return null;
    }

    /// <summary>
    /// Runs a hidden PowerShell script that takes the first Start menu app named exactly ChatGPT or
    /// starting with "ChatGPT ". It derives the package family from the part of its AppID before
    /// "!", then prints AppID|version|package name. When no package matches, it prints the AppID
    /// with a placeholder version and a Start menu source.
    /// </summary>
    private static ChatGptInstallation? FindChatGptFromStartMenuAndStore()
    {
        // This reads installed Store/MSIX package metadata only. It does not launch or inspect ChatGPT contents.
        try
        {
            var startInfo = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"$start=Get-StartApps | Where-Object {$_.Name -match '^ChatGPT($| )'} | Select-Object -First 1; if($null -eq $start){exit}; $family=$start.AppID.Split('!')[0]; $package=Get-AppxPackage | Where-Object {$_.PackageFamilyName -eq $family} | Select-Object -First 1; if($null -ne $package){Write-Output ($start.AppID+'|'+$package.Version+'|'+$package.Name)} else {Write-Output ($start.AppID+'|não informada|Menu Iniciar')}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process is null) { return null; }
            // ReadToEnd returns once the script closes its output, so the 4-second wait after it
            // only limits how long to wait for the process to finish exiting.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(4000);
            // A limit of 3 keeps any "|" in the package name inside the third part. For example,
            // "A|1.0|B|C" gives A, 1.0 and "B|C". Empty output gives one part, so the result is
            // null.
            string[] parts = output.Split('|', 3);
            return parts.Length == 3 && !string.IsNullOrWhiteSpace(parts[0])
                ? new ChatGptInstallation("Microsoft Store/Menu Iniciar (" + parts[2] + ")", parts[1], null, parts[0])
                : null;
        }
        catch
        {
            // Any failure to start or read PowerShell counts as not found, so detection falls
            // through to the folder and registry checks.
            return null;
        }
    }

    /// <summary>
    /// The version is the file's product version, or a placeholder when the file has none.
    /// </summary>
    private static ChatGptInstallation FromExecutable(string executable, string source) =>
        new(source, FileVersionInfo.GetVersionInfo(executable).ProductVersion ?? "não informada", executable, null);

    /// <summary>
    /// Each of the three places that create this record sets exactly one of ExecutablePath and
    /// AppUserModelId, and OpenChatGpt checks them in that order.
    /// </summary>
    private sealed record ChatGptInstallation(string Source, string Version, string? ExecutablePath, string? AppUserModelId);

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, gives a fresh state at step 0 with
    /// no folder.
    /// </summary>
    private SetupState LoadState()
    {
        try
        {
            return JsonSerializer.Deserialize<SetupState>(File.ReadAllText(_statePath)) ?? new SetupState();
        }
        catch
        {
            return new SetupState();
        }
    }

    /// <summary>
    /// The folder is created first so the first save works on a new profile. Write errors are not
    /// caught and reach the caller.
    /// </summary>
    private void SaveState()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));
    }

    /// <summary>
    /// All three fields are cleared and saved, then ShowStep(0) saves again and shows the readiness
    /// checks.
    /// </summary>
    private void Reset()
    {
        _state.CurrentStep = 0;
        _state.ProjectFolder = null;
        _state.WantsVercelSupabase = false;
        SaveState();
        ShowStep(0);
    }

    /// <summary>
    /// Serialized by System.Text.Json through its public properties. It holds only the step index,
    /// the folder path and the checkbox choice.
    /// </summary>
    private sealed class SetupState
    {
        public int CurrentStep { get; set; }
        public string? ProjectFolder { get; set; }
        public bool WantsVercelSupabase { get; set; }
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, for example for
    /// FolderBrowserDialog.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Run blocks until the form closes, which ends the program.
        Application.Run(new SetupForm());
    }
}

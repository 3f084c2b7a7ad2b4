using System.Diagnostics;
using System.Text.Json;

// The wizard's windows and PATH belong to the whole test process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiRemoteSetup.Tests;

/// <summary>
/// Opens SetupForm as the program does, with its state file in a new temporary XDG_DATA_HOME and
/// the stand-ins of stubs/ first on PATH, and drives it through its own controls.
/// </summary>
internal sealed class Wizard : IDisposable
{
    public static readonly string StubsFolder = FindStubs();
    public readonly string StatePath;
    public readonly SetupForm Form;

    public Wizard(object? state = null)
    {
        UseStubs();
        var data = NewFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        StatePath = Path.Combine(data, "AI-Remote-Setup", "setup-state.json");
        if (state is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, state as string ?? JsonSerializer.Serialize(state));
        }
        Form = new SetupForm();
        Form.Show();
        Application.DoEvents();
    }

    /// <summary>A new empty folder of the tests' own.</summary>
    public static string NewFolder() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "ai-remote-setup-tests", Path.GetRandomFileName())).FullName;

    public static void MakeExecutable(string file) => Process.Start("chmod", $"+x \"{file}\"")!.WaitForExit();

    public static void UseStubs()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(StubsFolder + ":"))
            Environment.SetEnvironmentVariable("PATH", StubsFolder + ":" + path);
    }

    /// <summary>"Etapa N de 10" from the status line, as 1 to 10.</summary>
    public int Step => int.Parse(Controls<Label>().Single(l => l.Text.StartsWith("Etapa ")).Text.Split(' ')[1]);

    public JsonElement Saved => JsonDocument.Parse(File.ReadAllText(StatePath)).RootElement;

    /// <summary>Every label's text on the page, the step bar and status line aside.</summary>
    public string Page => string.Join("\n", Controls<Label>().Select(l => l.Text));

    public Button Button(string text) => Controls<Button>().Single(b => b.Text == text);

    public void Click(string text)
    {
        Button(text).PerformClick();
        Application.DoEvents();
    }

    public T Single<T>() where T : Control => Controls<T>().Single();

    /// <summary>The check card's badge, "✓ Pronto" or "! Atenção", for the card with this title.</summary>
    public string Badge(string title) =>
        Controls<Panel>().Single(p => p.Controls.OfType<Label>().Any(l => l.Text == title)).Controls[2].Text;

    /// <summary>Pumps the UI until the condition holds, as a run button's work ends off the UI thread.</summary>
    public void WaitFor(Func<bool> condition)
    {
        var until = DateTime.Now.AddSeconds(60);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out; page:\n" + Page);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private IEnumerable<T> Controls<T>() where T : Control
    {
        var pending = new Stack<Control>(new[] { Form });
        while (pending.Count > 0)
        {
            var control = pending.Pop();
            if (control is T match)
                yield return match;
            foreach (Control child in control.Controls)
                pending.Push(child);
        }
    }

    private static string FindStubs()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs")))
            folder = Path.GetDirectoryName(folder.TrimEnd('/'))!;
        return Path.Combine(folder, "stubs");
    }

    public void Dispose() => Form.Dispose();
}

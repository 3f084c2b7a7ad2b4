namespace AiRemoteSetup.Tests;

// W2–W10: each step of the wizard through its own controls.
public class WizardStepTests
{
    [Fact]
    public void GitStepShowsGitFoundAndOffersOnlySkip()
    {
        using var wizard = new Wizard(new { CurrentStep = 6 });
        Assert.Equal("✓ Pronto", wizard.Badge("Git instalado"));
        Assert.False(wizard.Button("Instalar Git").Enabled);
        wizard.Click("Pular esta etapa");
        Assert.Equal(8, wizard.Step);
    }
}

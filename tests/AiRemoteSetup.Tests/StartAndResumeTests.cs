namespace AiRemoteSetup.Tests;

// W1: the wizard opens at the saved step, saves every navigation, and its step bar and Back move
// between the steps already reached.
public class StartAndResumeTests
{
    [Fact]
    public void ResumesAtTheSavedStepAndSavesEveryNavigation()
    {
        using var wizard = new Wizard(new { CurrentStep = 3 });
        Assert.Equal(4, wizard.Step);
        Assert.True(wizard.Button("4. Conectar").Enabled);
        Assert.False(wizard.Button("5. iPhone").Enabled);

        wizard.Click("← Voltar");
        Assert.Equal(3, wizard.Step);
        Assert.Equal(2, wizard.Saved.GetProperty("CurrentStep").GetInt32());

        wizard.Click("1. Verificar");
        Assert.Equal(1, wizard.Step);
        wizard.Click("Continuar");
        Assert.Equal(2, wizard.Step);
        Assert.Equal(1, wizard.Saved.GetProperty("CurrentStep").GetInt32());
    }

    [Theory]
    [InlineData("{\"CurrentStep\":42}", 10)]
    [InlineData("{\"CurrentStep\":-5}", 1)]
    [InlineData("{ not json", 1)]
    [InlineData(null, 1)]
    public void ClampsTheSavedStepAndStartsAtStepOneWithoutAReadableFile(string? state, int shown)
    {
        using var wizard = new Wizard(state);
        Assert.Equal(shown, wizard.Step);
    }
}

using RiskHub;
using RoR2;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class LocalizationTests
{
    [Fact]
    public void HubTextTurnsEnglishOnlyWhenTheGameIsNotGerman()
    {
        Language.currentLanguageName = "de";
        Assert.Equal("Willkommen in der Kommandozentrale", HubLoc.Tr("Willkommen in der Kommandozentrale"));
        Language.currentLanguageName = "en";
        Assert.Equal("Welcome to the command center", HubLoc.Tr("Willkommen in der Kommandozentrale"));
    }
}

/*
 * Tests HubLoc.Tr, which returns hub text unchanged when the game language is de and looks up
 * English text otherwise. The tests set Language.currentLanguageName directly. They cover
 * longest-key matching, whole-word matching and the station hint pattern.
 */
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

    [Fact]
    public void LongestKeyWinsAndKeysMatchOnlyWholeWords()
    {
        Language.currentLanguageName = "en";
        Assert.Equal("Removing player …", HubLoc.Tr("Spieler wird entfernt …"));
        // AN is matched only as a whole word, so it becomes ON here.
        Assert.Equal("ROTATION: ON", HubLoc.Tr("ROTATION: AN"));
    }

    [Fact]
    public void StationHintTurnsIntoUseWithTheNameTranslated()
    {
        Language.currentLanguageName = "en";
        Assert.Equal("Use Training area", HubLoc.Tr("Trainingsbereich benutzen"));
        // A station name with no entry stays as it is; only the surrounding hint becomes Use.
        Assert.Equal("Use Kaffee", HubLoc.Tr("Kaffee benutzen"));
    }
}

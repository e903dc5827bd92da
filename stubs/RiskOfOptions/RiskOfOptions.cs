namespace RiskOfOptions
{
    public static class ModSettingsManager { }
}
namespace RiskOfOptions.Options
{
    public class CheckBoxOption { }
}
namespace RiskOfOptions.Lib
{
    public static class LanguageApi { }
}

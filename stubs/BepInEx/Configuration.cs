namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> { }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigDefinition { }
    public class ConfigDescription { }
}

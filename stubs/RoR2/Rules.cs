namespace RoR2
{
    public class RuleDef { }
    public class RuleChoiceDef { }
}
namespace RoR2
{
    public class RuleBook { }
    public static class RuleCatalog { }
}

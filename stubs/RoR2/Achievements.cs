namespace RoR2.Achievements
{
    public class BaseAchievement
    {
        public void Grant() { }
    }
    public class BaseServerAchievement : BaseAchievement
    {
        public new void Grant() { }
    }
}

namespace RoR2
{
    public class LocalUser { }
    public class NetworkUser : UnityEngine.Networking.NetworkBehaviour
    {
        public void SendServerUnlockables() { }
    }
    public class UserProfile
    {
        public bool HasUnlockable(UnlockableDef unlockableDef) { return false; }
    }
    public class Loadout { }
}
namespace RoR2
{
    public static class LocalUserManager { }
}

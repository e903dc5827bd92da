namespace SurvivorMannequins
{
    public class SurvivorMannequinSlotController : UnityEngine.MonoBehaviour { }
}

// Stand-in for RoR2's lobby mannequin slots (the survivor models shown in the character select scene).
namespace SurvivorMannequins
{
    public class SurvivorMannequinSlotController : UnityEngine.MonoBehaviour { }
}

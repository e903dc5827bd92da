/*
 * Component that ties an avatar object to its network user, its character master and a respawn
 * flag.
 */
using RoR2;
using UnityEngine;

namespace RiskHub
{
    public sealed class HubAvatar : MonoBehaviour
    {
        public NetworkUser User;
        public CharacterMaster Master;
        public bool Respawning;
    }
}

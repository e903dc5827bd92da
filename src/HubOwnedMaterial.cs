/*
 * Destroys the referenced material when its game object is destroyed.
 */
using UnityEngine;

namespace RiskHub
{
    public sealed class HubOwnedMaterial : MonoBehaviour
    {
        public Material Value;

        void OnDestroy()
        {
            if (Value) Object.Destroy(Value);
        }
    }
}

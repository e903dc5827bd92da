/*
 * Data for one hub station: kind, name, position, transforms and a PodIndex that defaults to -1.
 */
using UnityEngine;

namespace RiskHub
{
    public sealed class Station
    {
        public StationKind Kind;
        public Vector3 Position;
        public string Name;
        public Transform Root;
        public Transform Display;
        public int PodIndex = -1;
    }
}

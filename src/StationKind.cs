/*
 * Kinds of hub station with fixed integer values, from Run at 0 to Items at 8.
 */
namespace RiskHub
{
    public enum StationKind
    {
        Run = 0,
        Players = 1,
        Survivor = 2,
        Queue = 3,
        Training = 4,
        Pod = 5,
        Menu = 6,
        Hall = 7,
        Items = 8,
    }
}

/*
 * Plain mutable record of a pickup string, a count and a loop flag.
 */
namespace RiskHub;

public sealed class QueueDraft
{
    public string Pickup;
    public int Count;
    public bool Loop;
}

/*
 * Settable data for a boss hit; every string property defaults to empty rather than null.
 */
namespace WorldOfDalnozoCraft.Net.Protocol;

public sealed class BossHitMessage
{
    public string MobId { get; set; } = "";
    public double Damage { get; set; }
    public string Attack { get; set; } = "";
    public string Label { get; set; } = "";
    public string Outcome { get; set; } = "";
}

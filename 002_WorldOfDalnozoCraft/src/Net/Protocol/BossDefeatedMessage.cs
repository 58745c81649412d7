/*
 * Settable data for a boss defeat; GoldTotal stays null unless assigned.
 */
namespace WorldOfDalnozoCraft.Net.Protocol;

public sealed class BossDefeatedMessage
{
    public string MobType { get; set; } = "";
    public int BonusGold { get; set; }
    public int? GoldTotal { get; set; }
}

namespace WorldOfDalnozoCraft.Net.Protocol;

/// <summary>
/// One owned gear piece. Rarity is common, uncommon, rare, epic or legendary; Slot is weapon,
/// armor or trinket.
/// </summary>
public sealed class GearItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Rarity { get; set; } = "";
    public string Slot { get; set; } = "";
}

/// <summary>
/// The item id worn in each slot; null means the slot is empty.
/// </summary>
public sealed class EquippedSlots
{
    public string? Weapon { get; set; }
    public string? Armor { get; set; }
    public string? Trinket { get; set; }
}

/// <summary>
/// Stat bonuses from the equipped gear; Crit is a percentage. Null means no bonus.
/// </summary>
public sealed class GearBonuses
{
    public int? Attack { get; set; }
    public int? Defense { get; set; }
    public int? Crit { get; set; }
}

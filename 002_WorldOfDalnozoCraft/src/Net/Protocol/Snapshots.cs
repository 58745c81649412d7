namespace WorldOfDalnozoCraft.Net.Protocol;

/// <summary>
/// A mob's state in welcome, tick and mobUpdate. Elite is null for an ordinary mob.
/// </summary>
public sealed class MobSnapshot
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Elite { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Health { get; set; }
    public double MaxHealth { get; set; }
}

/// <summary>
/// Another player's state in welcome and tick. Yaw is in radians; Color is "#RRGGBB"; a null
/// rarity means nothing is worn in that slot.
/// </summary>
public sealed class RosterEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Yaw { get; set; }
    public string? GuildName { get; set; }
    public string? WeaponRarity { get; set; }
    public string? ArmorRarity { get; set; }
}

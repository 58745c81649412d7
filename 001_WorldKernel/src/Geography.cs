namespace WorldKernel;

/// <summary>
/// A named island region: its centre, radius and zone number.
/// </summary>
public sealed record Island(string Id, string Name, double X, double Z, double Radius, int Zone);

/// <summary>
/// The island chain running east from Joschiheim.
/// </summary>
public static class Zones
{
    /// <summary>Name of the island whose centre is nearest to the given point.</summary>
    public static string ZoneNameAt(double x, double z)
    {
        // The nearest centre wins regardless of Radius, so any point however far out gets a name.
        // Ties keep the earlier island, and with all centres at Z = 20 the A/B boundary is x = 44.
        var best = Islands[0]; var bestD = double.PositiveInfinity;
        foreach (var island in Islands)
        {
            var d = Math.Sqrt((x - island.X) * (x - island.X) + (z - island.Z) * (z - island.Z));
            if (d < bestD) { bestD = d; best = island; }
        }
        return best.Name;
    }

    // The islands lie along the X axis at Z=20.
    public static readonly Island IslandA = new("joschiheim", "Joschiheim", 20, 20, 20, 1);
    /// <summary>
    /// Vendors, quest givers and outpost safe zones are placed relative to these centres.
    /// </summary>
    public static readonly Island IslandB = new("frosthold", "Frosthold", 68, 20, 53, 2);
    public static readonly Island IslandC = new("emberreach", "Emberreach", 114, 20, 50, 3);
    public static readonly Island IslandD = new("sunmeadow", "Sunmeadow", 160, 20, 50, 4);
    public static readonly Island IslandE = new("duskmere", "Duskmere", 208, 20, 50, 5);

    /// <summary>
    /// Static initializers run in textual order, so this array must stay below the fields it lists,
    /// or it would hold nulls.
    /// </summary>
    public static readonly Island[] Islands = { IslandA, IslandB, IslandC, IslandD, IslandE };
}

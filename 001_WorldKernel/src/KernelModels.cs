/*
 * Declares immutable records for world features: point-placed vendors and quest givers, circular
 * safe zones, and houses with footprint, door position and optional wall overrides.
 */
namespace WorldKernel;

// ── Zones / world features ──────────────────────────────────────────────────
public sealed record Vendor(string Id, string Name, double X, double Z);

public sealed record QuestGiver(string Id, string Name, double X, double Z);

public sealed record SafeZone(double X, double Z, double Radius);

public sealed record House(
    double X0,
    double Z0,
    double W,
    double D,
    double DoorX,
    double DoorZ,
    int? WallMaterial = null,
    int? WallHeight = null,
    bool Chimney = false);

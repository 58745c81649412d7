namespace WorldKernel;

/// <summary>
/// Static Joschiheim: a hamlet of houses with a wall, gate and a market square,
/// computed as block placements over the terrain height field.
/// </summary>
public static class Village
{
    public const string Name = "Joschiheim";
    /// <summary>
    /// The wall, gate, gate road and corner torches all derive from this centre. The corner torch
    /// and gate lantern coordinates are literals, so they must move with it.
    /// </summary>
    public const double CenterX = 20, CenterZ = 20;
    // Radius of the home sanctuary (first entry of SafeZones).
    public const double SafeRadius = 13;
    public const double SpawnX = 21.5, SpawnZ = 21.5;
    // Range for trading with vendors and talking to quest givers.
    public const double TradeRange = 6;
    /// <summary>
    /// The wall spans 8..32 on both axes. Its corners lie about 17 from the centre, outside the
    /// sanctuary radius of 13; the wall midpoints lie inside it.
    /// </summary>
    public const double WallRadius = 12;   // half-side of the square wall, gate faces +X
    public const int WallHeight = 4;
    /// <summary>
    /// The gap covers z 19..21 at x = 32, three cells, because both ends are inclusive.
    /// </summary>
    public const double GateHalf = 1;      // gate gap half-width

    /// <summary>True when (x, z) lies inside any safe zone, widened by <paramref name="slack"/>.</summary>
    public static bool IsInsideVillage(double x, double z, double slack = 0)
    {
        // The distance must be strictly below radius + slack, so a point exactly on the rim counts
        // as outside. A negative slack shrinks every zone.
        foreach (var s in SafeZones)
        {
            var d = Math.Sqrt((x - s.X) * (x - s.X) + (z - s.Z) * (z - s.Z));
            if (d < s.Radius + slack) return true;
        }
        return false;
    }

    /// <summary>The safe zone whose centre is nearest to (x, z).</summary>
    public static SafeZone NearestSafeZone(double x, double z)
    {
        // Only centre distance decides and radii are ignored. Ties keep the earlier zone, so the
        // hamlet beats an equally distant outpost.
        var best = SafeZones[0]; var bestD = double.PositiveInfinity;
        foreach (var s in SafeZones)
        {
            var d = Math.Sqrt((x - s.X) * (x - s.X) + (z - s.Z) * (z - s.Z));
            if (d < bestD) { bestD = d; best = s; }
        }
        return best;
    }

    /// <summary>
    /// Vendors stand 3 east of each outpost centre and quest givers about 3.6 away on the west.
    /// Both are well inside the outpost radii of 8 or 9.
    /// </summary>
    public static readonly Vendor[] Vendors = {
        new("grimbold", "Grimbold the Trader", 23.5, 18.5),
        new("brynhild", "Brynhild the Outfitter", Zones.IslandB.X + 3, Zones.IslandB.Z),
        new("kessa", "Kessa the Ashmonger", Zones.IslandC.X + 3, Zones.IslandC.Z),
        new("petra", "Farmer Petra", Zones.IslandD.X + 3, Zones.IslandD.Z),
        new("doran", "Doran the Wayfarer", Zones.IslandE.X + 3, Zones.IslandE.Z),
    };

    // Safe sanctuaries: the hamlet and one per outlying island.
    public static readonly SafeZone[] SafeZones =
    {
        new(CenterX, CenterZ, SafeRadius),                         // Joschiheim
        new(Zones.IslandB.X, Zones.IslandB.Z, 8),                  // Frosthold outpost
        new(Zones.IslandC.X, Zones.IslandC.Z, 8),                  // Emberreach outpost
        new(Zones.IslandD.X, Zones.IslandD.Z, 9),                  // Sunmeadow farm
        new(Zones.IslandE.X, Zones.IslandE.Z, 8),                  // Duskmere fort
    };

    // Quest givers: two in Joschiheim, one on each outlying island.
    public static readonly QuestGiver[] QuestGivers =
    {
        new("elder_miriam", "Elder Miriam", 17, 22.5),
        new("mason_aldric", "Mason Aldric", 26, 15),
        new("brother_ossian", "Brother Ossian", Zones.IslandB.X - 3, Zones.IslandB.Z + 2),
        new("warden_ignis", "Warden Ignis", Zones.IslandC.X - 3, Zones.IslandC.Z + 2),
        new("old_tomas", "Old Tomas", Zones.IslandD.X - 3, Zones.IslandD.Z + 2),
        new("seer_yorath", "Seer Yorath", Zones.IslandE.X - 3, Zones.IslandE.Z + 2),
    };

    // Joschiheim's houses, each with a door and a path to the square.
    public static readonly House[] Houses =
    {
        // north of the square
        new House(12, 13, 5, 4, 14, 16),
        // south of the square
        new House(23, 23, 4, 5, 23, 25, Block.Stone),
        new House(13, 24, 4, 4, 15, 24),
        new House(18, 25, 4, 3, 20, 25, Block.Stone),
        // A timber homestead with a chimney on the west side.
        new House(9, 17, 6, 5, 14, 19, WallMaterial: Block.Plank, WallHeight: 4, Chimney: true),
    };

    // A stone watchtower and a stone chapel east of the market.
    public static readonly House Watchtower = new(25, 12, 3, 3, 26, 14, Block.Stone, 8);
    public static readonly House Chapel = new(28, 13, 4, 4, 28, 15, Block.Stone, 4);
    // Open-air market stalls (posts + plank counter roof).
    public static readonly (double X, double Z)[] MarketStalls = { (17, 15), (20, 14), (23, 15) };
    // A little orchard south-west of the square.
    public static readonly (double X, double Z)[] OrchardTrees = { (11, 26), (14, 29), (10, 30) };
    // The well west of the square.
    public static readonly (double X, double Z) Well = (16, 20);
    // Lamp posts along the settlement roads and green (torch-top lanterns).
    public static readonly (double X, double Z)[] LampPosts =
        { (17, 17), (23, 23), (25, 19), (29, 21), (13, 22) };

    /// <summary>
    /// Holds the output map plus the terrain it is laid over. It is passed by ref so helpers share
    /// one instance instead of copying the struct.
    /// </summary>
    private struct Build
    {
        public Dictionary<(int, int, int), int> blocks;
        public HeightField heightField;
    }
    /// <summary>
    /// Coordinates truncate toward zero, so 21.5 lands in cell 21. A later call on the same cell
    /// replaces the earlier block, which makes the order of steps below significant.
    /// </summary>
    private static void Set(double x, double y, double z, int t, ref Build build) =>
        build.blocks[((int)x, (int)y, (int)z)] = t;
    /// <summary>
    /// Structures stand at this y, while paving and foundations replace the block at y - 1.
    /// </summary>
    private static int Ground(double x, double z, ref Build build) => build.heightField.GetSurfaceHeight(x, z);

    public static Dictionary<(int, int, int), int> ComputeVillageBlocks(HeightField heightField)
    {
        // A fresh map is built on every call, and the caller owns the result.
        var village = new Build { blocks = new Dictionary<(int, int, int), int>(), heightField = heightField };

        // A cobbled 5x5 square at the crossroads.
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
                Set(CenterX + dx, Ground(CenterX + dx, CenterZ + dz, ref village) - 1,
                   CenterZ + dz, Block.Cobble, ref village);
        // The well: a cobble ring around a sunken water block.
        var (mx, mz) = Well;
        // The ring stands at ground level, one above the water, which replaces the surface cell at
        // (16, 20).
        int my = Ground(mx, mz, ref village);
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (dx == 0 && dz == 0) Set(mx, my - 1, mz, Block.Water, ref village);
                else Set(mx + dx, my, mz + dz, Block.Cobble, ref village);
            }

        // The two lamp posts beside the square.
        foreach (var (bx, bz) in LampPosts[..2])
        {
            // The other three lamp posts are placed near the end.
            int by = Ground(bx, bz, ref village);
            Set(bx, by, bz, Block.Wood, ref village);
            Set(bx, by + 1, bz, Block.Wood, ref village);
            Set(bx, by + 2, bz, Block.Torch, ref village);
        }

        // Houses: packed earth under, timber corner posts, flat roof, chimney, door,
        // and a torch in the corner away from the door.
        foreach (var h in Houses)
        {
            // Houses without WallHeight get walls three high.
            int wallH = h.WallHeight ?? 3;
            // Floor sits on the highest corner so the house stands flat; the
            // terrain under the low corners is filled up.
            int corner = 0;
            // corner is the highest surface y over the footprint. For example, heights 5, 6 and 7
            // give 7, so the floor sits at 6 and walls start at 7.
            for (int x = (int)h.X0; x < h.X0 + h.W; x++)
                for (int z = (int)h.Z0; z < h.Z0 + h.D; z++)
                    corner = Math.Max(corner, Ground(x, z, ref village));
            for (int hx = (int)h.X0; hx < h.X0 + h.W; hx++)
                for (int hz = (int)h.Z0; hz < h.Z0 + h.D; hz++)
                {
                    int ground = Ground(hx, hz, ref village);
                    // Fills from just below each cell's surface up to the floor. The plank set
                    // next then overwrites the top cobble, so this order matters.
                    for (int fy = ground - 1; fy < corner; fy++)
                        Set(hx, fy, hz, Block.Cobble, ref village);       // packed earth foundation
                    Set(hx, corner - 1, hz, Block.Plank, ref village);    // timber floor
                    // Walls fill corner..corner + wallH - 1, so the roof rests directly on them
                    // and covers every footprint cell, the door column included.
                    Set(hx, corner + wallH, hz, Block.Wood, ref village); // flat timber roof
                    bool wall = hx == h.X0 || hx == h.X0 + h.W - 1 || hz == h.Z0 || hz == h.Z0 + h.D - 1;
                    // Corner posts are always Wood, whatever WallMaterial says.
                    bool cornerPost = (hx == h.X0 || hx == h.X0 + h.W - 1) && (hz == h.Z0 || hz == h.Z0 + h.D - 1);
                    // The door column gets no wall blocks, leaving a gap wallH high. A door off
                    // the perimeter leaves the walls whole.
                    bool isDoor = hx == h.DoorX && hz == h.DoorZ;
                    if (wall && !isDoor)
                    {
                        int mat = cornerPost ? Block.Wood : (h.WallMaterial ?? Block.Plank);
                        for (int fy = corner; fy < corner + wallH; fy++)
                            Set(hx, fy, hz, mat, ref village);
                    }
                }
            // indoor torch
            double wx = h.X0 + h.W - 1 == h.DoorX ? h.X0 + 1 : h.X0 + h.W - 2;
            double wz = h.Z0 + h.D - 1 == h.DoorZ ? h.Z0 + 1 : h.Z0 + h.D - 2;
            Set(wx, corner, wz, Block.Torch, ref village);
            // chimney in the back corner, capped with torch-flame 'smoke'
            if (h.Chimney)
            {
                // Placed after the roof, so the stack replaces the roof cell and rises one above
                // it, with the torch two above the roof.
                double chx = h.X0 + 1, chz = h.Z0 + 1;
                for (int fy = corner; fy <= corner + wallH + 1; fy++)
                    Set(chx, fy, chz, Block.Cobble, ref village);
                Set(chx, corner + wallH + 2, chz, Block.Torch, ref village);   // hearth-fire smoke
            }
        }

        // Approach paths from each door to the square (hard-pack so a
        // player finds firm footing from their doorstep).
        foreach (var h in Houses)
        {
            double ox = h.DoorX, oz = h.DoorZ;
            // The path starts on the doorstep, one cell out through the door's wall.
            if (ox == h.X0 || ox == h.X0 + h.W - 1) ox += ox == h.X0 ? -1 : 1;
            else oz += oz == h.Z0 ? -1 : 1;
            // step along whichever axis is farther from the centre until the path reaches it.
            for (int guard = 0; (ox != CenterX || oz != CenterZ) && guard++ < 40; )
            {
                Set(ox, Ground(ox, oz, ref village) - 1, oz, Block.Cobble, ref village);  // hard-pack approach
                if (Math.Abs(ox - CenterX) > Math.Abs(oz - CenterZ)) ox += ox < CenterX ? 1 : -1;
                else oz += oz < CenterZ ? 1 : -1;
            }
        }

        // Square wall around the hamlet with a gate gap facing +X, crenellated on top.
        for (double x = CenterX - WallRadius; x <= CenterX + WallRadius; x++)
            for (double z = CenterZ - WallRadius; z <= CenterZ + WallRadius; z++)
            {
                // Integer-valued doubles compare exactly, so == picks out the perimeter.
                bool edge = x == CenterX - WallRadius || x == CenterX + WallRadius ||
                            z == CenterZ - WallRadius || z == CenterZ + WallRadius;
                if (!edge) continue;
                // Gate cells get neither foundation nor wall.
                if (x == CenterX + WallRadius && Math.Abs(z - CenterZ) <= GateHalf) continue;
                int wy = Ground(x, z, ref village);
                // Each column follows its own ground, so the wall top rises and falls with the
                // terrain.
                Set(x, wy - 1, z, Block.Cobble, ref village);
                for (int dy = 0; dy < WallHeight; dy++)
                    Set(x, wy + dy, z, Block.Stone, ref village);
                // Crenels sit on cells with even x + z, which is every other cell along each side.
                if ((int)(x + z) % 2 == 0)
                    Set(x, wy + WallHeight, z, Block.Stone, ref village);
            }
        // two lantern posts flanking the east gate
        foreach (var z in new[] { 18.0, 22.0 })
        {
            // z = 18 and 22 are wall cells just outside the gap. Set later, the posts replace the
            // three lowest wall stones there.
            double x = CenterX + WallRadius;
            var wy = Ground(x, z, ref village);
            Set(x, wy, z, Block.Wood, ref village);
            Set(x, wy + 1, z, Block.Wood, ref village);
            Set(x, wy + 2, z, Block.Torch, ref village);
        }
        // Road from the gate to the square.
        double rx = CenterX + WallRadius, rz = CenterZ;
        // Starts in the gate gap at (32, 20). With dz = 0 it only steps in X, paving x = 32 down
        // to 21.
        for (int guard = 0; (rx != CenterX || rz != CenterZ) && guard++ < 40; )
        {
            Set(rx, Ground(rx, rz, ref village) - 1, rz, Block.Cobble, ref village);
            if (Math.Abs(rx - CenterX) > Math.Abs(rz - CenterZ)) rx += rx < CenterX ? 1 : -1;
            else rz += rz < CenterZ ? 1 : -1;
        }

        // Watchtower: stone walls eight high, crenellated, with a beacon on top.
        double tx0 = Watchtower.X0, tz0 = Watchtower.Z0, tw = Watchtower.W, td = Watchtower.D;
        double tdoorX = Watchtower.DoorX, tdoorZ = Watchtower.DoorZ;
        // ty is the highest surface in the 3x3 footprint, and the door (26, 14) is mid-wall on the
        // z = 14 side.
        int ty = 0;
        for (double x = tx0; x < tx0 + tw; x++)
            for (double z = tz0; z < tz0 + td; z++)
                ty = Math.Max(ty, Ground(x, z, ref village));
        for (double x = tx0; x < tx0 + tw; x++)
            for (double z = tz0; z < tz0 + td; z++)
            {
                for (int fy = Ground(x, z, ref village) - 1; fy < ty; fy++)
                    Set(x, fy, z, Block.Cobble, ref village);
                Set(x, ty - 1, z, Block.Cobble, ref village);         // cobble floor
                bool edge = x == tx0 || x == tx0 + tw - 1 || z == tz0 || z == tz0 + td - 1;
                // Walls are eight high, matching the Watchtower record's last argument.
                if (edge && !(x == tdoorX && z == tdoorZ))
                    for (int fy = ty; fy < ty + 8; fy++)
                        Set(x, fy, z, Block.Stone, ref village);
            }
        for (double x = tx0; x < tx0 + tw; x++)
            for (double z = tz0; z < tz0 + td; z++)
                if ((x == tx0 || x == tx0 + tw - 1 || z == tz0 || z == tz0 + td - 1) && (int)(x + z) % 2 == 0)
                    Set(x, ty + 8, z, Block.Stone, ref village);
        // The beacon sits over the single interior cell (26, 13), one above the crenels.
        Set(tx0 + 1, ty + 8 + 1, tz0 + 1, Block.Torch, ref village);    // beacon

        // Market stalls: cobble footing, two wooden posts and a plank counter roof.
        foreach (var (sx, sz) in MarketStalls)
        {
            // The whole 2x2 stall uses the origin cell's height, so on a slope its other cells are
            // not re-levelled.
            int sy = Ground(sx, sz, ref village);
            foreach (var (ox, oz) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
            {
                Set(sx + ox, sy - 1, sz + oz, Block.Cobble, ref village);
                Set(sx + ox, sy + 2, sz + oz, Block.Plank, ref village);
            }
            // Posts stand only on two diagonal corners and hold the plank roof at sy + 2.
            foreach (var (ox, oz) in new[] { (0, 0), (1, 1) })
            {
                Set(sx + ox, sy, sz + oz, Block.Wood, ref village);
                Set(sx + ox, sy + 1, sz + oz, Block.Wood, ref village);
            }
        }

        // Chapel: stone walls under a flat stone roof, a bell post and a candle inside.
        double cx0 = Chapel.X0, cz0 = Chapel.Z0, cw = Chapel.W, cd = Chapel.D;
        double cdoorX = Chapel.DoorX, cdoorZ = Chapel.DoorZ;
        // The door (28, 15) is on the x = 28 wall.
        int cy = 0;
        for (double x = cx0; x < cx0 + cw; x++)
            for (double z = cz0; z < cz0 + cd; z++)
                cy = Math.Max(cy, Ground(x, z, ref village));
        for (double x = cx0; x < cx0 + cw; x++)
            for (double z = cz0; z < cz0 + cd; z++)
            {
                for (int fy = Ground(x, z, ref village) - 1; fy < cy; fy++)
                    Set(x, fy, z, Block.Cobble, ref village);
                Set(x, cy - 1, z, Block.Plank, ref village);          // timber floor
                // The roof sits directly on walls spanning cy..cy + 3.
                Set(x, cy + 4, z, Block.Stone, ref village);          // stone roof
                bool edge = x == cx0 || x == cx0 + cw - 1 || z == cz0 || z == cz0 + cd - 1;
                if (edge && !(x == cdoorX && z == cdoorZ))
                    for (int fy = cy; fy < cy + 4; fy++)
                        Set(x, fy, z, Block.Stone, ref village);
            }
        // The post starts on the roof corner, overwriting it with the same stone, and the torch
        // tops it at cy + 7.
        for (int fy = cy + 4; fy < cy + 4 + 3; fy++)
            Set(cx0, fy, cz0, Block.Stone, ref village);             // bell post
        Set(cx0, cy + 4 + 3, cz0, Block.Torch, ref village);
        Set(cx0 + 2, cy, cz0 + 2, Block.Torch, ref village);         // candle

        // Orchard trees: a short trunk under a small leaf crown.
        foreach (var (tx, tz) in OrchardTrees)
        {
            int gy = Ground(tx, tz, ref village);
            for (int fy = gy; fy < gy + 3; fy++)
                Set(tx, fy, tz, Block.Wood, ref village);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (Math.Abs(dx) + Math.Abs(dz) != 2)
                        Set(tx + dx, gy + 3, tz + dz, Block.Leaves, ref village);
            Set(tx, gy + 4, tz, Block.Leaves, ref village);
        }

        // The remaining lamp posts along the roads and green.
        foreach (var (lx, lz) in LampPosts[2..])
        {
            int ly = Ground(lx, lz, ref village);
            Set(lx, ly, lz, Block.Wood, ref village);
            Set(lx, ly + 1, lz, Block.Wood, ref village);
            Set(lx, ly + 2, lz, Block.Torch, ref village);
        }

        // Torches on the four wall corners.
        foreach (var (kx, kz) in new[] { (8.0, 8.0), (32.0, 8.0), (8.0, 32.0), (32.0, 32.0) })
            Set(kx, Ground(kx, kz, ref village) + WallHeight + 1, kz, Block.Torch, ref village);

        return village.blocks;
    }
}

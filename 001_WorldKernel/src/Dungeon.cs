using System;
using System.Collections.Generic;

namespace WorldKernel
{
    public sealed record DungeonInfo(
        string Id, string Name,
        double EntranceX, double EntranceZ,
        int FloorY, int CeilingY,
        double BoundsX0, double BoundsZ0, double BoundsX1, double BoundsZ1,
        (double, double)[] MobSpots, double BossX, double BossZ
    );

    public sealed record Room(double X0, double Z0, double X1, double Z1, string Name);

    // Surface cave mouth and a straight staircase into a five-room
    // subterranean network at y=2..8.
    public static class Dungeon
    {
        public static readonly DungeonInfo Info = new(
            Id: "deep_mine",
            Name: "The Deep Mine",
            EntranceX: 58, EntranceZ: 24,
            FloorY: 2, CeilingY: 8,
            BoundsX0: 56, BoundsZ0: 21, BoundsX1: 77, BoundsZ1: 31,
            MobSpots: new (double, double)[]
            {
                (68, 24), (67, 27), (69, 29), (70, 27), (73, 23), (75, 25), (73, 25)
            },
            BossX: 63, BossZ: 28
        );

        public const int RoomHeight = 4;
        public const double StairX0 = 58;
        public const double StairZMid = 24;
        public const double StairTopFloor = 10;

        public static readonly Room[] Rooms =
        {
            new Room(65, 23, 75, 25, "hall"),
            new Room(66, 26, 71, 30, "crawler_den"),
            new Room(72, 22, 76, 26, "shade_vault"),
            new Room(60, 26, 66, 30, "golem_deep"),
            new Room(68, 25, 69, 26, "den_door")
        };

        public static bool IsInsideDungeon(double x, double y, double z)
        {
            // Bounds are inclusive and there is no lower y limit, so any point at or below y=8.5
            // inside the x/z rectangle counts as inside.
            return x >= Info.BoundsX0 && x <= Info.BoundsX1
                && z >= Info.BoundsZ0 && z <= Info.BoundsZ1
                && y <= Info.CeilingY + 0.5;
        }

        // Deterministic 0..1 hash per column.
        private static double Hash01(double x, double z)
        {
            // With coordinates under 100 both products stay far below 2^53, so ToInt32 wraps an
            // exact value.
            var seedf = x * 374761393 + z * 668265263;
            int seedi = JsMath.ToInt32(seedf);
            int s = seedi ^ (seedi >> 13);
            // This product is formed in double and can reach about 2^61, so its low bits are
            // rounded before wrapping. A 32-bit integer multiply would give different hashes and
            // change which columns get crystal.
            double mulf = s * 1274126177.0;
            int muli = JsMath.ToInt32(mulf);
            int v = muli ^ (muli >> 16);
            uint u = unchecked((uint)v);
            // Result is 0..0.999 in steps of 0.001. The > 0.9 test below passes only for
            // 0.901..0.999, about one column in ten.
            return (u % 1000) / 1000.0;
        }

        public static Dictionary<(int, int, int), int> ComputeDungeonBlocks(HeightField heightField)
        {
            var blocks = new Dictionary<(int, int, int), int>();
            // A later write to the same cell replaces an earlier one, so the order of the sections
            // below decides which block wins where they overlap.
            Action<double, double, double, int> place = (x, y, z, t) =>
                blocks[((int)x, (int)y, (int)z)] = t;

            int floorY = Info.FloorY;

            // Staircase: step down one block per column, walking +x, until
            // the floor level is reached.
            for (int rise = 0; ; rise++)
            {
                // Rise 0 gives topY 10 at x=58, and rise 8 reaches the floor at x=66. The stair is
                // nine columns long and its last step lies inside the hall.
                int topY = Math.Max(floorY, (int)StairTopFloor - rise);
                double x = StairX0 + rise;
                // Cleared 4-tall opening (3 wide) over a stone step.
                for (double z = 23; z <= 25; z++)
                {
                    for (int dy = 0; dy <= 3; dy++)
                        place(x, topY + dy, z, Block.Air);
                    place(x, topY - 1, z, Block.Stone);
                }

                // Rises 1, 4 and 7 (x=59, 62, 65). This runs after the air loop, so the lantern
                // replaces the air written to that cell.
                if (rise % 3 == 1)
                {
                    // a lantern every third step so the stair isn't featureless
                    place(x, topY + 2, 23, Block.Torch);
                }

                if (topY == floorY) break;
            }

            // Posts with lanterns flanking the cave mouth on the surface.
            foreach (double z in new double[] { 22, 26 })
            {
                // One column before the stair, at z 22 and 26, just outside the 23..25 opening.
                double x = 57;
                int surface = heightField.GetSurfaceHeight(x, z);
                place(x, surface, z, Block.Wood);
                place(x, surface + 1, z, Block.Torch);
            }

            // Five interconnected rooms.
            foreach (var room in Rooms)
            {
                for (double x = room.X0; x <= room.X1; x++)
                    for (double z = room.Z0; z <= room.Z1; z++)
                    {
                        // A stair step standing in the room (the hall's first column, x=65) is kept,
                        // so it stays one block above the floor and the stair can be climbed.
                        bool step = blocks.TryGetValue(((int)x, floorY, (int)z), out var cell) && cell == Block.Stone;
                        for (int dy = step ? 1 : 0; dy < RoomHeight; dy++)
                            place(x, floorY + dy, z, Block.Air);
                        place(x, floorY - 1, z, Block.Stone);
                        // A later room's floor air overwrites an earlier room's crystal where rooms
                        // overlap. den_door gets no crystal of its own, and its cells shared with hall
                        // and crawler_den end up free of crystal.
                        if (!step && room.Name != "den_door" && Hash01(x, z) > 0.9)
                            place(x, floorY, z, Block.Crystal);
                    }

                // pillars
                if (room.Name == "den_door") continue;
                foreach (var (px, pz) in new (double, double)[]
                {
                    (room.X0, room.Z0), (room.X1, room.Z0), (room.X0, room.Z1), (room.X1, room.Z1)
                })
                {
                    // Only lanterns are placed, in the four corner cells two blocks above the
                    // floor.
                    place(px, floorY + 2, pz, Block.Torch);
                }
            }

            // Boss telegraph glyph pad.
            double bx = Info.BossX, bz = Info.BossZ;
            // Each offset has one component of magnitude 2. That puts cells such as (61,27) and
            // (65,29) outside the 3x3 cleared below, so the glyph survives.
            foreach (var (dx, dz) in new (int, int)[]
            {
                (-2, -1), (2, 1), (-1, 2), (1, -2)
            })
            {
                place(bx + dx, floorY, bz + dz, Block.Crystal);
            }

            // Keep the boss center and its neighborhood clear.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    // Runs after all crystal placement. Only crystal is reset to air; other blocks at
                    // floor level are left.
                    var key = ((int)(bx + dx), floorY, (int)(bz + dz));
                    if (blocks.TryGetValue(key, out var b) && b == Block.Crystal)
                        blocks[key] = Block.Air;
                }
            foreach (var (x, z) in Info.MobSpots)
            {
                // Only the exact floor cell of each mob spot is cleared, and only of crystal.
                var k = ((int)x, floorY, (int)z);
                if (blocks.TryGetValue(k, out var b) && b == Block.Crystal)
                    blocks[k] = Block.Air;
            }

            return blocks;
        }
    }
}

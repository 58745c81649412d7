/*
 * Dresses four isles and the home anchor with villages under one "Settlements" node. For each
 * plan, houses are placed first and their padded footprints are recorded in a per-isle list. The
 * plaza is laid next, then villagers are spawned, and they use that list to skip spots inside
 * houses. Every random choice comes from a Godot RandomNumberGenerator with a fixed seed derived
 * from the plan, so the same seeds give the same draws. Ground height reaches every helper through
 * one closure over the height field.
 */
using System;
using System.Collections.Generic;
using Godot;
using WorldKernel;

namespace WorldOfDalnozoCraft.World;

/// <summary>The four story isles get small villages: houses ringed around a
/// brick plaza with yard props, benches, a stall and torches, plus villagers
/// idling around the square. The home anchor gets its own villagers.</summary>
public static class SettlementBuilder
{
    /// <param name="parent">The World node.</param>
    /// <param name="hf">The height field that gives the ground height.</param>
    /// <param name="avoid">Ground positions (x,z) of pieces already placed that
    /// houses must keep clear of.</param>
    public static void Build(Node3D parent, HeightField hf, IReadOnlyList<Vector2> avoid)
    {
        // Wraps the height field in a plain (x, z) -> height function, the form that the helpers
        // and ModularBuilding.Add take.
        Func<double, double, double> ground = (x, z) => hf.GetSurfaceHeight(x, z);
        var root = new Node3D { Name = "Settlements" };
        parent.AddChild(root);

        // Plan arguments in order are isle, house count, style, seed, yard props and villager
        // tint. Isle D's style comes from Tinted, which keeps only the roof tint and sets the
        // wall, trim and flat-roof tints to null.
        foreach (var plan in new[]
        {
            new Plan(Zones.IslandB, 8, ModularBuilding.Brick with
            {
                WallTint = C(216, 228, 240), RoofTint = C(232, 242, 255), TrimTint = C(208, 220, 232), RoofFlat = C(238, 244, 251)
            }, 11, new[] { "WeaponStand", "Dummy", "Dummy", "Barrel", "Crate_Wooden", "Anvil" }, C(144, 184, 224)),
            new Plan(Zones.IslandC, 8, ModularBuilding.Brick with
            {
                WallTint = C(184, 138, 120), RoofTint = C(138, 74, 56), TrimTint = C(160, 120, 104), RoofFlat = C(58, 42, 40)
            }, 23, new[] { "Anvil", "Workbench", "Barrel", "Crate_Wooden", "Cauldron", "WeaponStand" }, C(216, 112, 72)),
            new Plan(Zones.IslandD, 8, Tinted(ModularBuilding.Plaster, null, C(255, 216, 152)), 37,
                new[] { "FarmCrate_Apple", "FarmCrate_Carrot", "Barrel_Apples", "FarmCrate_Empty", "Barrel", "Bucket_Wooden_1" }, C(136, 192, 88)),
            new Plan(Zones.IslandE, 6, ModularBuilding.Brick with
            {
                WallTint = C(120, 112, 152), RoofTint = C(88, 74, 120), TrimTint = C(112, 104, 144), RoofFlat = C(60, 52, 82)
            }, 41, new[] { "Chest_Wood", "Barrel", "Crate_Wooden", "Cauldron", "CandleStick_Triple" }, C(160, 136, 208)),
        })
        {
            var island = new Node3D { Name = plan.Isle.Name };
            root.AddChild(island);
            // A fresh list per isle: BuildHouses fills it and PopulateVillagers reads it, so
            // houses must be built before villagers are placed.
            var placed = new List<(double X0, double Z0, double X1, double Z1)>();
            BuildHouses(island, ground, plan, avoid, placed);
            BuildPlaza(island, ground, plan);
            PopulateVillagers(island, ground, plan, placed);
        }

        // Villagers at the Joschiheim home anchor.
        var home = new Node3D { Name = "Joschiheim_Villagers" };
        root.AddChild(home);
        PopulateHome(home, ground);
    }

    /// <summary>
    /// The byte casts keep only the low eight bits of each value, so callers pass channels in
    /// 0–255.
    /// </summary>
    private static Color C(int r, int g, int b) => Color.Color8((byte)r, (byte)g, (byte)b, 255);

    // Copies a style with all four tints replaced.
    private static ModularBuilding.Style Tinted(ModularBuilding.Style s,
        Color? wall, Color? roof, Color? trim = null, Color? flatRoof = null)
        => s with { WallTint = wall, RoofTint = roof, TrimTint = trim, RoofFlat = flatRoof };

    // House footprints in grid cells; (3, 3) is listed twice so it comes up more often.
    private static readonly (int W, int D)[] Sizes = { (2, 2), (3, 2), (2, 3), (3, 3), (3, 3), (3, 4), (4, 3), (2, 4) };

    /// <summary>
    /// Seed drives three separate streams: houses use Seed, villagers use Seed*97 and yard props
    /// use Seed*31.
    /// </summary>
    private sealed record Plan(WorldKernel.Island Isle, int Houses, ModularBuilding.Style Style, int Seed,
                               string[] Yard, Color VillagerTint);

    private static readonly string[] Work =
        { "Idle_Talking", "Idle_FoldArms", "Idle_Lantern", "Idle_Rail", "Idle_Talking" };

    // Spots on isle B that houses keep clear of.
    private static readonly (double X, double Z, double R)[] Reserved =
    {
        (Zones.IslandB.X + 8, Zones.IslandB.Z + 6, 11),
        (Zones.IslandB.X + 3, Zones.IslandB.Z + 1, 14),
    };

    // Clothing colours the villagers are drawn from.
    private static readonly Color[] Cloth =
    {
        Color.Color8(200, 160, 112), Color.Color8(128, 152, 192), Color.Color8(168, 112, 96),
        Color.Color8(128, 168, 112), Color.Color8(184, 144, 192), Color.Color8(208, 192, 128),
    };

    // Houses ring the plaza at a growing distance; each one faces the isle center.
    private static void BuildHouses(Node3D island, Func<double, double, double> ground, Plan plan,
                                    IReadOnlyList<Vector2> avoid, List<(double X0, double Z0, double X1, double Z1)> placed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)plan.Seed };
        double cx = plan.Isle.X, cz = plan.Isle.Z;
        // Stops after 900 tries even if fewer than plan.Houses fit, so an isle with little flat
        // ground silently gets fewer houses.
        for (int built = 0, tries = 0; tries < 900 && built < plan.Houses; tries++)
        {
            double a = rng.Randf() * Mathf.Tau;
            // The allowed radius widens as houses are added: the first draws from 9–15 units, and
            // after five are built it draws from 9–23 (6 + 5*1.6 = 14).
            double d = 9 + rng.Randf() * (6 + built * 1.6);
            // Rounding puts house centers on whole-unit coordinates.
            double x = Math.Round(cx + Math.Cos(a) * d);
            double z = Math.Round(cz + Math.Sin(a) * d);
            var (w, depth) = Sizes[rng.RandiRange(0, Sizes.Length - 1)];
            // Padded half-extents used for every overlap and flatness test, e.g. a width of 3
            // gives hw = 4.4.
            double hw = w + 1.4, hd = depth + 1.4;
            double dx = cx - x, dz = cz - z;
            // Picks the axis along which the isle center lies farthest: 0 for +z, 2 for -z, 1 for
            // +x, 3 for -x. For example, a house at (cx+10, cz+2) has dx = -10 and dz = -2, which
            // gives 3.
            int dir = Math.Abs(dz) > Math.Abs(dx) ? (dz > 0 ? 0 : 2) : (dx > 0 ? 1 : 3);
            // All random draws for this try happen before the fit test, so rejected tries still
            // advance the sequence the same way each run.
            if (!Fits(ground, x, z, hw, hd, plan, avoid, placed)) continue;
            placed.Add((x - hw, z - hd, x + hw, z + hd));
            // Each house gets seed plan.Seed + built, so houses on one isle differ from each other
            // while staying repeatable.
            island.AddChild(ModularBuilding.Build(ground, x, z, w, depth, dir, plan.Style, plan.Seed + built, 1, null));
            built++;
        }
    }

    private static bool Fits(Func<double, double, double> ground, double x, double z, double hw, double hd, Plan plan,
                             IReadOnlyList<Vector2> avoid, List<(double X0, double Z0, double X1, double Z1)> placed)
    {
        double cx = plan.Isle.X, cz = plan.Isle.Z;
        // Keep the plaza clear and stay well inside the isle.
        if (Math.Max(Math.Abs(x - cx) - hw, Math.Abs(z - cz) - hd) < 6.5) return false;
        // The house center must lie within 62% of the isle radius.
        if (Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) > plan.Isle.Radius * 0.62) return false;
        // Every plan is tested against these circles, each widened by the house's half-width.
        foreach (var r in Reserved)
            if ((x - r.X) * (x - r.X) + (z - r.Z) * (z - r.Z) < (r.R + hw) * (r.R + hw)) return false;
        // Keeps house centers outside a radius-8 circle (64 = 8²) centered 10 units toward -z from
        // the isle center.
        if ((x - cx) * (x - cx) + (z - (cz - 10)) * (z - (cz - 10)) < 64) return false;
        // Uses strict comparisons, so padded boxes may touch edge to edge but not overlap.
        foreach (var b in placed)
            if (x + hw > b.X0 && x - hw < b.X1 && z + hd > b.Z0 && z - hd < b.Z1) return false;
        // The footprint must sit above the shore and be nearly flat.
        double lo = double.MaxValue, hi = double.MinValue;
        // Samples on a one-unit grid starting at -hw. With hw = 4.4 the samples run -4.4 … 3.6, so
        // the far edge itself is not sampled.
        for (double dx = -hw; dx <= hw; dx++)
            for (double dz = -hd; dz <= hd; dz++)
            {
                double h = ground(x + dx, z + dz);
                lo = Math.Min(lo, h);
                hi = Math.Max(hi, h);
            }
        // The lowest sample must be above height 5, and the highest may exceed it by at most 1.
        if (lo <= 5 || hi - lo > 1) return false;
        // A Vector2's Y holds the z coordinate. A point within 0.5 of the padded box rejects the
        // house.
        foreach (var p in avoid)
            if (p.X > x - hw - 0.5 && p.X < x + hw + 0.5 && p.Y > z - hd - 0.5 && p.Y < z + hd + 0.5) return false;
        return true;
    }

    // Each isle gets its own villager jobs: zone 4 works the fields, zone 5 has
    // only four villagers, the rest stand and chat.
    private static void PopulateVillagers(Node3D island, Func<double, double, double> ground, Plan plan,
                                          List<(double X0, double Z0, double X1, double Z1)> placed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(plan.Seed * 97) };
        var cx = plan.Isle.X; var cz = plan.Isle.Z;
        string[] jobs = plan.Isle.Zone switch
        {
            4 => new[] { "Farm_Harvest", "Farm_Watering", "Farm_PlantSeed", "Dance", "Idle_Talking", "Idle_Talking", "Sitting_Idle" },
            3 => new[] { "Sword_Idle", "Idle_Talking", "Idle_FoldArms", "Idle_Talking", "Sitting_Idle", "TreeChopping" },
            2 => new[] { "Idle_FoldArms", "Idle_Talking", "Idle_Talking", "Sword_Idle", "Sitting_Idle", "TreeChopping" },
            _ => new[] { "Idle_Lantern", "Idle_Talking", "Idle_Rail", "Sitting_Idle", "Idle_FoldArms" },
        };
        // Zone 4 gets 7 villagers, zones 2 and 3 get 6, zone 5 gets 4 and other zones get 5,
        // because the cap is also limited by the job list length.
        int count = Math.Min(jobs.Length, plan.Isle.Zone == 5 ? 4 : 7);
        for (int i = 0; i < count; i++)
        {
            double a = rng.Randf() * Mathf.Tau;
            // Villagers stand on a ring 4.4–7.6 units from the center, outside most of the plaza
            // tiles.
            double d = 4.4 + rng.Randf() * 3.2;
            double x = cx + Math.Cos(a) * d, z = cz + Math.Sin(a) * d;
            // A skipped spot is not retried, so that job is dropped and the isle ends up with
            // fewer villagers.
            if (InsideAny(placed, x, z)) continue; // never inside a house
            var job = jobs[i % jobs.Length];
            // Each villager faces the isle center, give or take the random yaw jitter inside
            // Villager.
            Villager(island, ground, x, z, job, plan.VillagerTint, rng, cx, cz);
        }
    }

    private static bool InsideAny(List<(double X0, double Z0, double X1, double Z1)> placed, double x, double z)
    {
        // Tests against house boxes grown by another 0.5 beyond their padding.
        foreach (var b in placed) if (x > b.X0 - 0.5 && x < b.X1 + 0.5 && z > b.Z0 - 0.5 && z < b.Z1 + 0.5) return true;
        return false;
    }

    /// <summary>Villagers around the Joschiheim home anchor, facing a spot just west of it.</summary>
    private static void PopulateHome(Node3D home, Func<double, double, double> ground)
    {
        // A fixed seed, so the home villagers' looks and turn jitter repeat each run.
        var rng = new RandomNumberGenerator { Seed = 777 };
        // const requires Village.CenterX and CenterZ to be compile-time constants.
        const double cx = Village.CenterX, cz = Village.CenterZ;
        (double X, double Z, string Job)[] spots =
        {
            (cx - 5.5, cz + 1.5, "Idle_Talking"), (cx - 6.7, cz + 0.5, "Idle_Talking"),
            (cx + 1.0, cz + 1.5, "Idle_Lantern"), (cx + 2.0, cz - 3.2, "Idle_Rail"),
            (cx - 1.0, cz - 3.6, "Farm_Harvest"), (cx - 8.5, cz + 7.8, "Farm_Watering"),
            (cx + 9.5, cz + 3.5, "Dance"), (cx + 10.4, cz + 2.6, "Dance"),
            (cx + 4.4, cz - 1.8, "Idle_FoldArms"),
        };
        // All home villagers share one tint and face the point (cx-5, cz+1).
        foreach (var (x, z, job) in spots)
            Villager(home, ground, x, z, job, C(200, 160, 112), rng, cx - 5, cz + 1);
    }

    private static void Villager(Node3D parent, Func<double, double, double> ground, double x, double z,
                                 string job, Color tint, RandomNumberGenerator rng, double faceX, double faceZ)
    {
        // Draws come in a fixed order: a 50% flag, a 30% chance of "Ranger" over "Peasant", a
        // cloth colour blended 35% toward the tint, then a hair style from 1 to 6. Changing this
        // order shifts every later villager's looks.
        var rig = NpcRigs.Create(new(rng.Randf() < 0.5, rng.Randf() < 0.3 ? "Ranger" : "Peasant",
            Cloth[rng.RandiRange(0, Cloth.Length - 1)].Lerp(tint, 0.35f), job,
            HeldProp: null, HeldBone: "hand_r", Bright: 1.25f, HairStyle: rng.RandiRange(1, 6)));
        // A null rig adds nothing, but its random draws are already used, so later villagers keep
        // the same looks.
        if (rig is null) return;
        var node = rig.Model;
        // Sitting_Idle is lifted 0.42 instead of 0.05.
        var holder = new Node3D { Position = new Vector3((float)x, (float)ground(x, z) + (job == "Sitting_Idle" ? 0.42f : 0.05f), (float)z) };
        // Atan2(dx, dz) gives the Y yaw that turns the holder's +Z axis toward the face point, and
        // a random ±35° is added so villagers don't all line up.
        float face = Mathf.RadToDeg((float)Math.Atan2(faceX - x, faceZ - z)) + rng.RandfRange(-35f, 35f);
        holder.RotationDegrees = new Vector3(0, face, 0);
        holder.AddChild(node);
        parent.AddChild(holder);
    }

    /// <summary>Brick plaza at the isle center with yard props, benches, a stall
    /// and lit torches.</summary>
    private static void BuildPlaza(Node3D island, Func<double, double, double> ground, Plan plan)
    {
        double cx = plan.Isle.X, cz = plan.Isle.Z;
        // Lays a 4×4 grid of tiles at offsets -3, -1, 1 and 3 from the center on each axis, tinted
        // with the style's trim tint.
        for (int i = -2; i < 2; i++)
            for (int j = -2; j < 2; j++)
            {
                var x = cx + i * 2 + 1; var z = cz + j * 2 + 1;
                ModularBuilding.Add(island, "village", "Floor_UnevenBrick", new Vector3((float)x, (float)ground(x, z) + 0.06f, (float)z), 0, plan.Style.TrimTint);
            }
        // Yard props spread on a jittered ring around the plaza.
        var propRng = new RandomNumberGenerator { Seed = (ulong)(plan.Seed * 31) };
        for (int i = 0; i < plan.Yard.Length; i++)
        {
            // Yard props sit in evenly spaced slots with up to half a slot of jitter, offset by
            // 0.4 rad. With six props, each slot is 60° and the jitter is up to 30°.
            double a = (i + propRng.Randf() * 0.5) / plan.Yard.Length * Mathf.Tau + 0.4;
            // Props sit 5.2–6.8 units out, between the torch ring at 4.6 and the outer edge of the
            // villager ring.
            double d = 5.2 + propRng.Randf() * 1.6;
            double x = cx + Math.Cos(a) * d, z = cz + Math.Sin(a) * d;
            ModularBuilding.Add(island, "props", plan.Yard[i],
                new Vector3((float)x, (float)ground(x, z) + 0.02f, (float)z), propRng.Randf() * 360);
        }
        // Two benches and a stall face the plaza center.
        (double A, string Piece)[] extras = { (0.9, "Bench"), (3.9, "Bench"), (2.3, "Stall_Empty") };
        // Angles are fixed radians on a 6.2-unit ring, so these pieces land in the same spots on
        // every isle.
        foreach (var (a, piece) in extras)
        {
            double x = cx + Math.Cos(a) * 6.2, z = cz + Math.Sin(a) * 6.2;
            // Atan2 is computed from the piece toward the center, the same rule Villager uses.
            float yaw = Mathf.RadToDeg((float)Math.Atan2(cx - x, cz - z));
            ModularBuilding.Add(island, "props", piece, new Vector3((float)x, (float)ground(x, z) + 0.02f, (float)z), yaw, scale: 1f);
        }
        // Six standing torches around each plaza.
        for (int i = 0; i < 6; i++)
        {
            // The torches are 60° apart, rotated 0.25 rad, on a 4.6-unit ring.
            double a = i * Mathf.Tau / 6 + 0.25;
            double x = cx + Math.Cos(a) * 4.6, z = cz + Math.Sin(a) * 4.6;
            // The 1.6-unit post is centered at baseY + 0.8 so its base meets the ground, and the
            // flame sits at 1.7 just above its top.
            var baseY = (float)ground(x, z);
            var post = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.07f, Height = 1.6f, RadialSegments = 8 },
                Position = new Vector3((float)x, baseY + 0.8f, (float)z),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D { AlbedoColor = C(74, 53, 31), Roughness = 1f },
            };
            island.AddChild(post);
            var flame = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.1f, Height = 0.22f, RadialSegments = 8, Rings = 4 },
                Position = new Vector3((float)x, baseY + 1.7f, (float)z),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = ModularBuilding.FlameMat,
            };
            island.AddChild(flame);
            // Zone 5 gets violet torchlight, zone 3 deep orange, and every other zone warm amber.
            Color light = plan.Isle.Zone == 5 ? C(176, 112, 255) : plan.Isle.Zone == 3 ? C(255, 96, 40) : C(255, 176, 96);
            // Each light sits on its flame, casts no shadows, and fades out between 40 and 54
            // units from the camera.
            island.AddChild(new OmniLight3D
            {
                LightColor = light, LightEnergy = 1.3f, OmniRange = 7f, ShadowEnabled = false,
                Position = flame.Position,
                DistanceFadeEnabled = true, DistanceFadeBegin = 40f, DistanceFadeLength = 14f,
            });
        }
        // Isle D gets a wagon beside the plaza.
        if (plan.Isle.Zone == 4)
            ModularBuilding.Add(island, "village", "Prop_Wagon",
                new Vector3((float)cx + 8, (float)ground(cx + 8, cz + 6) + 0.02f, (float)cz + 6), 50);
    }
}

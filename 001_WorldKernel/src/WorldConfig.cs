/*
 * Names the integer block type ids that Village writes into its block map, plus fixed world
 * constants for water level, size, height and seed.
 */
namespace WorldKernel;

/// <summary>
/// Ids are plain ints, so two constants sharing a value could not be told apart in a block map.
/// </summary>
public static class Block
{
    public const int Air = 0;
    public const int Grass = 1;
    public const int Dirt = 2;
    public const int Stone = 3;
    public const int Sand = 4;
    public const int Water = 5;
    public const int Wood = 6;
    public const int Leaves = 7;
    public const int Plank = 8;
    public const int Torch = 9;
    public const int Cobble = 10;
    public const int Crystal = 11;
    public const int Wheat = 12;
    public const int BerryBush = 13;
    public const int Ore = 14;
}

public static class WorldConfig
{
    public const int WaterLevel = 4;
    public const int WorldSize = 280;
    public const int WorldHeight = 18;
    public const double WorldSeed = 20260704.0;
}

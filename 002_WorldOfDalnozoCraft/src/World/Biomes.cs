namespace WorldOfDalnozoCraft.World;

/// <summary>
/// Names for the terrain numbers <c>HeightField.ColumnAt</c> returns as <c>Column.Biome</c>
/// (0..3 in the order plains, forest, desert, mountain, as TerrainChunkBuilder colours them and
/// WeatherEffects reads them).
/// </summary>
public static class Biomes
{
    /// <summary>0: open plains, the green meadow that gets tufts and wildflowers.</summary>
    public const int Plains = 0;
    /// <summary>1: forest, where trees grow and forest rain falls.</summary>
    public const int Forest = 1;
    /// <summary>2: the dry, straw-coloured land (desert dust); its tufts take the dry material.</summary>
    public const int Desert = 2;
    /// <summary>3: mountains, where ore and pines stand and snow falls.</summary>
    public const int Mountain = 3;
}

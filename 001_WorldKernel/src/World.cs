namespace WorldKernel;

/// <summary>Terrain/biome column under a single (x, z) block position.</summary>
public readonly record struct Column(int TerrainHeight, int Biome);

/// <summary>A wooden bridge deck spanning x0..x1 at z with half width and deck height.</summary>
public sealed record Bridge(double X0, double X1, double Z, double HalfWidth, double Height);

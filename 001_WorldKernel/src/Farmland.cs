using System;
using System.Collections.Generic;

namespace WorldKernel
{
    public sealed record CropColumn(double X, double Z, int Type);

    // A farm plot: a grid of wheat columns plus a few sweet-berry clumps,
    // placed on the terrain surface.
    public static class Farmland
    {
        private const double CX = 160;
        private const double CZ = 20;
        private const double WheatX0 = 151;
        private const double WheatX1 = 169;
        private const double WheatZ0 = 26;
        private const double WheatZ1 = 35;
        private const double WheatStep = 2;

        private static readonly (double, double)[] BerryClumps = new (double, double)[]
        {
            (147, 18),
            (145, 23),
            (148, 27)
        };

        /// <summary>
        /// Wheat covers x=151..169 and z=26..34, because 35 is skipped by the step of 2: 10×5 = 50
        /// columns. Three berry clumps of 4 make 62 columns in total.
        /// </summary>
        public static List<CropColumn> FarmColumns()
        {
            var list = new List<CropColumn>();

            // Wheat: a grid of columns spaced WheatStep apart.
            for (double x = WheatX0; x <= WheatX1; x += WheatStep)
                for (double z = WheatZ0; z <= WheatZ1; z += WheatStep)
                    list.Add(new CropColumn(x, z, Block.Wheat));

            // Sweet berries: a small clump around each clump center.
            foreach (var (bx, bz) in BerryClumps)
            {
                // Center plus three diagonal neighbours; (-1,-1) is not among them.
                foreach (var (dx, dz) in new (int, int)[] {(0,0), (1,1), (-1,1), (1,-1)})
                    list.Add(new CropColumn(bx + dx, bz + dz, Block.BerryBush));
            }

            return list;
        }

        // Places each crop column just below the surface height; columns whose
        // surface is at or below 6 are skipped.
        public static Dictionary<(int, int, int), int> ComputeFarmBlocks(HeightField heightField)
        {
            var blocks = new Dictionary<(int, int, int), int>();

            foreach (var c in FarmColumns())
            {
                int surface = heightField.GetSurfaceHeight(c.X, c.Z);
                // Low columns get no crop, so the result can hold fewer than 62 entries.
                if (surface <= 6) continue;
                // Berry x values (144..149) never meet wheat x values (151..169), so no crop
                // overwrites another.
                blocks[((int)c.X, surface - 1, (int)c.Z)] = c.Type;
            }

            return blocks;
        }
    }
}

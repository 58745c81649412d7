using System;

namespace WorldKernel
{
    // Minimal JS-emulation helpers so that Math.imul(...) / x >>> n
    // expressions produce bit-identical results.
    internal static class JsMath
    {
        // ECMAScript ToUint32. NaN/Infinity -> 0. A finite double truncates
        // toward zero, then the value is taken mod 2^32.
        public static uint ToUint32(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return 0u;
            long i = (long)d;               // truncate toward zero
            return unchecked((uint)i);       // ToUint32 mod 2^32 (two's complement)
        }
        public static int ToInt32(double d) => unchecked((int)ToUint32(d));
        // Math.imul: coerce both operands with ToInt32, then a 32-bit multiply.
        public static int Imul(double a, double b) => unchecked(ToInt32(a) * ToInt32(b));
        // x >>> n: ToUint32(x) then logical right shift by n (0..31).
        public static uint Ushr(double x, int n) => unchecked(ToUint32(x) >> n);
    }

    // Seeded 2D value noise with fractal Brownian motion.
    public sealed class ValueNoise2D
    {
        private readonly double _seed;
        public ValueNoise2D(double seed = 1337) => _seed = seed;

        // Value-noise lattice hash:
        //   n = Math.imul(x, 374761393) + Math.imul(y, 668265263)
        //       + seed * 0x9E3779B1;
        //   n = Math.imul(n ^ (n >>> 13), 1274126177);
        //   n = n ^ (n >>> 16);
        //   return (n >>> 0) / 0xffffffff;
        private double Hash(double x, double y)
        {
            // The seed term is added in double and wrapped only by the next line, matching a JS `|
            // 0` on the sum. With seed 1337 the sum, about 3.5e12, is still exact.
            double t1 = JsMath.Imul(x, 374761393) + JsMath.Imul(y, 668265263) + _seed * 0x9E3779B1;
            int a = JsMath.ToInt32(t1);
            int n = unchecked(a ^ (int)JsMath.Ushr(a, 13));      // (t1 | 0) ^ (t1 >>> 13)
            int t2 = JsMath.Imul(n, 1274126177);
            int b = unchecked(t2 ^ (int)JsMath.Ushr(t2, 16));    // (t2 | 0) ^ (t2 >>> 16)
            uint u = JsMath.ToUint32(b);                         // >>> 0
            // Dividing by 2^32 - 1 makes both 0 and 1 reachable.
            return u / 4294967295.0;
        }

        /// <summary>
        /// Maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends so adjacent cells join
        /// smoothly.
        /// </summary>
        private static double Smooth(double t) => t * t * (3 - 2 * t);

        public double Noise2D(double x, double y)
        {
            double x0 = Math.Floor(x), y0 = Math.Floor(y);
            double x1 = x0 + 1, y1 = y0 + 1;
            double tx = Smooth(x - x0), ty = Smooth(y - y0);
            double n00 = Hash(x0, y0), n10 = Hash(x1, y0);
            double n01 = Hash(x0, y1), n11 = Hash(x1, y1);
            // At integer inputs tx and ty are 0 and the result equals n00. Elsewhere it stays
            // within 0..1.
            double nx0 = n00 + (n10 - n00) * tx;
            double nx1 = n01 + (n11 - n01) * tx;
            return nx0 + (nx1 - nx0) * ty;
        }

        public double Fbm(double x, double y, int octaves = 4, double lacunarity = 2, double gain = 0.5)
        {
            double amp = 1, freq = 1, sum = 0, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                sum += Noise2D(x * freq, y * freq) * amp;
                norm += amp;
                amp *= gain;
                freq *= lacunarity;
            }
            // With the defaults norm is 1 + 0.5 + 0.25 + 0.125 = 1.875, which keeps the result in
            // 0..1. When octaves is 0 or less, norm stays 0 and the result is NaN.
            return sum / norm;
        }
    }
}

/*
 * Deterministic pseudo-random generator for the particle preview, built on a 16-word state and a
 * rotating index. It seeds itself with 0 during static initialisation, so every run produces the
 * same sequence unless InitRandom is called with another seed. Randi and Randd scale raw draws to
 * integer and double ranges. DistRandom shapes them into linear, Gaussian or inverse
 * distributions.
 */
using System;

namespace ParticleSystemEditor.Rendering
{
    static class YYRandom
    {
        private static uint Rand()
        {
            uint x = state[g_RndIndex];
            uint d = state[(g_RndIndex + 13) & 15];
            uint e = x^d^(x << 16)^(d << 15);
            d = state[(g_RndIndex + 9) & 15];
            d ^= (d >> 11);
            x = state[g_RndIndex] = e^d;
            uint f = x^((x << 5) & s_nRandomPoly);
            g_RndIndex = (g_RndIndex + 15) & 15;
            x = state[g_RndIndex];
            state[g_RndIndex] = x^e^f^(x << 2)^(e << 18)^(d << 28);
            return state[g_RndIndex];
        }

        /// <summary>
        /// range must be non-zero, because % by zero throws; for a positive range the result lies
        /// in [0, range).
        /// </summary>
        public static int Randi(int range = 1) =>
            (int)(Rand() % range) * Math.Sign(range);
        
        /// <summary>
        /// Dividing by 2^32 maps the raw draw into [0, 1) before scaling.
        /// </summary>
        public static double Randd(double range = 1) =>
            (Rand() / 4294967296.0) * range;
        
        /// <summary>
        /// Fills the state with successive linear-congruential steps from the seed, keeping the
        /// bits from 16 upward of each step, and rewinds the index.
        /// </summary>
        public static uint InitRandom(uint _seed)
        {
            g_nRandSeed = _seed;
            uint srt = _seed;
            for (int ii = 0; ii < 16; ii++)
            {
                uint X = ((srt * 214013) + 2531011);
                srt = (X >> 16) & 0x7fffffff;
                state[ii] = srt;
            }

            g_RndIndex = 0;

            return g_nRandSeed;
        }

        public static float DistRandom(float minval, float maxval, SolbeTec.Resources.ePSysDistribution distribution)
        {
            float range = maxval - minval;
            // An empty or inverted range returns minval without drawing.
            if (range <= 0)
            {
                return minval;
            }

            float par = 0;
            float result = 0;
            switch (distribution)
            {
                default: //linear
                result = (float) (minval + Randd(1) * range);
                break;

                // par is uniform in [-3, 3) and is kept with probability exp(-par²/2). It is then
                // mapped by (par + 3)/6 onto the range, so par 0 lands on the midpoint.
                case SolbeTec.Resources.ePSysDistribution.Gaussian:
                do
                {
                    par = (float) ((Randd(1) - 0.5) * 6);
                } while (!(Math.Exp(-(par * par) * 0.5f) > Randd(1)));
                result = minval + (par + 3) * 0.1666666667f * range;
                break;

                case SolbeTec.Resources.ePSysDistribution.Inverse:
                do
                {
                    par = (float) ((Randd(1) - 0.5) * 6);
                } while (!(Math.Exp(-(par * par) * 0.5f) > Randd(1)));

                // Shifting negative values up by 6 moves the Gaussian peak to both ends of [0, 6),
                // so results cluster near minval and maxval.
                if (par < 0)
                {
                    par += 6;
                }

                result = minval + (par) * 0.1666666667f * range;
                break;
            }

            return result;
        }

        private static uint g_RndIndex = 0;

        private static uint[] state = new uint[16];

        /// <summary>
        /// Static fields initialise in textual order, so state already exists when InitRandom(0)
        /// runs here.
        /// </summary>
        private static uint g_nRandSeed = YYRandom.InitRandom(0);

        private static uint s_nRandomPoly = 0xda442d24;
    }
}

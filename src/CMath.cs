/*
 * Shared math and randomness helpers for game objects. One static Random backs Random, ChanceIn
 * and the parameterless Shuffle, so reseeding with SetSeed changes every later result drawn
 * through them. AngleVectors returns angles in the same convention that SinCosPos turns back into
 * points, and LimitVector relies on that pairing.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eagle_Island
{
    static class CMath
    {
        #region Variables

        private static Random random = new Random();
        private static int seed;

        private static Vector2 up = new Vector2(0, -1);
        private static Vector2 left = new Vector2(-1, 0);
        private static Vector2 right = new Vector2(1, 0);
        private static Vector2 down = new Vector2(0, 1);

        #endregion

        #region Get-set

        public static int Seed
        {
            get { return seed; }
        }

        public static Vector2 Up
        {
            get { return up; }
        }

        public static Vector2 Down
        {
            get { return down; }
        }

        public static Vector2 Left
        {
            get { return left; }
        }

        public static Vector2 Right
        {
            get { return right; }
        }

        #endregion

        /// <summary>
        /// Replaces the generator with a freshly seeded one and leaves the Seed value from the last
        /// SetSeed(int) unchanged.
        /// </summary>
        public static void SetSeed()
        {
            random = new Random();
        }

        public static void SetSeed(int seed)
        {
            random = new Random(seed);
            CMath.seed = seed;
        }

        public static int Random(int max)
        {
            // Negative limits are clamped to zero, and Random.Next(0) returns 0, so Random(0)
            // gives 0 and ChanceIn(0) gives true.
            if (max <= 0) max = 0;

            return random.Next(max);
        }

        /// <summary>
        /// Fisher–Yates shuffle: n walks down from Count-1, and each slot n swaps with a random
        /// index in 0..n. Lists of zero or one item are left as they are.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list, Random random)
        {
            int n = list.Count;
            while (n > 1)
            {
                n -= 1;
                int k = random.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        public static void Shuffle<T>(this IList<T> list)
        {
            int n = list.Count;
            while (n > 1)
            {
                n -= 1;
                int k = CMath.Random(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// Same shuffle, but it draws from the calling thread's own Random so parallel callers
        /// don't share one generator.
        /// </summary>
        public static void ThreadLocalShuffle<T>(this IList<T> list, ThreadLocal<Random> tlr)
        {
            int n = list.Count;
            while (n > 1)
            {
                n -= 1;
                int k = tlr.Value.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// True with odds of 1 in chanceIn, so ChanceIn(2) is a coin flip.
        /// </summary>
        public static bool ChanceIn(int chanceIn)
        {
            return CMath.Random(chanceIn) == 0;
        }

        /// <summary>
        /// Eases past the target and back. The first 80% of amount smooth-steps from value1 to an
        /// overshoot (value2 × 1.2 when rising, × 0.8 otherwise), and the last 20% settles onto
        /// value2. For 0 to 100: amount 0.4 scales to 0.5 and gives 60; amount 0.9 rescales to 0.5
        /// between 120 and 100 and gives 110.
        /// </summary>
        public static float BounceLerp(float value1, float value2, float amount)
        {
            amount = MathHelper.Clamp(amount, 0.0f, 1.0f);

            float amountBack = (value1 < value2 ? value2 * 1.2f : value2 * 0.8f);

            if (amount < 0.8f)
            {
                amount *= (1.0f / 0.8f);

                return MathHelper.SmoothStep(value1, amountBack, amount);
            }

            amount -= 0.8f;
            amount *= (1.0f / (1.0f - 0.8f));

            return MathHelper.SmoothStep(amountBack, value2, amount);
        }

        #region Angles

        /// <summary>
        /// Shortens a vector longer than distance to exactly that length and keeps its direction,
        /// so (6, 8) limited to 5 becomes (3, 4).
        /// </summary>
        public static Vector2 LimitVector(Vector2 vector, float distance)
        {
            if (Vector2.Distance(Vector2.Zero, vector) > distance)
            {
                return CMath.SinCosPos(Vector2.Zero,
                    CMath.AngleVectors(Vector2.Zero, vector),
                    distance);
            }
            return vector;
        }

        /// <summary>
        /// Brings angle into [-π, π) by adding or removing whole turns.
        /// </summary>
        public static float UnwrapAngle(float angle)
        {
            const float max = (float)(Math.PI * 1.00);
            const float min = (float)(Math.PI * -1.00);
            while (angle < min)
                angle += 2 * max;
            while (angle >= max)
                angle -= 2 * max;
            return angle;
        }

        /// <summary>
        /// Angle from v1 toward v2 as SinCosPos expects it, with 0 pointing right and π/2 pointing
        /// down. For v1 at the origin and v2 = (1, 0): atan2(-1, 0) = -π/2, negated to π/2, minus
        /// π/2 gives 0. The result is not unwrapped.
        /// </summary>
        public static float AngleVectors(Vector2 v1, Vector2 v2)
        {
            return (float)(Math.Atan2(v1.X - v2.X, v1.Y - v2.Y) * -1.00) - MathHelper.PiOver2;
        }

        #endregion

        #region Rounding

        /// <summary>
        /// The casts truncate toward zero, so (2.9, -1.7) becomes (2, -1).
        /// </summary>
        public static Vector2 RoundVector(Vector2 v)
        {
            v.X = (int)v.X;
            v.Y = (int)v.Y;
            return v;
        }

        #endregion

        public static Vector2 SinCosPos(Vector2 origin, float angle, float distance)
        {
            float x = origin.X + ((float)Math.Cos(angle) * distance);
            float y = origin.Y + ((float)Math.Sin(angle) * distance);

            return new Vector2(x, y);
        }

        /// <summary>
        /// Left edge counts as inside and right edge does not, but Top and Bottom both count as
        /// inside.
        /// </summary>
        public static bool RectangleContains(Rectangle rect, Vector2 pos)
        {
            return pos.X >= rect.Left && pos.X < rect.Right &&
                   pos.Y >= rect.Top && pos.Y <= rect.Bottom;
        }
    }
}

// Stand-in for Unity (Mathf, Random): written from this project's callers and Unity's documented
// behaviour, not Unity's code.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Epsilon = float.Epsilon;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            // A null array gives 0 in this stub, unlike Unity, which reads values.Length first and
            // throws a NullReferenceException.
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            foreach (float v in values) if (v > m) m = v;
            return m;
        }
        public static int Max(params int[] values)
        {
            // A null array gives 0 in this stub, unlike Unity, which reads values.Length first and
            // throws a NullReferenceException.
            if (values == null || values.Length == 0) return 0;
            int m = values[0];
            foreach (int v in values) if (v > m) m = v;
            return m;
        }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>Halves round to the even integer, as Math.Round does.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
    }

    /// <summary>Random numbers from one shared System.Random.</summary>
    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random();

        /// <summary>min inclusive, max exclusive; min when they are equal; in (max, min] when swapped.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (s_rng)
            {
                if (minInclusive < maxExclusive) return s_rng.Next(minInclusive, maxExclusive);
                if (minInclusive == maxExclusive) return minInclusive;
                return minInclusive - s_rng.Next(0, minInclusive - maxExclusive);
            }
        }

        /// <summary>Both ends inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>0..1, both inclusive.</summary>
        public static float value
        {
            get { lock (s_rng) return s_rng.Next(0, (1 << 24) + 1) / (float)(1 << 24); }
        }
    }
}

// Stand-in for the game's fixed-point maths (BoplFixedMath): a 32.32 fixed-point number and a
// vector of two, with the operations the spawn code uses.
using System;

namespace BoplFixedMath
{
    public readonly struct Fix : IEquatable<Fix>
    {
        private const int FractionBits = 32;
        private readonly long raw;

        private Fix(long raw)
        {
            this.raw = raw;
        }

        public static Fix Zero => new Fix(0L);
        public static Fix One => new Fix(1L << FractionBits);

        public static explicit operator Fix(float value) => FromDouble(value);

        public static explicit operator double(Fix value) => value.raw / (double)(1L << FractionBits);

        public static Fix operator +(Fix a, Fix b) => new Fix(a.raw + b.raw);

        public static Fix operator -(Fix a, Fix b) => new Fix(a.raw - b.raw);

        public static Fix operator -(Fix a) => new Fix(-a.raw);

        public static Fix operator *(Fix a, Fix b) => new Fix((long)(((Int128)a.raw * b.raw) >> FractionBits));

        public static Fix operator /(Fix a, Fix b) => new Fix((long)(((Int128)a.raw << FractionBits) / b.raw));

        public static bool operator ==(Fix a, Fix b) => a.raw == b.raw;

        public static bool operator !=(Fix a, Fix b) => a.raw != b.raw;

        public static Fix Sqrt(Fix value) => FromDouble(Math.Sqrt((double)value));

        private static Fix FromDouble(double value) => new Fix((long)Math.Round(value * (1L << FractionBits)));

        public bool Equals(Fix other) => raw == other.raw;

        public override bool Equals(object obj) => obj is Fix other && Equals(other);

        public override int GetHashCode() => raw.GetHashCode();

        public override string ToString() => ((double)this).ToString("0.##");
    }

    public readonly struct Vec2
    {
        public readonly Fix x;
        public readonly Fix y;

        public Vec2(Fix x, Fix y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vec2 zero => new Vec2(Fix.Zero, Fix.Zero);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);

        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);

        public static Vec2 operator *(Vec2 a, Fix d) => new Vec2(a.x * d, a.y * d);

        /// <summary>The unit vector of v, or zero for a zero vector.</summary>
        public static Vec2 NormalizedSafe(Vec2 v)
        {
            Fix length = Fix.Sqrt(v.x * v.x + v.y * v.y);
            return length == Fix.Zero ? zero : new Vec2(v.x / length, v.y / length);
        }

        public override string ToString() => "(" + x + ", " + y + ")";
    }
}

using System;

namespace BodyReplacer
{
    // A plain float vector for the tattoo bake, which runs on a worker thread away from Unity's types.
    internal readonly struct V3
    {
        public readonly float X, Y, Z;

        public V3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float LengthSquared => X * X + Y * Y + Z * Z;
        public float Length => (float)Math.Sqrt(LengthSquared);

        public V3 Normalized
        {
            get
            {
                float length = Length;
                // A near-zero vector yields the zero vector rather than dividing.
                return length > 1e-8f ? this * (1f / length) : default;
            }
        }

        // Folded onto the right side (+X), where the right limb's points were measured.
        public V3 Mirrored => new V3(Math.Abs(X), Y, Z);

        public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Right-handed cross product.
        /// </summary>
        public static V3 Cross(V3 a, V3 b) =>
            new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float s) => new V3(a.X * s, a.Y * s, a.Z * s);
    }

    // The body areas a tattoo design is drawn on; the order is TattooDesigns.AreaNames'.
    internal enum TattooArea
    {
        Face = 0,
        Chest = 1,
        Back = 2,
        Arms = 3,
        Legs = 4,
    }

    // A point of an area in the flat coordinates a design is drawn over, with one texel's footprint.
    internal struct TattooSample
    {
        public float X;
        public float Y;
        public float Px;
    }
}

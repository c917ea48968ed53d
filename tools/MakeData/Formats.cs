// Small math and file-format helpers for the data generator: vectors, quaternions, Unity-order matrices,
// a readable JSON writer, stored (uncompressed) deflate, and a plain RGBA PNG encoder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MakeData;

/// <summary>
/// An immutable float vector; as a record struct it is copied by value and compares component by
/// component.
/// </summary>
internal readonly record struct V3(float X, float Y, float Z)
{
    public static readonly V3 Zero = new(0, 0, 0);
    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator *(V3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
    /// <summary>
    /// Lengths at or below 1e-8 give Zero instead of dividing by almost nothing, so a degenerate
    /// normal comes out as (0, 0, 0) rather than with huge or NaN components.
    /// </summary>
    public V3 Normalized => Length > 1e-8f ? this * (1f / Length) : Zero;
    public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static V3 Cross(V3 a, V3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// Reflects across the YZ plane, e.g. (0.07, 1.29, 0.1) becomes (-0.07, 1.29, 0.1).
    /// </summary>
    public V3 MirrorX => new(-X, Y, Z);
}

/// <summary>
/// A quaternion with (X, Y, Z) as the vector part and W as the scalar part.
/// </summary>
internal readonly record struct Q(float X, float Y, float Z, float W)
{
    public static readonly Q Identity = new(0, 0, 0, 1);
    /// <summary>
    /// An exact comparison, so a quaternion computed to be almost the identity still reads false.
    /// </summary>
    public bool IsIdentity => X == 0 && Y == 0 && Z == 0 && W == 1;
    public static Q Axis(V3 axis, float degrees)
    {
        V3 a = axis.Normalized;
        // h is half the angle in radians (degrees * pi / 360), as a rotation quaternion needs; 90
        // degrees about (0, 1, 0) gives h = pi/4 and Q(0, 0.7071, 0, 0.7071).
        float h = degrees * MathF.PI / 360f, s = MathF.Sin(h);
        return new Q(a.X * s, a.Y * s, a.Z * s, MathF.Cos(h));
    }
    /// <summary>
    /// The Hamilton product; rotating by a * b applies b first and then a, matching M4.Rotation(a)
    /// * M4.Rotation(b).
    /// </summary>
    public static Q operator *(Q a, Q b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
        a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    /// <summary>
    /// The conjugate, which equals the inverse only for unit quaternions such as those Axis
    /// returns.
    /// </summary>
    public Q Inverse => new(-X, -Y, -Z, W);
    public V3 Rotate(V3 v)
    {
        // Goes through the rotation matrix; Vector uses only its 3x3 part, so no translation
        // enters.
        var m = M4.Rotation(this);
        return m.Vector(v);
    }
}

// A 4x4 matrix stored in Unity's m[row + 4*col] order.
internal sealed class M4
{
    /// <summary>
    /// Column-major storage: element (row, col) lives at row + 4*col, so the translation that TR
    /// sets sits at M[12], M[13] and M[14].
    /// </summary>
    public readonly float[] M = new float[16];
    public float this[int row, int col] { get => M[row + 4 * col]; set => M[row + 4 * col] = value; }
    public static M4 Identity() { var m = new M4(); m[0, 0] = m[1, 1] = m[2, 2] = m[3, 3] = 1; return m; }
    public static M4 Rotation(Q q)
    {
        var m = Identity();
        float x = q.X, y = q.Y, z = q.Z, w = q.W;
        // The standard unit-quaternion rotation matrix; for the 90-degree Y rotation above, column
        // 0 becomes (0, 0, -1), so +X turns to -Z.
        m[0, 0] = 1 - 2 * (y * y + z * z); m[0, 1] = 2 * (x * y - z * w); m[0, 2] = 2 * (x * z + y * w);
        m[1, 0] = 2 * (x * y + z * w); m[1, 1] = 1 - 2 * (x * x + z * z); m[1, 2] = 2 * (y * z - x * w);
        m[2, 0] = 2 * (x * z - y * w); m[2, 1] = 2 * (y * z + x * w); m[2, 2] = 1 - 2 * (x * x + y * y);
        return m;
    }
    /// <summary>
    /// Rotation in the upper 3x3 and p in column 3, so Point(v) gives R v + p.
    /// </summary>
    public static M4 TR(V3 p, Q q) { var m = Rotation(q); m[0, 3] = p.X; m[1, 3] = p.Y; m[2, 3] = p.Z; return m; }
    public static M4 operator *(M4 a, M4 b)
    {
        var r = new M4();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                float s = 0;
                // Row i of a times column j of b, so (a * b).Point(v) equals a.Point(b.Point(v)).
                for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                r[i, j] = s;
            }
        return r;
    }
    // Inverse of a rotation + translation matrix.
    public M4 RigidInverse()
    {
        var r = Identity();
        // The transpose of an orthonormal rotation is its inverse; this holds only when the matrix
        // has no scale or shear.
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) r[i, j] = this[j, i];
        // The new translation is -R^T t; for TR((1, 2, 3), Q.Identity) it comes out as (-1, -2,
        // -3).
        for (int i = 0; i < 3; i++) r[i, 3] = -(r[i, 0] * this[0, 3] + r[i, 1] * this[1, 3] + r[i, 2] * this[2, 3]);
        return r;
    }
    /// <summary>
    /// Includes column 3, so this is for positions.
    /// </summary>
    public V3 Point(V3 v) => new(this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z + this[0, 3],
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z + this[1, 3],
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z + this[2, 3]);
    /// <summary>
    /// Leaves out column 3, so directions and normals are rotated but not moved.
    /// </summary>
    public V3 Vector(V3 v) => new(this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);
    /// <summary>
    /// Keeps the column-major order of M.
    /// </summary>
    public float[] Rounded() { var r = new float[16]; for (int i = 0; i < 16; i++) r[i] = Num.R(M[i]); return r; }
}

internal static class Num
{
    // Rounded to 6 decimals, without a negative zero, so the text files stay short and exact.
    public static float R(float x)
    {
        // The float is widened to double and rounded with Math.Round's default midpoint-to-even
        // rule; a result of -0 compares equal to 0, so +0 is returned and -0.0000001 is written as
        // 0 rather than -0.
        float r = (float)Math.Round(x, 6);
        return r == 0 ? 0f : r;
    }
    public static float R4(float x)
    {
        float r = (float)Math.Round(x, 4);
        return r == 0 ? 0f : r;
    }
    public static V3 R(V3 v) => new(R(v.X), R(v.Y), R(v.Z));
    public static V3 R4(V3 v) => new(R4(v.X), R4(v.Y), R4(v.Z));
    /// <summary>
    /// The round-trip "R" format with the invariant culture always uses '.' as the decimal point,
    /// e.g. 0.5f becomes "0.5".
    /// </summary>
    public static string F(float x) => R(x).ToString("R", CultureInfo.InvariantCulture);
}

// Ordered JSON object; values are string, bool, int, float, float[], int[], Obj, or List<object>.
internal sealed class Obj : List<KeyValuePair<string, object>>
{
    /// <summary>
    /// Returns this so calls chain; keys are neither checked for duplicates nor sorted, so the
    /// output keeps insertion order.
    /// </summary>
    public Obj Add(string key, object value) { Add(new KeyValuePair<string, object>(key, value)); return this; }
}

internal static class Json
{
    /// <summary>
    /// The column limit, counted including indentation.
    /// </summary>
    private const int Wrap = 110;

    public static string Write(object value)
    {
        var sb = new StringBuilder();
        Value(sb, value, 0);
        sb.Append('\n');
        return sb.ToString();
    }

    private static void Indent(StringBuilder sb, int depth) => sb.Append(' ', depth * 2);

    /// <summary>
    /// null is not primitive, so an object or list holding null never takes the one-line forms.
    /// </summary>
    private static bool Primitive(object v) => v is string or bool or int or float;

    private static void Value(StringBuilder sb, object v, int depth)
    {
        switch (v)
        {
            case null: sb.Append("null"); break;
            // The serializer supplies the quotes and escapes for the string.
            case string s: sb.Append(JsonSerializer.Serialize(s)); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
            // Floats pass through Num.F, so they come out rounded to 6 decimals; double and
            // List<float> are not matched and reach the default case.
            case float f: sb.Append(Num.F(f)); break;
            case float[] fa: Flat(sb, Array.ConvertAll(fa, Num.F), depth); break;
            case int[] ia: Flat(sb, Array.ConvertAll(ia, x => x.ToString(CultureInfo.InvariantCulture)), depth); break;
            case Obj o:
                if (o.Count == 0) { sb.Append("{}"); break; }
                // Tries the one-line form in a scratch builder; it is kept only if it fits within
                // Wrap after indentation and holds no newline (a nested array may have wrapped),
                // otherwise it is dropped and the later forms run.
                if (o.TrueForAll(kv => Primitive(kv.Value) || kv.Value is float[] || kv.Value is int[]))
                {
                    // A small object of plain values stays on one line.
                    var line = new StringBuilder("{");
                    for (int k = 0; k < o.Count; k++)
                    {
                        if (k > 0) line.Append(", ");
                        line.Append(JsonSerializer.Serialize(o[k].Key)).Append(": ");
                        Value(line, o[k].Value, depth + 1);
                    }
                    line.Append('}');
                    if (line.Length + depth * 2 <= Wrap && line.ToString().IndexOf('\n') < 0) { sb.Append(line); break; }
                }
                // Matches MeshRendererObject's shape, {"name", "active", "layer", "components":
                // [nodes]}: more than one entry, the last a list with at least one non-primitive,
                // and every earlier value plain, an array or a list of primitives.
                if (o.Count > 1 && o[^1].Value is List<object> tail && !tail.TrueForAll(Primitive)
                    && o.GetRange(0, o.Count - 1).TrueForAll(kv => Primitive(kv.Value) || kv.Value is float[] || kv.Value is int[]
                        || kv.Value is List<object> l && l.TrueForAll(Primitive)))
                {
                    // A node of plain values and one list of nodes (a hierarchy): the plain values on the first
                    // line, the nested nodes one level in.
                    sb.Append('{');
                    for (int k = 0; k < o.Count; k++)
                    {
                        if (k > 0) sb.Append(", ");
                        sb.Append(JsonSerializer.Serialize(o[k].Key)).Append(": ");
                        if (k < o.Count - 1) { Value(sb, o[k].Value, depth + 1); continue; }
                        sb.Append("[\n");
                        for (int e = 0; e < tail.Count; e++)
                        {
                            Indent(sb, depth + 1);
                            Value(sb, tail[e], depth + 1);
                            sb.Append(e + 1 < tail.Count ? ",\n" : "\n");
                        }
                        // The closing bracket and brace share the parent's indentation.
                        Indent(sb, depth); sb.Append("]}");
                    }
                    break;
                }
                // Fallback: one key per line at depth + 1.
                sb.Append("{\n");
                for (int k = 0; k < o.Count; k++)
                {
                    Indent(sb, depth + 1);
                    sb.Append(JsonSerializer.Serialize(o[k].Key)).Append(": ");
                    Value(sb, o[k].Value, depth + 1);
                    sb.Append(k + 1 < o.Count ? ",\n" : "\n");
                }
                Indent(sb, depth); sb.Append('}');
                break;
            case List<object> list:
                if (list.Count == 0) { sb.Append("[]"); break; }
                if (list.TrueForAll(Primitive))
                {
                    var parts = new List<string>();
                    // Each element is rendered on its own at depth 0 so Flat can measure its
                    // width.
                    foreach (object e in list) { var t = new StringBuilder(); Value(t, e, 0); parts.Add(t.ToString()); }
                    Flat(sb, parts.ToArray(), depth);
                    break;
                }
                sb.Append("[\n");
                for (int k = 0; k < list.Count; k++)
                {
                    Indent(sb, depth + 1);
                    Value(sb, list[k], depth + 1);
                    sb.Append(k + 1 < list.Count ? ",\n" : "\n");
                }
                Indent(sb, depth); sb.Append(']');
                break;
            // Any other type, such as double, is rejected rather than written.
            default: throw new ArgumentException("not a JSON value: " + v.GetType());
        }
    }

    // A flat array on one line, or wrapped over several when long.
    private static void Flat(StringBuilder sb, string[] items, int depth)
    {
        // An estimate of the one-line width: 2 for the brackets and 2 per item for ", " (one
        // separator too many); items "1", "2", "3" give 11.
        int total = 2;
        foreach (string s in items) total += s.Length + 2;
        if (total + depth * 2 <= Wrap) { sb.Append('[').Append(string.Join(", ", items)).Append(']'); return; }
        sb.Append("[\n");
        int line = 0;
        Indent(sb, depth + 1);
        for (int k = 0; k < items.Length; k++)
        {
            if (k > 0)
            {
                sb.Append(',');
                // line counts the characters on the current line; a break comes before any item
                // that would push it past Wrap minus the indentation.
                if (line + items[k].Length + 2 > Wrap - depth * 2) { sb.Append('\n'); Indent(sb, depth + 1); line = 0; }
                else { sb.Append(' '); line++; }
            }
            sb.Append(items[k]);
            line += items[k].Length + 1;
        }
        sb.Append('\n'); Indent(sb, depth); sb.Append(']');
    }
}

internal static class Bin
{
    // Raw deflate (RFC 1951) in stored blocks: the same bytes on every machine, readable by DeflateStream.
    public static byte[] Deflate(byte[] data)
    {
        var o = new MemoryStream();
        int at = 0;
        do
        {
            // Stored blocks carry at most 65535 bytes; 70000 bytes become a 65535-byte block and a
            // final 4465-byte block.
            int n = Math.Min(65535, data.Length - at);
            bool last = at + n >= data.Length;
            // The header byte holds BFINAL in bit 0 and BTYPE 00 (stored); its remaining bits are
            // the padding that aligns LEN to a byte.
            o.WriteByte((byte)(last ? 1 : 0));
            o.WriteByte((byte)n); o.WriteByte((byte)(n >> 8));
            // NLEN, the one's complement of LEN, lets the reader check the length.
            o.WriteByte((byte)~n); o.WriteByte((byte)(~n >> 8));
            o.Write(data, at, n);
            at += n;
        } while (at < data.Length);
        return o.ToArray();
    }

    // zlib wrapper around stored deflate, for PNG.
    public static byte[] Zlib(byte[] data)
    {
        var o = new MemoryStream();
        // The zlib header: deflate with a 32K window, no preset dictionary, and 0x7801 divisible
        // by 31 as the format requires.
        o.WriteByte(0x78); o.WriteByte(0x01);
        byte[] d = Deflate(data);
        o.Write(d, 0, d.Length);
        uint a = 1, b = 0;
        // Adler-32 of the uncompressed bytes; taking the modulus at each byte keeps both sums far
        // below uint overflow.
        foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        uint adler = (b << 16) | a;
        // zlib stores the checksum big-endian after the deflate data.
        o.WriteByte((byte)(adler >> 24)); o.WriteByte((byte)(adler >> 16)); o.WriteByte((byte)(adler >> 8)); o.WriteByte((byte)adler);
        return o.ToArray();
    }

    private static readonly uint[] CrcTable = MakeCrc();
    private static uint[] MakeCrc()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // The reflected CRC-32 polynomial that PNG uses, one table entry per byte value.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }
    private static uint Crc(byte[] data, int start, int count)
    {
        // CRC-32 starts with all bits set and inverts them at the end.
        uint c = 0xFFFFFFFFu;
        for (int i = start; i < start + count; i++) c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }

    // An 8-bit RGBA PNG; pixels row by row from the top, 4 bytes each.
    public static byte[] Png(int w, int h, Func<int, int, (byte r, byte g, byte b, byte a)> pixel)
    {
        // Each row is a filter-type byte followed by w*4 colour bytes; w = 2, h = 2 gives 2 * (1 +
        // 8) = 18 bytes.
        var raw = new byte[h * (1 + w * 4)];
        int i = 0;
        for (int y = 0; y < h; y++)
        {
            // Filter 0 (None), so the raw bytes need no prediction step.
            raw[i++] = 0;
            for (int x = 0; x < w; x++)
            {
                var p = pixel(x, y);
                raw[i++] = p.r; raw[i++] = p.g; raw[i++] = p.b; raw[i++] = p.a;
            }
        }
        var o = new MemoryStream();
        // The standard PNG signature.
        o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] body)
        {
            var c = new byte[4 + body.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, c, 0);
            Array.Copy(body, 0, c, 4, body.Length);
            // The length counts only the body, while the CRC covers the type and the body.
            BE(o, (uint)body.Length);
            o.Write(c);
            BE(o, Crc(c, 0, c.Length));
        }
        var ihdr = new MemoryStream();
        BE(ihdr, (uint)w); BE(ihdr, (uint)h);
        // Bit depth 8, colour type 6 (RGBA), then compression, filter and interlace methods all 0.
        ihdr.Write(new byte[] { 8, 6, 0, 0, 0 });
        Chunk("IHDR", ihdr.ToArray());
        Chunk("IDAT", Zlib(raw));
        Chunk("IEND", Array.Empty<byte>());
        return o.ToArray();
    }

    /// <summary>
    /// PNG and zlib integers are big-endian, unlike BinaryWriter's own.
    /// </summary>
    private static void BE(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
    }

    // A byte-length-prefixed UTF-8 string (the tattoo, beard and scalp readers' names).
    public static void BStr(BinaryWriter w, string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        // The limit is in UTF-8 bytes, not characters, since the prefix is one byte.
        if (b.Length > 255) throw new ArgumentException("name too long: " + s);
        w.Write((byte)b.Length);
        w.Write(b);
    }
    /// <summary>
    /// BinaryWriter writes each float as 4 little-endian bytes.
    /// </summary>
    public static void Vec(BinaryWriter w, V3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
    public static void Quat(BinaryWriter w, Q q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
    /// <summary>
    /// Storage (column-major) order.
    /// </summary>
    public static void Mc(BinaryWriter w, M4 m) { foreach (float f in m.M) w.Write(f); }
    /// <summary>
    /// Row-major order: M[1], element (1, 0), is second in Mc but fifth here.
    /// </summary>
    public static void Mr(BinaryWriter w, M4 m) { for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) w.Write(m[r, c]); }
}

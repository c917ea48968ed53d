// Tiny placeholder meshes: tubes around the skeleton's segments, skinned to its bones, with the blend
// shapes the mod drives. Vertices are in the prefab root's space (the bodies' bind space).
using System;
using System.Collections.Generic;

namespace MakeData;

/// <summary>
/// A vertex's bone influences by name; the weights are stored as given, not normalised.
/// </summary>
internal sealed class Weight
{
    public readonly (string bone, float w)[] Bones;
    public Weight(params (string, float)[] bones) { Bones = bones; }
    public static Weight One(string bone) => new((bone, 1f));
    /// <summary>
    /// b gets wb and a the rest: Two("head", jaw, 0.6f) gives head 0.4 and jaw 0.6.
    /// </summary>
    public static Weight Two(string a, string b, float wb = 0.5f) => new((a, 1f - wb), (b, wb));
}

internal sealed class MeshData
{
    public string Name;
    public string[] Bones;              // bone names, the renderer's bones array order
    public Skeleton Skeleton;
    public readonly List<V3> Vertices = new();
    public readonly List<V3> Normals = new();
    public readonly List<(float u, float v)> UV = new();
    /// <summary>
    /// Left null unless a caller sets it; AddVertex does not fill it, so a caller that sets it adds
    /// one entry per vertex, as Cape does.
    /// </summary>
    public List<(float u, float v)> UV2;
    public readonly List<Weight> Weights = new();
    public readonly List<byte> Parts = new();     // tattoo part per vertex (TattooGeometry.Part)
    public readonly List<int> Triangles = new();
    public readonly List<byte> TriRegions = new(); // auto-fit body region per triangle
    public readonly List<(string name, V3[] delta)> Shapes = new();
    /// <summary>
    /// Bindposes appended after those of Bones, for helper bones whose indices start at
    /// Bones.Length.
    /// </summary>
    public readonly List<M4> ExtraBindposes = new();
    public List<(int[] index, float[] w)> RawWeights; // weights given by index (helper bones past the skeleton)

    public int Count => Vertices.Count;

    public int AddVertex(V3 p, V3 n, float u, float v, Weight w, byte part = 0)
    {
        // Every per-vertex list grows together so one index addresses all of them; position,
        // normal and uv are rounded to 4 decimals, the normal after normalising.
        Vertices.Add(Num.R4(p)); Normals.Add(Num.R4(n.Normalized)); UV.Add((Num.R4(u), Num.R4(v))); Weights.Add(w); Parts.Add(part);
        return Vertices.Count - 1;
    }

    // A triangle turned so that its face normal (Cross(b-a, c-a), clockwise seen from outside in Unity) points
    // the way its vertex normals do.
    public void Tri(int a, int b, int c, byte region = 0)
    {
        V3 face = V3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
        V3 n = Normals[a] + Normals[b] + Normals[c];
        // Swapping b and c reverses the winding: if the cross product points -Z while the vertex
        // normals sum toward +Z, the triangle is stored as a, c, b.
        if (V3.Dot(face, n) < 0) (b, c) = (c, b);
        Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
        // One region per triangle, so TriRegions.Count stays at Triangles.Count / 3.
        TriRegions.Add(region);
    }

    /// <summary>
    /// Splits along the diagonal a-c; Tri turns each half on its own.
    /// </summary>
    public void Quad(int a, int b, int c, int d, byte region = 0) { Tri(a, b, c, region); Tri(a, c, d, region); }

    public int BoneIndex(string bone)
    {
        int i = Array.IndexOf(Bones, bone);
        // A missing bone fails here, naming both the mesh and the bone.
        if (i < 0) throw new ArgumentException(Name + ": bone " + bone + " is not among its bones");
        return i;
    }

    public (int[] index, float[] w) WeightOf(int v)
    {
        // A raw entry with an index array overrides the named weights; RawWeights must then hold
        // one entry per vertex.
        if (RawWeights != null && RawWeights[v].index != null) return RawWeights[v];
        var idx = new int[4];
        var ws = new float[4];
        var bones = Weights[v].Bones;
        // At most 4 influences are kept and the rest dropped without renormalising; unused slots
        // stay bone 0 with weight 0.
        for (int k = 0; k < bones.Length && k < 4; k++) { idx[k] = BoneIndex(bones[k].bone); ws[k] = Num.R4(bones[k].w); }
        return (idx, ws);
    }

    public M4[] Bindposes()
    {
        var list = new List<M4>();
        // Bindposes follow Bones' order and then ExtraBindposes, so raw index Bones.Length maps to
        // ExtraBindposes[0].
        foreach (string b in Bones) list.Add(Skeleton[b].Bind);
        list.AddRange(ExtraBindposes);
        return list.ToArray();
    }

    public void AddShape(string name, Func<V3, V3, V3> delta)
    {
        // Deltas are taken only for the vertices present now, so shapes must be added after all
        // geometry; each delta is rounded to 4 decimals.
        var d = new V3[Count];
        for (int i = 0; i < Count; i++) d[i] = Num.R4(delta(Vertices[i], Normals[i]));
        Shapes.Add((name, d));
    }

    public Obj ToJson()
    {
        var verts = new List<float>();
        var norms = new List<float>();
        foreach (V3 v in Vertices) { verts.Add(v.X); verts.Add(v.Y); verts.Add(v.Z); }
        foreach (V3 v in Normals) { norms.Add(v.X); norms.Add(v.Y); norms.Add(v.Z); }
        var uv = new List<float>();
        foreach (var t in UV) { uv.Add(t.u); uv.Add(t.v); }
        var o = new Obj().Add("name", Name).Add("readable", true)
            .Add("vertices", verts.ToArray()).Add("normals", norms.ToArray()).Add("uv", uv.ToArray());
        if (UV2 != null)
        {
            var uv2 = new List<float>();
            foreach (var t in UV2) { uv2.Add(t.u); uv2.Add(t.v); }
            o.Add("uv2", uv2.ToArray());
        }
        o.Add("triangles", Triangles.ToArray());
        // Box leaves Bones and its weights null, so such meshes are written with no weights or
        // bindposes.
        if (Bones != null)
        {
            var weights = new List<object>();
            for (int i = 0; i < Count; i++)
            {
                var (idx, w) = WeightOf(i);
                // Four bone indices then four weights per vertex, all primitives, so Json writes
                // each vertex on one line.
                weights.Add(new List<object> { idx[0], idx[1], idx[2], idx[3], w[0], w[1], w[2], w[3] });
            }
            o.Add("boneWeights", weights);
            var poses = new List<object>();
            // Bindposes are written rounded, in column-major order.
            foreach (M4 m in Bindposes()) poses.Add(m.Rounded());
            o.Add("bindposes", poses);
        }
        if (Shapes.Count > 0)
        {
            var shapes = new List<object>();
            foreach (var (name, delta) in Shapes)
            {
                var d = new List<float>();
                foreach (V3 v in delta) { d.Add(v.X); d.Add(v.Y); d.Add(v.Z); }
                // Each shape gets a single frame at full weight 100.
                shapes.Add(new Obj().Add("name", name).Add("frames", new List<object>
                {
                    new Obj().Add("weight", 100f).Add("vertices", d.ToArray()),
                }));
            }
            o.Add("blendShapes", shapes);
        }
        return o;
    }
}

// The parts of the placeholder bodies, built as open tubes of rings.
internal static class Body
{
    /// <summary>
    /// Tattoo part ids stored per vertex through Ring.Part; 0, AddVertex's default, is not among
    /// them.
    /// </summary>
    public const byte Torso = 1, Neck = 2, UpperArm = 3, LowerArm = 4, Thigh = 5, Calf = 6, Head = 7, Jaw = 8;

    // Auto-fit regions (ArmorAutoFit.Adjacent): 0 torso, 1 head, 2-5 left shoulder/upper arm/forearm/hand,
    // 6-9 the right, 10-12 left thigh/calf/foot, 13-15 the right.
    public static byte ArmRegion(string side, int segment) => (byte)((side == "l" ? 2 : 6) + segment);
    /// <summary>
    /// For example, LegRegion("r", 1) = 14, the right calf.
    /// </summary>
    public static byte LegRegion(string side, int segment) => (byte)((side == "l" ? 10 : 13) + segment);

    /// <summary>
    /// A ring's centre, its two radii, the weight and tattoo part that every vertex on it gets, and
    /// its texture v.
    /// </summary>
    public record Ring(V3 Centre, float A, float B, Weight Weight, byte Part, float V);

    // A tube of rings around the Y axis (A = x radius, B = z radius) or the X axis (A = y radius,
    // B = z radius), `sides` vertices per ring plus a seam vertex, uv from (u0, v) to (u1, v).
    public static void Tube(MeshData m, Ring[] rings, int sides, bool alongX, float startDeg, float u0, float u1,
        byte[] segmentRegions, float inflate = 0f)
    {
        int first = m.Count;
        foreach (Ring r in rings)
        {
            // sides + 1 vertices per ring: the last repeats the first position at u = u1, so the
            // texture seam can jump from u1 back to u0.
            for (int k = 0; k <= sides; k++)
            {
                // startDeg 90 on the Y axis starts at c = 0, s = 1, the ring's +Z point.
                float a = (startDeg + 360f * k / sides) * MathF.PI / 180f;
                float c = MathF.Cos(a), s = MathF.Sin(a);
                V3 off = alongX ? new V3(0, r.A * c, r.B * s) : new V3(r.A * c, 0, r.B * s);
                // The ellipse's outward normal, (cos/A, sin/B) normalised; inflate pushes each
                // vertex along it, so the shell lies evenly outside the unshifted tube.
                V3 n = alongX ? new V3(0, c / r.A, s / r.B) : new V3(c / r.A, 0, s / r.B);
                n = n.Normalized;
                m.AddVertex(r.Centre + off + n * inflate, n, u0 + (u1 - u0) * k / sides, r.V, r.Weight, r.Part);
            }
        }
        int row = sides + 1;
        for (int i = 0; i + 1 < rings.Length; i++)
            for (int k = 0; k < sides; k++)
            {
                // With sides = 4 (row = 5), the first quad joins vertices first, first+1, first+6
                // and first+5; segmentRegions needs one entry per gap, rings.Length - 1, and the
                // tube's ends stay open.
                int a = first + i * row + k, b = a + 1, c = a + row + 1, d = a + row;
                m.Quad(a, b, c, d, segmentRegions[i]);
            }
    }

    // Torso rings (hips, waist, chest, shoulders) of a skeleton.
    public static Ring[] TorsoRings(Skeleton s, float[] heights = null, float grow = 0f)
    {
        // Male rings get wider x radii above the hips, and their heights are scaled by 1.0138.
        float k = s.Female ? 1f : 1.08f;
        var all = new (float y, float rx, float rz, Weight w)[]
        {
            (0.88f, 0.16f, 0.11f, Weight.One("pelvis")),
            (1.05f, 0.13f * k, 0.09f, Weight.Two("spine_01", "spine_02")),
            (1.30f, 0.15f * k, 0.11f, Weight.Two("spine_04", "spine_05")),
            (1.45f, 0.17f * k, 0.09f, Weight.One("spine_05")),
        };
        var list = new List<Ring>();
        float scale = s.Female ? 1f : 1.0138f;
        foreach (var r in all)
        {
            // heights selects rings by exact float match, so callers pass the same literals as the
            // table, e.g. 1.30f.
            if (heights != null && Array.IndexOf(heights, r.y) < 0) continue;
            // V runs from 0 at the hips to 0.5 at the shoulders and uses the unscaled y: 1.30
            // gives (0.42 / 0.57) * 0.5 ≈ 0.368.
            list.Add(new Ring(new V3(0, r.y * scale, 0), r.rx + grow, r.rz + grow, r.w, Torso, (r.y - 0.88f) / 0.57f * 0.5f));
        }
        return list.ToArray();
    }

    public static Ring[] ArmRings(Skeleton s, string side, float grow = 0f)
    {
        float k = s.Female ? 1f : 1.15f;
        V3 Y(V3 p) => new(p.X, p.Y, p.Z);
        return new[]
        {
            new Ring(Y(s["upperarm_" + side].Position), 0.05f * k + grow, 0.05f * k + grow, Weight.One("upperarm_" + side), UpperArm, 0f),
            new Ring(Y(s["lowerarm_" + side].Position), 0.04f * k + grow, 0.04f * k + grow, Weight.Two("upperarm_" + side, "lowerarm_" + side), LowerArm, 0.25f),
            new Ring(Y(s["hand_" + side].Position), 0.03f * k + grow, 0.03f * k + grow, Weight.Two("lowerarm_twist_01_" + side, "hand_" + side), LowerArm, 0.5f),
        };
    }

    public static Ring[] LegRings(Skeleton s, string side, float grow = 0f, int count = 3)
    {
        float k = s.Female ? 1f : 1.08f;
        var rings = new[]
        {
            new Ring(s["thigh_" + side].Position, 0.08f * k + grow, 0.08f * k + grow, Weight.One("thigh_" + side), Thigh, 0.5f),
            new Ring(s["calf_" + side].Position, 0.055f * k + grow, 0.055f * k + grow, Weight.Two("thigh_" + side, "calf_" + side), Calf, 0.75f),
            new Ring(s["foot_" + side].Position + new V3(0, 0.04f, 0), 0.04f * k + grow, 0.04f * k + grow, Weight.Two("calf_" + side, "foot_" + side), Calf, 1f),
        };
        // A count of 2 drops the foot ring; a count above 3 throws.
        return rings[..count];
    }

    // The whole placeholder body: torso, arms and legs.
    public static MeshData Make(Skeleton s, string name, string[] bones, bool arms = true, float inflate = 0f)
    {
        var m = new MeshData { Name = name, Bones = bones, Skeleton = s };
        // Torso: four rings, three segments, all region 0.
        Tube(m, TorsoRings(s), 6, false, 90f, 0f, 0.5f, new byte[] { 0, 0, 0 }, inflate);
        if (arms)
            foreach (string side in new[] { "l", "r" })
                Tube(m, ArmRings(s, side), 4, true, 0f, side == "l" ? 0.5f : 0.75f, side == "l" ? 0.75f : 1f,
                    new[] { ArmRegion(side, 1), ArmRegion(side, 2) }, inflate);
        foreach (string side in new[] { "l", "r" })
        {
            float u0 = side == "l" ? 0f : 0.5f;
            // Each leg covers half the u range, left 0 to 0.5 and right 0.5 to 1.
            Tube(m, LegRings(s, side), 4, false, 0f, u0, u0 + 0.5f, new[] { LegRegion(side, 0), LegRegion(side, 1) }, inflate);
        }
        return m;
    }

    // The shape fields every mesh near the body evaluates, so the body, its underwear and every refit move
    // together under the same slider.
    public static V3 BreastBigger(V3 p, V3 n) => Bump(p, new V3(0.07f, 1.29f, 0.10f), 0.12f, new V3(0, -0.005f, 0.035f), true);
    public static V3 BreastSmaller(V3 p, V3 n) => Bump(p, new V3(0.07f, 1.29f, 0.10f), 0.12f, new V3(0, 0.003f, -0.02f), true);
    public static V3 ButtBigger(V3 p, V3 n) => Bump(p, new V3(0.07f, 0.90f, -0.10f), 0.14f, new V3(0, 0.005f, -0.035f), false);
    /// <summary>
    /// Pushes each vertex 1.2 cm along its normal.
    /// </summary>
    public static V3 Muscle(V3 p, V3 n) => n * 0.012f;

    private static V3 Bump(V3 p, V3 centre, float reach, V3 delta, bool front)
    {
        // Front shapes touch only Z > 0 and back shapes only Z < 0; Z = 0 is left alone.
        if (front ? p.Z <= 0 : p.Z >= 0) return V3.Zero;
        V3 mirrored = new(MathF.Abs(p.X), p.Y, p.Z);
        // |X| lets one centre serve both sides, and the falloff is linear to zero at reach: for
        // BreastBigger, (0.07, 1.29, 0.16) lies 0.06 from the centre, so f = 0.5 and the delta is
        // (0, -0.0025, 0.0175).
        float f = 1f - (mirrored - centre).Length / reach;
        return f > 0 ? delta * f : V3.Zero;
    }

    public static void FemaleShapes(MeshData m, bool breast = true, bool butt = true)
    {
        if (breast) { m.AddShape("breast_bigger", BreastBigger); m.AddShape("breast_smaller", BreastSmaller); }
        if (butt) m.AddShape("butt_bigger", ButtBigger);
    }

    // A head: neck, jaw, eye line and crown rings plus an apex, skinned to the head renderer's bones.
    public static MeshData HeadMesh(Skeleton s, string name, string[] bones)
    {
        var m = new MeshData { Name = name, Bones = bones, Skeleton = s };
        V3 h = s["head"].Position;
        var rings = new[]
        {
            new Ring(new V3(0, h.Y - 0.12f, 0), 0.05f, 0.05f, Weight.One("neck_01"), Neck, 0f),
            new Ring(new V3(0, h.Y - 0.06f, h.Z + 0.02f), 0.06f, 0.08f, Weight.Two("head", s.Jaw, 0.6f), Jaw, 0.3f),
            new Ring(new V3(0, h.Y + 0.04f, h.Z + 0.01f), 0.08f, 0.1f, Weight.One("head"), Head, 0.65f),
            new Ring(new V3(0, h.Y + 0.12f, h.Z), 0.06f, 0.08f, Weight.One("head"), Head, 0.9f),
        };
        // Four rings of 7 vertices (6 sides plus the seam) give 28 vertices, all in head region 1.
        Tube(m, rings, 6, false, 90f, 0f, 1f, new byte[] { 1, 1, 1 });
        int apex = m.AddVertex(new V3(0, h.Y + 0.16f, h.Z), new V3(0, 1, 0), 0.5f, 1f, Weight.One("head"), Head);
        // Count - 8 is the first vertex of the last ring: 29 - 8 = 21, with the apex at 28.
        int top = m.Count - 1 - 7;
        // A fan of 6 triangles closes the crown to the apex.
        for (int k = 0; k < 6; k++) m.Tri(top + k, top + k + 1, apex, 1);
        // Lowers front vertices between 3 and 10 cm below the head joint by 1.5 cm, which takes in
        // the jaw ring.
        m.AddShape("jaw_open", (p, n) => p.Y < h.Y - 0.03f && p.Y > h.Y - 0.1f && p.Z > h.Z ? new V3(0, -0.015f, 0) : V3.Zero);
        // Only front vertices within 1 cm of the jaw ring's height and more than 5 cm ahead of the
        // head joint rise by 4 mm.
        m.AddShape("smile", (p, n) => MathF.Abs(p.Y - (h.Y - 0.06f)) < 0.01f && p.Z > h.Z + 0.05f ? new V3(0, 0.004f, 0) : V3.Zero);
        return m;
    }

    // Two eye quads in front of the head.
    public static MeshData EyesMesh(Skeleton s, string name)
    {
        // One bone, so every eye vertex has index 0 with weight 1.
        var m = new MeshData { Name = name, Bones = new[] { "head" }, Skeleton = s };
        V3 h = s["head"].Position;
        foreach (float x in new[] { -0.032f, 0.032f })
        {
            V3 c = new(x, h.Y + 0.04f, h.Z + 0.095f);
            V3 n = new(0, 0, 1);
            float r = 0.012f;
            // Corners go counter-clockwise from bottom-left with uv 0 to 1; Quad turns them to
            // face +Z, like their normals.
            int a = m.AddVertex(c + new V3(-r, -r, 0), n, 0, 0, Weight.One("head"));
            int b = m.AddVertex(c + new V3(r, -r, 0), n, 1, 0, Weight.One("head"));
            int cc = m.AddVertex(c + new V3(r, r, 0), n, 1, 1, Weight.One("head"));
            int d = m.AddVertex(c + new V3(-r, r, 0), n, 0, 1, Weight.One("head"));
            m.Quad(a, b, cc, d, 1);
        }
        return m;
    }

    // An axis-aligned box (8 shared corners, 12 triangles), unskinned unless bones are given.
    public static MeshData Box(string name, V3 lo, V3 hi)
    {
        var m = new MeshData { Name = name };
        V3 c = (lo + hi) * 0.5f;
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 picks X, bit 1 Y and bit 2 Z from hi over lo: corner 6 is (lo.X, hi.Y, hi.Z).
            V3 p = new((i & 1) != 0 ? hi.X : lo.X, (i & 2) != 0 ? hi.Y : lo.Y, (i & 4) != 0 ? hi.Z : lo.Z);
            // The normal p - c points diagonally out of the corner and AddVertex normalises it;
            // the weight is null, as there are no bones.
            m.AddVertex(p, p - c, (i & 1), (i & 2) >> 1, null);
        }
        int[][] faces = { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
        foreach (int[] f in faces)
        {
            // Shared corners have diagonal normals; the face's own direction decides the turn.
            V3 mid = (m.Vertices[f[0]] + m.Vertices[f[2]]) * 0.5f - c;
            // mid is the face centre relative to the box centre, taken from two opposite corners;
            // a face normal against it means the winding points inward.
            V3 face = V3.Cross(m.Vertices[f[1]] - m.Vertices[f[0]], m.Vertices[f[2]] - m.Vertices[f[0]]);
            bool flip = V3.Dot(face, mid) < 0;
            int[] t = flip ? new[] { f[0], f[2], f[1], f[0], f[3], f[2] } : new[] { f[0], f[1], f[2], f[0], f[2], f[3] };
            m.Triangles.AddRange(t);
            // Tri is bypassed here, so both triangles' regions (head, 1) are added by hand.
            m.TriRegions.Add(1); m.TriRegions.Add(1);
        }
        return m;
    }
}

// The embedded resources (src/Resources/<name>, no extension): hand grips, auto-fit data, tattoo geometry,
// beards, scalp masks and the bear paint images.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MakeData;

internal static partial class Program
{
    /// <summary>
    /// Every resource here goes through this one call, which hands the name and bytes to Write
    /// along with resourceDir.
    /// </summary>
    private static void Resource(string name, byte[] bytes) => Write(resourceDir, name, bytes);

    /// <summary>
    /// Runs the given writer callback against an in-memory stream and returns everything it wrote.
    /// BinaryWriter writes strings with a length prefix and UTF-8 text, and writes byte arrays raw
    /// with no count.
    /// </summary>
    private static byte[] Bytes(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray reads the stream. leaveOpen keeps
        // the MemoryStream usable for that read.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) write(w);
        return ms.ToArray();
    }

    // The 19 finger bones a grip poses, per hand (the order BowGripPose lists them in).
    private static string[] GripBones(string side)
    {
        // Each finger adds its metacarpal and then _01 to _03, in the order index, middle, pinky,
        // ring (16 names), and the three thumb bones follow. For "l" the list starts
        // "index_metacarpal_l", "index_01_l" and ends "thumb_03_l". Readers match values by
        // position, so this order is part of the format.
        var names = new List<string>();
        foreach (string f in new[] { "index", "middle", "pinky", "ring" })
        {
            names.Add(f + "_metacarpal_" + side);
            for (int j = 1; j <= 3; j++) names.Add(f + "_0" + j + "_" + side);
        }
        for (int j = 1; j <= 3; j++) names.Add("thumb_0" + j + "_" + side);
        return names.ToArray();
    }

    // A finger's closing rotation: the fingers run along ±X with the palm down, so they close about Z
    // (the thumb about Y); metacarpals close a little.
    private static Q Curl(string bone, bool left, float amount)
    {
        // Hands sit on opposite sides of X, so the sign mirrors the rotation. For example,
        // index_02 at amount 1 turns +70° about Z on the left and −70° on the right.
        float sign = left ? 1f : -1f;
        // The thumb test comes first, so thumbs never take the metacarpal or finger angle. For the
        // left bow pose (amount 0.8) this gives −32° about Y.
        if (bone.StartsWith("thumb", StringComparison.Ordinal)) return Q.Axis(new V3(0, 1, 0), -sign * 40f * amount);
        float deg = bone.Contains("metacarpal") ? 10f : 70f;
        return Q.Axis(new V3(0, 0, 1), sign * deg * amount);
    }

    /// <summary>
    /// One value per grip bone, so the length must stay equal to GripBones' 19 entries.
    /// </summary>
    private static float[] Curls(float value) => Enumerable.Repeat(value, 19).ToArray();

    // native-hand-grips, format 6 (GripData.Load).
    private static void Grips(Skeleton s)
    {
        Resource("native-hand-grips", Bytes(w =>
        {
            void Floats(float[] v) { foreach (float f in v) w.Write(f); }
            // Format number the reader checks first.
            w.Write(6);
            foreach (string side in new[] { "l", "r" })
            {
                bool left = side == "l";
                w.Write(side);
                foreach (string bone in GripBones(side))
                {
                    // The result is discarded. Index throws if the bone is absent, which stops
                    // generation before a name the skeleton lacks is written.
                    s.Index(bone); // must exist in the skeleton
                    w.Write(bone);
                    Bin.Quat(w, Q.Identity);            // rest: the bones' own unrotated rest
                    Bin.Quat(w, Curl(bone, left, 1f));  // grip: closed round a handle
                }
                Bin.Quat(w, Q.Identity); // offset
                Bin.Quat(w, Q.Identity); // frame
                // A 3×3 identity written row by row, nine floats.
                for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) w.Write(r == c ? 1f : 0f); // point map
                // The reader must use this flag to know whether 19 more quaternions follow. Only
                // the left hand writes them, curled to 0.8.
                w.Write((byte)(left ? 1 : 0)); // a bow pose for the bow hand
                if (left) foreach (string bone in GripBones(side)) Bin.Quat(w, Curl(bone, true, 0.8f));
            }
            // Palm offset mirrored in X for the left hand; Y is shared.
            V3 Palm(bool left) => new(left ? -0.08f : 0.08f, -0.035f, 0f);
            // Writes a presence byte. Only when it is 1 does the block follow: axis, origin,
            // range, gap, radius 0.02, the left palm, identity rotation and 19 curls of 0.8.
            void Support(bool has)
            {
                w.Write((byte)(has ? 1 : 0));
                if (!has) return;
                Bin.Vec(w, new V3(0, 0, 1)); Bin.Vec(w, V3.Zero);       // axis, origin
                w.Write(-0.2f); w.Write(0.9f); w.Write(0f); w.Write(0f); // lo, hi, gap lo, gap hi
                w.Write(0.02f); Bin.Vec(w, Palm(true)); Bin.Quat(w, Q.Identity); Floats(Curls(0.8f));
            }
            // Every name here also appears in classes. Support data is written only for these.
            string[] supported = { "Crossbow", "Hoe", "Pickaxe", "FishingRod", "Polearm", "Staff", "TwoHanded" };
            string[] classes = { "Shield", "Crossbow", "Tool", "Hoe", "Torch", "Pickaxe", "FishingRod", "Polearm", "Staff", "TwoHanded", "OneHanded", "Spear", "LeftTorch" };
            w.Write(classes.Length);
            foreach (string c in classes)
            {
                // Only Shield and LeftTorch are held in the left hand; all other classes use the
                // right.
                bool left = c is "Shield" or "LeftTorch";
                w.Write(c);
                w.Write((byte)(left ? 1 : 0));
                Bin.Quat(w, Q.Identity);
                w.Write(0.02f);                          // default radius
                Bin.Vec(w, new V3(0, 0, c == "Shield" ? 0.3f : 0.6f)); // default tip
                Floats(Curls(0.15f));                    // open
                w.Write(2);                              // poses by radius
                // The grip point drops by the handle radius, and thicker handles get less curl. On
                // the right, 0.015 gives palm (0.08, −0.05, 0) at curl 0.95, and 0.03 gives (0.08,
                // −0.065, 0) at 0.7.
                foreach (var (radius, curl) in new[] { (0.015f, 0.95f), (0.03f, 0.7f) })
                {
                    w.Write(radius); Bin.Vec(w, Palm(left) + new V3(0, -radius, 0)); Floats(Curls(curl));
                }
                // IndexOf is −1 for classes outside supported, so those write only the zero flag.
                Support(Array.IndexOf(supported, c) >= 0);
            }
            (string prefab, string cls, float radius, V3 tip)[] weapons =
            {
                ("SwordIron", "OneHanded", 0.018f, new V3(0, 0, 0.9f)),
                ("ShieldWood", "Shield", 0.02f, new V3(0, 0, 0.3f)),
            };
            // Per-prefab entries; each names a class from the list above.
            w.Write(weapons.Length);
            foreach (var (prefab, cls, radius, tip) in weapons)
            {
                bool left = cls == "Shield";
                w.Write(prefab); w.Write(cls); w.Write(radius);
                // Same radius drop as the class poses. For SwordIron on the right this is (0.08,
                // −0.053, 0).
                Bin.Vec(w, Palm(left) + new V3(0, -radius, 0)); Bin.Quat(w, Q.Identity);
                Floats(Curls(0.85f)); Bin.Vec(w, tip);
                Support(false);
            }
        }));
    }

    /// <summary>
    /// Maps a native bone name to a body region number. Head is 1; the left arm runs 2–5 and the
    /// right arm 6–9; the left leg 10–12 and the right leg 13–15. Any other name is 0.
    /// </summary>
    private static byte AutoFitRegion(string native)
    {
        if (native == "Head") return 1;
        foreach (var (side, arm, leg) in new[] { ("Left", 2, 10), ("Right", 6, 13) })
        {
            if (!native.StartsWith(side, StringComparison.Ordinal)) continue;
            string rest = native.Substring(side.Length);
            if (rest == "Shoulder") return (byte)arm;
            if (rest == "Arm") return (byte)(arm + 1);
            if (rest == "ForeArm") return (byte)(arm + 2);
            // Prefix test, so finger bones and the _Attach bones fall here too. "LeftHandIndex1"
            // gives 5.
            if (rest.StartsWith("Hand", StringComparison.Ordinal)) return (byte)(arm + 3);
            if (rest == "UpLeg") return (byte)leg;
            if (rest == "Leg") return (byte)(leg + 1);
            // Any other Left/Right name lands here. "RightToeBase" and "RightFoot" both give 15.
            return (byte)(leg + 2); // Foot, ToeBase
        }
        return 0;
    }

    // autofit_female, version 3 (ArmorAutoFit.Data). Fit space is the body's bind space; the native skeleton is
    // taken to rest where the bones it is bound to rest (so the native body's items line up with it), unrotated but Spine.
    private static void AutoFit(Skeleton s, MeshData body)
    {
        string[] all = AllBones(s);
        MeshData head = Body.HeadMesh(s, "fit_head", HeadBones(s));
        var natives = Skeleton.NativeBones(s.Jaw);
        Resource("autofit_female", Bytes(w =>
        {
            // Four raw ASCII bytes with no length prefix, unlike the strings that follow.
            w.Write(Encoding.ASCII.GetBytes("VAF1"));
            w.Write(3);
            w.Write("zalrotro_female placeholder fit");
            foreach (float f in new[] { 0.008f, 0.02f, 0.08f, 0.08f, 0.04f, 0.04f, 0.04f, 0.12f }) w.Write(f);
            string[] morphs = { "breast_bigger", "breast_smaller", "butt_bigger" };
            w.Write(morphs.Length);
            // Each morph is written with a weight of 0.
            foreach (string m in morphs) { w.Write(m); w.Write(0f); }
            w.Write(natives.Count);
            foreach (var (native, target) in natives)
            {
                w.Write(native);
                w.Write(AutoFitRegion(native));
                w.Write(s.Index(target));
                // Each native rests at its target bone's position with NativeRest's rotation.
                // Index throws if the target is missing.
                Bin.Mc(w, M4.TR(s[target].Position, Skeleton.NativeRest(native)));
            }
            // The native body's surface: the target body a centimetre thinner, displaced back out to it.
            w.Write(body.Count);
            // Zip pairs each vertex with its normal. A vertex (0, 1, 0.1) with normal (0, 0, 1)
            // becomes (0, 1, 0.09).
            foreach (var (v, n) in body.Vertices.Zip(body.Normals)) Bin.Vec(w, v - n * 0.01f);
            foreach (V3 n in body.Normals) Bin.Vec(w, n);
            // Displacements that carry each inner vertex back out to the original surface: inner +
            // n·0.01 = v.
            foreach (V3 n in body.Normals) Bin.Vec(w, n * 0.01f);
            // The count here is of indices, not triangles.
            w.Write(body.Triangles.Count); foreach (int t in body.Triangles) w.Write(t);
            w.Write(body.TriRegions.Count); w.Write(body.TriRegions.ToArray());
            // The target: the body's vertices (first, in its order, for the morphs) then the head's.
            int nt = body.Count + head.Count;
            w.Write(nt);
            // Body count comes second, so the reader can tell where body vertices end and the
            // head's begin.
            w.Write(body.Count);
            var tv = body.Vertices.Concat(head.Vertices).ToList();
            var tn = body.Normals.Concat(head.Normals).ToList();
            foreach (V3 v in tv) Bin.Vec(w, v);
            foreach (V3 n in tn) Bin.Vec(w, n);
            // Positions are written a second time after the normals, in the same order.
            foreach (V3 v in tv) Bin.Vec(w, v);
            for (int i = 0; i < nt; i++)
            {
                var (idx, ws) = i < body.Count ? body.WeightOf(i) : head.WeightOf(i - body.Count);
                // Head weights index head.Bones, so they are remapped into the all-bones list that
                // body indices already use.
                if (i >= body.Count) idx = Array.ConvertAll(idx, k => Array.IndexOf(all, head.Bones[k]));
                // Slots with zero weight write bone 0 instead of their stored index.
                for (int k = 0; k < 4; k++) w.Write(ws[k] > 0 ? idx[k] : 0);
                for (int k = 0; k < 4; k++) w.Write(ws[k]);
            }
            // Head indices shift by body.Count because head vertices follow the body's. Head
            // vertex 0 becomes body.Count.
            var tris = body.Triangles.Concat(head.Triangles.Select(t => t + body.Count)).ToList();
            w.Write(tris.Count); foreach (int t in tris) w.Write(t);
            var regions = body.TriRegions.Concat(head.TriRegions).ToArray();
            w.Write(regions.Length); w.Write(regions);
            // Skin matrices at rest: identity, the fit space being the bind space.
            w.Write(all.Length);
            // One matrix per entry of all, matching the bone indices written in the weights.
            foreach (string _ in all) Bin.Mc(w, M4.Identity());
            // One sample pose: seated, both thighs raised 90 degrees to the front.
            w.Write(1);
            w.Write("sit");
            foreach (Bone b in s.Bones)
            {
                string thigh = null;
                // Walks from the bone up through its parents to the root, whose Parent is −1. The
                // bone itself counts, so calf_r and thigh_r both find thigh_r.
                for (int i = s.Bones.IndexOf(b); i >= 0; i = s.Bones[i].Parent)
                    if (s.Bones[i].Name.StartsWith("thigh_", StringComparison.Ordinal)) thigh = s.Bones[i].Name;
                M4 m = M4.Identity();
                if (thigh != null)
                {
                    V3 p = s[thigh].Position;
                    // Moves the thigh joint to the origin, turns it −90° about X, and moves it
                    // back, so the whole leg pivots about the hip.
                    m = M4.TR(p, Q.Axis(new V3(1, 0, 0), -90f)) * M4.TR(p * -1f, Q.Identity);
                }
                Bin.Mc(w, m);
            }
            // Helmets: the socket (the native head), the cap's shift, eyes, and the two head profiles.
            V3 h = s["head"].Position;
            // The socket sits at the head bone's position, unrotated.
            Bin.Mc(w, M4.TR(h, Q.Identity));
            Bin.Vec(w, new V3(0, 0.005f, 0));
            w.Write(false);
            Bin.Vec(w, h + new V3(0, 0.04f, 0.095f));
            w.Write(0.032f);
            foreach (float radius in new[] { 0.11f, 0.105f })
            {
                Bin.Vec(w, h + new V3(0, 0.05f, 0.01f));
                // 48 × 23 = 1104 samples per profile, all set to the same radius (0.11 for the
                // first profile, 0.105 for the second).
                for (int i = 0; i < 48 * 23; i++) w.Write(radius);
            }
        }));
    }

    // tattoo_female_body and tattoo_female_head: raw deflate of "ETG1" geometry (TattooGeometry.Read).
    private static void Tattoos(Skeleton s, MeshData body)
    {
        // Named landmark points, each at its bone's rest position. The indexer throws on a missing
        // bone.
        var points = new List<(string, V3)>();
        foreach (string b in new[] { "upperarm_r", "lowerarm_r", "hand_r", "thigh_r", "calf_r", "foot_r", "pelvis",
                     "spine_01", "spine_02", "spine_03", "spine_04", "spine_05", "neck_01" })
            points.Add((b, s[b].Position));
        Resource("tattoo_female_body", Bin.Deflate(Geometry(body, points)));
        V3 h = s["head"].Position;
        var head = Body.HeadMesh(s, "tattoo_head", HeadBones(s));
        Resource("tattoo_female_head", Bin.Deflate(Geometry(head, new List<(string, V3)>
        {
            ("eye", h + new V3(0.032f, 0.04f, 0.095f)), ("nose", h + new V3(0, 0.005f, 0.105f)), ("head", h),
        })));
    }

    private static byte[] Geometry(MeshData m, List<(string name, V3 p)> points) => Bytes(w =>
    {
        w.Write(Encoding.ASCII.GetBytes("ETG1"));
        w.Write(m.Count);
        // Unlike the autofit data, this writes a triangle count (indices ÷ 3). The UV pairs that
        // follow carry no count of their own, so there must be m.Count of them.
        w.Write(m.Triangles.Count / 3);
        w.Write(points.Count);
        foreach (var (name, p) in points) { Bin.BStr(w, name); Bin.Vec(w, p); }
        foreach (V3 v in m.Vertices) Bin.Vec(w, v);
        foreach (var (u, v) in m.UV) { w.Write(u); w.Write(v); }
        w.Write(m.Parts.ToArray());
        foreach (int t in m.Triangles) w.Write(t);
    });

    // beards_male: raw deflate of "EBR2" (Beards.Read): the male head's bind poses and blend shapes, nine styles.
    private static void BeardData(Skeleton s)
    {
        MeshData head = Body.HeadMesh(s, "beard_head", HeadBones(s));
        string[] styles = { "wild_beard", "full_beard", "goatee", "anchor", "mutton_chops", "circle_beard", "short_goatee", "handlebar", "moustache" };
        V3 h = s["head"].Position;
        V3 chin = h + new V3(0, -0.07f, 0.09f);
        Resource("beards_male", Bin.Deflate(Bytes(w =>
        {
            w.Write(Encoding.ASCII.GetBytes("EBR2"));
            w.Write(head.Bones.Length);
            foreach (M4 m in head.Bindposes()) Bin.Mr(w, m);
            w.Write(head.Shapes.Count);
            // Every shape is written with the value 100.
            foreach (var (name, _) in head.Shapes) { Bin.BStr(w, name); w.Write(100f); }
            w.Write(styles.Length);
            for (int st = 0; st < styles.Length; st++)
            {
                // (st·5) % 4 equals st % 4, so width and length follow the same four-step cycle.
                // For example, st = 3 gives width 0.045 and length 0.05, and circle_beard (st = 5)
                // gives 0.035 and 0.03.
                float width = 0.03f + 0.005f * (st % 4), length = 0.02f + 0.01f * ((st * 5) % 4);
                Bin.BStr(w, styles[st]);
                Bin.Vec(w, chin);
                w.Write(1f);
                // Two rows of three: the top row on the head, the bottom one on the jaw.
                var verts = new List<V3>();
                foreach (float y in new[] { 0.03f, -length })
                    foreach (float x in new[] { -width, 0f, width })
                        verts.Add(Num.R(chin + new V3(x, y, -Math.Abs(x) * 0.5f + 0.005f)));
                // Two quads, each split into two triangles, spanning the rows: left half (0, 1, 4,
                // 3) and right half (1, 2, 5, 4).
                int[] tris = { 0, 1, 4, 0, 4, 3, 1, 2, 5, 1, 5, 4 };
                w.Write(verts.Count);
                w.Write(tris.Length / 3);
                foreach (V3 v in verts) Bin.Vec(w, v);
                // Normals pointing +Z as signed bytes, followed by tangents pointing +X with w =
                // 127.
                foreach (V3 _ in verts) { w.Write((sbyte)0); w.Write((sbyte)0); w.Write((sbyte)127); }
                foreach (V3 _ in verts) { w.Write((sbyte)127); w.Write((sbyte)0); w.Write((sbyte)0); w.Write((sbyte)127); }
                // U is 0, 0.5, 1 across each row. V is 1 on the top row and 0 on the bottom.
                for (int i = 0; i < verts.Count; i++) { w.Write((i % 3) / 2f); w.Write(i < 3 ? 1f : 0f); }
                int headBone = Array.IndexOf(head.Bones, "head"), jaw = Array.IndexOf(head.Bones, s.Jaw);
                // The top row binds to the head and the bottom row to the jaw. The three unused
                // slots are 0, and the next loop gives the first slot full weight (255).
                for (int i = 0; i < verts.Count; i++) { w.Write((byte)(i < 3 ? headBone : jaw)); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); }
                for (int i = 0; i < verts.Count; i++) { w.Write((byte)255); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); }
                foreach (int t in tris) w.Write(t);
                // jaw_open (channel 0) lowers the bottom row.
                w.Write(1);
                w.Write((ushort)0);
                w.Write(3);
                for (int i = 3; i < 6; i++) w.Write(i);
                // Only vertices 3–5 move, each by a negative Y delta stored as int16.
                for (int i = 3; i < 6; i++) { w.Write((short)0); w.Write((short)-150); w.Write((short)0); }
            }
        })));
    }

    // scalp_masks: raw deflate of "ESM1": per bundled hair an 8x8 scalp mask and a strand colour.
    private static void ScalpMasks()
    {
        Resource("scalp_masks", Bin.Deflate(Bytes(w =>
        {
            w.Write(Encoding.ASCII.GetBytes("ESM1"));
            string[] hairs = { "female_hair_01", "male_hair_01" };
            w.Write(hairs.Length);
            foreach (string hair in hairs)
            {
                Bin.BStr(w, hair);
                const int size = 8;
                w.Write(size);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float dx = x - 3.5f, dy = y - 3.5f;
                        // Cells within radius √12 of the grid centre are set to 255. For example,
                        // (2, 1) gives 2.25 + 6.25 = 8.5, which is inside; (1, 1) gives 12.5,
                        // which is outside, as are the corners.
                        w.Write((byte)(dx * dx + dy * dy < 12f ? 255 : 0));
                    }
                // Three raw bytes of strand colour, the same for every hair.
                w.Write(new byte[] { 110, 80, 50 });
            }
        })));
    }

    // bear_chest, bear_legs, bear_paw: small PNGs (BearPaint.Get).
    private static void BearPaint()
    {
        // Colour is fixed, and only alpha varies. Cells where (x + y) % 3 == 0 are opaque and the
        // rest are 160, giving diagonal stripes.
        Resource("bear_chest", Bin.Png(8, 8, (x, y) => ((byte)70, (byte)40, (byte)30, (byte)((x + y) % 3 == 0 ? 255 : 160))));
        // Even rows are opaque and odd rows are 160.
        Resource("bear_legs", Bin.Png(8, 8, (x, y) => ((byte)70, (byte)40, (byte)30, (byte)(y % 2 == 0 ? 255 : 160))));
        Resource("bear_paw", Bin.Png(8, 8, (x, y) =>
        {
            float dx = x - 3.5f, dy = y - 4.5f;
            // A pad disc around (3.5, 4.5), plus toe dots at odd x on row 1; everything else is
            // transparent. (3, 4) falls in the pad and (1, 1) is a toe.
            bool pad = dx * dx + dy * dy < 5f || (y == 1 && x % 2 == 1);
            return ((byte)40, (byte)25, (byte)20, (byte)(pad ? 255 : 0));
        }));
    }
}

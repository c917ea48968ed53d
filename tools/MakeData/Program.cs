// MakeData: writes the mod's placeholder data in its plainest working form (blank art, one skeleton
// throughout): the asset bundle sources in src/Assets/zalrotro_bundle/ and the embedded resources in
// src/Resources/. Run from the repo root: dotnet run --project tools/MakeData
// Formats: the readers in src; the bundle layout: the stand-in AssetBundle's reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MakeData;

internal static partial class Program
{
    /// <summary>
    /// Both folders are set once in Main before any generator runs, so every writer below depends
    /// on Main having passed its repo check first.
    /// </summary>
    private static string bundleDir, resourceDir;
    /// <summary>
    /// Counts every file saved through Write, overwrites included, and is reported once at the end
    /// of Main.
    /// </summary>
    private static int written;

    private static int Main(string[] args)
    {
        // The repo root is the first argument when one is given, otherwise the working directory;
        // the csproj check stops output from landing in an unrelated tree.
        string repo = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        if (!File.Exists(Path.Combine(repo, "src", "BodyReplacer.csproj")))
        {
            Console.Error.WriteLine("Run from the repo root (or pass it): src/BodyReplacer.csproj not found in " + repo);
            // Exits with code 1 before any folder or file is created.
            return 1;
        }
        bundleDir = Path.Combine(repo, "src", "Assets", "zalrotro_bundle");
        resourceDir = Path.Combine(repo, "src", "Resources");
        // Each file below is overwritten; other files in these folders are left alone.

        var female = new Skeleton(true);
        var male = new Skeleton(false);
        // Only the female body mesh is kept: Armour, AutoFit and Tattoos take it, while the male
        // call's returned mesh is discarded. Both skeletons must exist before any generator, since
        // each one reads bone names and paths from them.
        var femaleBody = Character(female, "zalrotro_female", new[] { "body", "head", "eyes", "bra", "pants" });
        Character(male, "zalrotro_male", new[] { "body", "head", "eyes", "shorts" });
        Bindings(female, "zalrotro_female_bindings.bytes");
        Bindings(male, "zalrotro_male_bindings.bytes");
        Armour(female, femaleBody);
        Extras(male);
        Textures();
        Grips(female);
        AutoFit(female, femaleBody);
        Tattoos(female, femaleBody);
        BeardData(male);
        ScalpMasks();
        BearPaint();
        Console.WriteLine($"MakeData: {written} files written under src/Assets/zalrotro_bundle and src/Resources.");
        return 0;
    }

    /// <summary>
    /// Relative paths use '/' and are converted to the platform separator; the parent folder is
    /// created first so nested paths such as "meshes/x.mesh" work, and an existing file is
    /// replaced.
    /// </summary>
    private static void Write(string dir, string relative, byte[] bytes)
    {
        string path = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        written++;
    }

    /// <summary>
    /// UTF8Encoding(false) keeps a byte order mark out of every text file written to the bundle
    /// folder.
    /// </summary>
    private static void Text(string relative, string text) => Write(bundleDir, relative, new UTF8Encoding(false).GetBytes(text));

    /// <summary>
    /// The file name comes from MeshData.Name, the same string the renderer's "mesh" entry in the
    /// prefab uses to refer to it.
    /// </summary>
    private static void MeshFile(MeshData m) => Text("meshes/" + m.Name + ".mesh", Json.Write(m.ToJson()));

    /// <summary>
    /// Keys are added in a fixed order: name, shader, textures, colors, optional floats, keywords.
    /// Colors default to an opaque white _Color, "floats" appears only when given, and keywords are
    /// always an empty list.
    /// </summary>
    private static Obj Material(string name, string texture, string shader = "Standard", Obj floats = null, Obj colors = null)
    {
        var o = new Obj().Add("name", name).Add("shader", shader)
            .Add("textures", new Obj().Add("_MainTex", texture))
            .Add("colors", colors ?? new Obj().Add("_Color", new[] { 1f, 1f, 1f, 1f }));
        if (floats != null) o.Add("floats", floats);
        return o.Add("keywords", new List<object>());
    }

    // The prefab's skeleton as nested GameObjects (local position, local rotation where not identity).
    private static Obj Node(Skeleton s, Bone b)
    {
        // Position is relative to the parent bone's frame. Rotation is written only when it
        // differs from identity: the head, under an unrotated neck, gets one.
        var o = new Obj().Add("name", b.Name).Add("position", Vec(s.LocalPosition(b)));
        Q r = s.LocalRotation(b);
        if (!r.IsIdentity) o.Add("rotation", new[] { Num.R(r.X), Num.R(r.Y), Num.R(r.Z), Num.R(r.W) });
        var children = new List<object>();
        // Children are found by scanning every bone for this parent, so they appear in Bones list
        // order and the recursion mirrors the hierarchy.
        foreach (Bone c in s.Bones) if (c.Parent >= 0 && s.Bones[c.Parent] == b) children.Add(Node(s, c));
        if (children.Count > 0) o.Add("children", children);
        return o;
    }

    /// <summary>
    /// Each component is passed through Num.R before it is stored.
    /// </summary>
    private static float[] Vec(V3 v) => new[] { Num.R(v.X), Num.R(v.Y), Num.R(v.Z) };

    private static string[] AllBones(Skeleton s) => s.Bones.Select(b => b.Name).ToArray();
    /// <summary>
    /// The jaw name depends on the skeleton, f_jaw or m_jaw, so the head mesh binds three bones on
    /// either sex.
    /// </summary>
    private static string[] HeadBones(Skeleton s) => new[] { "neck_01", "head", s.Jaw };

    // One body prefab with its renderers and their meshes; returns the body mesh.
    private static MeshData Character(Skeleton s, string prefab, string[] parts)
    {
        string[] all = AllBones(s);
        var renderers = new List<object>();
        // Stays null, and is returned as null, when parts has no "body" entry.
        MeshData body = null;
        foreach (string part in parts)
        {
            string name = prefab + "_" + part;
            MeshData m;
            string texture;
            switch (part)
            {
                case "body":
                    // The body is the only part weighted against every bone of the skeleton.
                    m = body = Body.Make(s, name, all);
                    // Female bodies get FemaleShapes; male bodies get a single "muscle" shape
                    // instead.
                    if (s.Female) Body.FemaleShapes(m); else m.AddShape("muscle", Body.Muscle);
                    texture = "zalrotro_skin_d";
                    break;
                case "head":
                    m = Body.HeadMesh(s, name, HeadBones(s));
                    texture = "zalrotro_head_d";
                    break;
                case "eyes":
                    m = Body.EyesMesh(s, name);
                    texture = "zalrotro_eyes_d";
                    break;
                case "bra":
                    m = new MeshData { Name = name, Bones = new[] { "spine_03", "spine_04", "spine_05", "clavicle_l", "clavicle_r" }, Skeleton = s };
                    // Built like the pants' torso piece, differing only in its ring list and
                    // bones.
                    Body.Tube(m, Body.TorsoRings(s, new[] { 1.30f, 1.45f }), 6, false, 90f, 0f, 0.5f, new byte[] { 0 }, 0.006f);
                    // The bra leaves out the butt shapes, and the pants leave out the breast
                    // shapes below.
                    Body.FemaleShapes(m, butt: false);
                    texture = "zalrotro_underwear_d";
                    break;
                default: // pants, shorts
                    m = new MeshData { Name = name, Bones = new[] { "pelvis", "spine_01", "spine_02", "thigh_l", "thigh_r" }, Skeleton = s };
                    Body.Tube(m, Body.TorsoRings(s, new[] { 0.88f, 1.05f }), 6, false, 90f, 0f, 0.5f, new byte[] { 0 }, 0.006f);
                    foreach (string side in new[] { "l", "r" })
                    {
                        var rings = Body.LegRings(s, side, 0.006f, 2);
                        // The second leg ring is moved to the midpoint of the first two ring
                        // centres and weighted wholly to the thigh, so each leg piece ends partway
                        // down the thigh.
                        rings[1] = rings[1] with { Centre = (rings[0].Centre + rings[1].Centre) * 0.5f, Weight = Weight.One("thigh_" + side) };
                        // The left tube takes the 0–0.5 pair of arguments and the right tube takes
                        // 0.5–1, so the two sides split that range between them.
                        Body.Tube(m, rings, 4, false, 0f, side == "l" ? 0f : 0.5f, side == "l" ? 0.5f : 1f, new[] { Body.LegRegion(side, 0) });
                    }
                    if (s.Female) Body.FemaleShapes(m, breast: false); else m.AddShape("muscle", Body.Muscle);
                    texture = "zalrotro_underwear_d";
                    break;
            }
            // The mesh file is written before the renderer entry that names it.
            MeshFile(m);
            // Bones are stored as paths from the prefab root, in m.Bones order, and rootBone is
            // always the pelvis path.
            renderers.Add(new Obj().Add("name", name).Add("components", new List<object>
            {
                new Obj().Add("type", "SkinnedMeshRenderer").Add("mesh", m.Name)
                    .Add("bones", m.Bones.Select(b => (object)s[b].Path).ToList())
                    .Add("rootBone", s["pelvis"].Path)
                    .Add("materials", new List<object> { Material(name, texture) }),
            }));
        }
        // The bone hierarchy, starting from Bones[0] ("root"), comes first among the prefab's
        // children, with the renderers after it as siblings.
        var children = new List<object> { Node(s, s.Bones[0]) };
        children.AddRange(renderers);
        var root = new Obj().Add("name", prefab).Add("active", true).Add("layer", 0)
            .Add("position", new[] { 0f, 0f, 0f }).Add("rotation", new[] { 0f, 0f, 0f, 1f }).Add("scale", new[] { 1f, 1f, 1f })
            .Add("components", new List<object>()).Add("children", children);
        Text(prefab + ".prefab", Json.Write(root));
        return body;
    }

    // Rig format 2 (RigFormat.cs): native bone -> Zalrotro bone path, rotation offsets, hair bone, scale, hip offset.
    private static void Bindings(Skeleton s, string file)
    {
        // The list order fixes the record order in the file.
        var bindings = Skeleton.Bindings(s.Jaw);
        var ms = new MemoryStream();
        // leaveOpen is true so ms can still be read after the writer is disposed, and disposing
        // also flushes it.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            // Layout: int version, int count, then for each binding a native name, a target path
            // (BinaryWriter's length-prefixed strings) and a quaternion.
            w.Write(2);
            w.Write(bindings.Count);
            foreach (var (native, target) in bindings)
            {
                w.Write(native);
                w.Write(s[target].Path);
                // The offset takes the native bone's rest rotation to the Zalrotro bone's: identity but the head and Spine.
                Bin.Quat(w, Skeleton.NativeRest(native).Inverse * s[target].Rotation);
            }
            // Trailer: the head path, a scale of 1, then a hip offset of 0.01 on Y.
            w.Write(s["head"].Path);
            w.Write(1f);
            Bin.Vec(w, new V3(0, 0.01f, 0));
        }
        // Runs after the using block, so every byte has already been flushed into ms.
        Write(bundleDir, file, ms.ToArray());
    }

    private static void Textures()
    {
        (string name, byte r, byte g, byte b, byte a)[] plain =
        {
            ("zalrotro_skin_d", 224, 188, 160, 255), ("zalrotro_head_d", 224, 188, 160, 255),
            ("zalrotro_eyes_d", 90, 120, 160, 255), ("zalrotro_underwear_d", 60, 60, 70, 255),
            ("zalrotro_hair_d", 110, 80, 50, 255), ("zalrotro_beard_d", 110, 80, 50, 255),
            ("zalrotro_top_leather_d", 120, 85, 55, 255),
        };
        // Each plain texture is a 4×4 PNG filled with its one colour.
        foreach (var t in plain) Write(bundleDir, "textures/" + t.name + ".png", Bin.Png(4, 4, (x, y) => (t.r, t.g, t.b, t.a)));
        // Cover masks: white where the paint layer covers, black where it does not (the lowest row).
        foreach (string name in new[] { "zalrotro_cover_leather_chest", "zalrotro_cover_leather_legs" })
            Write(bundleDir, "textures/" + name + ".png", Bin.Png(4, 4, (x, y) => y == 3 ? ((byte)0, (byte)0, (byte)0, (byte)255) : ((byte)255, (byte)255, (byte)255, (byte)255)));
    }
}

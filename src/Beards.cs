/*
 * Loads a deflate-compressed embedded resource once into per-style beard data (skinned vertices,
 * triangles and sparse blend shapes), builds a Unity mesh for a style the first time it is asked
 * for, and lets an editor move and scale each style. ZalrotroBeard.Sync reads a character's stored
 * choice through Beards.Of, then gets the mesh from MeshOf (which triggers Load) and the material
 * from Material. It creates a SkinnedMeshRenderer beside the head renderer, reusing the head's
 * bones and mirroring its blend-shape weights and hair color. Beards keeps its parsed data, fits,
 * built meshes and material in static state shared by every character, and UnloadAll drops the
 * meshes and material while keeping the parsed data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BodyReplacer;

// Bone-fitted beards: shared meshes skinned to the male head. Style "No Beard" appends nothing,
// and the custom data entry stays absent.
internal static class Beards
{
    /// <summary>
    /// Custom-data key under which the chosen style is stored as its 1-based index, written in
    /// invariant culture.
    /// </summary>
    public const string Key = "zalrotro_beard_v1";
    public const string NoBeard = "No Beard";
    // First index 1; zero is No Beard.
    public static readonly string[] Names = { "Wild Beard", "Full Beard", "Goatee", "Anchor", "Mutton Chops",
        "Circle Beard", "Short Goatee", "Handlebar", "Moustache" };
    /// <summary>
    /// One blend shape of a style: parallel arrays of vertex indices and their deltas, plus an
    /// index into channelNames and channelWeights.
    /// </summary>
    private sealed class Shape
    {
        public int Channel;
        public int[] Vertices = Array.Empty<int>();
        public Vector3[] Deltas = Array.Empty<Vector3>();
    }
    /// <summary>
    /// One style as read from the resource; Origin and Scale are the bundled values, and Mesh is
    /// built lazily by MeshOf and destroyed by UnloadAll.
    /// </summary>
    private sealed class Data
    {
        public string Name = "";
        public Vector3 Origin;
        public float Scale = 1f;
        // Current adjustment; equal to the source unless the user moves it.
        public Vector3 FitOrigin;
        public float FitScale = 1f;
        public Vector3[] Positions = Array.Empty<Vector3>();
        public Vector3[] Normals = Array.Empty<Vector3>();
        public Vector4[] Tangents = Array.Empty<Vector4>();
        public Vector2[] UV = Array.Empty<Vector2>();
        public BoneWeight[] Weights = Array.Empty<BoneWeight>();
        public int[] Triangles = Array.Empty<int>();
        public Shape[] Shapes = Array.Empty<Shape>();
        public Mesh Mesh;
        public int[] Channels = Array.Empty<int>();
    }
    /// <summary>
    /// Style n lives at index n - 1; Read replaces these arrays only after a complete parse.
    /// </summary>
    private static Data[] beards = Array.Empty<Data>();
    private static Matrix4x4[] bindPoses = Array.Empty<Matrix4x4>();
    private static string[] channelNames = Array.Empty<string>();
    private static float[] channelWeights = Array.Empty<float>();
    private static bool loaded;

    internal static int BoneCount => bindPoses.Length;
    internal static int ChannelCount => channelNames.Length;

    // Unknown values yield No Beard.
    public static int Parse(string value) =>
        value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && index >= 1 && index <= Names.Length ? index : 0;
    public static int Of(VisEquipment ve) => Parse(Appearance.Extra(ve, Key));
    /// <summary>
    /// A missing key passes null to Parse and so gives 0.
    /// </summary>
    public static int Of(Player p) => Parse(p.m_customData.TryGetValue(Key, out string v) ? v : null);

    // Zero clears the entry.
    public static void Set(Player p, int beard) =>
        Appearance.SetExtra(p, Key, beard >= 1 && beard <= Names.Length ? beard.ToString(CultureInfo.InvariantCulture) : null);

    /// <summary>
    /// Out-of-range values fall back to the No Beard label; for example 3 gives the translated
    /// "Goatee".
    /// </summary>
    public static string Label(int beard) => Translations.Text(beard >= 1 && beard <= Names.Length ? Names[beard - 1] : NoBeard);

    /// <summary>
    /// Returns null with empty channels for 0 or for a style the resource does not contain;
    /// channels[i] is the head blend-shape index that drives the beard's blend shape i.
    /// </summary>
    internal static Mesh MeshOf(int beard, out int[] channels)
    {
        channels = Array.Empty<int>();
        Load();
        if (beard < 1 || beard > beards.Length) return null;
        Data data = beards[beard - 1];
        // Unity's null check also treats a mesh destroyed by UnloadAll as missing, so it is
        // rebuilt with the current fit.
        if (!data.Mesh)
        {
            data.Mesh = Build(data);
            data.Channels = Array.ConvertAll(data.Shapes, s => s.Channel);
        }
        channels = data.Channels;
        return data.Mesh;
    }

    /// <summary>
    /// Taken from the first renderer, including inactive ones, under the bundle asset "beard_01";
    /// while it stays null the lookup is retried on every read.
    /// </summary>
    internal static Material Material
    {
        get
        {
            if (!material && BodyReplacerMod.CharacterBundle)
            {
                GameObject beardAsset = BodyReplacerMod.CharacterBundle.LoadAsset<GameObject>("beard_01");
                Renderer renderer = beardAsset ? beardAsset.GetComponentInChildren<Renderer>(true) : null;
                material = renderer ? renderer.sharedMaterial : null;
            }
            return material;
        }
    }
    private static Material material;

    /// <summary>
    /// Blend frames are added against the source positions, then the vertices are replaced with the
    /// fitted positions.
    /// </summary>
    private static Mesh Build(Data data)
    {
        Mesh mesh = new Mesh { name = "zalrotro_" + data.Name };
        // 16-bit indices reach only vertex 65535, so larger meshes switch to 32-bit indices.
        mesh.indexFormat = data.Positions.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = data.Positions;
        mesh.normals = data.Normals;
        mesh.tangents = data.Tangents;
        mesh.uv = data.UV;
        mesh.triangles = data.Triangles;
        mesh.boneWeights = data.Weights;
        mesh.bindposes = bindPoses;
        // One buffer serves every shape and is cleared each time, so vertices outside the shape
        // get a zero delta.
        Vector3[] frame = new Vector3[data.Positions.Length];
        foreach (Shape shape in data.Shapes)
        {
            Array.Clear(frame, 0, frame.Length);
            for (int i = 0; i < shape.Vertices.Length; i++) frame[shape.Vertices[i]] = shape.Deltas[i];
            // Each shape becomes its own blend shape named after its channel, so beard blend-shape
            // order matches the Channels order that Sync reads.
            mesh.AddBlendShapeFrame(channelNames[shape.Channel], channelWeights[shape.Channel], frame, null, null);
        }
        mesh.vertices = Fitted(data);
        mesh.RecalculateBounds();
        // The mesh stays readable only while the beard test runs.
        mesh.UploadMeshData(!BeardTest.Enabled);
        return mesh;
    }

    /// <summary>
    /// Moves each source point relative to Origin, scales it by FitScale / Scale and places it at
    /// FitOrigin. With Origin (0, 1.6, 0.1), Scale 0.2, FitScale 0.22 and FitOrigin (0, 1.62, 0.1),
    /// the point (0, 1.5, 0.15) becomes (0, -0.11, 0.055) + FitOrigin = (0, 1.51, 0.155). An
    /// unmoved fit gives factor 1 and the original positions.
    /// </summary>
    private static Vector3[] Fitted(Data data)
    {
        Vector3[] vertices = new Vector3[data.Positions.Length];
        // Max keeps a zero or negative bundled Scale from dividing by zero; Scale 0 divides by
        // 0.0001.
        float factor = data.FitScale / Mathf.Max(ShapeUnit, data.Scale);
        for (int i = 0; i < vertices.Length; i++) vertices[i] = (data.Positions[i] - data.Origin) * factor + data.FitOrigin;
        return vertices;
    }
    /// <summary>
    /// Also the length of one int16 step in shape deltas, so stored deltas span about ±3.2767.
    /// </summary>
    private const float ShapeUnit = 0.0001f;

    /// <summary>
    /// For an unknown style this returns false with origin zero and scale 1.
    /// </summary>
    internal static bool FitOf(int beard, out Vector3 origin, out float scale)
    {
        Load();
        origin = Vector3.zero;
        scale = 1f;
        if (beard < 1 || beard > beards.Length) return false;
        origin = beards[beard - 1].FitOrigin;
        scale = beards[beard - 1].FitScale;
        return true;
    }

    // Whether the editor has changed the bundled center or size.
    internal static bool Moved(int beard)
    {
        Load();
        if (beard < 1 || beard > beards.Length) return false;
        Data data = beards[beard - 1];
        // Exact float comparison, so any difference at all counts as moved.
        return data.FitOrigin != data.Origin || data.FitScale != data.Scale;
    }

    /// <summary>
    /// Gives the name stored in the resource, not the Names table, and an empty string when the
    /// style is out of range.
    /// </summary>
    internal static string NameOf(int beard)
    {
        Load();
        return beard >= 1 && beard <= beards.Length ? beards[beard - 1].Name : "";
    }

    /// <summary>
    /// A built mesh gets its vertices rewritten in place; otherwise the new fit is used when Build
    /// next runs.
    /// </summary>
    internal static void SetFit(int beard, Vector3 origin, float scale)
    {
        Load();
        if (beard < 1 || beard > beards.Length) return;
        Data data = beards[beard - 1];
        data.FitOrigin = origin;
        data.FitScale = scale;
        if (data.Mesh)
        {
            data.Mesh.vertices = Fitted(data);
            data.Mesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Restores the bundled Origin and Scale through SetFit, so a built mesh updates too.
    /// </summary>
    internal static void ResetFit(int beard)
    {
        Load();
        if (beard >= 1 && beard <= beards.Length) SetFit(beard, beards[beard - 1].Origin, beards[beard - 1].Scale);
    }

    // "Name scale ox oy oz" per style.
    internal static string FitLines()
    {
        // One line per loaded style in resource order, with up to four decimals, for example
        // "Goatee 0.22 0 1.62 0.1".
        Load();
        StringBuilder text = new StringBuilder();
        foreach (Data data in beards)
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.####} {2:0.####} {3:0.####} {4:0.####}",
                data.Name, data.FitScale, data.FitOrigin.x, data.FitOrigin.y, data.FitOrigin.z));
        return text.ToString();
    }

    /// <summary>
    /// Destroying every ZalrotroBeard runs each one's OnDestroy, which removes its beard object and
    /// material; parsed data and fits survive, so the next MeshOf rebuilds meshes.
    /// </summary>
    internal static void UnloadAll()
    {
        foreach (ZalrotroBeard beard in Object.FindObjectsByType<ZalrotroBeard>(FindObjectsSortMode.None)) Object.Destroy(beard);
        foreach (Data data in beards)
        {
            if (data.Mesh) Object.Destroy(data.Mesh);
            data.Mesh = null;
        }
        material = null;
    }

    /// <summary>
    /// loaded is set before reading, so a missing or broken resource is tried only once. A missing
    /// stream leaves every array empty with no warning, and a failure empties beards and logs.
    /// </summary>
    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        try
        {
            using Stream stream = typeof(Beards).Assembly.GetManifestResourceStream("BodyReplacer.Resources.beards_male");
            if (stream == null) return;
            Read(stream);
        }
        catch (Exception e)
        {
            beards = Array.Empty<Data>();
            BodyReplacerMod.Log.LogWarning("Beards unavailable: " + e);
        }
    }

    /// <summary>
    /// Layout: "EBR2" magic, bind poses, channels (name plus weight), then each style's header,
    /// counts, vertex attributes, bone weights, triangles and shapes. The whole stream is inflated
    /// into memory before parsing.
    /// </summary>
    private static void Read(Stream stream)
    {
        using DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress);
        using MemoryStream buffer = new MemoryStream();
        deflate.CopyTo(buffer);
        using BinaryReader reader = new BinaryReader(new MemoryStream(buffer.ToArray()));
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "EBR2") throw new InvalidDataException("not beard geometry");
        int boneCount = reader.ReadInt32();
        Matrix4x4[] poses = new Matrix4x4[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            Matrix4x4 m = new Matrix4x4();
            // k >> 2 is the row and k & 3 the column, so the 16 floats are row-major; k = 6 fills
            // row 1, column 2.
            for (int k = 0; k < 16; k++) m[k >> 2, k & 3] = reader.ReadSingle();
            poses[i] = m;
        }
        int channelCount = reader.ReadInt32();
        string[] names = new string[channelCount];
        float[] weights = new float[channelCount];
        for (int i = 0; i < channelCount; i++)
        {
            names[i] = Name(reader);
            weights[i] = reader.ReadSingle();
        }
        int styleCount = reader.ReadInt32();
        Data[] styles = new Data[styleCount];
        for (int style = 0; style < styleCount; style++)
        {
            Data data = new Data
            {
                Name = Name(reader),
                Origin = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                Scale = reader.ReadSingle(),
            };
            data.FitOrigin = data.Origin;
            data.FitScale = data.Scale;
            int count = reader.ReadInt32();
            int triangleCount = reader.ReadInt32();
            data.Positions = new Vector3[count];
            for (int i = 0; i < count; i++) data.Positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            data.Normals = new Vector3[count];
            // Snorm maps a signed byte to about -1..1 (127 gives 1); the vector is then
            // renormalized.
            for (int i = 0; i < count; i++) data.Normals[i] = new Vector3(Snorm(reader), Snorm(reader), Snorm(reader)).normalized;
            data.Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 tangent = new Vector3(Snorm(reader), Snorm(reader), Snorm(reader)).normalized;
                // Only the sign of the fourth byte is kept, as the tangent's handedness.
                data.Tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, Snorm(reader) < 0f ? -1f : 1f);
            }
            data.UV = new Vector2[count];
            for (int i = 0; i < count; i++) data.UV[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            // Four bone indices per vertex as bytes (0..255), with matching weights scaled from
            // 0..255, so 128 gives about 0.502.
            byte[] bones = reader.ReadBytes(count * 4);
            byte[] influence = reader.ReadBytes(count * 4);
            data.Weights = new BoneWeight[count];
            for (int i = 0; i < count; i++)
            {
                int index = i * 4;
                data.Weights[i] = new BoneWeight
                {
                    boneIndex0 = bones[index], boneIndex1 = bones[index + 1], boneIndex2 = bones[index + 2], boneIndex3 = bones[index + 3],
                    weight0 = influence[index] / 255f, weight1 = influence[index + 1] / 255f, weight2 = influence[index + 2] / 255f, weight3 = influence[index + 3] / 255f,
                };
            }
            // triangleCount counts triangles, so three indices are read for each.
            data.Triangles = new int[triangleCount * 3];
            for (int i = 0; i < data.Triangles.Length; i++) data.Triangles[i] = reader.ReadInt32();
            data.Shapes = new Shape[reader.ReadInt32()];
            for (int s = 0; s < data.Shapes.Length; s++)
            {
                Shape shape = new Shape { Channel = reader.ReadUInt16() };
                int pointCount = reader.ReadInt32();
                shape.Vertices = new int[pointCount];
                for (int i = 0; i < pointCount; i++) shape.Vertices[i] = reader.ReadInt32();
                shape.Deltas = new Vector3[pointCount];
                // Deltas are stored as int16 multiples of ShapeUnit; 250 becomes 0.025.
                for (int i = 0; i < pointCount; i++) shape.Deltas[i] = new Vector3(reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16()) * ShapeUnit;
                data.Shapes[s] = shape;
            }
            styles[style] = data;
        }
        // Published only now, so an exception earlier leaves the previous arrays in place.
        bindPoses = poses;
        channelNames = names;
        channelWeights = weights;
        beards = styles;
    }

    /// <summary>
    /// A one-byte length prefix limits names to 255 UTF-8 bytes.
    /// </summary>
    private static string Name(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
    private static float Snorm(BinaryReader reader) => reader.ReadSByte() / 127f;
}

/// <summary>
/// Keeps one beard SkinnedMeshRenderer next to a character's head renderer, re-reading the style
/// choice and hair colors at most every ReadEvery seconds.
/// </summary>
public sealed class ZalrotroBeard : MonoBehaviour
{
    /// <summary>
    /// Harmony accessor for VisEquipment's m_helmetHideBeard field, read to decide whether the
    /// current helmet hides the beard.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, ItemDrop.ItemData.HelmetHairType> HelmetBeard =
        HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, ItemDrop.ItemData.HelmetHairType>("m_helmetHideBeard");
    private static readonly int UseCustomColorId = Shader.PropertyToID("_UseCustomColor");
    private static readonly int HairColorId = Shader.PropertyToID("_HairColor");

    /// <summary>
    /// The visual the head was looked up for; a different one triggers Clear and a fresh lookup.
    /// </summary>
    private GameObject seenVisual;
    private SkinnedMeshRenderer head;
    private SkinnedMeshRenderer beard;
    private Material material;
    /// <summary>
    /// True when the head has exactly as many blend shapes as the resource has channels; only then
    /// are weights copied.
    /// </summary>
    private bool follows;
    private int[] channels = Array.Empty<int>();
    private string seenColors;
    /// <summary>
    /// False until colors have been applied to the current material, forcing a read on the next
    /// Sync.
    /// </summary>
    private bool colorsKnown;
    /// <summary>
    /// Static, so the missing-part warning is logged once for all beards together.
    /// </summary>
    private static bool warned;
    private const float ReadEvery = 0.25f;
    private float nextRead;
    private int choice;
    // Bones on the head mesh; a mismatch with the beard file hides the beard with a logged warning.
    private int headBones;

    internal void Sync(VisEquipment ve, ZalrotroVisual visual)
    {
        BodyProfile profile = visual.Profile;
        // Hiding keeps the object and material, so a later Sync can enable them again without
        // rebuilding.
        if (!visual.Active || !visual.Visual || profile == null || !profile.Beards) { Hide(); return; }
        if (seenVisual != visual.Visual)
        {
            Clear();
            seenVisual = visual.Visual;
            head = Find(visual.Visual, profile.HeadRenderer);
            headBones = head ? head.bones.Length : 0;
            // Zero forces the style choice to be read on this call.
            nextRead = 0f;
        }

        bool readNow = Time.time >= nextRead;
        if (readNow) { nextRead = Time.time + ReadEvery; choice = Beards.Of(ve); }
        int beardChoice = choice;
        SkinnedMeshRenderer from = head;
        if (beardChoice == 0 || !from) { Hide(); return; }

        int[] wanted;
        Mesh mesh = Beards.MeshOf(beardChoice, out wanted);
        Material shared = Beards.Material;
        // The beard uses the head's bones array with its own bind poses, so the counts must match
        // for the bone indices to line up.
        if (!mesh || !shared || headBones != Beards.BoneCount)
        {
            if (!warned)
            {
                warned = true;
                BodyReplacerMod.Log.LogWarning($"Beard not shown: mesh {(bool)mesh}, material {(bool)shared}, head bones {headBones} of {Beards.BoneCount}.");
            }
            Hide();
            return;
        }
        // A different style replaces the beard object.
        if (beard && beard.sharedMesh != mesh) { beard.enabled = false; Destroy(beard.gameObject); beard = null; }
        if (!beard)
        {
            GameObject holder = new GameObject("zalrotro_beard");
            holder.layer = from.gameObject.layer;
            // Parented beside the head with no local offset, so it shares the head's transform
            // space.
            holder.transform.SetParent(from.transform.parent, false);
            beard = holder.AddComponent<SkinnedMeshRenderer>();
            beard.shadowCastingMode = from.shadowCastingMode;
            beard.receiveShadows = from.receiveShadows;
            // Skinned bounds can move away from the head's, so the beard keeps updating even when
            // it seems off screen.
            beard.updateWhenOffscreen = true;
            beard.lightProbeUsage = from.lightProbeUsage;
            beard.reflectionProbeUsage = from.reflectionProbeUsage;
            // head.bones is freshly allocated by Unity per access; the beard can share the array.
            beard.bones = from.bones;
            beard.rootBone = from.rootBone;
            beard.sharedMesh = mesh;
            // One instance of the shared material per beard, for its own color properties.
            if (!material) { material = new Material(shared) { name = "zalrotro_beard" }; colorsKnown = false; }
            beard.sharedMaterial = material;
            ZalrotroVisual.ApplyToon(beard, MainConfig.toonShading.Value);
            channels = wanted;
            Mesh bodyMesh = from.sharedMesh;
            follows = bodyMesh && bodyMesh.blendShapeCount == Beards.ChannelCount;
        }

        SkinnedMeshRenderer on = beard;
        // A changed root bone means the rig was rebuilt, so bones are copied again.
        if (on.rootBone != from.rootBone) { on.bones = from.bones; on.rootBone = from.rootBone; }
        if (follows)
            for (int i = 0; i < channels.Length; i++)
            {
                // Beard blend shape i follows head blend shape channels[i], and is written only
                // when the weight changed.
                float weight = from.GetBlendShapeWeight(channels[i]);
                if (on.GetBlendShapeWeight(i) != weight) on.SetBlendShapeWeight(i, weight);
            }

        // Between throttled reads the last string is reused, unless colors still need applying.
        string colors = readNow || !colorsKnown ? Appearance.Extra(ve, Appearance.Key) : seenColors;
        if (!colorsKnown || colors != seenColors)
        {
            colorsKnown = true;
            seenColors = colors;
            Appearance look = Appearance.Parse(colors);
            material.SetFloat(UseCustomColorId, look.CustomHair ? 1f : 0f);
            material.SetColor(HairColorId, look.Hair);
        }

        // Shown only while the head renders, and either helmets are hidden by the settings or the
        // helmet does not hide the beard.
        bool shown = from.enabled && from.gameObject.activeInHierarchy && (ZalrotroSettings.HelmetsHidden || HelmetBeard(ve) != ItemDrop.ItemData.HelmetHairType.Hidden);
        if (on.enabled != shown) on.enabled = shown;
        on.forceRenderingOff = from.forceRenderingOff;
    }

    /// <summary>
    /// Returns the first renderer with that exact name, inactive ones included, or null.
    /// </summary>
    private static SkinnedMeshRenderer Find(GameObject root, string name)
    {
        foreach (SkinnedMeshRenderer candidate in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (candidate.name == name) return candidate;
        return null;
    }

    private void Hide()
    {
        if (beard && beard.enabled) beard.enabled = false;
    }

    /// <summary>
    /// headBones and choice are left as they are; Sync sets headBones again right after Clear.
    /// </summary>
    private void Clear()
    {
        if (beard) Destroy(beard.gameObject);
        if (material) Destroy(material);
        beard = null;
        material = null;
        head = null;
        seenVisual = null;
        channels = Array.Empty<int>();
    }

    private void OnDestroy() => Clear();
}

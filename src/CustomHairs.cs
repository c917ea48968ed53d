/*
 * Builds the hairstyle fits for the male and female bodies, loads each style's mesh and materials
 * on first use, and sets the head-relative transform of a hair object. The fit list is collected
 * lazily from the character bundle into a static cache shared by every caller, and UnloadAll
 * clears that cache so the next access collects again. A player's chosen style is stored under
 * Key, and Resolve turns the stored asset name into a fit, falling back to the body's first style.
 * Scalp masks are read once from an embedded compressed resource and looked up by asset name.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace BodyReplacer;

/// <summary>
/// Hairstyles from the character bundle. Each is drawn with its own mesh and materials and placed
/// on the head through a per-body bind, with a fitted origin, scale and pitch.
/// </summary>
internal static class CustomHairs
{
    /// <summary>
    /// The custom-data key for a player's chosen hairstyle asset; Set writes it and Of reads it
    /// back.
    /// </summary>
    public const string Key = "zalrotro_hair_v1";
    /// <summary>
    /// The stored value meaning no hair; Resolve returns null for it instead of falling back to a
    /// default.
    /// </summary>
    public const string None = "none";

    /// <summary>
    /// Collect keeps only .fbx assets under this prefix and strips prefix and extension, so
    /// "assets/gameobject/hair/male_hair_09.fbx" becomes "male_hair_09".
    /// </summary>
    const string Folder = "assets/gameobject/hair/";

    /// <summary>A hairstyle's fit (position, scale and pitch) and the built-in values ResetFit returns to.</summary>
    internal sealed class Def
    {
        /// <summary>
        /// Target is "male" or "female"; it picks the head bind in Place and the body whose lists
        /// include the fit.
        /// </summary>
        public string Target = "", Asset = "", Label = "";
        public Vector3 BuiltInOrigin;
        public float BuiltInScale = 1f;
        public float BuiltInPitch;
        public Vector3 Origin;
        public float Scale = 1f;
        public float Pitch;
        public Mesh Mesh;
        public Material Material;
        public Material[] Materials = Array.Empty<Material>();
        public Quaternion PrefabRotation = Quaternion.identity;
        public Vector3 PrefabScale = Vector3.one;
        /// <summary>
        /// Set before the load is tried, so a failed load is neither retried nor warned about
        /// twice.
        /// </summary>
        public bool Loaded;

        /// <summary>
        /// Exact float comparison, so any edit to the fit, however small, counts as moved.
        /// </summary>
        public bool Moved => Origin != BuiltInOrigin || Scale != BuiltInScale || Pitch != BuiltInPitch;
    }

    /// <summary>Every hairstyle for both heads, collected once the character bundle is there.</summary>
    static Def[] defs;
    /// <summary>
    /// With no bundle the empty array is returned without being cached, so a later access after the
    /// bundle arrives still collects.
    /// </summary>
    static Def[] Defs => defs == null && BodyReplacerMod.CharacterBundle ? defs = Collect(BodyReplacerMod.CharacterBundle) : defs ?? Array.Empty<Def>();

    /// <summary>The built-in fits, then every hairstyle in the bundle that has none.</summary>
    static Def[] Collect(AssetBundle bundle)
    {
        // Holds the same Def instances as BuiltIn, so fits edited on them persist across
        // recollection.
        var all = new List<Def>(BuiltIn);
        var names = new List<string>();
        foreach (string name in bundle.GetAllAssetNames())
            if (name.StartsWith(Folder, StringComparison.Ordinal) && name.EndsWith(".fbx", StringComparison.Ordinal))
                names.Add(name.Substring(Folder.Length, name.Length - Folder.Length - 4));
        // Ordinal sorting gives the added styles a fixed order, e.g. "female_hair_11" before
        // "male_hair_09".
        names.Sort(StringComparer.Ordinal);
        foreach (string asset in names)
        {
            string target = asset.StartsWith("male_", StringComparison.Ordinal) ? "male"
                          : asset.StartsWith("female_", StringComparison.Ordinal) ? "female" : "";
            // Skips names lacking a male_ or female_ prefix, and assets that already have a
            // built-in fit, compared without case.
            if (target.Length == 0 || all.Exists(d => string.Equals(d.Asset, asset, StringComparison.OrdinalIgnoreCase))) continue;
            // A collected style gets its body's default origin, scale 1 and pitch 0.
            all.Add(Make(target, asset, LabelOf(asset),
                         target == "male" ? MaleOrigin : FemaleOrigin, 1f, 0f));
        }
        // A fit whose asset the bundle no longer carries cannot be worn.
        all.RemoveAll(d => !names.Exists(a => string.Equals(a, d.Asset, StringComparison.OrdinalIgnoreCase)));
        if (HairTest.Enabled) HairTest.LoadFits(all);
        return all.ToArray();
    }

    /// <summary>
    /// Splits on underscores, drops empty parts and capitalises each part's first letter, so
    /// "male_hair_09" gives "Male Hair 09" and "a__b" gives "A B".
    /// </summary>
    static string LabelOf(string asset)
    {
        var label = new StringBuilder();
        foreach (string part in asset.Split('_'))
        {
            if (part.Length == 0) continue;
            if (label.Length > 0) label.Append(' ');
            label.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1));
        }
        return label.ToString();
    }

    /// <summary>
    /// Default origins for collected styles; Place maps them through the matching head bind.
    /// </summary>
    static readonly Vector3 FemaleOrigin = new Vector3(0f, 1.63f, 0.04f);
    static readonly Vector3 MaleOrigin = new Vector3(0f, 1.656f, 0.068f);
    /// <summary>The head bind for each body; Place maps a fit's origin through it.</summary>
    static readonly Matrix4x4 FemaleHeadBind = new Matrix4x4(
        new Vector4(0f, 0f, 1f, 0f), new Vector4(-1f, 0f, 0f, 0f), new Vector4(0f, -1f, 0f, 0f), new Vector4(1.617277f, -0.003833f, 0f, 1f));
    /// <summary>
    /// Each Vector4 is a column: the first three hold the rotation, the fourth the translation.
    /// </summary>
    static readonly Matrix4x4 MaleHeadBind = new Matrix4x4(
        new Vector4(0f, 0f, 1f, 0f), new Vector4(-1f, 0f, 0f, 0f), new Vector4(0f, -1f, 0f, 0f), new Vector4(1.63964f, 0.020408f, 0f, 1f));

    /// <summary>
    /// Hand-fitted entries, listed before any collected style; Collect still drops any whose asset
    /// is missing from the bundle.
    /// </summary>
    static readonly Def[] BuiltIn = {
        Make("female", "female_hair_01", "Ponytail", new Vector3(0f, 1.6303f, 0.04f), 1f, 0f),
        Make("female", "female_hair_02", "Long Loose", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_03", "Tousled Crop", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_04", "Messy Bun", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_05", "Mohawk", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_06", "Blunt Bob", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_07", "High Ponytail", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_08", "Long Ponytail", new Vector3(-0.0016f, 1.6300f, 0.04f), 0.9575f, 0f),
        Make("female", "female_hair_09", "Messy Topknot", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("female", "female_hair_10", "Slicked Tail", new Vector3(0f, 1.6300f, 0.04f), 1f, 0f),
        Make("male", "male_hair_01", "Quiff", new Vector3(-0.0039f, 1.6473f, 0.068f), 1f, 0f),
        Make("male", "male_hair_02", "Messy Topknot", new Vector3(0f, 1.6560f, 0.068f), 1f, 0f),
        Make("male", "male_hair_03", "Mohawk", new Vector3(0f, 1.6360f, 0.0742f), 1f, 0f),
        Make("male", "male_hair_04", "Slicked Tail", new Vector3(-0.0001f, 1.6408f, 0.0685f), 1f, 0f),
        Make("male", "male_hair_05", "Side Part", new Vector3(0f, 1.6560f, 0.068f), 1f, 0f),
        Make("male", "male_hair_06", "Spiky Crop", new Vector3(-0.0004f, 1.6435f, 0.0714f), 1f, 0f),
        Make("male", "male_hair_07", "Wild Spikes", new Vector3(0f, 1.6560f, 0.068f), 1f, 0f),
        Make("male", "male_hair_08", "Pompadour", new Vector3(-0.001f, 1.6560f, 0.0623f), 1f, 0f),
    };

    /// <summary>
    /// The current fit starts equal to the built-in one, so Moved is false until it is edited.
    /// </summary>
    static Def Make(string target, string asset, string label, Vector3 origin, float scale, float pitch) => new() {
        Target = target, Asset = asset, Label = label,
        BuiltInOrigin = origin, BuiltInScale = scale, BuiltInPitch = pitch,
        Origin = origin, Scale = scale, Pitch = pitch };

    /// <summary>
    /// Any profile that is not female is treated as male.
    /// </summary>
    static string TargetOf(BodyProfile profile) => profile.IsFemale ? "female" : "male";

    /// <summary>
    /// A null profile gives an empty list; the order follows Defs, built-ins first, then collected
    /// styles sorted by name.
    /// </summary>
    internal static List<Def> For(BodyProfile profile)
    {
        var list = new List<Def>();
        if (profile == null) return list;
        string target = TargetOf(profile);
        foreach (Def d in Defs) if (d.Target == target) list.Add(d);
        return list;
    }

    /// <summary>
    /// Matches the asset name with case, unlike Collect's case-insensitive checks; a null or empty
    /// name returns null.
    /// </summary>
    internal static Def Find(BodyProfile profile, string asset)
    {
        if (profile == null || string.IsNullOrEmpty(asset)) return null;
        string target = TargetOf(profile);
        foreach (Def d in Defs) if (d.Target == target && d.Asset == asset) return d;
        return null;
    }

    /// <summary>The chosen hairstyle, else the first one for the body unless "none" was chosen.</summary>
    internal static Def Resolve(BodyProfile profile, string asset)
    {
        var chosen = Find(profile, asset);
        // A null or unknown asset on a female profile yields the first female fit; "none" or a
        // null profile yields null.
        if (chosen != null || profile == null || asset == None) return chosen;
        var all = For(profile);
        return all.Count > 0 ? all[0] : null;
    }

    internal static string Of(VisEquipment ve) => Appearance.Extra(ve, Key);

    /// <summary>
    /// Null when the player has no stored choice.
    /// </summary>
    internal static string Of(Player p) => p.m_customData.TryGetValue(Key, out var value) ? value : null;

    internal static void Set(Player p, string asset)
    {
        // An empty name is stored as null, then the visual, if the player has one, is refreshed.
        Appearance.SetExtra(p, Key, string.IsNullOrEmpty(asset) ? null : asset);
        var visual = p.GetComponent<ZalrotroVisual>();
        if (visual) visual.UpdateAppearance();
    }

    internal static bool Load(Def def)
    {
        if (!def.Loaded)
        {
            def.Loaded = true;
            var go = BodyReplacerMod.CharacterBundle ? BodyReplacerMod.CharacterBundle.LoadAsset<GameObject>(def.Asset) : null;
            var filter = go ? go.GetComponentInChildren<MeshFilter>(true) : null;
            var rend = go ? go.GetComponentInChildren<MeshRenderer>(true) : null;
            def.Mesh = filter ? filter.sharedMesh : null;
            // The predicate drops null or destroyed materials; Material is the first that remains.
            def.Materials = rend ? Array.FindAll(rend.sharedMaterials, m => m) : Array.Empty<Material>();
            def.Material = def.Materials.Length != 0 ? def.Materials[0] : null;
            // The mesh's own transform in the prefab is kept, and Place applies the fit on top of it.
            if (filter)
            {
                def.PrefabRotation = filter.transform.localRotation;
                def.PrefabScale = filter.transform.localScale;
            }
            // Load then returns false, and the warning is logged only once because Loaded is
            // already set.
            if (!def.Mesh || !def.Material) BodyReplacerMod.Log.LogWarning($"Hairstyle {def.Asset} is not in the bundle (or has no mesh or material).");
        }
        return def.Mesh && def.Material;
    }

    internal static void Place(Transform t, Def def)
    {
        // The origin goes through the bind: male (0, 1.656, 0.068) gives (-0.01636, -0.047592, 0).
        // Rotations apply right to left: prefab rotation, then pitch about X, then the bind's
        // rotation. Scale multiplies the prefab scale uniformly.
        Matrix4x4 bind = def.Target == "male" ? MaleHeadBind : FemaleHeadBind;
        t.localPosition = bind.MultiplyPoint3x4(def.Origin);
        t.localRotation = bind.rotation * Quaternion.Euler(def.Pitch, 0f, 0f) * def.PrefabRotation;
        t.localScale = def.PrefabScale * def.Scale;
    }

    /// <summary>
    /// Afterwards Moved is false.
    /// </summary>
    internal static void ResetFit(Def def)
    {
        def.Origin = def.BuiltInOrigin;
        def.Scale = def.BuiltInScale;
        def.Pitch = def.BuiltInPitch;
    }

    /// <summary>Every fit as one line: target, asset, scale, origin and pitch.</summary>
    internal static string FitLines()
    {
        // Invariant culture keeps '.' as the decimal point; female_hair_08 prints as "female
        // female_hair_08 0.9575 -0.0016 1.63 0.04 0".
        var sb = new StringBuilder();
        foreach (Def d in Defs)
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:0.####} {3:0.####} {4:0.####} {5:0.####} {6:0.##}",
                d.Target, d.Asset, d.Scale, d.Origin.x, d.Origin.y, d.Origin.z, d.Pitch));
        return sb.ToString();
    }

    /// <summary>
    /// Size is the mask's side length, so Mask holds Size*Size bytes; Strand is the colour read
    /// alongside it.
    /// </summary>
    internal sealed class Scalp
    {
        public int Size;
        public byte[] Mask = Array.Empty<byte>();
        public Color Strand = Color.gray;
    }

    /// <summary>The scalp masks, read once from the deflated embedded resource.</summary>
    static Dictionary<string, Scalp> scalps;
    internal static Scalp ScalpOf(Def def)
    {
        if (scalps == null)
        {
            // Assigned before reading, so a missing or bad resource leaves an empty map and is not
            // read again.
            scalps = new Dictionary<string, Scalp>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var res = typeof(CustomHairs).Assembly.GetManifestResourceStream("BodyReplacer.Resources.scalp_masks");
                // A missing resource leaves the map empty without a warning.
                if (res != null)
                    using (var d = new DeflateStream(res, CompressionMode.Decompress))
                    using (var buf = new MemoryStream())
                    {
                        d.CopyTo(buf);
                        using var rd = new BinaryReader(new MemoryStream(buf.ToArray()));
                        // Layout: a four-byte tag, an int32 count, then per entry a length byte
                        // and that many UTF-8 name bytes, an int32 size, size*size mask bytes and
                        // three colour bytes.
                        if (Encoding.ASCII.GetString(rd.ReadBytes(4)) != "ESM1") throw new InvalidDataException("not scalp masks");
                        int n = rd.ReadInt32();
                        for (int i = 0; i < n; i++)
                        {
                            string asset = Encoding.UTF8.GetString(rd.ReadBytes(rd.ReadByte()));
                            int s = rd.ReadInt32();
                            var v = new Scalp { Size = s, Mask = rd.ReadBytes(s * s) };
                            byte[] c = rd.ReadBytes(3);
                            v.Strand = new Color32(c[0], c[1], c[2], 255);
                            // A later duplicate name overwrites an earlier one; if the data ends
                            // early the exception is caught and entries read so far stay.
                            scalps[asset] = v;
                        }
                    }
            }
            catch (Exception ex) { BodyReplacerMod.Log.LogWarning("Scalp masks unavailable: " + ex.Message); }
        }
        // Null when the style has no mask.
        return scalps.TryGetValue(def.Asset, out Scalp scalp) ? scalp : null;
    }

    /// <summary>Drops the loaded meshes and the collected list, so the next use reads the bundle again.</summary>
    internal static void UnloadAll()
    {
        // Clearing Loaded makes Load read the bundle again; edited fits on built-ins survive
        // because the next Collect reuses these instances.
        foreach (Def def in BuiltIn) { def.Mesh = null; def.Material = null; def.Loaded = false; }
        defs = null;
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace BodyReplacer
{
    /// <summary>
    /// The armors fitted to this character model, loaded from the character bundle, with one
    /// index per body variant.
    /// </summary>
    static class ArmorAssets
    {
        // one index per fit variant: its vanilla armor keys to its asset names, and the
        // rest of the baked values
        private static readonly Dictionary<string, Dictionary<string, string>> indexes = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed "target#key", because one key names a different mesh in each fit variant. Null
        /// results are cached too, so a missing asset is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Texture2D> textures = new(StringComparer.Ordinal);
        /// <summary>
        /// Load runs once per bundle. Unload resets this so the next Ready tries again.
        /// </summary>
        private static bool attempted;
        private static AssetBundle bundle;
        internal static Shader PaintShader;
        internal static Shader ShoeShader;

        internal static bool Ready
        {
            // The first query loads lazily. It is true only if the bundle survived loading.
            get { Load(); return bundle; }
        }

        // Forgets the loaded bundle.
        internal static void Unload()
        {
            // If the game destroyed the assets along with the scene, this only forgets them.
            bundle = null;
            // The caches hold assets of the forgotten bundle, so they go with it. Indexes are
            // replaced per variant on the next load.
            attempted = false;
            meshes.Clear();
            textures.Clear();
        }

        private static void Load()
        {
            if (attempted) return;
            attempted = true;
            try
            {
                // Null here means no character bundle was loaded.
                bundle = BodyReplacerMod.CharacterBundle;
                if (!bundle)
                {
                    BodyReplacerMod.Log.LogWarning("No zalrotro_bundle bundle loaded: vanilla " +
                        "armor stays hidden on Zalrotro characters.");
                    return;
                }
                // The female index is required: without it the throw lands in the catch, which
                // drops the bundle, and every lookup then returns null. The other two are
                // optional.
                foreach (string target in new[] { "female", "threeba", "male" })
                {
                    var index = bundle.LoadAsset<TextAsset>("zalrotro_armor_index_" + target);
                    if (!index)
                    {
                        if (target == "female") throw new InvalidOperationException("armor index missing");
                        continue;
                    }
                    var lines = indexes[target] = new Dictionary<string, string>(StringComparer.Ordinal);
                    // One "key<TAB>value" per line. Lines with no tab, or a tab in front, are
                    // skipped. Trimming the value also drops a CRLF's '\r'. A repeated key keeps
                    // its last value.
                    foreach (string line in index.text.Split('\n'))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) lines[line.Substring(0, tab)] = line.Substring(tab + 1).Trim();
                    }
                }
                // Found by name. A shader the bundle lacks stays as it was.
                foreach (Shader s in bundle.LoadAllAssets<Shader>())
                {
                    if (s.name == "Zalrotro/ArmorPaint") PaintShader = s;
                    else if (s.name == "Zalrotro/ArmorShoe") ShoeShader = s;
                }
                foreach (var kv in indexes)
                    BodyReplacerMod.Log.LogDebug($"Armor refits loaded for {kv.Key}: {kv.Value.Count} entries.");
            }
            catch (Exception e)
            {
                BodyReplacerMod.Log.LogError("Armor refits unavailable; vanilla armor stays " +
                    "hidden on Zalrotro characters. " + e);
                // Any failure while loading leaves Ready false, so every lookup returns null.
                bundle = null;
            }
        }

        /// <summary>The refitted mesh a fit variant's index names for a key, or null; cached.</summary>
        internal static Mesh Get(string target, string key)
        {
            if (!Ready || !indexes.TryGetValue(target, out var lines)) return null;
            string cacheKey = target + "#" + key;
            if (meshes.TryGetValue(cacheKey, out Mesh mesh)) return mesh;
            // Null when the index has no entry for the key or the bundle has no such mesh.
            mesh = lines.TryGetValue(key, out string name) ? bundle.LoadAsset<Mesh>(name) : null;
            meshes[cacheKey] = mesh;
            return mesh;
        }

        /// <summary>Which fit variant this visual's body is; picks the index and the bake.</summary>
        internal static string TargetOf(ZalrotroVisual visual)
        {
            // The visual's "3ba" is filed as "threeba". Any other value, null included, uses the
            // female index.
            return visual.BodyTarget == "male" ? "male"
                 : visual.BodyTarget == "3ba" ? "threeba"
                 : "female";
        }

        /// <summary>
        /// The body renderer this character model fits its armor to: the one named by the
        /// visual's profile (the female body by default), or null.
        /// </summary>
        internal static SkinnedMeshRenderer BodyOf(ZalrotroVisual visual)
        {
            // The profile's name wins. With no profile or no name, the female body is used.
            string name = visual.Profile?.BodyRenderer ?? "zalrotro_female_body";
            if (visual.Visual)
                foreach (SkinnedMeshRenderer smr in visual.Visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (smr.name == name) return smr;
            return null;
        }

        /// <summary>
        /// The key a mesh is filed under: its asset name without clone markers, then its vertex
        /// and submesh counts.
        /// </summary>
        internal static string MeshKey(Mesh m)
        {
            string name = m.name;
            // Strips every trailing "(Clone)" with the spaces before it. "cape (Clone)" with 1200
            // vertices and 2 submeshes gives "cape|1200|2".
            while (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7).TrimEnd();
            return name + "|" + m.vertexCount + "|" + m.subMeshCount;
        }

        /// <summary>A baked value from a fit variant's index, or null.</summary>
        internal static string Value(string target, string key)
        {
            return Ready && indexes.TryGetValue(target, out var lines) && lines.TryGetValue(key, out string v)
                ? v : null;
        }

        internal static Texture2D GetTexture(string target, string key)
        {
            if (!Ready || !indexes.TryGetValue(target, out var lines)) return null;
            if (!lines.TryGetValue(key, out string name)) return null;
            // Cached by asset name, not by key, so two keys naming one texture share a single
            // load.
            if (!textures.TryGetValue(name, out var tex))
            {
                tex = bundle.LoadAsset<Texture2D>(name);
                textures[name] = tex;
            }
            return tex;
        }

        /// <summary>Whether any fit variant's index carries a top refit for this item.</summary>
        internal static bool NeedsTop(string item)
        {
            if (!Ready) return false;
            foreach (var lines in indexes.Values)
                if (lines.ContainsKey("top|" + item)) return true;
            return false;
        }

        /// <summary>This model's own capsule colliders (with their local position, rotation and
        /// size), for whoever builds a ragdoll over this model.</summary>
        internal static IEnumerable<string> Colliders(string target)
        {
            // An iterator: Ready is only checked when enumeration starts. The values are raw index
            // text for the caller to parse.
            if (Ready && indexes.TryGetValue(target, out var lines))
                foreach (var kv in lines)
                    if (kv.Key.StartsWith("collider|", StringComparison.Ordinal)) yield return kv.Value;
        }

        /// <summary>This model's own seat capsules (seat-local position, rotation, size).</summary>
        internal static IEnumerable<string> SitColliders(string target)
        {
            // Same as Colliders, for keys starting "sitcollider|".
            if (Ready && indexes.TryGetValue(target, out var lines))
                foreach (var kv in lines)
                    if (kv.Key.StartsWith("sitcollider|", StringComparison.Ordinal)) yield return kv.Value;
        }
    }
}

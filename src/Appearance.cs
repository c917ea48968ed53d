using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace BodyReplacer
{
    // What a player's Zalrotro character looks like, set by whoever is playing it and shared with
    // the other players through that character's ZDO. The colours are stored as hue, saturation
    // and value; Glow ranges 0 .. 3; IrisSize is the iris scale (0.5 .. 1.2, 0.8 by default);
    // BreastSize and ButtSize are shape amounts (-100 .. 100, 0 unchanged).
    public sealed class Appearance
    {
        /// <summary>
        /// The name under which the appearance is stored in custom data and hashed into the ZDO.
        /// Renaming it leaves every stored appearance unread, so those characters fall back to the
        /// defaults.
        /// </summary>
        public const string Key = "zalrotro_colors_v1";
        /// <summary>
        /// GetStableHashCode gives the same number on every client, so all of them read and write
        /// the same ZDO field.
        /// </summary>
        private static readonly int ZdoKey = Key.GetStableHashCode();

        /// <summary>
        /// Reads VisEquipment's private m_nview through Harmony, since the network view is not
        /// exposed.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView>
            View = AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");

        public Color Hair => Color.HSVToRGB(HairHue, HairSaturation, HairValue);
        public Color Eye => Color.HSVToRGB(EyeHue, EyeSaturation, EyeValue);

        public float HairHue = 0.08f;
        public float HairSaturation = 0.25f;
        public float HairValue = 0.85f;
        public float EyeHue = 0.52f;
        public float EyeSaturation = 0.85f;
        public float EyeValue = 1f;
        public float Glow = 0.98f;

        public bool CustomHair;
        public int HairStyle;
        public float IrisSize = 0.8f;
        public float BreastSize;
        public float ButtSize;

        // More per-character settings can be added any time without breaking the data of
        // characters played with an older version: on the owner's client, Mirror copies
        // Player.m_customData to the shared ZDO under each registered name (RegisterExtra),
        // and the visual reads them from there as well, so every client sees them (Extra).
        private static readonly List<(string Key, int ZdoKey)> extras = new();

        public const string MuscleKey = "zalrotro_muscle_v1";
        public const string HideIrisKey = "zalrotro_hide_iris_v1";

        /// <summary>
        /// Registers the built-in extras before any Mirror or Extra call can run, so they are
        /// always written through to the ZDO.
        /// </summary>
        static Appearance()
        {
            RegisterExtra(MuscleKey);
            RegisterExtra(HideIrisKey);
            RegisterExtra(TattooChoice.Key);
            RegisterExtra(Beards.Key);
            RegisterExtra(CustomHairs.Key);
        }

        // An extra per-character setting. The visual can then read it with Extra().
        public static void RegisterExtra(string key)
        {
            // A key registered twice is kept once, so Mirror writes it once per call.
            if (extras.Any(e => e.Key == key)) return;
            extras.Add((key, key.GetStableHashCode()));
        }

        // The value of an extra setting for the character a visual belongs to, on every client;
        // null = not set.
        public static string Extra(VisEquipment vis, string key)
        {
            ZNetView nview = View(vis);
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = vis.GetComponent<Player>();
            // The owner, or a character with no ZDO yet, reads its own custom data directly. The
            // ZDO copy only catches up when Mirror runs.
            if (player && (zdo == null || nview.IsOwner()))
                return player.m_customData.TryGetValue(key, out string own) ? own : null;
            // Mirror writes "" for a removed setting, so a cleared value reads back as null here,
            // the same as one never set.
            string value = zdo?.GetString(HashOf(key), "") ?? "";
            return value.Length > 0 ? value : null;
        }

        private static int HashOf(string key)
        {
            // Unregistered keys are hashed too, but Mirror never writes them, so on other clients
            // they always read null.
            if (!hashes.TryGetValue(key, out int hash)) hashes[key] = hash = key.GetStableHashCode();
            return hash;
        }

        // Set or clear an extra setting for one of your own characters; null removes it.
        public static void SetExtra(Player p, string key, string value)
        {
            // After a removal, Mirror writes "" to the ZDO so the other clients see the setting
            // cleared as well.
            if (value == null) p.m_customData.Remove(key);
            else p.m_customData[key] = value;
            VisEquipment vis = p.GetComponent<VisEquipment>();
            if (vis) Mirror(p, vis);
        }

        /// <summary>
        /// Twelve fields in a fixed order that Parse reads by position. "R" with the invariant
        /// culture round-trips each float exactly whatever the locale. HairStyle passes through a
        /// float, which is exact for 0 .. 100.
        /// </summary>
        public string Encode() => string.Join("|",
            new[] { CustomHair ? 1f : 0f, HairHue, HairSaturation, HairValue,
                    EyeHue, EyeSaturation, EyeValue, Glow, HairStyle, IrisSize, BreastSize, ButtSize }
                .Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        public static Appearance Parse(string value)
        {
            var a = new Appearance();
            // Null or empty means no appearance was ever set, so the result is the defaults.
            if (string.IsNullOrEmpty(value)) return a;
            string[] parts = value.Split('|');
            // any other number of fields is not this format
            if (parts.Length != 12) return a;
            var v = new float[parts.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // A single unreadable, NaN or infinite field rejects the whole string, never a
                // partial appearance.
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) ||
                    float.IsNaN(v[i]) || float.IsInfinity(v[i])) return a;
            }
            // Any positive value counts as true. Encode only ever writes 1 or 0.
            a.CustomHair = v[0] > 0;
            a.HairHue = Mathf.Clamp01(v[1]);
            a.HairSaturation = Mathf.Clamp01(v[2]);
            a.HairValue = Mathf.Clamp01(v[3]);
            a.EyeHue = Mathf.Clamp01(v[4]);
            a.EyeSaturation = Mathf.Clamp01(v[5]);
            a.EyeValue = Mathf.Clamp01(v[6]);
            a.Glow = Mathf.Clamp(v[7], 0f, 3f);
            // The cast truncates toward zero before clamping: 2.9 gives style 2 and -5 gives 0.
            a.HairStyle = Mathf.Clamp((int)v[8], 0, 100);
            a.IrisSize = Mathf.Clamp(v[9], 0.5f, 1.2f);
            a.BreastSize = Mathf.Clamp(v[10], -100f, 100f);
            a.ButtSize = Mathf.Clamp(v[11], -100f, 100f);
            return a;
        }

        // The appearance stored in a player's own custom data.
        public static Appearance Of(Player p) =>
            Parse(p.m_customData.TryGetValue(Key, out string v) ? v : null);

        // Which appearance a VisEquipment is using, on every client: the owner's own while it
        // owns the character (and is written through to the shared ZDO), otherwise the
        // one the owner sent.
        public static Appearance For(VisEquipment vis)
        {
            ZNetView nview = View(vis);
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = vis.GetComponent<Player>();
            // Every call from the owner also mirrors. Mirror only writes fields that changed, so
            // repeated calls cost reads only.
            if (player && (zdo == null || nview.IsOwner()))
            {
                Appearance own = Of(player);
                Mirror(player, vis);
                return own;
            }
            // With no ZDO, or an empty field, Parse(null) or Parse("") gives the defaults.
            return Parse(zdo?.GetString(ZdoKey, ""));
        }

        // Set your own character's appearance. It is written into your character's data and
        // mirrored to its ZDO so every other player sees it too, and the visual is updated.
        public static void Set(Player p, Appearance a)
        {
            // written even for the defaults, so that this client and the rest can update their
            // copies (Mirror) when the owner goes back to them
            p.m_customData[Key] = a.Encode();
            // The visual is refreshed only after the data and the ZDO hold the new value.
            VisEquipment vis = p.GetComponent<VisEquipment>();
            if (vis) Mirror(p, vis);
            ZalrotroVisual visual = p.GetComponent<ZalrotroVisual>();
            if (visual) visual.UpdateAppearance();
        }

        // Mirror the owner's data into the shared ZDO, so that every client sees the same
        // appearance. Only on the client that owns the character.
        public static void Mirror(Player p, VisEquipment vis)
        {
            ZNetView nview = View(vis);
            ZDO zdo = nview ? nview.GetZDO() : null;
            // Only the owning client writes the ZDO. Everyone else only reads it.
            if (zdo == null || !nview.IsOwner()) return;
            // A missing key writes "", which clears the field for the other clients.
            string encoded = p.m_customData.TryGetValue(Key, out string e) ? e : "";
            // Compared first, so an unchanged value is never written again.
            if (zdo.GetString(ZdoKey, "") != encoded) zdo.Set(ZdoKey, encoded);
            foreach (var (key, zdoKey) in extras)
            {
                // Every registered extra is written, including those this player never set ("").
                string value = p.m_customData.TryGetValue(key, out string v) ? v : "";
                if (zdo.GetString(zdoKey, "") != value) zdo.Set(zdoKey, value);
            }
        }

        /// <summary>
        /// Hash cache for Extra's keys, compared ordinally like the custom data keys.
        /// </summary>
        private static readonly Dictionary<string, int> hashes = new(System.StringComparer.Ordinal);

        // The body's muscularity slider (0 .. 100), null = unset: the model's own size.
        private static float? ParseMuscle(string s) =>
            s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) &&
            !float.IsNaN(f) ? Mathf.Clamp(f, 0f, 100f) : null;

        // on every client (see Extra)
        public static float? MuscleOf(VisEquipment vis) => ParseMuscle(Extra(vis, MuscleKey));

        // from the player's own data
        public static float? MuscleOf(Player p) =>
            ParseMuscle(p.m_customData.TryGetValue(MuscleKey, out string s) ? s : null);

        // null = the character model's own size
        public static void SetMuscle(Player p, float? value)
        {
            // Stored clamped with one decimal: 42.57 is stored as "42.6" and 150 as "100.0".
            SetExtra(p, MuscleKey, value.HasValue
                ? Mathf.Clamp(value.Value, 0f, 100f).ToString("F1", CultureInfo.InvariantCulture)
                : null);
            ZalrotroVisual visual = p.GetComponent<ZalrotroVisual>();
            if (visual) visual.UpdateAppearance();
        }

        // Whether the eyes' iris is hidden. Stored and shared like the other extra settings.

        // on every client (see Extra)
        public static bool HideIrisOf(VisEquipment vis) => Extra(vis, HideIrisKey) == "1";

        // from the player's own data
        public static bool HideIrisOf(Player p) =>
            p.m_customData.TryGetValue(HideIrisKey, out string s) && s == "1";

        public static void SetHideIris(Player p, bool value)
        {
            // False removes the key rather than storing "0". Readers treat anything but "1" as not
            // hidden.
            SetExtra(p, HideIrisKey, value ? "1" : null);
            ZalrotroVisual visual = p.GetComponent<ZalrotroVisual>();
            if (visual) visual.UpdateAppearance();
        }
    }
}

using System;
using System.Linq;
using UnityEngine;

namespace BodyReplacer
{
    /// <summary>
    /// Appearance interface for other mods: which models are replaced, what they offer, and writing a look,
    /// tattoos, custom hair, iris and beard choices onto a character.
    /// </summary>
    public static class ZalrotroLookApi
    {
        /// <summary>The interface version.</summary>
        public const int Version = 2;

        /// <summary>The custom hair value that means "none".</summary>
        public const string CustomHairNone = "none";

        /// <summary>Marks `character` as a creature, unless it already carries the marker.</summary>
        public static void TreatAsCreature(GameObject character)
        {
            // Unity's bool checks treat destroyed objects as absent, and the marker is never added
            // twice.
            if (character && !character.GetComponent<Creature>())
            {
                character.AddComponent<Creature>();
            }
        }

        /// <summary>
        /// Whether `model` is replaced: the visual is loaded and there is a profile for the model.
        /// A player passes regardless; a creature passes only while the creatures switch is on.
        /// </summary>
        public static bool Replaces(int model, bool player)
        {
            // A player is exempt from the creatures switch.
            return BodyReplacerMod.VisualPrefab && BodyProfile.ForModel(model) != null
                && (player || MainConfig.creaturesAsZalrotro.Value);
        }

        /// <summary>
        /// The hair values the picker shows for `model`, in order: a single 0 for a replaced model, empty
        /// for a model BodyReplacer does not replace.
        /// </summary>
        public static int[] HairStyleIds(int model)
        {
            return BodyProfile.ForModel(model) != null ? new[] { 0 } : Array.Empty<int>();
        }

        /// <summary>One display name per <see cref="HairStyleIds"/> entry, in the same order.</summary>
        public static string[] HairStyleNames(int model)
        {
            return BodyProfile.ForModel(model) != null ? new[] { Translations.Text("No Hair") } : Array.Empty<string>();
        }

        /// <summary>What is drawn on `model`'s head: always none.</summary>
        public static int ShownHairStyle(int model, int style)
        {
            // Both arguments are ignored.
            return 0;
        }

        /// <summary>Whether the profile for `model` offers the muscle slider.</summary>
        public static bool HasMuscle(int model)
        {
            BodyProfile p = BodyProfile.ForModel(model);
            return p != null && p.MuscleSlider;
        }

        /// <summary>The display value for `model` when nothing has been chosen for it.</summary>
        public static float MuscleDefault(int model)
        {
            BodyProfile p = BodyProfile.ForModel(model);
            // 50 is returned when the model has no profile.
            return p != null ? p.MuscleDefault : 50f;
        }

        /// <summary>Whether the profile for `model` has body morphs.</summary>
        public static bool HasBodyShape(int model)
        {
            BodyProfile p = BodyProfile.ForModel(model);
            return p != null && p.Morphs;
        }

        /// <summary>The look of a fresh appearance, encoded (see <see cref="SetField"/>).</summary>
        public static string DefaultLook() => new Appearance().Encode();

        /// <summary>The component of `look` named `field` (<c>HairHue</c>, <c>HairStyle</c>, <c>Glow</c>, ...), 0 for an unknown field.</summary>
        public static float GetField(string look, string field)
        {
            Appearance a = Appearance.Parse(look);
            switch (field)
            {
                case nameof(Appearance.HairStyle): return a.HairStyle;
                // Booleans are exposed as 1 or 0.
                case nameof(Appearance.CustomHair): return a.CustomHair ? 1 : 0;
                case nameof(Appearance.HairHue): return a.HairHue;
                case nameof(Appearance.HairSaturation): return a.HairSaturation;
                case nameof(Appearance.HairValue): return a.HairValue;
                case nameof(Appearance.EyeHue): return a.EyeHue;
                case nameof(Appearance.EyeSaturation): return a.EyeSaturation;
                case nameof(Appearance.EyeValue): return a.EyeValue;
                case nameof(Appearance.Glow): return a.Glow;
                case nameof(Appearance.IrisSize): return a.IrisSize;
                case nameof(Appearance.BreastSize): return a.BreastSize;
                case nameof(Appearance.ButtSize): return a.ButtSize;
                default: return 0;
            }
        }

        /// <summary>`look` with `field` set to `value`, parsed again and encoded in full.</summary>
        public static string SetField(string look, string field, float value)
        {
            Appearance a = Appearance.Parse(look);
            switch (field)
            {
                // HairStyle is rounded to the nearest integer. CustomHair is true for any positive
                // value. An unknown field leaves the look as parsed.
                case nameof(Appearance.HairStyle): a.HairStyle = Mathf.RoundToInt(value); break;
                case nameof(Appearance.CustomHair): a.CustomHair = value > 0; break;
                case nameof(Appearance.HairHue): a.HairHue = value; break;
                case nameof(Appearance.HairSaturation): a.HairSaturation = value; break;
                case nameof(Appearance.HairValue): a.HairValue = value; break;
                case nameof(Appearance.EyeHue): a.EyeHue = value; break;
                case nameof(Appearance.EyeSaturation): a.EyeSaturation = value; break;
                case nameof(Appearance.EyeValue): a.EyeValue = value; break;
                case nameof(Appearance.Glow): a.Glow = value; break;
                case nameof(Appearance.IrisSize): a.IrisSize = value; break;
                case nameof(Appearance.BreastSize): a.BreastSize = value; break;
                case nameof(Appearance.ButtSize): a.ButtSize = value; break;
            }
            // The round trip makes the result exactly what Parse would read back from it.
            return Appearance.Parse(a.Encode()).Encode();
        }

        /// <summary>
        /// Writes `look` and the muscle display onto `character` and asks the visual to redraw. A negative
        /// muscle leaves the muscle value unset.
        /// </summary>
        public static void ApplyLook(GameObject character, string look, float muscle)
        {
            if (!character) { return; }

            // Invariant "F1" after clamping to 0..100. For example, 73.46 gives "73.5" and 150
            // gives "100.0". Empty text removes the key for a player.
            string text = muscle >= 0
                ? Mathf.Clamp(muscle, 0, 100).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : "";

            ZNetView nview = character.GetComponent<ZNetView>();
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = character.GetComponent<Player>();
            // A player with no ZDO, or its owner, writes custom data and mirrors it onto the
            // equipment. A non-player owner writes the ZDO directly. Anything else returns without
            // a redraw.
            if (player && (zdo == null || nview.IsOwner()))
            {
                SetOrRemove(player, Appearance.Key, look);
                SetOrRemove(player, Appearance.MuscleKey, text);
                VisEquipment ve = character.GetComponent<VisEquipment>();
                if (ve) { Appearance.Mirror(player, ve); }
            }
            else if (zdo != null && nview.IsOwner())
            {
                // A null look is stored as empty text on the ZDO.
                zdo.Set(Appearance.Key, look ?? "");
                zdo.Set(Appearance.MuscleKey, text);
            }
            else { return; }

            ZalrotroVisual visual = character.GetComponent<ZalrotroVisual>();
            if (visual) { visual.UpdateAppearance(); }
        }

        /// <summary>The tattoo sites, translated, in the order TattooDesigns.AreaNames lists them.</summary>
        public static string[] TattooAreas()
        {
            return TattooDesigns.AreaNames.Select(Translations.Text).ToArray();
        }

        /// <summary>The translated design names one site offers; empty for an unknown site.</summary>
        public static string[] TattooDesignNames(int area)
        {
            if (area < 0 || area >= TattooDesigns.AreaCount) { return Array.Empty<string>(); }
            return TattooDesigns.Names[area].Select(Translations.Text).ToArray();
        }

        /// <summary>The translated ink names, in <see cref="TattooDesigns"/>' order.</summary>
        public static string[] TattooInkNames()
        {
            return Array.ConvertAll(TattooDesigns.Inks, i => Translations.Text(i.Name));
        }

        /// <summary>The colour of one ink as three components in 0..1, all 0 when the number names none.</summary>
        public static float[] TattooInkColor(int ink)
        {
            // The same range as TattooInkNames; anything outside it gives black.
            if (ink < 0 || ink >= TattooDesigns.Inks.Length) { return new float[3]; }
            TattooDesigns.InkDef i = TattooDesigns.Inks[ink];
            // Byte components scaled to 0..1. For example, 128 gives about 0.502.
            return new[] { i.R / 255f, i.G / 255f, i.B / 255f };
        }

        /// <summary>The design one site of `tattoos` has, 0 for an unknown site.</summary>
        public static int GetTattooDesign(string tattoos, int area)
        {
            if (area < 0 || area >= TattooDesigns.AreaCount) { return 0; }
            return TattooChoice.Parse(tattoos).Designs[area];
        }

        /// <summary>The ink index (into <see cref="TattooInkNames"/>) one site of `tattoos` uses, 0 for an unknown site.</summary>
        public static int GetTattooInk(string tattoos, int area)
        {
            if (area < 0 || area >= TattooDesigns.AreaCount) { return 0; }
            return TattooChoice.Parse(tattoos).Inks[area];
        }

        /// <summary>`tattoos` with one site set; an out-of-range design or ink means none.</summary>
        public static string SetTattoo(string tattoos, int area, int design, int ink)
        {
            TattooChoice c = TattooChoice.Parse(tattoos);
            if (area >= 0 && area < TattooDesigns.AreaCount)
            {
                // Valid designs are 1..DesignCount, with 0 meaning none. Valid inks are
                // 0..Inks.Length−1. An unknown area returns the input re-encoded.
                c.Designs[area] = design > 0 && design <= TattooDesigns.DesignCount((TattooArea)area) ? design : 0;
                c.Inks[area] = ink >= 0 && ink < TattooDesigns.Inks.Length ? ink : 0;
            }
            return c.Encode() ?? "";
        }

        /// <summary>
        /// Writes the tattoos (the same text <see cref="GetTattooDesign"/> reads back) onto `character`; the
        /// look and the muscle are untouched.
        /// </summary>
        public static void ApplyTattoos(GameObject character, string tattoos)
        {
            if (!character) { return; }
            // Re-encoding normalises the input. A null encoding becomes empty, which removes the
            // key.
            string text = TattooChoice.Parse(tattoos).Encode() ?? "";
            ZNetView nview = character.GetComponent<ZNetView>();
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = character.GetComponent<Player>();
            if (player && (zdo == null || nview.IsOwner()))
            {
                SetOrRemove(player, TattooChoice.Key, text);
                VisEquipment ve = character.GetComponent<VisEquipment>();
                if (ve) { Appearance.Mirror(player, ve); }
            }
            else if (zdo != null && nview.IsOwner())
            {
                zdo.Set(TattooChoice.Key, text);
            }
        }

        /// <summary>The custom hair assets a model offers. Empty for a model BodyReplacer does not replace.</summary>
        public static string[] CustomHairs(int model)
        {
            return BodyReplacer.CustomHairs.For(BodyProfile.ForModel(model)).Select(d => d.Asset).ToArray();
        }

        /// <summary>One display name per <see cref="CustomHairs"/> entry, in the same order.</summary>
        public static string[] CustomHairNames(int model)
        {
            return BodyReplacer.CustomHairs.For(BodyProfile.ForModel(model)).Select(d => Translations.Text(d.Label)).ToArray();
        }

        /// <summary>The custom hair asset `hair` resolves to on `model`: empty for none.</summary>
        public static string ShownCustomHair(int model, string look, string hair)
        {
            return BodyReplacer.CustomHairs.Resolve(BodyProfile.ForModel(model), hair)?.Asset ?? "";
        }

        /// <summary>
        /// Writes the custom hair (empty for none) onto `character` and asks the visual to redraw, the same way
        /// <see cref="ApplyLook"/> writes a look. The look and the muscle are untouched.
        /// </summary>
        public static void ApplyCustomHair(GameObject character, string hair)
        {
            if (!character) { return; }
            string text = hair ?? "";
            ZNetView nview = character.GetComponent<ZNetView>();
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = character.GetComponent<Player>();
            if (player && (zdo == null || nview.IsOwner()))
            {
                SetOrRemove(player, BodyReplacer.CustomHairs.Key, text);
                VisEquipment ve = character.GetComponent<VisEquipment>();
                if (ve) { Appearance.Mirror(player, ve); }
            }
            else if (zdo != null && nview.IsOwner())
            {
                zdo.Set(BodyReplacer.CustomHairs.Key, text);
            }
            else { return; }
            ZalrotroVisual visual = character.GetComponent<ZalrotroVisual>();
            if (visual) { visual.UpdateAppearance(); }
        }

        /// <summary>
        /// Writes whether the iris is hidden onto `character` and asks the visual to redraw, the same way
        /// <see cref="ApplyLook"/> writes a look.
        /// </summary>
        public static void ApplyHideIris(GameObject character, bool hide)
        {
            if (!character) { return; }
            string text = hide ? "1" : "";
            ZNetView nview = character.GetComponent<ZNetView>();
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = character.GetComponent<Player>();
            if (player && (zdo == null || nview.IsOwner()))
            {
                SetOrRemove(player, Appearance.HideIrisKey, text);
                VisEquipment ve = character.GetComponent<VisEquipment>();
                if (ve) { Appearance.Mirror(player, ve); }
            }
            else if (zdo != null && nview.IsOwner())
            {
                zdo.Set(Appearance.HideIrisKey, text);
            }
            else { return; }
            ZalrotroVisual visual = character.GetComponent<ZalrotroVisual>();
            if (visual) { visual.UpdateAppearance(); }
        }

        /// <summary>Whether the profile for `model` offers beards; see <see cref="BodyProfile.Beards"/>.</summary>
        public static bool HasBeards(int model)
        {
            return BodyProfile.ForModel(model)?.Beards ?? false;
        }

        /// <summary>One display name per beard number, with "No Beard" first.</summary>
        public static string[] BeardNames()
        {
            // "No Beard" sits at index 0, so an index equals its beard number.
            return Beards.Names.Select(Translations.Text).Prepend(Translations.Text(Beards.NoBeard)).ToArray();
        }

        /// <summary>
        /// Writes the beard (0 for none) onto `character`; the look, the muscle, the tattoos and the hair are
        /// untouched. A number <see cref="Beards.Parse"/> does not accept is stored as none.
        /// </summary>
        public static void ApplyBeard(GameObject character, int beard)
        {
            if (!character) { return; }
            // The number is checked through Beards.Parse. Zero or a rejected value stores empty
            // text, which removes the key.
            string text = Beards.Parse(beard.ToString(System.Globalization.CultureInfo.InvariantCulture)) > 0
                ? beard.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            ZNetView nview = character.GetComponent<ZNetView>();
            ZDO zdo = nview ? nview.GetZDO() : null;
            Player player = character.GetComponent<Player>();
            if (player && (zdo == null || nview.IsOwner()))
            {
                SetOrRemove(player, Beards.Key, text);
                VisEquipment ve = character.GetComponent<VisEquipment>();
                if (ve) { Appearance.Mirror(player, ve); }
            }
            else if (zdo != null && nview.IsOwner())
            {
                zdo.Set(Beards.Key, text);
            }
        }

        /// <summary>Stores `value` under `key` in the player's custom data, removing the key for an empty value.</summary>
        private static void SetOrRemove(Player player, string key, string value)
        {
            // An absent key and an empty value therefore mean the same thing.
            if (string.IsNullOrEmpty(value)) { player.m_customData.Remove(key); }
            else { player.m_customData[key] = value; }
        }

        /// <summary>The marker <see cref="TreatAsCreature"/> adds.</summary>
        public sealed class Creature : MonoBehaviour { }
    }

}

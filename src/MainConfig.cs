/*
 * Declares the mod's settings and binds them into the BepInEx config file through Jotunn's
 * BindConfigInOrder, some marked as synced and some kept per player. Two of them are hooked so
 * that changing them refreshes the character select screen or the toon lighting. After binding, it
 * reads the file's orphaned entries, which are values the file holds with no bound setting. A
 * value found under an older or numbered section name is moved into the current setting with the
 * same key, but only while that setting still has its default. The old entry is then dropped and
 * the file is saved once.
 */
using BepInEx.Configuration; // needs BepInEx.dll
using Jotunn.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace BodyReplacer
{
    internal class MainConfig
    {

        /// <summary>
        /// Each entry stays null until InitConfigs has bound it, so nothing may read these fields
        /// before that call.
        /// </summary>
        public static ConfigEntry<bool> femaleZalrotro;
        public static ConfigEntry<bool> maleZalrotro;
        public static ConfigEntry<KeyboardShortcut> styleKey;
        public static ConfigEntry<bool> characterSelect;
        public static ConfigEntry<bool> hideHelmets;
        public static ConfigEntry<bool> hideHairWithHelmet;
        public static ConfigEntry<bool> creaturesAsZalrotro;
        public static ConfigEntry<bool> toonShading;
        public static ConfigEntry<bool> bowAimBend;
        public static ConfigEntry<bool> underwear;
        public static ConfigEntry<bool> fitOtherArmor;
        public static ConfigEntry<bool> firstPerson;

        public static void InitConfigs(ConfigFile config)
        {
            // Entries bound with synced: true are the ones whose descriptions say the server
            // decides them for every player; synced: false entries stay local to this player.
            femaleZalrotro = config.BindConfigInOrder("General", "FemaleZalrotro", true,
                "On: female characters are drawn as Zalrotro. Off: the game's own female body. "
              + "Synced from the server (or the hosting game): the same for every player.", synced: true);
            maleZalrotro = config.BindConfigInOrder("General", "MaleZalrotro", true,
                "On: male characters are drawn as Zalrotro's male body (with the Muscle slider). "
              + "Off: the game's own male body. Synced from the server (or the hosting game): "
              + "the same for every player.", synced: true);
            styleKey = config.BindConfigInOrder("General", "StyleKey", new KeyboardShortcut(KeyCode.F8),
                "The key that opens the Zalrotro style screen anywhere (hair, colours, body, skin "
              + "tone, male or female).", synced: false);
            characterSelect = config.BindConfigInOrder("General", "CharacterSelect", true,
                "On: the character select screen lists your characters in a panel, and the most "
              + "recently played ones gather around the menu's fire (hover one to see it emote, "
              + "click it to select it, double-click to play). Off: the game's own screen. "
              + "Only your screen.", synced: false);
            hideHelmets = config.BindConfigInOrder("Look", "HideHelmets", false,
                "Hide helmets, hats and hoods on Zalrotro characters and keep their hair (the "
              + "helmet still counts for armor and effects). Only your screen.", synced: false);
            hideHairWithHelmet = config.BindConfigInOrder("Look", "HideHairWithHelmet", false,
                "While a helmet, hat or hood is shown on an Zalrotro character (HideHelmets = "
              + "false), hide the hair completely instead of letting it show below the helmet.", synced: false);
            creaturesAsZalrotro = config.BindConfigInOrder("Look", "CreaturesAsZalrotro", false,
                "Also draw the creatures that are built on the player model (such as VillagePlebs "
              + "companions) as Zalrotro. Off: they keep their own look. Synced from the server "
              + "(or the hosting game): the same for every player.", synced: true);
            toonShading = config.BindConfigInOrder("Look", "ToonShading", false,
                "Light Zalrotro characters with the game's stepped (toon) lighting, like the "
              + "vanilla character and its armor. Off: their own smooth lighting. Only your "
              + "screen.", synced: false);
            bowAimBend = config.BindConfigInOrder("Look", "BowAimBend", true,
                "Zalrotro characters bend the spine to follow your aim while drawing a bow (as "
              + "BowPlugin and BetterArchery do; with either of those installed they take over). "
              + "Only your screen.", synced: false);
            underwear = config.BindConfigInOrder("Look", "Underwear", true,
                "Zalrotro characters wear underwear where no armor covers them (her bra and pants, "
              + "his briefs), and the Berserker chest keeps its top. Off: none, and the Berserker "
              + "chest is worn without its top. Synced from the server (or the hosting game): "
              + "the same for every player.", synced: true);
            fitOtherArmor = config.BindConfigInOrder("Look", "FitOtherArmor", true,
                "Armor from other mods, made for the game's own body, is fitted to Zalrotro "
              + "characters (the first time a piece is worn this takes a few seconds; the fit is "
              + "then kept on disk). Off: such armor is not drawn on Zalrotro characters. Only "
              + "your screen.", synced: false);
            firstPerson = config.BindConfigInOrder("Look", "FirstPerson", false,
                "For first-person camera mods (such as Azu's): while the camera is inside your "
              + "Zalrotro character's head, the head, hair, beard and helmet are hidden (they "
              + "still cast their shadow), and the game body some of those mods add is hidden "
              + "too. Only your screen.", synced: false);

            // The handlers ignore sender and arguments; each change triggers the static refresh
            // whatever the new value is.
            characterSelect.SettingChanged += (a, b) => CharacterSelect.SettingChanged();
            toonShading.SettingChanged += (a, b) => ZalrotroVisual.ToonChanged();

            // This runs after every setting is bound, because an orphan can only be matched to an
            // entry that already exists in the config.
            CarryOverOldSections(config);
        }

        // Older names of a current section. Settings found in the file under such a name are
        // carried over once: a setting still at its default value takes the old setting's value,
        // and the old entry is dropped from the file.
        private static readonly Dictionary<string, string[]> OldSections = new ();

        private static void CarryOverOldSections(ConfigFile config)
        {
            Dictionary<ConfigDefinition, string> orphans;
            try
            {
                // OrphanedEntries is read through reflection, including non-public members; if the
                // property is not found, the ?. yields null and the return below ends the method.
                orphans = typeof(ConfigFile)
                    .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic)?.GetValue(config) as
                    Dictionary<ConfigDefinition, string>;
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("[BodyReplacer] Could not look for settings under old section names: " + e.Message);
                return;
            }
            if (orphans == null || orphans.Count == 0) return;

            int carried = 0, removed = 0;
            // Each current entry accepts at most one old value; later orphans that match an entry
            // already in this set are still removed, but their values are discarded.
            var taken = new HashSet<ConfigEntryBase>();

            bool save = config.SaveOnConfigSet;
            // Saving on every set is switched off so that each SetSerializedValue does not rewrite
            // the file; the finally block restores the previous flag even if the loop throws.
            config.SaveOnConfigSet = false;
            try
            {
                // Numbered sections are taken from the highest number down, so the newest
                // old value wins.
                foreach (ConfigDefinition old in orphans.Keys.OrderByDescending(
                    d => SectionNumber(d.Section)).ToList())
                {
                    string oldName = SectionName(old.Section);
                    // A match needs the same key, a different raw section name, and either the
                    // same section name once the number prefix is stripped or the current
                    // section's OldSections list naming the old one. For example, old "2 -
                    // Look"/"Underwear" matches current "Look"/"Underwear".
                    ConfigEntryBase entry = ((IDictionary<ConfigDefinition, ConfigEntryBase>)config).Values
                        .FirstOrDefault(e => e.Definition.Key == old.Key
                            && e.Definition.Section != old.Section
                            && (SectionName(e.Definition.Section) == oldName
                                || (OldSections.TryGetValue(SectionName(e.Definition.Section), out var names)
                                    && names.Contains(oldName))));
                    if (entry != null)
                    {
                        // The value is copied only while the current setting still equals its
                        // default, so a value the player has already changed is never overwritten.
                        if (taken.Add(entry) && Equals(entry.BoxedValue, entry.DefaultValue))
                        {
                            // If the old text cannot be parsed as the setting's type, a warning is
                            // logged and the setting keeps its default.
                            try { entry.SetSerializedValue(orphans[old]); carried++; }
                            catch (System.Exception e)
                            {
                                Logger.LogWarning($"[BodyReplacer] Could not carry over {old.Section} / {old.Key}: {e.Message}");
                            }
                        }
                        // The orphan is removed whether or not its value was carried, so the next
                        // save leaves it out of the file.
                        orphans.Remove(old);
                        removed++;
                    }
                }
            }
            finally
            {
                config.SaveOnConfigSet = save;
            }

            if (removed > 0)
            {
                // One save at the end writes the carried values and drops the removed orphans;
                // when nothing matched, the file is left untouched.
                config.Save();
                Logger.LogInfo($"[BodyReplacer] Carried {carried} setting(s) over from old section names in the config file.");
            }
        }

        /// <summary>
        /// Strips a leading "number - " prefix, so "2 - Look" becomes "Look"; a null section
        /// becomes "".
        /// </summary>
        private static string SectionName(string section) =>
            Regex.Replace(section ?? "", @"^\d+\s*-\s*", "");

        private static int SectionNumber(string section)
        {
            // Reads the digits before the dash, so "12 - General" gives 12; a section without that
            // prefix gives -1.
            Match m = Regex.Match(section ?? "", @"^(\d+)\s*-");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }
    }
}

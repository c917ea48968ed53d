/*
 * Keeps float and double config entries rounded to a set number of decimals. RoundAll registers a
 * precision for a whole ConfigFile and Round registers one for a single entry. An entry's own
 * precision takes priority over its file's. Both subscribe to SettingChanged so that later edits
 * are re-rounded. The s_writing flag stops the handler from reacting to writes that Normalize
 * makes itself. Values are saved explicitly only when the file does not already save on set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CyvaNix.ModSettings
{
    internal static class ConfigRounding
    {
        internal const int DefaultDecimals = 2;

        private static readonly Dictionary<ConfigFile, int> s_files = new Dictionary<ConfigFile, int>();
        private static readonly Dictionary<ConfigEntryBase, int> s_entries = new Dictionary<ConfigEntryBase, int>();
        private static bool s_writing;

        internal static void RoundAll(ConfigFile config, int decimals = DefaultDecimals)
        {
            if (config == null)
                return;
            // Removing the handler before adding it keeps repeated calls from subscribing it
            // twice.
            config.SettingChanged -= OnSettingChanged;
            config.SettingChanged += OnSettingChanged;
            // Negative precisions become 0, and a later call replaces the earlier value for the
            // same file.
            s_files[config] = Math.Max(0, decimals);
            bool changed = false;
            foreach (ConfigEntryBase entry in ((IDictionary<ConfigDefinition, ConfigEntryBase>)config).Values)
                changed |= Normalize(entry);
            SaveIfNeeded(config, changed);
        }

        internal static void Round(ConfigEntryBase entry, int decimals)
        {
            if (entry == null)
                return;
            s_entries[entry] = Math.Max(0, decimals);
            if (entry.ConfigFile != null)
            {
                entry.ConfigFile.SettingChanged -= OnSettingChanged;
                entry.ConfigFile.SettingChanged += OnSettingChanged;
            }
            SaveIfNeeded(entry.ConfigFile, Normalize(entry));
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Changes written by Normalize itself are ignored here, which prevents a second pass
            // over them.
            if (!s_writing)
                Normalize(args?.ChangedSetting);
        }

        private static bool Normalize(ConfigEntryBase entry)
        {
            if (entry == null || entry.SettingType != typeof(float) && entry.SettingType != typeof(double))
                return false;
            // The entry's own precision is looked up first, and the file's precision is the
            // fallback. With neither registered, the entry is left alone.
            if (!s_entries.TryGetValue(entry, out int decimals) &&
                (entry.ConfigFile == null || !s_files.TryGetValue(entry.ConfigFile, out decimals)))
                return false;

            double value = Convert.ToDouble(entry.BoxedValue);
            // NaN or infinity falls back to the default value. Otherwise the value is rounded half
            // away from zero: 0.125 at 2 decimals becomes 0.13. Math.Round accepts at most 15
            // digits.
            double rounded = double.IsNaN(value) || double.IsInfinity(value)
                ? Convert.ToDouble(entry.DefaultValue)
                : Math.Round(value, Math.Min(decimals, 15), MidpointRounding.AwayFromZero);
            // Float entries need a boxed float, since Equals between a boxed double and a boxed
            // float is never true.
            object normalized = entry.SettingType == typeof(float) ? (object)(float)rounded : rounded;
            AcceptableValueBase acceptable = entry.Description?.AcceptableValues;
            if (acceptable != null)
                normalized = acceptable.Clamp(normalized);
            if (Equals(normalized, entry.BoxedValue))
                return false;

            s_writing = true;
            try { entry.BoxedValue = normalized; }
            finally { s_writing = false; }
            return true;
        }

        private static void SaveIfNeeded(ConfigFile config, bool changed)
        {
            // A file that saves on every set has already saved during the write.
            if (changed && config != null && !config.SaveOnConfigSet)
                config.Save();
        }
    }
}

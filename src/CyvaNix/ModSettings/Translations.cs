global using Translations = CyvaNix.ModSettings.Translations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CyvaNix.ModSettings
{
    // The texts the mod shows. English ships inside the DLL (resource *.Resources.translations_English, lines
    // "key = text"); the game's selected language is read from translations_<Language>.txt beside the DLL, in the
    // same form. Every key is also given to the game's localization, so texts registered there as $key follow.
    internal static class Translations
    {
        /// <summary>
        /// English text by key, from the embedded resource.
        /// </summary>
        private static readonly Dictionary<string, string> s_english = new Dictionary<string, string>();
        /// <summary>
        /// The reverse lookup, from English text to key. When two keys share one text, only one of
        /// them is kept.
        /// </summary>
        private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string>();
        /// <summary>
        /// Key to text in the selected language. It is empty when no file exists for that language.
        /// </summary>
        private static readonly Dictionary<string, string> s_translated = new Dictionary<string, string>();
        private static string s_folder;
        private static string s_language;
        private static DateTime s_written;
        private static float s_checkAt;

        internal static void Load(BaseUnityPlugin plugin)
        {
            s_english.Clear();
            s_keys.Clear();
            var assembly = plugin.GetType().Assembly;
            // Matched by suffix, so the assembly's root namespace need not be known. With no such
            // resource the English table stays empty and T returns keys unchanged.
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Resources.translations_English"));
            if (name != null)
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
                Read(reader.ReadToEnd(), s_english);
            }
            foreach (var pair in s_english)
                s_keys.TryAdd(pair.Value, pair.Key);
            s_folder = Path.GetDirectoryName(plugin.Info.Location);
            LoadLanguage(Language());
        }

        // Follows the game's language, and a translation file edited while the game runs (checked once a second).
        internal static void Tick()
        {
            // Before Load and after Unload there is no folder, and nothing is followed.
            if (s_folder == null)
                return;
            string language = Language();
            // && binds tighter than ||. A language change reloads at once, but the file's time is
            // compared only once the second has passed.
            if (language != s_language || Time.realtimeSinceStartup >= s_checkAt && Written(language) != s_written)
                LoadLanguage(language);
            if (Time.realtimeSinceStartup >= s_checkAt)
                s_checkAt = Time.realtimeSinceStartup + 1f;
        }

        internal static void Unload()
        {
            s_english.Clear();
            s_keys.Clear();
            s_translated.Clear();
            s_folder = s_language = null;
        }

        // The text of an English phrase in the current language; the phrase itself when it has none.
        internal static string Text(string english)
        {
            return english != null && s_keys.TryGetValue(english, out string key) && s_translated.TryGetValue(key, out string text)
                ? text : english;
        }

        // The text of a key, formatted with args; the key itself when no text has it.
        internal static string T(string key, params object[] args)
        {
            if (key == null || !s_translated.TryGetValue(key, out string text) && !s_english.TryGetValue(key, out text))
                return key;
            // Without args the text is returned as is, braces and all. With args, braces are
            // format items, and an item numbered past the args throws FormatException.
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }

        // The key of an English phrase; the phrase itself when it has no key, so T(KeyOf(x)) is always Text(x).
        internal static string KeyOf(string english)
        {
            return english != null && s_keys.TryGetValue(english, out string key) ? key : english;
        }

        private static string Language()
        {
            return Localization.instance?.GetSelectedLanguage() ?? "English";
        }

        private static string FileOf(string language) => Path.Combine(s_folder, "translations_" + language + ".txt");

        private static DateTime Written(string language)
        {
            string path = FileOf(language);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }

        private static void LoadLanguage(string language)
        {
            // Language() never returns null, so a null here never matches it. Tick therefore
            // reloads every frame until the localization exists and the words can be handed to it.
            s_language = Localization.instance != null ? language : null; // loaded again once the localization exists
            s_written = Written(language);
            s_translated.Clear();
            // MinValue means there is no file, so the table stays empty and T falls back to
            // English.
            if (s_written != DateTime.MinValue)
            {
                try { Read(File.ReadAllText(FileOf(language)), s_translated); }
                catch (IOException e) { Debug.LogWarning("Translations for " + language + " not read: " + e.Message); }
            }
            // Keys found in both tables are added twice with the same T(key), so the translated
            // text wins.
            if (Localization.instance is Localization localization)
                foreach (string key in s_english.Keys.Concat(s_translated.Keys))
                    localization.AddWord(key, T(key));
        }

        private static void Read(string text, Dictionary<string, string> into)
        {
            // Trim drops the \r of CRLF files. Empty lines, lines starting with #, and lines with
            // nothing before the first = are skipped.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || equals <= 0)
                    continue;
                // Only the first = splits, so "a = b=c" gives key "a" and text "b=c". A later line
                // for the same key replaces the earlier one, and a written \n becomes a line
                // break.
                into[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Replace("\\n", "\n");
            }
        }
    }
}

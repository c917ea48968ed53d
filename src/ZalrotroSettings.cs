using BepInEx.Configuration;
using CyvaNix.ModSettings;
using System;
using System.IO;
using UnityEngine;

namespace BodyReplacer
{
    /// <summary>
    /// The mod's settings, read fresh at every point instead of being cached, and a watcher that reloads
    /// the config file when it changes.
    /// </summary>
    internal static class ZalrotroSettings
    {
        /// <summary>The settings file, held since Init so a changed file can be re-read.</summary>
        private static ConfigFile file;
        private static FileSystemWatcher watcher;
        /// <summary>Set by the watcher's callbacks, which may run on a thread of their own; acted on in Tick.</summary>
        private static volatile bool fileChanged;
        private static float reloadAt;

        internal static bool HelmetsHidden => MainConfig.hideHelmets.Value;
        internal static bool FemaleZalrotro => MainConfig.femaleZalrotro.Value;
        internal static bool BearTopShown(bool mine) => Underwear(mine);

        /// <summary>Whether this mod draws male Zalrotro bodies.</summary>
        internal static bool MaleZalrotro => MainConfig.maleZalrotro != null && MainConfig.maleZalrotro.Value;

        /// <summary>
        /// Keeps the config file and starts watching it. A config file that cannot be watched still loads;
        /// it just does not apply changes without a restart.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            file = config;
            WatchFile(config.ConfigFilePath);
        }

        internal static bool Underwear(bool mine) => MainConfig.underwear.Value;

        private static void WatchFile(string path)
        {
            try
            {
                // The filter is the file's own name, so other files in the directory raise
                // nothing.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.FileName
                };
                // Saving in an editor can raise both, and some replace the file rather than write it.
                watcher.Changed += (a, b) => fileChanged = true;
                watcher.Created += (a, b) => fileChanged = true;
                watcher.Renamed += (a, b) => fileChanged = true;
                // No event is raised until this is set, after all handlers are attached.
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                BodyReplacerMod.Log.LogWarning("Config file not watched; edits apply after a restart. " + e.Message);
            }
        }

        /// <summary>
        /// Handles the style key, then re-reads the file half a second after the last change; a read that
        /// fails on I/O is retried half a second later.
        /// </summary>
        internal static void Tick()
        {
            StyleKeyTick();
            // Before Init there is nothing to reload, but the style key already works.
            if (file == null) { return; }
            if (fileChanged)
            {
                // This is cleared before the delay is set. A change flagged while this runs is
                // then picked up on the next Tick and not lost.
                fileChanged = false;
                // Every change pushes the reload half a second further out, so a burst of writes
                // gives one reload once they stop. For example, changes at 10.0 and 10.3 reload at
                // 10.8.
                reloadAt = Time.realtimeSinceStartup + 0.5f;
            }
            if (reloadAt <= 0 || Time.realtimeSinceStartup < reloadAt) { return; }
            // Zero means no reload is pending. It is cleared before the read, so only an
            // IOException brings the retry back.
            reloadAt = 0;
            try { file.Reload(); }
            catch (IOException) { reloadAt = Time.realtimeSinceStartup + 0.5f; }
        }

        /// <summary>Stops watching the file.</summary>
        internal static void Dispose()
        {
            watcher?.Dispose();
            watcher = null;
        }

        /// <summary>
        /// A character with no network view or no ZDO counts as the local player's own.
        /// </summary>
        internal static bool IsMine(ZNetView nview) =>
            nview == null || nview.GetZDO() == null || nview.IsOwner();

        /// <summary>
        /// Opens the style picker on the key's press, or closes it when it is up. Ignored without a local
        /// player and while something has the keyboard. The name the picker returns is announced.
        /// </summary>
        private static void StyleKeyTick()
        {
            if (MainConfig.styleKey == null || !MainConfig.styleKey.Value.IsDown())
            { return; }
            if (!Player.m_localPlayer) { return; }
            if (IsTyping()) { return; }
            // The same key closes an open picker instead of opening a second one.
            if (StyleFork.Visible) { StyleFork.current.Close(false); return; }
            string modelName = StyleFork.Open();
            // Nothing is announced for an empty name.
            if (modelName.Length > 0)
            { Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, modelName); }
        }

        private static bool IsTyping()
        {
            if (SettingsPanel.IsOpen || Console.IsVisible() || TextInput.IsVisible()
                || Menu.IsVisible() || (Chat.instance && Chat.instance.HasFocus()))
            { return true; }
            // What remains is a focused input field anywhere in the UI.
            GameObject sel = UnityEngine.EventSystems.EventSystem.current
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (!sel) { return false; }
            var tmp = sel.GetComponent<TMPro.TMP_InputField>();
            if (tmp && tmp.isFocused) { return true; }
            var legacy = sel.GetComponent<UnityEngine.UI.InputField>();
            return legacy && legacy.isFocused;
        }
    }
}

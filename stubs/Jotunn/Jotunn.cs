// Replacement for Jotunn (the Valheim modding library): the small part BodyReplacer calls, written from its callers.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}

namespace Jotunn.Configs
{
    // Carried as the entry's ConfigDescription tag. Order: the first bound entry of a file has the highest
    // (0, then -1, -2 …; ConfigurationManager shows higher first). IsAdminOnly: synced from the server.
    public class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        private static readonly Dictionary<ConfigFile, int> Orders = new Dictionary<ConfigFile, int>();
        private static readonly HashSet<ConfigEntryBase> Synced = new HashSet<ConfigEntryBase>();

        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true)
        {
            Orders.TryGetValue(config, out int order);
            Orders[config] = order - 1;
            var attributes = new ConfigurationManagerAttributes { Order = order, IsAdminOnly = synced };
            var entry = config.Bind(section, key, defaultValue, new ConfigDescription(description, null, attributes));
            if (synced) Synced.Add(entry);
            else Synced.Remove(entry);
            return entry;
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    // Registers into the game's console (Console.Commands, the game stand-in's registry).
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public void AddConsoleCommand(ConsoleCommand cmd) => global::Console.Commands[cmd.Name] = args => cmd.Run(args);
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        // Set by the host for a dedicated server run.
        public static bool Headless { get; set; }
        /// <summary>
        /// Jotunn answers this from the graphics device, true when its type is Null; here it only
        /// returns the Headless flag.
        /// </summary>
        public static bool IsHeadless() => Headless;

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(1f, 0.888f, 0.686f, 1f);

        private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        // The game's sprites are not here: a blank sprite under the asked name.
        public Sprite GetSprite(string spriteName)
        {
            // Jotunn looks the name up among the game's loaded sprites and gives null when none
            // matches; here an unknown name gets a new sprite, kept for later calls.
            if (sprites.TryGetValue(spriteName, out var sprite) && sprite) return sprite;
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = spriteName };
            sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = spriteName;
            return sprites[spriteName] = sprite;
        }
    }

    public class PrefabManager
    {
        public static class Cache
        {
            // Loaded objects of that type, by name.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                // This searches anew on each call and finds only what FindObjectsByType returns.
                // Jotunn builds its cache from Resources.FindObjectsOfTypeAll, which also holds
                // inactive objects and assets such as sprites.
                foreach (var found in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                    if (found && found.name == name) return found;
                return null;
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Major }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

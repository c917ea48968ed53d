/*
 * Entry point of the plugin. It sets up configuration, translations and settings, and then, on
 * clients with a renderer, loads one asset bundle that holds a female character and an optional
 * male character. From their binding metadata it builds the body profiles, then applies the
 * assembly's Harmony patches. If any step up to building the female profile throws, VisualPrefab
 * is cleared and no patch is applied, so the game keeps its own bodies. Update forwards per-frame
 * ticks to settings and translations. OnDestroy reverses the setup: it unpatches first, restores
 * every live visual and its armor, then unloads the bundle and the cached assets.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using CyvaNix.ModSettings;
using System;
using System.IO;
using UnityEngine;

namespace BodyReplacer
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Major)]
    internal class BodyReplacerMod : BaseUnityPlugin
    {
        internal const string PluginName = "BodyReplacer";
        internal const string PluginVersion = "1.0.0";
        internal const string PluginAuthor = "CyvaNix";
        internal const string PluginGUID = "CyvaNix.BodyReplacer";
        internal const string PluginLink = "https://community.example/invite";
        internal static BodyReplacerMod Instance;
        internal static readonly bool PublicEdition = true;
        internal static readonly bool Uncensored = true;
        internal static RigData Rig = null;
        internal static string BodyVariant = "female";
        internal static BodyProfile FemaleProfile;
        internal static BodyProfile MaleProfile;
        /// <summary>
        /// Follows the female toggle in the settings; MirrorEquipmentPatch copies appearance only
        /// while this is true.
        /// </summary>
        internal static bool Replacing => ZalrotroSettings.FemaleZalrotro;
        /// <summary>
        /// True only when the male assets loaded and the male toggle is on, so the setting alone
        /// cannot bring back a body that failed to load.
        /// </summary>
        public static bool MaleBodyShown => MaleProfile != null && ZalrotroSettings.MaleZalrotro;

        /// <summary>
        /// Acts as the global on-switch: VisualUpdatePatch does nothing while this is null, and
        /// Awake nulls it on any load failure.
        /// </summary>
        internal static GameObject VisualPrefab;

        internal static BepInEx.Logging.ManualLogSource Log = null;

        private Harmony harmony;
        private AssetBundle bundle;

        internal const string BundleName = "zalrotro_bundle";

        internal static AssetBundle CharacterBundle { get; private set; }

        /// <summary>
        /// Resolves files in an Assets folder beside the plugin's DLL. For example, a plugin at
        /// plugins/BodyReplacer/BodyReplacer.dll yields
        /// plugins/BodyReplacer/Assets/zalrotro_bundle. Valid only after Awake has set Instance.
        /// </summary>
        internal static string BundlePath(string name) =>
            Path.Combine(Path.GetDirectoryName(Instance.Info.Location), "Assets", name);

        internal static Texture2D LoadTexture(string name)
        {
            // Returns null on headless servers and whenever the bundle could not be opened, so
            // callers must cope with a missing texture.
            if (!CharacterBundle)
                return null;
            return CharacterBundle.LoadAsset<Texture2D>(name);
        }

        private void Awake()
        {
            Instance = this;
            Log = base.Logger;
            MainConfig.InitConfigs(base.Config);
            Translations.Load(this);
            ZalrotroSettings.Init(base.Config);
            // Settings are set up before the headless check, so dedicated servers still load and
            // round the config.
            ModSettings.Init(this);

            // Headless/dedicated servers have no renderer or asset bundles.
            if (GUIManager.IsHeadless())
                return;

            try
            {
                var bundlePath = BundlePath(BundleName);
                if (!File.Exists(bundlePath))
                    throw new FileNotFoundException("Missing character bundle", bundlePath);
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (!bundle) throw new InvalidOperationException("Bundle load failed");
                CharacterBundle = bundle;

                VisualPrefab = bundle.LoadAsset<GameObject>("zalrotro_female");
                var bindingsAsset = bundle.LoadAsset<TextAsset>("zalrotro_female_bindings");
                if (!VisualPrefab || !bindingsAsset) throw new InvalidOperationException("Incomplete asset bundle");

                Rig = RigData.Read(bindingsAsset.bytes);
                // The metadata must be version 2 with at least 35 bindings; anything else aborts
                // the whole load through the catch below.
                if (Rig.version != 2 || Rig.bindings.Length < 35) throw new InvalidOperationException("Unsupported rig metadata");
                FemaleProfile = BodyProfile.Female(VisualPrefab, Rig, BodyVariant);

                // The male inquisitor body is a second, independent character in the same bundle; a
                // problem with it must never cost the player their working female body.
                LoadMale(bundle);

                // Patching happens only after the female body has fully loaded, so a failed load
                // leaves the game unpatched.
                harmony = Harmony.CreateAndPatchAll(typeof(BodyReplacerMod).Assembly, PluginGUID);
                if (BeardTest.Enabled)
                    CommandManager.Instance.AddConsoleCommand(new BeardTestCommand());
                if (HairTest.Enabled)
                    CommandManager.Instance.AddConsoleCommand(new HairTestCommand());
                Log.LogDebug(string.Format(
                    "{0} loaded: {1} core bindings; Zalrotro visual ready",
                    PluginName, Rig.bindings.Length) +
                    (MaleProfile != null
                        ? string.Format("; male body with {0}.", MaleProfile.Rig.bindings.Length)
                        : "; no male body in this bundle."));
            }
            catch (Exception exception)
            {
                Log.LogError("BodyReplacer initialization failed; native visuals retained. " + exception);
                // Clearing the prefab also disables replacement when the failure happened after
                // patching, because VisualUpdatePatch checks the prefab first.
                VisualPrefab = null;
            }
        }

        private void LoadMale(AssetBundle bundle)
        {
            try
            {
                // Missing male assets are not an error: the method returns with MaleProfile still
                // null. Malformed male metadata is logged and also leaves it null, while the
                // female body stays in use.
                var prefab = bundle.LoadAsset<GameObject>("zalrotro_male");
                var bindingsAsset = bundle.LoadAsset<TextAsset>("zalrotro_male_bindings");
                if (!prefab || !bindingsAsset)
                    return;
                var rig = RigData.Read(bindingsAsset.bytes);
                if (rig.version != 2 || rig.bindings.Length < 35)
                    throw new InvalidOperationException("Unsupported male rig metadata");
                MaleProfile = BodyProfile.Male(prefab, rig);
            }
            catch (Exception exception)
            {
                Log.LogError("Male body ignored; male characters keep the game's own. " + exception);
                MaleProfile = null;
            }
        }

        private void Update()
        {
            ZalrotroSettings.Tick();
            Translations.Tick();
        }

        private void OnDestroy()
        {
            // Unpatching comes first so that no patch re-attaches visuals while they are torn
            // down. The null-conditional covers the early return in Awake, which happens before
            // patching.
            harmony?.UnpatchSelf();
            Translations.Unload();
            ZalrotroSettings.Dispose();
            ZalrotroVisual.DisposeScalps();
            foreach (var follower in UnityEngine.Object.FindObjectsByType<ZalrotroVisual>(FindObjectsSortMode.None))
            {
                follower.Restore();
                // Armor is unloaded only on objects that carry both the armor component and the
                // equipment it was synced with.
                if (follower.TryGetComponent(out ZalrotroArmor armor) && follower.TryGetComponent(out VisEquipment equipment))
                    armor.Unload(equipment, follower);
            }
            // Unload(false) releases the bundle but keeps assets already loaded from it alive; the
            // tattoo, beard, hair and armor caches are released afterwards.
            if (bundle) bundle.Unload(false);
            ZalrotroTattoos.UnloadAll();
            Beards.UnloadAll();
            CustomHairs.UnloadAll();
            ArmorAssets.Unload();
        }
    }
}

/*
 * A fitting tool that spawns a copy of the player prefab in front of the local player, takes it
 * off the game's character lists, and lets keys cycle its hairstyles and move, scale and tilt the
 * current style's fit. Fits are written to a text file, which LoadFits reads back to override the
 * built-in ones. The console command calls Toggle, which creates the tool, removes it, or switches
 * its body. While active it turns on and slows the free-fly camera, and OnDestroy undoes whatever
 * it changed. Update destroys the tool when the dummy is gone.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Jotunn.Entities;

namespace BodyReplacer
{
    // An Zalrotro dummy for fitting the new hairstyles to the new head.
    internal sealed class HairTest : MonoBehaviour
    {
        internal static readonly bool Enabled = false;
        internal static string FilePath => Path.Combine(Paths.ConfigPath, "BodyReplacer", "hairfits.txt");

        // The fits saved last time replace the built-in ones.
        internal static void LoadFits(List<CustomHairs.Def> defs)
        {
            if (!File.Exists(FilePath)) return;
            try
            {
                // Each line holds target, asset, scale, x, y, z and pitch separated by spaces; a
                // line such as "target asset 1.1 0 0.02 0 5" sets scale 1.1, origin (0, 0.02, 0)
                // and pitch 5. Fields after the seventh are ignored.
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines that are short or hold an unparsable number are skipped without a
                    // message.
                    if (parts.Length < 7
                        || !Parse(parts[2], out float scale)
                        || !Parse(parts[3], out float x)
                        || !Parse(parts[4], out float y)
                        || !Parse(parts[5], out float z)
                        || !Parse(parts[6], out float pitch))
                        continue;
                    // The target must match exactly, while the asset name ignores case; lines with
                    // no matching definition are ignored.
                    CustomHairs.Def def = defs.Find(d => d.Target == parts[0] && string.Equals(d.Asset, parts[1], StringComparison.OrdinalIgnoreCase));
                    if (def == null) continue;
                    def.Origin = new Vector3(x, y, z);
                    def.Scale = scale;
                    def.Pitch = pitch;
                }
            }
            catch (Exception e)
            {
                BodyReplacerMod.Log.LogWarning($"Hair fits not read from {FilePath}: {e.Message}");
            }
        }

        /// <summary>
        /// The invariant culture makes the decimal point parse the same whatever the system's
        /// locale.
        /// </summary>
        private static bool Parse(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// The one live tool, so a second Toggle removes or switches it.
        /// </summary>
        private static HairTest instance;
        private Player dummy;
        /// <summary>
        /// 1 is the female body and 0 the male, as in the messages.
        /// </summary>
        private int model = 1;
        private int hair;
        private bool unsaved;
        private bool flying;
        private const float SlowFly = 1f;
        /// <summary>
        /// Negative until Begin saves the camera's speed, so OnDestroy only writes back a saved
        /// value.
        /// </summary>
        private float flySpeed = -1f;
        /// <summary>
        /// Reads and writes the camera's private free-fly speed field by reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> FlySpeed = AccessTools.FieldRefAccess<GameCamera, float>("m_freeFlySpeed");
        private GUIStyle style;

        // Per-second rates for the origin, the size and the tilt.
        private const float MoveRate = 0.02f;
        private const float ScaleRate = 0.1f;
        private const float PitchRate = 10f;

        internal static void Toggle(int model = -1)
        {
            // With a live tool, a body argument switches bodies, while no argument removes the
            // tool.
            if (instance && model >= 0) { instance.SwitchBody(model); return; }
            if (instance) { Destroy(instance.gameObject); instance = null; Say("Hair test: dummy removed."); return; }
            Player player = Player.m_localPlayer;
            if (!player || !Game.instance) { Say("Hair test: join a world first."); return; }
            instance = new GameObject("zalrotro_hair_test").AddComponent<HairTest>();
            instance.Begin(player, model);
        }

        private void SwitchBody(int body)
        {
            if (body != model && Player.m_localPlayer) { model = body; Spawn(Player.m_localPlayer); }
            Say("Hair test: " + (model == 1 ? "female" : "male") + " body.");
        }

        private void Begin(Player player, int body)
        {
            if (body >= 0) model = body;
            else if (CustomHairs.For(BodyProfile.ForModel(model)).Count == 0) model = 1 - model;
            // The dummy is still spawned when the chosen body is switched off.
            if (BodyProfile.ForModel(model) == null)
                Say("Hair test: the " + (model == 1 ? "female" : "male") + " Zalrotro body is off in the settings; the dummy has the game's body.");
            Spawn(player);
            if (GameCamera.instance)
            {
                if (!GameCamera.InFreeFly())
                {
                    GameCamera.instance.ToggleFreeFly();
                    // Recorded so OnDestroy only turns off free-fly when this tool turned it on.
                    flying = true;
                }
                // Slow free-fly down while the tool is up, and put the player's own speed back when it goes.
                flySpeed = FlySpeed(GameCamera.instance);
                FlySpeed(GameCamera.instance) = SlowFly;
            }
            Say("Hair test: dummy added. Keys are shown at the top left; zalrotro_hairtest again removes it.");
        }

        private void Spawn(Player player)
        {
            if (dummy) Destroy(dummy.gameObject);
            Transform origin = player.transform;
            // Two units ahead of the player, facing back toward them.
            Vector3 position = origin.position + origin.forward * 2f;
            Quaternion rotation = Quaternion.LookRotation(-origin.forward, Vector3.up);
            // The flag is cleared in finally so a failed Instantiate cannot leave it set for later
            // spawns.
            ZNetView.m_forceDisableInit = true;
            GameObject shell;
            try
            {
                shell = UnityEngine.Object.Instantiate(Game.instance.m_playerPrefab, position, rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            shell.name = "zalrotro_hair_dummy";
            // Without a Rigidbody the dummy takes no physics.
            Destroy(shell.GetComponent<Rigidbody>());
            foreach (Animator animator in shell.GetComponentsInChildren<Animator>())
                animator.updateMode = AnimatorUpdateMode.Normal;
            dummy = shell.GetComponent<Player>();
            // Off the game's own lists; it still draws, animates, carries clothing and hair.
            Traverse.Create(typeof(Player)).Field("s_players").GetValue<List<Player>>()?.Remove(dummy);
            Traverse.Create(typeof(Character)).Field("s_characters").GetValue<List<Character>>()?.Remove(dummy);
            dummy.SetPlayerModel(model);
            // A fresh default appearance, with the style list restarting at the first entry.
            Appearance.Set(dummy, new Appearance());
            hair = 0;
            ShowHair();
        }

        // The styles for the dummy's body.
        private List<CustomHairs.Def> Hairs => CustomHairs.For(BodyProfile.ForModel(model));

        private CustomHairs.Def Current
        {
            get
            {
                List<CustomHairs.Def> styles = Hairs;
                // The index wraps both ways: with hair at -1 and 4 styles, ((-1 % 4) + 4) % 4 = 3,
                // the last style.
                return styles.Count == 0 ? null : styles[((hair % styles.Count) + styles.Count) % styles.Count];
            }
        }

        private void ShowHair()
        {
            if (dummy)
            {
                // With no styles for the body, the hair key is set to null.
                Appearance.SetExtra(dummy, CustomHairs.Key, Current?.Asset);
                dummy.GetComponent<ZalrotroVisual>()?.UpdateAppearance();
            }
        }

        private void Update()
        {
            if (!dummy) { Destroy(gameObject); return; }
            // Keys typed into the console, chat or a menu are not taken as commands.
            if (Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || Menu.IsVisible()) return;

            if (ZInput.GetKeyDown(KeyCode.LeftBracket, true)) { hair--; ShowHair(); }
            if (ZInput.GetKeyDown(KeyCode.RightBracket, true)) { hair++; ShowHair(); }
            if (ZInput.GetKeyDown(KeyCode.Home, true)) SwitchBody(1 - model);
            CustomHairs.Def current = Current;
            // Fitting keys need a style; without one only the style and body keys work.
            if (current == null) return;

            if (ZInput.GetKeyDown(KeyCode.End, true)) { CustomHairs.ResetFit(current); unsaved = true; }
            if (ZInput.GetKeyDown(KeyCode.F10, true)) Save();

            // Shift makes it five times faster and Ctrl five times finer, scaled by unscaled frame
            // time so it works with time scale 0; at 60 frames a second a plain step is 1/60.
            float step = (ZInput.GetKey(KeyCode.LeftShift, true) ? 5f : ZInput.GetKey(KeyCode.LeftControl, true) ? 0.2f : 1f) * Time.unscaledDeltaTime;
            Vector3 move = new Vector3(
                Axis(KeyCode.RightArrow, KeyCode.LeftArrow),
                Axis(KeyCode.UpArrow, KeyCode.DownArrow),
                Axis(KeyCode.PageUp, KeyCode.PageDown));
            float grow = Axis(KeyCode.Equals, KeyCode.Minus) + Axis(KeyCode.KeypadPlus, KeyCode.KeypadMinus);
            float tilt = Axis(KeyCode.Insert, KeyCode.Delete);
            if (move != Vector3.zero || grow != 0f || tilt != 0f)
            {
                // Holding the Right arrow for one second without a modifier moves the origin 0.02
                // along x.
                current.Origin += move * (MoveRate * step);
                // Scale stays within 0.5 to 2, and pitch within -45 to 45.
                current.Scale = Mathf.Clamp(current.Scale + grow * ScaleRate * step, 0.5f, 2f);
                current.Pitch = Mathf.Clamp(current.Pitch + tilt * PitchRate * step, -45f, 45f);
                unsaved = true;
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole file is replaced by CustomHairs.FitLines, after its folder is created
                // if needed.
                File.WriteAllText(FilePath, CustomHairs.FitLines());
                unsaved = false;
                Say("Hair test: fits saved to " + FilePath);
            }
            catch (Exception e)
            {
                Say("Hair test: fits not saved: " + e.Message);
            }
        }

        /// <summary>
        /// 1 for the first key, -1 for the second, 0 when neither or both are held.
        /// </summary>
        private static float Axis(KeyCode up, KeyCode down) =>
            (ZInput.GetKey(up, true) ? 1f : 0f) - (ZInput.GetKey(down, true) ? 1f : 0f);

        private void OnGUI()
        {
            // Built lazily here because GUI.skin can only be read during OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 15,
                    wordWrap = true,
                };
                style.normal.textColor = Color.white;
            }
            CustomHairs.Def current = Current;
            List<CustomHairs.Def> styles = Hairs;
            string help = current == null
                ? "Body: " + (model == 1 ? "Female" : "Male") + "   (no hairstyles for this body)"
                : string.Format(CultureInfo.InvariantCulture,
                    "Body: {0}   Hair: {1} ({2}, {3} of {4})\nScale {5:0.000}   Origin {6:0.000}  {7:0.000}  {8:0.000}   Pitch {9:0.0}   {10}",
                    model == 1 ? "Female" : "Male", Translations.Text(current.Label), current.Asset, styles.IndexOf(current) + 1, styles.Count,
                    current.Scale, current.Origin.x, current.Origin.y, current.Origin.z, current.Pitch,
                    current.Moved ? "(moved)" : "(built-in)");
            GUI.Box(new Rect(12f, 12f, 700f, 175f),
                "Hair test" + (unsaved ? "   * unsaved" : "") + "\n" + help +
                "\n\n[ ] hairstyle   Home: male / female body   Arrows: left/right, up/down   PgUp PgDn: forward/back" +
                "\n+ -: scale   Insert Delete: tilt   Shift: faster   Ctrl: finer   End: back to the built-in fit   F10: save" +
                "\nFree-fly camera: WASD and the mouse, wheel for speed (F11 turns it off)",
                style);
        }

        private void OnDestroy()
        {
            // The dummy goes with the tool.
            if (dummy) Destroy(dummy.gameObject);
            dummy = null;
            // Free-fly is left on if the player had it on before the tool started.
            if (flying && GameCamera.instance && GameCamera.InFreeFly()) GameCamera.instance.ToggleFreeFly();
            if (flySpeed > 0f && GameCamera.instance) FlySpeed(GameCamera.instance) = flySpeed;
            // Only clears the static reference while it still points at this tool.
            if (instance == this) instance = null;
        }

        private static void Say(string text)
        {
            // Messages go to the console when one exists and always to the log.
            Console.instance?.Print(text);
            BodyReplacerMod.Log.LogInfo(text);
        }
    }

    // zalrotro_hairtest [female | male]: add, remove, or switch bodies on the fitting dummy.
    internal sealed class HairTestCommand : ConsoleCommand
    {
        public override string Name => "zalrotro_hairtest";
        public override string Help => "[female | male] add (or remove) an Zalrotro dummy for fitting the new hairstyles to the head; with a body, starts with (or switches to) that one";

        public override List<string> CommandOptionList() => new List<string> { "female", "male" };

        /// <summary>
        /// Accepts female, f, male or m in any case; no argument passes -1, which lets Toggle
        /// choose, and any other word only prints the usage.
        /// </summary>
        public override void Run(string[] args)
        {
            int body = -1;
            if (args.Length > 0)
            {
                string word = args[0].ToLowerInvariant();
                if (word == "female" || word == "f") body = 1;
                else if (word == "male" || word == "m") body = 0;
                else { Console.instance?.Print("Usage: zalrotro_hairtest [female | male]"); return; }
            }
            HairTest.Toggle(body);
        }
    }
}

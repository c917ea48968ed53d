/*
 * A console command toggles a BeardTest, which spawns a non-networked copy of the player prefab
 * facing the local player, makes it the male Zalrotro model with a default appearance and one
 * beard, and lets keys change beard and move or scale that beard's fit through Beards. While it
 * exists the camera flies free at a slow speed; OnDestroy removes the dummy and puts the camera's
 * mode and speed back. F10 writes all fits as text into a file in BepInEx's config folder. The
 * static instance keeps it to one at a time.
 */
using System;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace BodyReplacer
{
    // Console command that adds or removes a male Zalrotro dummy for fitting the beards to his face.
    internal sealed class BeardTestCommand : Jotunn.Entities.ConsoleCommand
    {
        /// <summary>
        /// Typed in the game's console; each run adds the dummy or removes it.
        /// </summary>
        public override string Name => "zalrotro_beardtest";
        public override string Help => "add (or remove) a male Zalrotro dummy for fitting the beards to his face";

        public override void Run(string[] args)
        {
            BeardTest.Toggle();
        }
    }

    // A dummy wearing one beard at a time, whose fit can be moved, scaled and saved. The camera flies
    // free so that the beard can be looked at from any side; Insert copies the fit on view to every beard.
    internal sealed class BeardTest : MonoBehaviour
    {
        internal static readonly bool Enabled = false;
        internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "BodyReplacer", "beardfits.txt");

        /// <summary>
        /// Direct access to the camera's free-fly speed field, saved in Spawn and put back in
        /// OnDestroy.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> FlySpeed =
            AccessTools.FieldRefAccess<GameCamera, float>("m_freeFlySpeed");
        private static BeardTest instance;

        private Player dummy;
        /// <summary>
        /// Beards are numbered from 1; the name is read at Names[beard - 1].
        /// </summary>
        private int beard = 1;
        private bool unsaved;
        /// <summary>
        /// Set only when this object turned free fly on, so OnDestroy turns it off only then.
        /// </summary>
        private bool flying;
        /// <summary>
        /// -1 means no speed was saved.
        /// </summary>
        private float flySpeed = -1;

        private const float SlowFly = 1f;

        private GUIStyle style;
        private const float MoveRate = 0.02f;
        private const float ScaleRate = 0.1f;

        internal static void Toggle()
        {
            if (instance)
            {
                UnityEngine.Object.Destroy(instance.gameObject);
                instance = null;
                Say("Beard test: dummy removed.");
                return;
            }

            Player me = Player.m_localPlayer;
            if (!me || !Game.instance)
            {
                Say("Beard test: join a world first.");
                return;
            }
            // A null profile for model 0 stops the spawn.
            if (BodyProfile.ForModel(0) == null)
            {
                Say("Beard test: the male Zalrotro body is off in the settings.");
                return;
            }
            instance = new GameObject("zalrotro_beard_test").AddComponent<BeardTest>();
            instance.Spawn(me);
        }

        private void Spawn(Player player)
        {
            Transform t = player.transform;
            Vector3 position = t.position + t.forward * 2f;
            Quaternion rotation = Quaternion.LookRotation(-t.forward, Vector3.up);

            GameObject prefab = Game.instance.m_playerPrefab;

            // Set only for the Instantiate call and reset in finally even if that throws, so later
            // spawns are unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject d;
            try
            {
                d = UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            d.name = "zalrotro_beard_dummy";
            // With no Rigidbody, physics does not move the dummy.
            UnityEngine.Object.Destroy(d.GetComponent<Rigidbody>());
            foreach (Animator a in d.GetComponentsInChildren<Animator>())
            {
                a.updateMode = AnimatorUpdateMode.Normal;
            }

            dummy = d.GetComponent<Player>();

            // Taken out of the game's lists of players and characters.
            Traverse.Create(typeof(Player)).Field("s_players").GetValue<System.Collections.Generic.List<Player>>()?.Remove(dummy);
            Traverse.Create(typeof(Character)).Field("s_characters").GetValue<System.Collections.Generic.List<Character>>()?.Remove(dummy);

            dummy.SetPlayerModel(0);
            Appearance.Set(dummy, new Appearance());
            Beards.Set(dummy, beard);

            // Loose from the player, looking at him.
            if (GameCamera.instance && !GameCamera.InFreeFly())
            {
                GameCamera.instance.ToggleFreeFly();
                flying = true;
            }
            if (GameCamera.instance)
            {
                flySpeed = FlySpeed(GameCamera.instance);
                FlySpeed(GameCamera.instance) = SlowFly;
            }

            Say("Beard test: dummy added. Keys are shown at the top left; zalrotro_beardtest again removes it.");
        }

        private void Update()
        {
            // If the dummy was destroyed elsewhere, this object destroys itself, and OnDestroy
            // puts the camera back.
            if (!dummy)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Keys typed into the console or chat, or pressed while the menu is open, are ignored.
            if (Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus() || Menu.IsVisible()))
            {
                return;
            }

            int count = Beards.Names.Length;
            if (ZInput.GetKeyDown(KeyCode.LeftBracket))
            {
                // Steps back with wrapping: with 5 beards, 1 goes to (1 - 2 + 5) % 5 + 1 = 5; the
                // next block sends 5 to 5 % 5 + 1 = 1.
                beard = (beard - 2 + count) % count + 1;
                Beards.Set(dummy, beard);
            }
            if (ZInput.GetKeyDown(KeyCode.RightBracket))
            {
                beard = beard % count + 1;
                Beards.Set(dummy, beard);
            }

            if (ZInput.GetKeyDown(KeyCode.End))
            {
                Beards.ResetFit(beard);
                unsaved = true;
            }
            // Copies the fit on view to every beard only when that beard has a fit.
            if (ZInput.GetKeyDown(KeyCode.Insert) && Beards.FitOf(beard, out Vector3 origin, out float scale))
            {
                for (int i = 1; i <= count; i++)
                {
                    Beards.SetFit(i, origin, scale);
                }
                unsaved = true;
            }
            if (ZInput.GetKeyDown(KeyCode.F10))
            {
                Save();
            }

            // Arrows move it along the face; Page Up and Down move it forward and back; + and - scale
            // it whole. Shift takes big steps, Ctrl small ones.
            float step = (ZInput.GetKey(KeyCode.LeftShift) ? 5f : ZInput.GetKey(KeyCode.LeftControl) ? 0.2f : 1f)
                         * Time.unscaledDeltaTime;

            Vector3 move = new Vector3(
                Axis(KeyCode.RightArrow, KeyCode.LeftArrow),
                Axis(KeyCode.UpArrow, KeyCode.DownArrow),
                Axis(KeyCode.PageUp, KeyCode.PageDown));
            float grow = Axis(KeyCode.Equals, KeyCode.Minus)
                         + Axis(KeyCode.KeypadPlus, KeyCode.KeypadMinus);

            if (move != Vector3.zero || grow != 0f)
            {
                if (Beards.FitOf(beard, out Vector3 fitOrigin, out float fitScale))
                {
                    // Scale grows 0.1 per second and is held between 0.5 and 2.
                    Beards.SetFit(beard, fitOrigin + move * (MoveRate * step),
                        Mathf.Clamp(fitScale + grow * ScaleRate * step, 0.5f, 2f));
                    unsaved = true;
                }
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The directory is created first because WriteAllText does not create it.
                File.WriteAllText(FilePath, Beards.FitLines());
                unsaved = false;
                Say("Beard test: fits saved to " + FilePath);
            }
            catch (Exception e)
            {
                Say("Beard test: fits not saved: " + e.Message);
            }
        }

        private static float Axis(KeyCode up, KeyCode down)
        {
            // Gives 1, -1, or 0 when both keys or neither are held.
            return (ZInput.GetKey(up) ? 1f : 0f) - (ZInput.GetKey(down) ? 1f : 0f);
        }

        private void OnGUI()
        {
            // Built here because GUI.skin can only be read inside OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 15,
                    wordWrap = true
                };
                style.normal.textColor = Color.white;
            }

            // Every beard shows its number, name, scale, origin, and whether it has been moved
            // from its built-in fit.
            Beards.FitOf(beard, out Vector3 origin, out float scale);
            string text = string.Format(CultureInfo.InvariantCulture,
                "Beard test{0}\n" +
                "Beard: {1} ({2}, {3} of {4})\n" +
                "Scale {5:0.000}   Origin {6:0.000}  {7:0.000}  {8:0.000}   {9}\n\n" +
                "[ ] beard   Arrows: left/right, up/down   PgUp PgDn: forward/back   + -: scale\n" +
                "Shift: faster   Ctrl: finer   Insert: this fit on every beard   End: back to the built-in fit   F10: save\n" +
                "Free-fly camera: WASD and the mouse, wheel for speed (F11 turns it off)",
                unsaved ? "   * unsaved" : "",
                Translations.Text(Beards.Names[beard - 1]), Beards.NameOf(beard), beard, Beards.Names.Length,
                scale, origin.x, origin.y, origin.z, Beards.Moved(beard) ? "(moved)" : "(built-in)");
            GUI.Box(new Rect(12, 12, 680, 170), text, style);
        }

        private void OnDestroy()
        {
            // Removes the dummy whether this was toggled off or destroyed some other way.
            if (dummy)
            {
                UnityEngine.Object.Destroy(dummy.gameObject);
            }
            dummy = null;

            if (flying && GameCamera.instance && GameCamera.InFreeFly())
            {
                GameCamera.instance.ToggleFreeFly();
            }
            // Puts the speed back only if Spawn saved one.
            if (flySpeed > 0f && GameCamera.instance)
            {
                FlySpeed(GameCamera.instance) = flySpeed;
            }
            // Another object may already have taken the static field.
            if (instance == this)
            {
                instance = null;
            }
        }

        private static void Say(string text)
        {
            // Printed to the in-game console when there is one, and always to the log.
            Console.instance?.Print(text);
            BodyReplacerMod.Log.LogInfo(text);
        }
    }
}

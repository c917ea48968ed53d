// The example's start: `dotnet run --project example -- [--dir <folder>] [script]`; one command a line (also from
// standard input), '#' starts a comment. Host.cs builds the world; here are the player's commands and the printouts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Reads one command per line and runs it against the host, FejdStartup, the local player or
    /// the UI objects. It then advances frames and prints results indented under the echoed
    /// command.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Texture properties that Figures prints when a material holds a texture under them.
        /// </summary>
        private static readonly string[] TextureNames = { "_MainTex", "_BumpMap", "_SkinBumpMap", "_ChestTex", "_LegsTex", "_CoverMask", "_MetallicGlossMap", "_MetalMap", "_EmissionMap" };
        /// <summary>
        /// Colour properties that Figures prints when the material has them.
        /// </summary>
        private static readonly string[] ColorNames = { "_Color", "_SkinColor", "_HairColor", "_EmissionColor" };

        private static int Main(string[] args)
        {
            // Invariant culture makes float.Parse read "0.5" with a point, and makes the printouts
            // use points, whatever the machine's settings.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string dir = null, script = null;
            // "--dir" takes the next argument, and any other argument is the script, with the last
            // one winning. A trailing "--dir" with nothing after it becomes the script name.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else script = args[i];
            }
            // Without --dir, each run gets a new temporary folder named with 8 hex digits of a
            // fresh GUID.
            dir = Path.GetFullPath(dir ?? Path.Combine(Path.GetTempPath(), "bodyreplacer-example-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Host.Start(dir);
            // The png command writes relative to this folder.
            workDir = dir;

            int failures = 0;
            using TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            // Lines come from the script file if one is given, else from standard input.
            for (string line; (line = input.ReadLine()) != null;)
            {
                line = line.Trim();
                // Only whole lines starting with '#' are comments; a '#' later in a line stays
                // part of the command.
                if (line.Length == 0 || line.StartsWith('#')) continue;
                System.Console.WriteLine("> " + line);
                try
                {
                    // quit ends the reading. A failing command is counted and printed, and the
                    // next line still runs.
                    if (!Run(line)) break;
                }
                catch (Exception e)
                {
                    failures++;
                    Say("FAILED: " + e.Message);
                }
            }
            // The exit code is 1 if any command failed.
            return failures == 0 ? 0 : 1;
        }

        private static string workDir;

        private static void Say(string text) => System.Console.WriteLine("  " + text);

        /// <summary>
        /// Throws with a hint when no local player exists, as before the start command.
        /// </summary>
        private static Player Me => Player.m_localPlayer ? Player.m_localPlayer : throw new InvalidOperationException("no player in game (start a character)");

        /// <summary>
        /// Throws when Host.Startup is gone, which is after Spawn unloaded the start scene and
        /// until menu rebuilds it.
        /// </summary>
        private static FejdStartup Fs => Host.Startup ? Host.Startup : throw new InvalidOperationException("not in the start scene (use menu)");

        private static bool Run(string line)
        {
            // Main never passes an empty line, so w[0] exists. rest is the text after the first
            // word with its inner spaces kept, so "name Sea Wolf" gives "Sea Wolf".
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            // The command is lower-cased into w[0], so later checks such as w[0] == "female" hold
            // however the command was typed.
            switch (w[0] = w[0].ToLowerInvariant())
            {
                case "menu":
                    Host.Menu();
                    Step(1);
                    Say("character select lists: " + string.Join(", ", Listed()));
                    break;
                case "select": Select(rest); break;
                case "new":
                    Fs.OnCharacterNew();
                    Step(1);
                    break;
                case "name": Fs.m_csNewCharacterName.text = rest; break;
                case "female":
                case "male":
                    // Searching inactive children too finds the component while it is hidden. Both
                    // toggles are set so that just one is on.
                    PlayerCustomizaton pc = Fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
                    pc.m_femaleToggle.isOn = w[0] == "female";
                    pc.m_maleToggle.isOn = w[0] == "male";
                    Step(1);
                    break;
                case "done": Click(Fs.m_csNewCharacterDone.gameObject); break;
                case "edit":
                    // Takes the first match among all buttons, found in no set order: one named
                    // "Zalrotro Edit", or one whose label reads "Edit".
                    Click(Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == "Zalrotro Edit"
                        || b.GetComponentInChildren<TMP_Text>(true)?.text == "Edit")?.gameObject ?? throw new InvalidOperationException("no Edit button shown"));
                    break;
                case "start": Start(); break;
                case "key": // pressed in one frame; the next shows what it opened
                    // The key name is parsed ignoring case, so "key escape" gives KeyCode.Escape.
                    ZInput.Down.Add(Enum.Parse<KeyCode>(rest, true));
                    Step(2);
                    break;
                case "click": Click(Find(rest)); break;
                case "dropdown":
                    // The last word is the index: "dropdown Quality 2" finds Quality and sets
                    // value 2. An index past the options prints an empty label.
                    TMP_Dropdown dropdown = Find(Words(rest, 1, out string[] index)).GetComponent<TMP_Dropdown>() ?? throw new InvalidOperationException("not a dropdown");
                    dropdown.value = int.Parse(index[0]);
                    Say($"{dropdown.name} = {dropdown.value} \"{dropdown.options.ElementAtOrDefault(dropdown.value)?.text}\"");
                    Step(1);
                    break;
                case "drag":
                    // The last two words are the x and y of the drag.
                    Drag(Find(Words(rest, 2, out string[] d)), float.Parse(d[0]), float.Parse(d[1]));
                    break;
                case "slider": // as a player's drag: only a shown, interactable slider
                    Slider slider = Find(Words(rest, 1, out string[] to)).GetComponent<Slider>() ?? throw new InvalidOperationException("not a slider");
                    if (!slider.gameObject.activeInHierarchy || !slider.interactable) throw new InvalidOperationException(slider.name + " is not shown");
                    slider.value = float.Parse(to[0]);
                    Say($"{slider.name} = {slider.value:0.###}");
                    Step(1);
                    break;
                case "barber": // the player uses the barber station
                    if (!PlayerCustomizaton.m_barberInstance) throw new InvalidOperationException("no barber (start a character)");
                    PlayerCustomizaton.m_barberInstance.m_rootPanel.SetActive(true);
                    Step(1);
                    break;
                case "attack": // the attack held: a bow draws
                case "release": // let go: the shot
                    // The draw is read before the hold is cleared, so it reports the draw reached
                    // while held.
                    if (w[0] == "release") Say($"shot at a draw of {Me.GetAttackDrawPercentage():P0}");
                    Me.m_attackHold = w[0] == "attack";
                    Step(1);
                    break;
                case "aim": // the look direction: pitch and yaw in degrees
                    // Needs both numbers after the command: w[1] is pitch and w[2] is yaw.
                    Me.m_eye.rotation = Quaternion.Euler(float.Parse(w[1]), float.Parse(w[2]), 0f);
                    Step(1);
                    break;
                case "language":
                    Localization.instance.SetLanguage(rest);
                    Step(1);
                    break;
                case "remote":
                    // The other player appears two units along x from the local player. The name
                    // must be a saved character's shown name.
                    Host.Remote(Host.Profile(rest) ?? throw new ArgumentException("no character " + rest), Me.transform.position + new Vector3(2f, 0f, 0f));
                    Step(1);
                    Say(rest + " joins as another client's player");
                    break;
                case "equip":
                case "unequip": Equip(rest, w[0] == "equip"); break;
                case "step": Step(int.Parse(rest)); break;
                case "console":
                    // global:: reaches the Console type in the global namespace, not
                    // System.Console.
                    global::Console.Run(rest);
                    Step(1);
                    break;
                case "tree":
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int levels = 4;
                    // A last word that parses as an integer is the depth, and the rest is the
                    // name. Otherwise the whole text is the name and the depth is 4. "tree Player
                    // 2" prints two levels below Player. TryParse zeroes levels when it fails, but
                    // deep is false then.
                    bool deep = parts.Length > 1 && int.TryParse(parts[^1], out levels);
                    Tree(Find(deep ? string.Join(" ", parts[..^1]) : rest).transform, 0, deep ? levels : 4);
                    break;
                case "renderer": Figures(Find(rest)); break;
                case "png":
                    Renderer r = Find(Words(rest, 1, out string[] file)).GetComponent<Renderer>() ?? throw new InvalidOperationException("no renderer");
                    // Only a main texture that is a Texture2D can be encoded.
                    Texture2D tex = r.sharedMaterial?.mainTexture as Texture2D ?? throw new InvalidOperationException("no main texture");
                    string png = Path.Combine(workDir, file[0]); // relative to the working folder
                    File.WriteAllBytes(png, tex.EncodeToPNG());
                    Say($"wrote {png} ({tex.name} {tex.width}x{tex.height})");
                    break;
                case "quit": return false;
                default: throw new ArgumentException("unknown command " + w[0]);
            }
            return true;
        }

        // The text before the last n words, and those words.
        private static string Words(string text, int n, out string[] last)
        {
            // Needs more than n words, and the name before them is joined with single spaces.
            // "Hair tone 0.7" with n = 1 gives the name "Hair tone" and last ["0.7"].
            string[] w = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length <= n) throw new ArgumentException("expected a name and " + n + " more");
            last = w[^n..];
            return string.Join(" ", w[..^n]);
        }

        private static void Step(int frames)
        {
            // Each frame is followed by ZInput.EndFrame, as Host does after its own steps.
            for (int i = 0; i < frames; i++)
            {
                FrameLoop.Step();
                ZInput.EndFrame();
            }
        }

        // What the select screen shows: the mod's list rows, else the game's one name.
        private static List<string> Listed()
        {
            // Rows are texts named "name" under an object named "Character". With none of those
            // and the game's name label shown, that one name is reported with the profile count;
            // otherwise the list is empty.
            List<string> rows = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.name == "name" && t.transform.parent && t.transform.parent.name == "Character").Select(t => t.text).ToList();
            if (rows.Count == 0 && Fs.m_csName.gameObject.activeInHierarchy)
                rows.Add($"{Fs.m_csName.text} (the game's screen, one at a time, of {SaveSystem.GetAllPlayerProfiles().Count})");
            return rows;
        }

        // As the player's arrows: back to the first character, then on until the name shows.
        private static void Select(string name)
        {
            FejdStartup fs = Fs;
            int count = SaveSystem.GetAllPlayerProfiles().Count;
            // count presses of the left arrow reach the first character from anywhere. Then at
            // most count presses of the right arrow look for the name, matching the shown text
            // exactly.
            for (int i = 0; i < count; i++) fs.OnCharacterLeft();
            for (int i = 0; i < count && fs.m_csName.text != name; i++) fs.OnCharacterRight();
            if (fs.m_csName.text != name) throw new ArgumentException("no character " + name);
            Step(1);
        }

        private static void Start()
        {
            // Cleared first so that a profile from an earlier start is not taken for this one.
            FejdStartup.ChosenProfile = null;
            Click(Fs.m_csStartButton.gameObject, true);
            PlayerProfile profile = FejdStartup.ChosenProfile ?? throw new InvalidOperationException("no character chosen");
            // Spawn unloads the start scene, so Fs throws from here until the next menu.
            Host.Spawn(profile);
            Step(1);
            Say("in game as " + profile.GetName());
        }

        // A click as a player makes it: only on a shown, interactable control that is not faded out.
        private static void Click(GameObject go, bool behindMod = false)
        {
            if (!go.activeInHierarchy) throw new InvalidOperationException(go.name + " is not shown");
            // Every ancestor is checked, and a CanvasGroup anywhere up the chain that is not
            // interactable or blocks no raycasts refuses the click. behindMod skips the whole
            // walk.
            for (Transform t = go.transform; t && !behindMod; t = t.parent)
                if (t.TryGetComponent(out CanvasGroup group) && (!group.interactable || !group.blocksRaycasts))
                    throw new InvalidOperationException(go.name + " is faded out");
            // A button fires its onClick and a toggle flips. A button that is not interactable
            // falls through and fails unless it is also an interactable toggle.
            if (go.TryGetComponent(out Button button) && button.interactable) button.onClick.Invoke();
            else if (go.TryGetComponent(out Toggle toggle) && toggle.interactable) toggle.isOn = !toggle.isOn;
            else throw new InvalidOperationException(go.name + " is no interactable button or toggle");
            Step(1);
        }

        // A UI drag through the object's drag handlers; otherwise a right-button mouse drag from it (the preview orbit).
        private static void Drag(GameObject go, float dx, float dy)
        {
            // Only the object's own components count, not its children's.
            List<Component> parts = Components(go);
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = ZInput.pointerPosition, delta = new Vector2(dx, dy) };
            // The begin, drag and end handlers each get the same event once, in that order,
            // carrying the whole delta at once.
            if (parts.OfType<IDragHandler>().Any())
            {
                foreach (IBeginDragHandler h in parts.OfType<IBeginDragHandler>()) h.OnBeginDrag(data);
                foreach (IDragHandler h in parts.OfType<IDragHandler>()) h.OnDrag(data);
                foreach (IEndDragHandler h in parts.OfType<IEndDragHandler>()) h.OnEndDrag(data);
                Step(1);
                return;
            }
            if (go.transform is RectTransform rt)
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                // The pointer moves to the rectangle's centre: corner 0 is bottom-left and corner
                // 2 is top-right.
                ZInput.pointerPosition = (corners[0] + corners[2]) * 0.5f;
            }
            // Takes three frames: the right button (1) pressed and held, then the delta, then the
            // release. MouseDelta is left as set.
            ZInput.MouseDown.Add(1);
            ZInput.MouseHeld.Add(1);
            Step(1);
            ZInput.MouseDelta = new Vector2(dx, dy);
            Step(1);
            ZInput.MouseHeld.Remove(1);
            Step(1);
        }

        private static void Equip(string item, bool on)
        {
            Player player = Me;
            // The item is found by its drop prefab's name, such as SwordIron.
            ItemDrop.ItemData data = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == item);
            if (on)
            {
                // One is added when the inventory has none, and a null from AddItem means ObjectDB
                // has no such item.
                data ??= player.GetInventory().AddItem(item, 1, 1, 0, 0L, "") ?? throw new ArgumentException("ObjectDB has no " + item);
                if (!player.EquipItem(data)) throw new InvalidOperationException(item + " cannot be equipped");
            }
            else
            {
                // Unequip needs the item present and equipped.
                if (data == null || !data.m_equipped) throw new InvalidOperationException(item + " is not equipped");
                player.UnequipItem(data);
            }
            Step(1);
        }

        // ---- finding and printing

        private static List<Component> Components(GameObject go) =>
            go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go).ToList();

        // By name or by the end of its path ("Customization/MaleToggle"); shown objects first, then hidden ones.
        private static GameObject Find(string name)
        {
            // Matching runs from the end of the path up through the parents, so
            // "Customization/MaleToggle" matches a MaleToggle whose parent is Customization,
            // whatever lies above. An active match returns at once, and the first hidden one is
            // kept as a fallback. Roots come in no set order.
            string[] path = name.Split('/');
            GameObject hidden = null;
            foreach (Transform root in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => !t.parent))
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    Transform at = t;
                    int i = path.Length - 1;
                    // i reaching -1 means every path segment matched.
                    for (; i >= 0 && at && at.name == path[i]; i--) at = at.parent;
                    if (i >= 0) continue;
                    if (t.gameObject.activeInHierarchy) return t.gameObject;
                    hidden ??= t.gameObject;
                }
            return hidden ? hidden : throw new ArgumentException("no object " + name);
        }

        private static void Tree(Transform t, int indent, int depth)
        {
            // The indent is two spaces plus two more for each level.
            var line = new StringBuilder(new string(' ', 2 + 2 * indent)).Append(t.name);
            // Uses activeSelf, so a child of an inactive parent shows no mark of its own.
            if (!t.gameObject.activeSelf) line.Append(" [inactive]");
            List<string> parts = Components(t.gameObject).Where(c => c is not Transform).Select(Describe).ToList();
            if (parts.Count > 0) line.Append(" : ").Append(string.Join(", ", parts));
            // At depth 0 the children are only counted, not printed.
            if (depth <= 0 && t.childCount > 0) line.Append($" (+{t.childCount} children)");
            System.Console.WriteLine(line);
            if (depth > 0)
                for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), indent + 1, depth - 1);
        }

        private static string Describe(Component c)
        {
            string s = c.GetType().Name;
            // Both behaviours and renderers report being disabled.
            if (c is Behaviour b && !b.enabled) s += " (disabled)";
            if (c is Renderer r)
            {
                if (!r.enabled) s += " (disabled)";
                if (r.forceRenderingOff) s += " (hidden)";
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) s += " (shadows only)";
            }
            // Text longer than 40 characters is cut to 40 and ended with an ellipsis.
            if (c is TMP_Text text && text.text.Length > 0) s += $" \"{(text.text.Length > 40 ? text.text.Substring(0, 40) + "…" : text.text)}\"";
            if (c is Toggle toggle) s += toggle.isOn ? " (on)" : " (off)";
            if (c is Slider slider) s += $" ({slider.value:0.##})";
            return s;
        }

        private static string Show(Color c) => $"({c.r:0.###}, {c.g:0.###}, {c.b:0.###}, {c.a:0.###})";

        private static void Figures(GameObject go)
        {
            Renderer r = go.GetComponent<Renderer>() ?? throw new InvalidOperationException(go.name + " has no renderer");
            var skin = r as SkinnedMeshRenderer;
            // A skinned renderer's mesh comes from the renderer itself, any other from a
            // MeshFilter on the same object.
            Mesh mesh = skin ? skin.sharedMesh : go.GetComponent<MeshFilter>()?.sharedMesh;
            Say($"{go.name}: {Describe(r)}, shown {go.activeInHierarchy && r.enabled && !r.forceRenderingOff}");
            if (mesh)
            {
                int triangles = 0;
                // Triangles are each submesh's index count divided by three, summed over the
                // submeshes; a box's 36 indices give 12.
                for (int i = 0; i < mesh.subMeshCount; i++) triangles += mesh.GetSubMesh(i).indexCount / 3;
                Say($"mesh {mesh.name}: {mesh.vertexCount} vertices, {triangles} triangles, {mesh.subMeshCount} submeshes, readable {mesh.isReadable}");
                if (skin && mesh.blendShapeCount > 0)
                    Say("blend shapes: " + string.Join(", ", Enumerable.Range(0, mesh.blendShapeCount).Select(i => $"{mesh.GetBlendShapeName(i)}={skin.GetBlendShapeWeight(i):0.##}")));
            }
            else Say("no mesh");
            if (skin) Say($"bones {skin.bones.Length}, root {(skin.rootBone ? skin.rootBone.name : "none")}");
            foreach (Material m in r.sharedMaterials)
            {
                if (!m) { Say("material: none"); continue; }
                var props = new List<string>();
                // Only properties that hold a texture are listed, and colours only when the
                // material has that property.
                foreach (string p in TextureNames)
                    if (m.GetTexture(p) is Texture t && t) props.Add($"{p}={t.name} {t.width}x{t.height}");
                foreach (string p in ColorNames)
                    if (m.HasProperty(p)) props.Add($"{p}={Show(m.GetColor(p))}");
                Say($"material {m.name} (shader {(m.shader ? m.shader.name : "none")}): {string.Join(", ", props)}");
            }
        }
    }
}

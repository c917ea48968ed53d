using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using CyvaNix.ModSettings;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BodyReplacer
{
    /// <summary>
    /// The character select screen: the most recently played characters stand around the start scene's
    /// fire, the chosen one facing the camera, with a list panel of our own beside them. The game's
    /// FejdStartup still owns the data: the profiles, which one is picked, and starting the game.
    /// </summary>
    internal sealed class CharacterSelect : MonoBehaviour
    {
        /// <summary>
        /// The one screen in use, or null. Remove and OnDestroy clear it.
        /// </summary>
        internal static CharacterSelect Instance;

        private const float Width = 420f;
        private const float Height = 700f;
        private const float Pad = 22f;
        private const float TitleHeight = 44f;
        private const float HintHeight = 22f;
        private const float StartHeight = 42f;
        private const float ButtonHeight = 34f;
        private const float ButtonGap = 6f;
        /// <summary>
        /// In seconds of unscaled time, so a paused time scale doesn't break double-clicks.
        /// </summary>
        private const float DoubleClick = 0.4f;
        private const int LineupSize = 5;
        private const float FrameMargin = 0.1f;
        private const float BodyRadius = 0.6f;
        private const float LookHeight = 0.9f;
        private const float PanelGap = 32f;
        private const float FocusDistance = 3.2f;
        private const float FocusRadius = 0.9f;
        private const float FocusHeight = 1.7f;
        private const float FocusLook = 1.1f;

        /// <summary>
        /// Private fields of FejdStartup, read and written by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<FejdStartup, List<PlayerProfile>> Profiles =
            AccessTools.FieldRefAccess<FejdStartup, List<PlayerProfile>>("m_profiles");

        private static readonly AccessTools.FieldRef<FejdStartup, int> Index =
            AccessTools.FieldRefAccess<FejdStartup, int>("m_profileIndex");

        internal static readonly AccessTools.FieldRef<FejdStartup, GameObject> Preview =
            AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");

        private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// Makes the game rebuild its list. Refresh on this screen runs as a result.
        /// </summary>
        private static readonly MethodInfo UpdateList =
            AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList");

        /// <summary>Other character select screens: with one of them installed, ours stays off.</summary>
        private static readonly string[] OtherSelects =
        {
            "com.jekkle.valheim.carturcharselect",
        };

        /// <summary>Where the lineup stands around the fire: an angle away from the camera's side and a
        /// distance from the fire.</summary>
        private static readonly (float AngleDeg, float Distance)[] Spots =
        {
            (-60f, 2.3f), (-105f, 2.4f), (105f, 2.4f), (-150f, 2.5f), (150f, 2.5f),
        };

        /// <summary>
        /// Trimmed in BuildLineup to those with an "emote_" trigger in the characters' animator.
        /// </summary>
        private static readonly string[] WantedEmotes =
        {
            "wave", "challenge", "flex", "cheer", "thumbsup", "bow", "roar", "headbang",
        };

        private static readonly int SitHash = Animator.StringToHash("emote_sit");

        /// <summary>
        /// Compared against a state's tagHash to tell an emote state from the rest.
        /// </summary>
        private static readonly int EmoteTag = Animator.StringToHash("emote");

        private readonly List<Row> rows = new List<Row>();
        private readonly List<Slot> slots = new List<Slot>();

        // The vanilla buttons we've built copies of, kept in step with them.
        private readonly List<Mirror> mirrors = new List<Mirror>();

        // The game objects we've hidden, to be put back on the way out.
        private readonly List<GameObject> hidden = new List<GameObject>();

        // The vanilla buttons faded out where they are rather than hidden, so the game can still
        // switch them and we can read that back.
        private readonly List<CanvasGroup> faded = new List<CanvasGroup>();

        private FejdStartup fs;
        private Transform fire;
        private Camera cam;
        private Vector3 cameraHome;
        private Quaternion cameraHomeRotation;
        private bool cameraPulled;
        private PlayerProfile focused;
        private RectTransform panel;
        private ScrollRect scroll;
        private RectTransform content;
        private TMP_Text empty;
        private float canvasHeight;
        private string[] emotes;
        private Slot hovered;
        private int shownFrame;
        private List<PlayerProfile> source;
        private string listKey;
        private string lineupKey;
        private PlayerProfile scrolledTo;
        private PlayerProfile lastClick;
        private float lastClickTime;

        /// <summary>One gate for every patch of the screen and of this component: we take over only when
        /// the setting is on and no other character select screen is.</summary>
        internal static bool Wanted
        {
            get
            {
                // The setting is read on every call, so switching it off takes effect at once.
                // Only the search for other screens is cached.
                if (MainConfig.characterSelect == null || !MainConfig.characterSelect.Value)
                {
                    return false;
                }
                // The search runs once per process, so each warning is logged once.
                if (!otherSelect.HasValue)
                {
                    otherSelect = false;
                    foreach (string id in OtherSelects)
                    {
                        if (Chainloader.PluginInfos.TryGetValue(id, out PluginInfo other))
                        {
                            otherSelect = true;
                            BodyReplacerMod.Log.LogWarning($"Another character select screen is installed ({other.Metadata.Name} {other.Metadata.Version}), so BodyReplacer's is off. Remove it to use BodyReplacer's.");
                        }
                    }
                    // A shared AppDomain slot is checked only when no known plugin id matched.
                    if (otherSelect == false && AppDomain.CurrentDomain.GetData("CarturCharSelect.Owner") != null)
                    {
                        otherSelect = true;
                        BodyReplacerMod.Log.LogWarning("Another mod brings Cartur's character select screen, so BodyReplacer's is off.");
                    }
                }
                return otherSelect == false;
            }
        }

        /// <summary>
        /// Null until the first check. After that it is fixed for the process.
        /// </summary>
        private static bool? otherSelect;

        internal static bool Shown => Instance != null;

        /// <summary>Bring the screen up to date with the game's start scene and panel. Safe to call when
        /// the scene or the panel isn't up, or when the setting is off.</summary>
        internal static void Refresh(FejdStartup fs)
        {
            if (!Wanted)
            {
                Remove();
                return;
            }
            try
            {
                // For returns null when the start scene isn't as expected. Errors are logged and
                // swallowed so the game's own screen keeps working.
                For(fs)?.Refresh();
            }
            catch (Exception error)
            {
                BodyReplacerMod.Log.LogWarning($"Character select: {error}");
            }
        }

        /// <summary>The setting was changed: pull the screen if it isn't wanted now, and have the game
        /// rebuild its list, which refreshes ours.</summary>
        internal static void SettingChanged()
        {
            FejdStartup fs = FejdStartup.instance;
            if (!Wanted)
            {
                Remove();
            }
            if (fs && fs.m_selectCharacterPanel && fs.m_selectCharacterPanel.activeInHierarchy)
            {
                UpdateList.Invoke(fs, null);
            }
        }

        /// <summary>
        /// Restore must come first: OnDestroy puts back the camera but not the hidden and faded
        /// objects.
        /// </summary>
        private static void Remove()
        {
            if (Instance != null)
            {
                CharacterSelect screen = Instance;
                screen.Restore();
                Destroy(screen.gameObject);
                Instance = null;
            }
        }

        /// <summary>Drop the game's own preview while our screen is up. True when our screen isn't the
        /// one showing.</summary>
        internal static bool ClearPreview(FejdStartup fs)
        {
            // True lets the game keep its own preview. False means ours is showing and the preview
            // has been dropped.
            if (Instance == null || Instance.fs != fs || !fs.m_selectCharacterPanel.activeInHierarchy)
            {
                return true;
            }
            GameObject preview = Preview(fs);
            if (preview)
            {
                Object.Destroy(preview);
            }
            // The field is cleared so the game doesn't keep holding a destroyed object.
            Preview(fs) = null;
            return false;
        }

        private static CharacterSelect For(FejdStartup fs)
        {
            if (Instance != null && Instance.fs == fs)
            {
                return Instance;
            }
            GameObject menuFire = GameObject.Find("MenuFire");
            Camera camera = fs.m_mainCamera ? fs.m_mainCamera.GetComponent<Camera>() : null;
            Canvas canvas = fs.m_selectCharacterPanel.GetComponentInParent<Canvas>()?.rootCanvas;
            if (!menuFire || !camera || !canvas)
            {
                BodyReplacerMod.Log.LogWarning($"Character select: the start scene isn't as expected (fire {(bool)menuFire}, camera {(bool)camera}, canvas {(bool)canvas}); the game's screen is kept.");
                return null;
            }
            // A screen built for another FejdStartup is replaced.
            if (Instance != null)
            {
                Destroy(Instance.gameObject);
            }
            GameObject go = new GameObject("Zalrotro Character Select");
            CharacterSelect screen = go.AddComponent<CharacterSelect>();
            screen.fs = fs;
            screen.fire = menuFire.transform;
            screen.cam = camera;
            // Captured before any pull, so this is the game's own camera spot that Restore and
            // PullCamera go back to.
            screen.cameraHome = fs.m_cameraMarkerCharacter.position;
            screen.cameraHomeRotation = fs.m_cameraMarkerCharacter.rotation;
            try
            {
                screen.Build(canvas.transform);
            }
            catch
            {
                // Undo whatever Build hid or faded before it threw, then rethrow for Refresh to
                // log.
                screen.Restore();
                Destroy(go);
                throw;
            }
            Instance = screen;
            return screen;
        }

        /// <summary>
        /// The panel lives under the game's canvas, not under this object, so it has to be
        /// destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            if (panel)
            {
                Destroy(panel.gameObject);
            }
            if (fs && fs.m_cameraMarkerCharacter)
            {
                fs.m_cameraMarkerCharacter.SetPositionAndRotation(cameraHome, cameraHomeRotation);
            }
            ClearLineup();
        }

        /// <summary>Put back everything we hid and faded, and the camera where the game had it.</summary>
        private void Restore()
        {
            foreach (GameObject go in hidden)
            {
                if (go)
                {
                    go.SetActive(true);
                }
            }
            hidden.Clear();
            foreach (CanvasGroup group in faded)
            {
                if (group)
                {
                    Destroy(group);
                }
            }
            faded.Clear();
            if (fs && fs.m_cameraMarkerCharacter)
            {
                fs.m_cameraMarkerCharacter.SetPositionAndRotation(cameraHome, cameraHomeRotation);
            }
            cameraPulled = false;
        }

        private void Build(Transform canvas)
        {
            // Inactive parents count, since the world list may be off while this screen is open.
            ScrollRect world = fs.m_worldListRoot ? fs.m_worldListRoot.GetComponentInParent<ScrollRect>(true) : null;
            if (!world || !fs.m_worldListElement)
            {
                throw new InvalidOperationException("the game's world list, which the character list is copied from, isn't there");
            }
            // The list panel, at the left edge of the screen.
            panel = new GameObject("Zalrotro Characters", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            panel.gameObject.layer = LayerMask.NameToLayer("UI");
            panel.SetParent(canvas, false);
            // Anchored and pivoted at the left middle, so the x of anchoredPosition is the gap
            // from the screen's left edge.
            panel.anchorMin = panel.anchorMax = new Vector2(0f, 0.5f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.sizeDelta = new Vector2(Width, Height);
            panel.anchoredPosition = new Vector2(PanelGap, 0f);
            // The backing: the game's trophy panel sprite, sliced, with its lit material; a plain colour
            // when the sprite isn't found.
            Image background = panel.GetComponent<Image>();
            Sprite sprite = GUIManager.Instance.GetSprite("woodpanel_trophys");
            if (sprite)
            {
                background.sprite = sprite;
                background.type = Image.Type.Sliced;
                // Draws the sliced borders at half their size.
                background.pixelsPerUnitMultiplier = 2f;
                background.material = PrefabManager.Cache.GetPrefab<Material>("litpanel");
            }
            else
            {
                background.color = new Color(0.12f, 0.09f, 0.06f, 0.95f);
            }

            // The title: a copy of the game's own "Topic" text, shrunk to fit.
            Transform topic = fs.m_selectCharacterPanel.transform.Find("Topic");
            TMP_Text title;
            if (topic && topic.TryGetComponent(out TMP_Text original))
            {
                title = Copy(original.gameObject, panel).GetComponent<TMP_Text>();
                title.enableAutoSizing = true;
                title.fontSizeMax = original.fontSize;
                title.fontSizeMin = 18;
            }
            else
            {
                title = Label(panel, "", 32f, GUIManager.Instance.ValheimOrange, TextAlignmentOptions.Center);
            }
            title.text = Translations.Text("Characters");
            title.alignment = TextAlignmentOptions.Center;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            // The title fills a band from Pad to Pad + TitleHeight below the panel's top, which is
            // 22 to 66.
            Widgets.Place(title.gameObject, new Vector2(0f, 1f), Vector2.one, new Vector2(Pad, -(Pad + TitleHeight)), new Vector2(-Pad, -Pad));

            // The hint under it, where the list starts.
            float top = Pad + TitleHeight + 4f;
            Widgets.Place(Label(panel, Translations.Text("Double-click a character to play"), 16f, GUIManager.Instance.ValheimBeige, TextAlignmentOptions.Center).gameObject, new Vector2(0f, 1f), Vector2.one, new Vector2(Pad, -(top + Pad)), new Vector2(-Pad, -top));
            top += HintHeight + ButtonGap;

            // The list: a copy of the game's world list with its mask and scroll bar, emptied of its rows.
            float listBottom = Pad + 3f * (ButtonHeight + ButtonGap) + StartHeight + Pad;
            GameObject list = Copy(world.gameObject, panel);
            list.name = "Characters";
            scroll = list.GetComponent<ScrollRect>();
            content = scroll.content;
            // Backwards and immediate, so the copied rows are gone before new ones are added this
            // frame.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(content.GetChild(i).gameObject);
            }
            content.anchoredPosition = Vector2.zero;
            Widgets.Place(list, Vector2.zero, Vector2.one, new Vector2(Pad, listBottom), new Vector2(-Pad, -top));

            // The line to show when there's nobody to play.
            empty = Label(scroll.viewport ? scroll.viewport : list.transform, Translations.Text("No characters yet"), 18f, GUIManager.Instance.ValheimBeige, TextAlignmentOptions.Center);
            Widgets.Fill(empty.gameObject, 0f);

            Transform window = fs.m_selectCharacterPanel.transform.Find("BottomWindow");
            Button manage = window?.Find("ManageSaves")?.GetComponent<Button>();
            Button back = window?.Find("Back")?.GetComponent<Button>();

            // The buttons, from the bottom up: Back; Remove, Edit when the editor is on, and Manage saves
            // side by side; New character; Continue, or the big New button in its place.
            float at = Pad;
            AddButton(back, null, at, ButtonHeight);
            at += ButtonHeight + ButtonGap;
            List<(Button From, Func<bool> Shown, Action Click)> plan = new List<(Button, Func<bool>, Action)>
            {
                (fs.m_csRemoveButton, null, null),
            };
            if (CharacterEdit.Enabled)
            {
                // Edit has no vanilla button. It is shown exactly when Remove is.
                plan.Add((null, () => fs.m_csRemoveButton.gameObject.activeSelf, () => CharacterEdit.Edit(fs)));
            }
            plan.Add((manage, null, null));
            for (int i = 0; i < plan.Count; i++)
            {
                Mirror mirror = AddButton(plan[i].From, plan[i].Click, at, ButtonHeight);
                mirror.Shown = plan[i].Shown;
                RectTransform button = (RectTransform)mirror.Ours.transform;
                // The width is split evenly. With three buttons, the anchors are 0–⅓, ⅓–⅔ and ⅔–1.
                // The outer edges are inset by Pad and the inner ones by half a gap each, leaving
                // 6 between neighbours.
                button.anchorMin = new Vector2((float)i / plan.Count, 0f);
                button.anchorMax = new Vector2((float)(i + 1) / plan.Count, 0f);
                button.offsetMin = new Vector2((i == 0 ? Pad : ButtonGap / 2f), at);
                button.offsetMax = new Vector2((i == plan.Count - 1 ? -Pad : -ButtonGap / 2f), at + ButtonHeight);
                // Only the Edit entry has a click. Its text is set here because it has no From to
                // copy.
                if (plan[i].Click != null)
                {
                    mirror.To.text = Translations.Text("Edit");
                }
            }
            at += ButtonHeight + ButtonGap;
            AddButton(fs.m_csNewButton, null, at, ButtonHeight);
            at += ButtonHeight + ButtonGap;
            Mirror start = AddButton(fs.m_csStartButton, null, at, StartHeight);
            // Without From, UpdateMirror never overwrites "Continue" with the vanilla label.
            start.From = null;
            start.To.text = Translations.Text("Continue");
            // This shares Continue's spot. Each shows only while its vanilla button is active.
            AddButton(fs.m_csNewBigButton, null, at, StartHeight);

            // Out of the vanilla: the bottom window hidden whole, the other vanilla buttons faded out
            // where they are.
            if (window && window.gameObject.activeSelf)
            {
                Hide(window.gameObject);
            }
            foreach (Mirror mirror in mirrors)
            {
                // Buttons inside the hidden window disappear with it and need no fading.
                if (mirror.Vanilla && (!window || !mirror.Vanilla.transform.IsChildOf(window)))
                {
                    CanvasGroup group = mirror.Vanilla.gameObject.AddComponent<CanvasGroup>();
                    group.alpha = 0f;
                    group.blocksRaycasts = false;
                    group.interactable = false;
                    faded.Add(group);
                }
            }

            Hide(fs.m_csLeftButton ? fs.m_csLeftButton.gameObject : null);
            Hide(fs.m_csRightButton ? fs.m_csRightButton.gameObject : null);
            Hide(topic?.gameObject);

            // Update switches the panel on while the game's select panel is up.
            panel.gameObject.SetActive(false);
        }

        private void Hide(GameObject go)
        {
            // Only objects that were active are recorded, so Restore never switches on one the
            // game had off.
            if (go && go.activeSelf)
            {
                go.SetActive(false);
                hidden.Add(go);
            }
        }

        /// <summary>A copy of one of the game's own widgets in ours: switched on, with its gamepad hints,
        /// its localization, its canvas groups and its click listeners taken off.</summary>
        private static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject go = Object.Instantiate(original, parent, false);
            go.SetActive(true);
            foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint)
                {
                    // The hint is a separate object and would outlive its UIGamePad.
                    DestroyImmediate(pad.m_hint);
                }
                DestroyImmediate(pad);
            }
            foreach (Localize text in go.GetComponentsInChildren<Localize>(true))
            {
                DestroyImmediate(text);
            }
            foreach (CanvasGroup group in go.GetComponentsInChildren<CanvasGroup>(true))
            {
                DestroyImmediate(group);
            }
            foreach (Button button in go.GetComponentsInChildren<Button>(true))
            {
                // A new event drops the persistent listeners too, which RemoveAllListeners would
                // leave.
                button.onClick = new Button.ButtonClickedEvent();
            }
            return go;
        }

        /// <summary>A text of our own in the game's font and material, so it matches.</summary>
        private TMP_Text Label(Transform parent, string text, float size, Color color, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform));
            go.layer = LayerMask.NameToLayer("UI");
            // Kept inactive until the game's font and material are set on the text.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = fs.m_csName.font;
            tmp.fontSharedMaterial = fs.m_csName.fontSharedMaterial;
            go.SetActive(true);
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>A button of ours over the game's own: a copy of it in our panel (or of the New button
        /// for a click that's ours alone), clicking it doing what the vanilla one does, and kept in step
        /// with it: its words, its visibility and its interactability.</summary>
        private Mirror AddButton(Button vanilla, Action click, float at, float height)
        {
            // With no vanilla button, the New button serves as the template.
            Button button = Copy(vanilla ? vanilla.gameObject : fs.m_csNewButton.gameObject, panel).GetComponent<Button>();
            Widgets.Place(button.gameObject, Vector2.zero, new Vector2(1f, 0f), new Vector2(Pad, at), new Vector2(-Pad, at + height));
            // The vanilla button is looked up when clicked, not when built.
            button.onClick.AddListener(() =>
            {
                if (click != null)
                {
                    click();
                }
                else if (vanilla)
                {
                    vanilla.onClick.Invoke();
                }
            });
            Mirror mirror = new Mirror
            {
                Ours = button,
                Vanilla = vanilla,
                From = vanilla ? vanilla.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.transform.parent?.name != "gamepad_hint") : null,
                To = button.GetComponentInChildren<TMP_Text>(true),
            };
            mirrors.Add(mirror);
            if (vanilla == null && click == null)
            {
                button.gameObject.SetActive(false);
            }
            UpdateMirror(mirror);
            return mirror;
        }

        private static void UpdateMirror(Mirror mirror)
        {
            // Uses activeSelf, not activeInHierarchy, so a vanilla button inside the hidden bottom
            // window still counts as shown.
            bool shown = mirror.Shown != null ? mirror.Shown() : mirror.Vanilla && mirror.Vanilla.gameObject.activeSelf;
            if (mirror.Ours.gameObject.activeSelf != shown)
            {
                mirror.Ours.gameObject.SetActive(shown);
            }
            // With no vanilla button, ours is always interactable.
            bool interactable = !mirror.Vanilla || mirror.Vanilla.interactable;
            if (mirror.Ours.interactable != interactable)
            {
                mirror.Ours.interactable = interactable;
            }
            // Written only on change, so the text isn't re-laid-out every frame.
            if (mirror.From && mirror.To.text != mirror.From.text)
            {
                mirror.To.text = mirror.From.text;
            }
        }

        private void Refresh()
        {
            // A missing list counts as no profiles.
            List<PlayerProfile> profiles = Profiles(fs) ?? new List<PlayerProfile>();
            int index = Index(fs);
            // An index outside the list means there is no chosen character.
            PlayerProfile current = index >= 0 && index < profiles.Count ? profiles[index] : null;

            // Our rows and not the game's name and file source.
            fs.m_csName.gameObject.SetActive(false);
            fs.m_csFileSource.gameObject.SetActive(false);

            // The most recently played first.
            List<PlayerProfile> order = profiles.OrderByDescending(LastPlayed).ToList();
            // A new list from the game forces a rebuild even when the names match.
            if (profiles != source)
            {
                source = profiles;
                listKey = lineupKey = null;
            }
            // Rows are rebuilt only when the set or the order of filenames changes.
            string key = string.Join("|", order.Select(p => p.GetFilename()));
            if (key != listKey)
            {
                listKey = key;
                BuildRows(order);
            }

            foreach (Row row in rows)
            {
                Paint(row, row.Profile == current);
                // Scrolls only when the chosen one changes, so the player's own scrolling isn't
                // undone on every refresh.
                if (row.Profile == current && current != scrolledTo)
                {
                    scrolledTo = current;
                    ScrollTo(rows.IndexOf(row));
                }
            }
            empty.gameObject.SetActive(profiles.Count == 0);
            foreach (Mirror mirror in mirrors)
            {
                UpdateMirror(mirror);
            }

            // The five most recently played stand at the fire, the chosen one always among them.
            List<PlayerProfile> pick = order.Take(Spots.Length).ToList();
            // With seven profiles and the seventh chosen, the lineup is the first four plus the
            // chosen one in the fifth spot.
            if (current != null && !pick.Contains(current))
            {
                if (pick.Count == Spots.Length)
                {
                    pick[pick.Count - 1] = current;
                }
                else
                {
                    pick.Add(current);
                }
            }
            string lineup = string.Join("|", pick.Select(p => p.GetFilename()));
            if (lineup != lineupKey)
            {
                lineupKey = lineup;
                BuildLineup(pick);
                // Cleared so the check below re-aims the camera at the new lineup.
                focused = null;
            }

            if (current != focused)
            {
                focused = current;
                if (cameraPulled)
                {
                    PullCamera(true);
                }
            }
            // The chosen one is the game's own preview, moved to its spot; the others are ours.
            GameObject preview = Preview(fs);
            foreach (Slot slot in slots)
            {
                // The preview is moved to this slot once. A character spawned there earlier is
                // destroyed first.
                if (slot.Profile == current && preview)
                {
                    if (slot.Player == null || slot.Player.gameObject != preview)
                    {
                        if (slot.Owned && slot.Player)
                        {
                            Destroy(slot.Player.gameObject);
                        }
                        Pose(slot, out Vector3 at, out Quaternion rot);
                        preview.transform.SetPositionAndRotation(at, rot);
                        if (preview.TryGetComponent(out Rigidbody body))
                        {
                            // The Rigidbody is set too, so it agrees with the transform.
                            body.position = at;
                            body.rotation = rot;
                        }
                        Use(slot, preview.GetComponent<Player>(), false);
                        // Animate snaps it into the sitting pose on its next run.
                        slot.Settle = true;
                    }
                }
                else if (!slot.Owned)
                {
                    Pose(slot, out Vector3 at, out Quaternion rot);
                    Use(slot, Spawn(slot.Profile, at, rot), true);
                }
            }
        }

        private void BuildRows(List<PlayerProfile> recent)
        {
            foreach (Row row in rows)
            {
                if (row.Root)
                {
                    Destroy(row.Root);
                }
            }
            rows.Clear();

            // The rows are copies of the game's world list element, laid out by its step.
            float step = fs.m_worldListElementStep;
            // Content is sized to the rows: count × step.
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, recent.Count * step);
            for (int i = 0; i < recent.Count; i++)
            {
                PlayerProfile profile = recent[i];
                GameObject go = Copy(fs.m_worldListElement, content);
                go.name = "Character";
                RectTransform t = (RectTransform)go.transform;
                // Falls back to the step while the copied rect has no height yet.
                float height = t.rect.height > 0f ? t.rect.height : step;
                t.anchorMin = new Vector2(0f, 1f);
                t.anchorMax = Vector2.one;
                t.pivot = new Vector2(0.5f, 1f);
                t.sizeDelta = new Vector2(0f, height);
                t.anchoredPosition = new Vector2(0f, -i * step);
                foreach (UITooltip tooltip in go.GetComponentsInChildren<UITooltip>(true))
                {
                    Destroy(tooltip);
                }
                Row row = new Row { Profile = profile, Root = go, Mark = go.transform.Find("selected")?.gameObject };
                string name = profile.GetName();
                // The filename is added when it differs from the name, ignoring case.
                if (!string.Equals(name, profile.GetFilename(), StringComparison.OrdinalIgnoreCase))
                {
                    name = $"{name} ({profile.GetFilename()})";
                }
                SetText(go, "name", name);
                SetText(go, "seed", Played(profile));
                SetText(go, "modifiers", "");
                // Source icons show only where cloud and local saves both exist.
                bool split = FileHelpers.CloudAndLocalStorageSupported;
                go.transform.Find("source_cloud")?.gameObject.SetActive(split && FileSourceHelper.IsCloud(profile.m_fileSource));
                go.transform.Find("source_local")?.gameObject.SetActive(split && FileSourceHelper.IsLocal(profile.m_fileSource));
                go.transform.Find("source_legacy")?.gameObject.SetActive(split && FileSourceHelper.IsLegacy(profile.m_fileSource));

                if (!go.TryGetComponent(out Button button))
                {
                    button = go.AddComponent<Button>();
                }
                // Arrow keys are handled in Controls, not by UI navigation.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                button.onClick.AddListener(() => Click(profile));
                rows.Add(row);
            }
        }

        private static void SetText(GameObject row, string child, string text)
        {
            TMP_Text field = row.transform.Find(child)?.GetComponent<TMP_Text>();
            if (field)
            {
                field.text = text;
            }
        }

        /// <summary>Put the game's 'selected' mark on a row or take it off.</summary>
        private static void Paint(Row row, bool selected)
        {
            row.Selected = selected;
            if (row.Mark && row.Mark.activeSelf != selected)
            {
                row.Mark.SetActive(selected);
            }
        }

        /// <summary>When the character was last played, from its save's last write; empty when there's
        /// no save.</summary>
        private static string Played(PlayerProfile profile)
        {
            DateTime time = LastPlayed(profile);
            return time == DateTime.MinValue ? "" : Translations.T("bodyreplacer_last_played", time.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// MinValue when there is no save or it is deleted. Played shows nothing for it, and it
        /// sorts last.
        /// </summary>
        private static DateTime LastPlayed(PlayerProfile profile) =>
            SaveSystem.TryGetSaveByName(profile.GetFilename(), SaveDataType.Character, out SaveWithBackups save) && !save.IsDeleted
                ? save.PrimaryFile.LastModified
                : DateTime.MinValue;

        private void ScrollTo(int row)
        {
            // Makes sure the viewport's height is current right after a rebuild.
            Canvas.ForceUpdateCanvases();
            float step = fs.m_worldListElementStep;
            float top = row * step;
            float height = (scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform).rect.height;
            Vector2 at = content.anchoredPosition;
            // Content y is the scroll offset from the top. With a step of 40 and a viewport of
            // 160, row 5 spans 200–240, so from 0 the offset becomes 80.
            if (top < at.y)
            {
                at.y = top;
            }
            else if (top + step > at.y + height)
            {
                at.y = top + step - height;
            }
            content.anchoredPosition = at;
        }

        /// <summary>One click picks, a second on the same one soon after starts the game.</summary>
        private void Click(PlayerProfile profile)
        {
            bool start = profile == lastClick && Time.unscaledTime - lastClickTime < DoubleClick;
            // Cleared after a start, so a third quick click doesn't start again.
            lastClick = start ? null : profile;
            lastClickTime = Time.unscaledTime;
            Select(profile);
            if (start)
            {
                StartGame();
            }
        }

        private void Select(PlayerProfile profile)
        {
            int i = Profiles(fs).IndexOf(profile);
            // Only a different pick is written. The game's list rebuild then refreshes ours.
            if (i >= 0 && i != Index(fs))
            {
                Index(fs) = i;
                UpdateList.Invoke(fs, null);
            }
        }

        private void StartGame()
        {
            List<PlayerProfile> profiles = Profiles(fs);
            int index = Index(fs);
            if (profiles != null && index >= 0 && index < profiles.Count)
            {
                fs.OnCharacterStart();
            }
        }

        private void Update()
        {
            if (!fs)
            {
                return;
            }
            // The new-character panel hides the lineup and gives the camera back.
            bool front = !fs.m_newCharacterPanel.activeInHierarchy;
            if (front != cameraPulled)
            {
                PullCamera(front);
            }
            foreach (Slot slot in slots)
            {
                // Only spawned characters are hidden. The preview is left to the game.
                if (slot.Player && slot.Owned && slot.Player.gameObject.activeSelf != front)
                {
                    slot.Player.gameObject.SetActive(front);
                }
            }
            // Our panel only while the game's select panel is up and the remove dialog isn't.
            bool onScreen = fs.m_selectCharacterPanel.activeInHierarchy
                && !(fs.m_removeCharacterDialog && fs.m_removeCharacterDialog.activeInHierarchy);
            if (panel.gameObject.activeSelf != onScreen)
            {
                panel.gameObject.SetActive(onScreen);
                // Remembered so Escape on this frame can be ignored.
                shownFrame = Time.frameCount;
            }
            if (onScreen)
            {
                Fit();
                foreach (Mirror mirror in mirrors)
                {
                    UpdateMirror(mirror);
                }
            }
            if (!front)
            {
                return;
            }
            foreach (Slot slot in slots)
            {
                Animate(slot);
            }
            if (onScreen)
            {
                Controls();
            }
        }

        /// <summary>Up and down the list, enter to play, back to leave, and a character at the fire
        /// picked by clicking it the same way a row is.</summary>
        private void Controls()
        {
            int move = 0;
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetKeyDown(KeyCode.UpArrow, false))
            {
                move = -1;
            }
            else if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetKeyDown(KeyCode.DownArrow, false))
            {
                move = 1;
            }
            if (move != 0 && rows.Count > 0)
            {
                // -1 when no row is marked. Up and Down then both land on the first row.
                int selected = rows.FindIndex(r => r.Selected);
                Select(rows[Mathf.Clamp(selected + move, 0, rows.Count - 1)].Profile);
            }
            if (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
            {
                if (fs.m_csStartButton.gameObject.activeSelf)
                {
                    StartGame();
                }
                else if (fs.m_csNewBigButton.gameObject.activeSelf)
                {
                    fs.m_csNewBigButton.onClick.Invoke();
                }
            }
            else if (ZInput.GetButtonDown("JoyButtonB")
                // Escape the same frame the screen appeared on is the press that opened it.
                || (ZInput.GetKeyDown(KeyCode.Escape, false) && Time.frameCount != shownFrame))
            {
                // Goes through the vanilla Back button, found by its name.
                mirrors.FirstOrDefault(m => m.Vanilla && m.Vanilla.name == "Back")?.Vanilla.onClick.Invoke();
            }
            else
            {
                // The character under the pointer, and nothing while the pointer is over the UI.
                Slot pick = null;
                if (!EventSystem.current || !EventSystem.current.IsPointerOverGameObject())
                {
                    Ray ray = cam.ScreenPointToRay(ZInput.pointerPosition);
                    float nearest = float.PositiveInfinity;
                    // RaycastAll is unsorted, so the nearest hit on a lineup character is tracked
                    // by hand, out to 30.
                    foreach (RaycastHit hit in Physics.RaycastAll(ray, 30f))
                    {
                        Player character = hit.collider.GetComponentInParent<Player>();
                        Slot found = character ? slots.FirstOrDefault(s => s.Player == character) : null;
                        if (found != null && hit.distance < nearest)
                        {
                            nearest = hit.distance;
                            pick = found;
                        }
                    }
                }
                if (pick != null && ZInput.GetMouseButtonDown(0))
                {
                    Click(pick.Profile);
                }
                // A character the pointer lands on plays an emote.
                if (pick != null && pick != hovered)
                {
                    Play(pick);
                }
                hovered = pick;
            }
        }

        // The panel is scaled down to fit canvases that are too short for it.
        private void Fit()
        {
            float availableHeight = ((RectTransform)panel.parent).rect.height;
            // Work happens only when the canvas height changes.
            if (!Mathf.Approximately(availableHeight, canvasHeight))
            {
                canvasHeight = availableHeight;
                // At 86% of the canvas height at most. A 600-high canvas gives 0.86 × 600 / 700 ≈
                // 0.74.
                float scale = Mathf.Min(1f, 0.86f * availableHeight / Height);
                panel.localScale = new Vector3(scale, scale, 1f);
                // The panel's width changed, so the framing is redone.
                if (cameraPulled)
                {
                    PullCamera(true);
                }
            }
        }

        /// <summary>The camera on the focused character, or on the whole lineup when none is focused,
        /// kept clear of the panel; the game's own camera spot while we're off the screen.</summary>
        private void PullCamera(bool pulled)
        {
            cameraPulled = pulled;
            Transform marker = fs.m_cameraMarkerCharacter;
            if (!pulled || slots.Count == 0)
            {
                marker.SetPositionAndRotation(cameraHome, cameraHomeRotation);
                return;
            }
            Slot look = slots.FirstOrDefault(s => s.Profile == focused);
            if (look != null)
            {
                Vector3 spot = look.Pos;
                Frame(new List<Vector3> { spot }, FocusRadius, FocusDistance, spot.y + FocusHeight, spot.y + FocusLook);
                return;
            }
            // The fire counts in the middle too.
            List<Vector3> people = slots.Select(s => s.Pos).Append(fire.position).ToList();
            Vector3 middle = people.Aggregate(Vector3.zero, (v, p) => v + p) / people.Count;
            // Keeps the game camera's level distance and height.
            Frame(people, BodyRadius, Vector3.ProjectOnPlane(cameraHome - middle, Vector3.up).magnitude, cameraHome.y, middle.y + LookHeight);
        }

        /// <summary>Put the eye and the look for a bundle of points: the eye a backed-off distance from
        /// their middle (backing off until they all fit), the look level at the given height, turned
        /// aside so that they fall beside the panel.</summary>
        private void Frame(List<Vector3> points, float radius, float distance, float eyeHeight, float lookHeight)
        {
            Transform marker = fs.m_cameraMarkerCharacter;
            Vector3 middle = points.Aggregate(Vector3.zero, (v, p) => v + p) / points.Count;
            Vector3 offHome = cameraHome - middle;
            offHome.y = 0f;
            offHome.Normalize();
            // Where the panel's right edge is, as a share of the canvas's width.
            float width = ((RectTransform)panel.parent).rect.width;
            // For a 1920-wide canvas at scale 1: (32 + 420) / 1920 ≈ 0.235.
            float panelAt = width > 0f ? Mathf.Clamp01((PanelGap + Width * panel.localScale.x) / width) : 0f;
            // The tangent of half the horizontal field of view.
            float fov = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect;
            // Edges of the free area in screen units from -1 to 1, moved in by the margin. A panel
            // at 0.235 gives -0.53 + 0.2 = -0.33 on the left, and 1 - 0.2 = 0.8 on the right.
            float left = Mathf.Atan((panelAt * 2f - 1f + FrameMargin * 2f) * fov) * Mathf.Rad2Deg;
            float right = Mathf.Atan((1f - FrameMargin * 2f) * fov) * Mathf.Rad2Deg;
            Vector3 eye = cameraHome;
            float off = 0f;
            float far = 0f;
            // Up to 40 steps of 0.25, so at most 10 further back, until the points' angular span
            // fits between left and right.
            for (int step = 0; step < 40; step++)
            {
                eye = middle + offHome * distance;
                eye.y = eyeHeight;
                off = float.PositiveInfinity;
                far = float.NegativeInfinity;
                foreach (Vector3 point in points)
                {
                    Vector3 d = Vector3.ProjectOnPlane(point - eye, Vector3.up);
                    float angle = Vector3.SignedAngle(-offHome, d, Vector3.up);
                    // The half-angle a body of this radius covers. Min keeps Asin defined when the
                    // eye is inside the radius, and Max avoids dividing by zero.
                    float half = Mathf.Asin(Mathf.Min(1f, radius / Mathf.Max(d.magnitude, 0.01f))) * Mathf.Rad2Deg;
                    off = Mathf.Min(off, angle - half);
                    far = Mathf.Max(far, angle + half);
                }
                if (far - off <= right - left)
                {
                    break;
                }
                distance += 0.25f;
            }
            // Turns so the middle of the points' span lands on the middle of the free area.
            Vector3 forward = Quaternion.AngleAxis((off + far - left - right) / 2f, Vector3.up) * -offHome;
            // The look point only sets the pitch, from eye height to lookHeight.
            Vector3 looking = eye + forward * distance;
            looking.y = lookHeight;
            marker.SetPositionAndRotation(eye, Quaternion.LookRotation(looking - eye));
        }

        private void ClearLineup()
        {
            foreach (Slot slot in slots)
            {
                if (slot.Owned && slot.Player)
                {
                    Destroy(slot.Player.gameObject);
                }
            }
            slots.Clear();
            hovered = null;
        }

        /// <summary>The lineup at its spots around the fire, each on the ground there, and the emotes the
        /// characters' animator has of the ones we want.</summary>
        private void BuildLineup(List<PlayerProfile> pick)
        {
            ClearLineup();
            Vector3 middle = fire.position;
            Vector3 away = cameraHome - middle;
            away.y = 0f;
            away.Normalize();
            for (int i = 0; i < pick.Count; i++)
            {
                Slot slot = new Slot { Profile = pick[i] };
                (float angle, float distance) = Spots[i];
                // The spot's angle is measured from the direction towards the camera. At 0 the
                // spot would lie between the fire and the camera.
                Vector3 ahead = middle + Quaternion.Euler(0f, angle, 0f) * (away * distance);
                ahead.y = Ground(ahead);
                slot.Pos = ahead;
                Pose(slot, out Vector3 at, out Quaternion rot);
                Use(slot, Spawn(pick[i], at, rot), true);
                slots.Add(slot);
            }

            // Worked out once, from the first character, and kept for the life of this screen.
            if (emotes == null && slots.Count > 0 && slots[0].Anim)
            {
                HashSet<string> have = new HashSet<string>(slots[0].Anim.parameters
                    .Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));
                emotes = WantedEmotes.Where(e => have.Contains("emote_" + e)).ToArray();
            }
        }

        /// <summary>The ground at a point, ignoring players; the fire's height when nothing is hit.</summary>
        private float Ground(Vector3 pos)
        {
            float height = float.NegativeInfinity;
            // Finds ground within 3 above or below the spot.
            foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 3f, Vector3.down, 6f))
            {
                if (!hit.collider.transform.GetComponentInParent<Player>() && hit.point.y > height)
                {
                    height = hit.point.y;
                }
            }
            return height > float.NegativeInfinity ? height : fire.position.y;
        }

        /// <summary>Where a character stands, at its spot, and which way it faces: the fire.</summary>
        private void Pose(Slot slot, out Vector3 at, out Quaternion rot)
        {
            at = slot.Pos;
            rot = Facing(slot.Pos, fire.position);
        }

        /// <summary>
        /// The flattened direction must not be zero. The spots are at least 2.3 from the fire, so
        /// it never is here.
        /// </summary>
        private static Quaternion Facing(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            d.y = 0f;
            return Quaternion.LookRotation(d);
        }

        /// <summary>A Player from the game's own prefab, loaded with a profile: kept off the network and
        /// without its Rigidbody.</summary>
        private Player Spawn(PlayerProfile profile, Vector3 pos, Quaternion rot)
        {
            // Set only around Instantiate and cleared in finally, so a throw can't leave it on for
            // the game.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = Object.Instantiate(fs.m_playerPrefab, pos, rot);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // Without it the character stays where it was put.
            Destroy(go.GetComponent<Rigidbody>());
            foreach (Animator animator in go.GetComponentsInChildren<Animator>())
            {
                animator.updateMode = AnimatorUpdateMode.Normal;
            }
            Player player = go.GetComponent<Player>();
            try
            {
                profile.LoadPlayerData(player);
            }
            catch (Exception error)
            {
                // A character whose load fails still stands at the fire.
                BodyReplacerMod.Log.LogWarning($"Character select: could not load {profile.GetFilename()} for the fire: {error.Message}");
            }
            return player;
        }

        /// <summary>Take over a character: its hand items hidden, its animator found, and its sit state
        /// and emote reset.</summary>
        private static void Use(Slot slot, Player player, bool owned)
        {
            if (player)
            {
                player.HideHandItems(false, false);
            }
            slot.Player = player;
            slot.Anim = player ? CharacterAnimator(player) : null;
            slot.Owned = owned;
            // Null makes the next Raise write its state.
            slot.Up = null;
            slot.Phase = 0;
        }

        /// <summary>Make sure a character is sitting or standing, and only write that when it changes.</summary>
        private static void Raise(Slot slot, bool up)
        {
            if (slot.Up != up)
            {
                slot.Up = up;
                slot.Anim.SetBool(SitHash, !up);
            }
        }

        /// <summary>A character stands up and plays a random one of the emotes.</summary>
        private void Play(Slot slot)
        {
            if (!slot.Anim || slot.Phase != 0 || emotes == null || emotes.Length == 0)
            {
                return;
            }
            Raise(slot, true);
            string emote = emotes[Random.Range(0, emotes.Length)];
            slot.Anim.SetTrigger("emote_stop");
            slot.Anim.ResetTrigger("emote_stop");
            slot.Anim.SetTrigger("emote_" + emote);
            // The state before the emote, so the switch to an emote-tagged state can be seen.
            slot.StartHash = slot.Anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            slot.Started = Time.time;
            slot.Phase = 1;
        }

        /// <summary>Each frame: follow an emote until it's over, stand up while emoting or focused and
        /// sit otherwise, and turn towards the camera when standing and the fire when sitting.</summary>
        private void Animate(Slot slot)
        {
            if (!slot.Anim || !slot.Anim.isInitialized || !slot.Player)
            {
                return;
            }
            if (slot.Settle)
            {
                slot.Settle = false;
                // Sat down at once: the animator is run ahead through the blend.
                slot.Up = false;
                slot.Anim.SetBool(SitHash, true);
                // Runs 8 × 0.5 = 4 seconds of animation in one frame.
                for (int i = 0; i < 8; i++)
                {
                    slot.Anim.Update(0.5f);
                }
                return;
            }
            AnimatorStateInfo state = slot.Anim.GetCurrentAnimatorStateInfo(0);
            if (slot.Phase == 1 && state.fullPathHash != slot.StartHash && state.tagHash == EmoteTag)
            {
                slot.Phase = 2;
                slot.EmoteHash = state.fullPathHash;
            }
            else if ((slot.Phase == 2 && state.fullPathHash != slot.EmoteHash)
                || (slot.Phase != 0 && Time.time - slot.Started > 6f))
            {
                slot.Phase = 0;
            }
            bool up = slot.Phase != 0 || slot.Profile == focused;
            Raise(slot, up);
            // The preview turns only while standing, and is otherwise left as placed.
            if (slot.Owned || up)
            {
                Vector3 look = (up ? cam.transform.position : fire.position) - slot.Player.transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                {
                    // At most 360° per second.
                    slot.Player.transform.rotation = Quaternion.RotateTowards(slot.Player.transform.rotation,
                        Quaternion.LookRotation(look), 360f * Time.deltaTime);
                }
            }
        }

        /// <summary>A row of ours: its profile, its copied element, the game's 'selected' mark on it, and
        /// whether it's the chosen one.</summary>
        private sealed class Row
        {
            public PlayerProfile Profile;
            public GameObject Root;
            public GameObject Mark;
            public bool Selected;
        }

        /// <summary>One character of the lineup at the fire.</summary>
        private sealed class Slot
        {
            public PlayerProfile Profile;
            public Player Player;
            public Animator Anim;
            public Vector3 Pos;
            public bool Owned;

            // The sit state last written, so it's only set when it changes.
            public bool? Up;

            /// <summary>
            /// Set when the preview joins a slot, and consumed by Animate.
            /// </summary>
            public bool Settle;
            public int Phase; // 0 none, 1 started, 2 playing
            public int StartHash;
            public int EmoteHash;
            public float Started;
        }

        /// <summary>A button of the game's we've built a copy of: Shown is set for the buttons that are
        /// ours alone, which the game never switches.</summary>
        private sealed class Mirror
        {
            public Button Ours;
            public Button Vanilla;
            public TMP_Text From;
            public TMP_Text To;
            public Func<bool> Shown;
        }
    }
}

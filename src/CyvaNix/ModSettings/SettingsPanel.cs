/*
 * Shows the plugin's config entries, grouped by section, in a window on its own overlay canvas.
 * Each entry gets a toggle for bool, a key capture for KeyboardShortcut, or a text field
 * otherwise. Each frame, Update shows the menu button while the game's menu is visible and the
 * window is closed. While the window is open, it reads a pending shortcut key, commits fields that
 * lost focus, and refreshes rows after any change. Open rebuilds the window and subscribes to
 * SettingChanged; Close unsubscribes and destroys it. Folded sections and the dragged position are
 * static, so they carry over between openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyvaNix.ModSettings
{
    // The plugin's config entries by section, editable in game. Opened from the "Mod Settings" button shown
    // while the game's menu is open; every change goes through the entry, so the file is saved and
    // SettingChanged reaches the mod's listeners.
    internal sealed class SettingsPanel : MonoBehaviour
    {
        private const float Width = 620f;
        private const float TitleHeight = 40f;
        private const float RowHeight = 32f;
        private const float Gap = 2f;
        private const float Pad = 10f;

        /// <summary>
        /// Static, so every instance reads the same flag; Open sets it and Close clears it.
        /// </summary>
        internal static bool IsOpen { get; private set; }
        internal BaseUnityPlugin Plugin;

        /// <summary>
        /// Names of folded sections; kept across Close and Open.
        /// </summary>
        private static readonly HashSet<string> Folded = new HashSet<string>();
        /// <summary>
        /// Never taken as the shortcut's main key by ReadKey; those held at the press are added as
        /// modifiers.
        /// </summary>
        private static readonly KeyCode[] Modifiers =
            { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        /// <summary>
        /// Last position the window was dragged to, applied again by Open.
        /// </summary>
        private static Vector2 s_position;

        private RectTransform canvas;
        private Button menuButton;
        private RectTransform window;
        /// <summary>
        /// Display order for Layout: a header has Go set and no Row, and each entry row has a Row
        /// and no Go.
        /// </summary>
        private readonly List<(GameObject Go, string Section, Row Row)> items = new List<(GameObject, string, Row)>();
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// The shortcut row waiting for a key press, or null.
        /// </summary>
        private Row waiting;
        /// <summary>
        /// Set by SettingChanged, so Update runs Refresh once however many changes came in that
        /// frame.
        /// </summary>
        private bool changed;

        /// <summary>
        /// AddRow sets exactly one of Toggle, Key or Field; Shown is the text Refresh last put into
        /// Field.
        /// </summary>
        private sealed class Row
        {
            public ConfigEntryBase Entry;
            public Image Box;
            public Toggle Toggle;
            public GameObject Check;
            public TMP_Text Key;
            public TMP_InputField Field;
            public string Shown;
            public Button Reset;
        }

        private void Update()
        {
            // A window destroyed without Close gets its state reset here.
            if (IsOpen && !window)
                Close();
            bool menu = Menu.IsVisible() && !IsOpen;
            if (menu && !menuButton)
                BuildMenuButton();
            if (menuButton && menuButton.gameObject.activeSelf != menu)
                menuButton.gameObject.SetActive(menu);
            if (!IsOpen)
                return;

            if (waiting != null)
                ReadKey();
            // Typed values are taken once the field is left.
            foreach (Row row in rows)
                if (row.Field && !row.Field.isFocused && row.Field.text != row.Shown)
                    Set(row, row.Field.text);
            if (changed)
                Refresh();
        }

        private void OnDestroy() => Close();

        internal void Open()
        {
            // Closing first keeps a reopen from stacking windows or SettingChanged subscriptions.
            Close();
            BuildCanvas();
            window = (RectTransform)Widgets.Box(canvas, "CyvaNix Mod Settings", Theme.Panel, Theme.PanelOutline, 2f).transform;
            window.anchorMin = window.anchorMax = window.pivot = new Vector2(0.5f, 0.5f);
            // The height is replaced by Layout.
            window.sizeDelta = new Vector2(Width, 400f);
            window.anchoredPosition = s_position;

            Image title = Widgets.Box(window, "Title", Theme.Header);
            Widgets.Place(title.gameObject, new Vector2(0, 1), Vector2.one, new Vector2(2, -TitleHeight), new Vector2(-2, -2));
            DragMove drag = title.gameObject.AddComponent<DragMove>();
            drag.Target = window;
            drag.OnMoved = p => s_position = p;
            Widgets.Place(Widgets.Label(title.transform, Plugin.Info.Metadata.Name + " " + Translations.Text("Settings"), 20f, Theme.Accent,
                TextAlignmentOptions.Left, false).gameObject, Vector2.zero, Vector2.one, new Vector2(12, 0), new Vector2(-90, 0));
            Image link = Widgets.New<Image>(title.transform, "Discord");
            link.sprite = LinkIcons.Discord;
            Widgets.Place(link.gameObject, new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(-78, -13), new Vector2(-52, 13));
            link.gameObject.AddComponent<Button>().onClick.AddListener(() => Application.OpenURL(BodyReplacer.BodyReplacerMod.PluginLink));
            CloseIcon close = Widgets.New<CloseIcon>(title.transform, "Close");
            close.color = Theme.Text;
            Widgets.Place(close.gameObject, new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(-34, -9), new Vector2(-16, 9));
            close.gameObject.AddComponent<Button>().onClick.AddListener(Close);

            // GroupBy keeps sections, and the entries within them, in first-seen order.
            foreach (var section in Plugin.Config.Values.GroupBy(e => e.Definition.Section))
            {
                Image header = Widgets.Box(window, section.Key, Theme.Header);
                DownArrowIcon arrow = Widgets.New<DownArrowIcon>(header.transform, "Fold");
                arrow.color = Theme.Text;
                arrow.raycastTarget = false;
                Widgets.Place(arrow.gameObject, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, -6), new Vector2(22, 6));
                Widgets.Place(Widgets.Label(header.transform, section.Key, 18f, Theme.Accent, TextAlignmentOptions.Left, false).gameObject,
                    Vector2.zero, Vector2.one, new Vector2(32, 0), Vector2.zero);
                string name = section.Key;
                header.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    // Remove returns false when the section was open, so the click folds it;
                    // otherwise the Remove has just unfolded it.
                    if (!Folded.Remove(name))
                        Folded.Add(name);
                    Layout();
                });
                items.Add((header.gameObject, name, null));
                foreach (ConfigEntryBase entry in section)
                    items.Add((null, name, AddRow(entry)));
            }
            IsOpen = true;
            Plugin.Config.SettingChanged += OnSettingChanged;
            Layout();
            Refresh();
        }

        internal void Close()
        {
            if (Plugin != null)
                Plugin.Config.SettingChanged -= OnSettingChanged;
            if (window)
                Destroy(window.gameObject);
            window = null;
            items.Clear();
            rows.Clear();
            waiting = null;
            IsOpen = false;
        }

        private Row AddRow(ConfigEntryBase entry)
        {
            Row row = new Row { Entry = entry, Box = Widgets.Box(window, entry.Definition.Key, Theme.RowEven) };
            Transform box = row.Box.transform;
            Widgets.Place(Widgets.Label(box, entry.Definition.Key, 17f, Theme.Text, TextAlignmentOptions.Left, false).gameObject,
                Vector2.zero, new Vector2(0.45f, 1), new Vector2(12, 0), new Vector2(-6, 0));
            if (entry.SettingType == typeof(bool))
            {
                row.Toggle = Widgets.New<Toggle>(box, "Toggle");
                row.Toggle.gameObject.AddComponent<Image>().color = Theme.Field;
                Widgets.Place(row.Toggle.gameObject, new Vector2(0.45f, 0.5f), new Vector2(0.45f, 0.5f), new Vector2(0, -12), new Vector2(24, 12));
                Image check = Widgets.New<Image>(row.Toggle.transform, "Checkmark");
                check.color = Theme.Accent;
                check.raycastTarget = false;
                Widgets.Fill(check.gameObject, 5f);
                row.Check = check.gameObject;
                row.Toggle.onValueChanged.AddListener(on => Set(row, on));
            }
            else
            {
                Image field = Widgets.New<Image>(box, "Value");
                field.color = Theme.Field;
                // The field stops 40 units short of the right edge to leave room for the reset
                // icon.
                Widgets.Place(field.gameObject, new Vector2(0.45f, 0), Vector2.one, new Vector2(0, 4), new Vector2(-40, -4));
                TMP_Text text = Widgets.Label(field.transform, "", 16f, Theme.Text, TextAlignmentOptions.Left, false);
                Widgets.Place(text.gameObject, Vector2.zero, Vector2.one, new Vector2(8, 0), new Vector2(-8, 0));
                if (entry.SettingType == typeof(KeyboardShortcut))
                {
                    row.Key = text;
                    // Clicking starts key capture, and Refresh shows the prompt in place of the
                    // value.
                    field.gameObject.AddComponent<Button>().onClick.AddListener(() => { waiting = row; Refresh(); });
                }
                else
                {
                    row.Field = field.gameObject.AddComponent<TMP_InputField>();
                    row.Field.textComponent = text;
                }
            }
            ResetIcon reset = Widgets.New<ResetIcon>(box, "Reset");
            reset.color = Theme.Text;
            Widgets.Place(reset.gameObject, new Vector2(1, 0), Vector2.one, new Vector2(-34, 2), new Vector2(-6, -2));
            row.Reset = reset.gameObject.AddComponent<Button>();
            // DefaultValue is not a string for non-string entries, so Set assigns it directly
            // instead of parsing.
            row.Reset.onClick.AddListener(() => Set(row, row.Entry.DefaultValue));
            rows.Add(row);
            return row;
        }

        // Rows of folded sections are hidden and the rest close up; the window fits what is shown.
        private void Layout()
        {
            // Example: section A open with 3 rows and section B folded shows 5 items, so y = 50 +
            // 5 × 34 = 220 and the height is 220 − 2 + 10 = 228.
            float y = TitleHeight + Pad;
            int n = 0;
            foreach (var item in items)
            {
                GameObject go = item.Row != null ? item.Row.Box.gameObject : item.Go;
                bool shown = item.Row == null || !Folded.Contains(item.Section);
                go.SetActive(shown);
                if (item.Row == null)
                {
                    // The arrow turns 90 degrees while its section is folded.
                    go.transform.Find("Fold").localRotation = Quaternion.Euler(0, 0, Folded.Contains(item.Section) ? 90f : 0f);
                    // Stripes restart after each header.
                    n = 0;
                }
                else if (shown)
                    item.Row.Box.color = n++ % 2 == 0 ? Theme.RowEven : Theme.RowOdd;
                if (!shown)
                    continue;
                Widgets.Place(go, new Vector2(0, 1), Vector2.one, new Vector2(Pad, -(y + RowHeight)), new Vector2(-Pad, -y));
                y += RowHeight + Gap;
            }
            window.sizeDelta = new Vector2(Width, y - Gap + Pad);
        }

        private void Refresh()
        {
            changed = false;
            foreach (Row row in rows)
            {
                object value = row.Entry.BoxedValue;
                if (row.Toggle)
                {
                    // Set without notify so refreshing never fires Set.
                    row.Toggle.SetIsOnWithoutNotify((bool)value);
                    row.Check.SetActive((bool)value);
                }
                else if (row.Key)
                    row.Key.text = row == waiting ? Translations.Text("Press a key...") : value.ToString();
                else if (!row.Field.isFocused)
                    row.Field.text = row.Shown = row.Entry.GetSerializedValue();
                // Reset works only while the boxed value is not equal to the default.
                row.Reset.interactable = !Equals(value, row.Entry.DefaultValue);
            }
        }

        // Text goes through the entry's own parsing (numbers are then rounded by ConfigRounding); a text that does
        // not parse leaves the value as it was.
        private void Set(Row row, object value)
        {
            // A string entry stores the text as given; every other type parses it through the
            // entry.
            if (value is string text && row.Entry.SettingType != typeof(string))
                row.Entry.SetSerializedValue(text);
            else
                row.Entry.BoxedValue = value;
            // Saved here only when the file does not save on set by itself.
            if (!row.Entry.ConfigFile.SaveOnConfigSet)
                row.Entry.ConfigFile.Save();
            Refresh();
        }

        // The next key pressed becomes the shortcut, with the modifiers held; Escape keeps the old one.
        private void ReadKey()
        {
            // Every KeyCode is scanned each frame; the first non-modifier key pressed ends the
            // capture.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || Modifiers.Contains(key) || !ZInput.GetKeyDown(key, false))
                    continue;
                Row row = waiting;
                // Cleared before Set so the Refresh inside Set shows the new shortcut rather than
                // the prompt.
                waiting = null;
                if (key == KeyCode.Escape)
                    Refresh();
                else
                    Set(row, new KeyboardShortcut(key, Modifiers.Where(m => ZInput.GetKey(m, false)).ToArray()));
                return;
            }
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs args) => changed = true;

        private void BuildCanvas()
        {
            if (canvas)
                return;
            // Created once and shared by the menu button and every window; the high sorting order
            // draws it above canvases with a lower order.
            GameObject go = new GameObject("CyvaNix ModSettings", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            go.GetComponent<Canvas>().sortingOrder = 30000;
            canvas = (RectTransform)go.transform;
            canvas.sizeDelta = new Vector2(1920f, 1080f);
        }

        private void BuildMenuButton()
        {
            BuildCanvas();
            Image button = Widgets.Box(canvas, "Mod Settings", Theme.Panel, Theme.PanelOutline, 2f);
            // 220 units wide and 44 tall, centred horizontally, 40 units above the canvas's bottom
            // edge.
            Widgets.Place(button.gameObject, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-110, 40), new Vector2(110, 84));
            Widgets.Label(button.transform, Translations.Text("Mod Settings"), 20f, Theme.Text, TextAlignmentOptions.Center, false);
            menuButton = button.gameObject.AddComponent<Button>();
            menuButton.onClick.AddListener(Open);
        }
    }
}

/*
 * Builds and drives an appearance panel placed beside the game's customization window for bodies
 * that have a profile. Tick runs each frame with the current PlayerCustomizaton. It ticks the
 * armor and tattoo panels on the same object and resolves the edited player and profile. It
 * rebuilds the panel when either of those or the window changes, snapshots the stored look on
 * first showing, and pushes current values into every row. StepHair and StepBeard move the arrows
 * through the profile's own lists. Finish restores the snapshot on cancel. Place moves the
 * creator's camera from the zoom and orbit that Tick updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNix.ModSettings;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BodyReplacer
{
    // The Zalrotro's look in the character creator, the barber and the style fork: a panel beside the
    // game's window whose rows edit what Appearance stores, the hair and beard arrows stepping through
    // the Zalrotro's own hairs and beards, and the creator's zoomed and spun preview. Cancel puts back
    // the look the panel opened with.
    internal sealed class ColorPanel : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in canvas units; Build stacks rows downward from the top, each RowHeight
        /// plus RowGap below the previous one.
        /// </summary>
        private const float Pad = 10f;
        private const float TitleHeight = 40f;
        private const float RowHeight = 34f;
        private const float RowGap = 2f;
        private const float Gap = 8f;
        private const float Width = 400f;

        /// <summary>
        /// The instance ticking the character creator (neither barber nor style rows); only it
        /// reads the scroll wheel and orbit, and OnDestroy clears it.
        /// </summary>
        internal static ColorPanel Creator;

        /// <summary>
        /// When set, Build adds Body and Skin rows through SetModel, SkinNow and SetSkin, and the
        /// panel shows even for a player without a profile.
        /// </summary>
        internal bool StyleRows;
        internal Action<int> SetModel;
        internal Func<float> SkinNow;
        internal Action<float> SetSkin;
        /// <summary>
        /// Kept in 0..1 by Tick's scroll handling and eased in Place; reset whenever a new snapshot
        /// is taken or the panel hides.
        /// </summary>
        internal float zoom;
        internal readonly PreviewOrbit orbit = new();
        /// <summary>
        /// Created on the first Place call and destroyed with this component.
        /// </summary>
        internal Light fill;

        [NonSerialized] private GameObject panel;
        [NonSerialized] private RectTransform frame;
        [NonSerialized] private Player player;
        [NonSerialized] private BodyProfile profile;
        /// <summary>
        /// Values of Keys when the panel was shown, null for keys not present; null as a whole
        /// means no snapshot yet.
        /// </summary>
        [NonSerialized] private Dictionary<string, string> before;
        /// <summary>
        /// Running top offset while Build and Row stack rows.
        /// </summary>
        [NonSerialized] private float y;
        /// <summary>
        /// One getter and display action per row; Tick re-shows every row each frame so changes
        /// made elsewhere appear.
        /// </summary>
        [NonSerialized] private readonly List<(Func<float> Get, Action<float> Show)> rows = new();
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        // The custom data the rows write; the tattoo panel keeps its own.
        private static readonly string[] Keys =
            { Appearance.Key, Appearance.MuscleKey, Appearance.HideIrisKey, CustomHairs.Key, Beards.Key };

        // The last two are shapes of the female body only.
        private static readonly (string Label, string Field, float Min, float Max)[] LookRows =
        {
            ("Hair Hue", nameof(Appearance.HairHue), 0f, 1f),
            ("Hair Saturation", nameof(Appearance.HairSaturation), 0f, 1f),
            ("Hair Brightness", nameof(Appearance.HairValue), 0f, 1f),
            ("Eye Hue", nameof(Appearance.EyeHue), 0f, 1f),
            ("Eye Saturation", nameof(Appearance.EyeSaturation), 0f, 1f),
            ("Eye Brightness", nameof(Appearance.EyeValue), 0f, 1f),
            ("Glow", nameof(Appearance.Glow), 0f, 3f),
            ("Iris Size", nameof(Appearance.IrisSize), 0.5f, 1.2f),
            ("Breasts", nameof(Appearance.BreastSize), -100f, 100f),
            ("Butt", nameof(Appearance.ButtSize), -100f, 100f),
        };

        /// <summary>
        /// Bound once through AccessTools to PlayerCustomizaton's GetPlayer method, so calls need
        /// no reflection lookup.
        /// </summary>
        private static readonly Func<PlayerCustomizaton, Player> GetPlayer =
            AccessTools.MethodDelegate<Func<PlayerCustomizaton, Player>>(
                AccessTools.Method(typeof(PlayerCustomizaton), "GetPlayer"));

        internal bool PreviewShown => panel && panel.activeSelf && player;

        // The style fork's copy edits the fork's player; the game's own windows ask the game.
        private static Player Who(PlayerCustomizaton p) =>
            StyleFork.current && StyleFork.current.fork == p ? StyleFork.current.player : GetPlayer(p);

        /// <summary>
        /// With no VisualPrefab loaded every player counts as having no profile, which turns all
        /// the Zalrotro paths off.
        /// </summary>
        private static BodyProfile ProfileOf(Player who) => BodyReplacerMod.VisualPrefab ? BodyProfile.For(who) : null;

        internal static bool IsZalrotro(PlayerCustomizaton p) => ProfileOf(Who(p)) != null;

        /// <summary>
        /// Returns true only when the player has no profile, leaving the arrow to the caller;
        /// otherwise false, whether or not the hair changed.
        /// </summary>
        internal static bool StepHair(PlayerCustomizaton p, int dir)
        {
            var who = Who(p);
            var body = ProfileOf(who);
            if (body == null)
            {
                return true;
            }
            // No wrap-around: with 3 hairs, index 3 plus 1 is 4, past the count, so the hair stays
            // as it is.
            var index = HairIndex(body, who) + dir;
            if (index >= 0 && index <= CustomHairs.For(body).Count)
            {
                SetHair(body, who, index);
            }
            return false;
        }

        internal static bool StepBeard(PlayerCustomizaton p, int dir)
        {
            var who = Who(p);
            var body = ProfileOf(who);
            if (body == null)
            {
                return true;
            }
            var index = Beards.Of(who) + dir;
            // A body without beards still returns false, so the arrow does nothing.
            if (body.Beards && index >= 0 && index <= Beards.Names.Length)
            {
                Beards.Set(who, index);
            }
            return false;
        }

        // 0 is no hair, then the body's hairs in CustomHairs' order.
        private static int HairIndex(BodyProfile body, Player who)
        {
            // A stored hair that resolves to null, or to a definition not in the list (IndexOf
            // gives -1), both come out as 0.
            var def = CustomHairs.Resolve(body, CustomHairs.Of(who));
            return def == null ? 0 : CustomHairs.For(body).IndexOf(def) + 1;
        }

        private static void SetHair(BodyProfile body, Player who, int index)
        {
            var all = CustomHairs.For(body);
            // Index 0 or an empty list clears the hair; too large an index is clamped, so with 3
            // hairs index 5 picks all[2].
            CustomHairs.Set(who, index <= 0 || all.Count == 0 ? CustomHairs.None : all[Mathf.Min(index, all.Count) - 1].Asset);
        }

        /// <summary>
        /// "No Hair" sits at position 0 so the names line up with HairIndex.
        /// </summary>
        private static string[] HairNames(Player who) =>
            ZalrotroLookApi.CustomHairNames(who.GetPlayerModel()).Prepend(Translations.Text("No Hair")).ToArray();

        private static string Look(Player who) => who.m_customData.TryGetValue(Appearance.Key, out var look) ? look : null;

        internal void Tick(PlayerCustomizaton p)
        {
            // Barber and style-row instances never claim Creator.
            if (!p.m_barberGui && !StyleRows)
            {
                Creator = this;
            }
            var who = Who(p);
            var body = ProfileOf(who);
            var zalrotro = body != null ? who : null;
            // Added on demand and ticked before the backdrop check, so they run even while this
            // panel hides; they get a null player when there is no profile.
            if (!TryGetComponent(out ArmorPanel armor))
            {
                armor = gameObject.AddComponent<ArmorPanel>();
            }
            if (!TryGetComponent(out TattooPanel tattoos))
            {
                tattoos = gameObject.AddComponent<TattooPanel>();
            }
            armor.Tick(p, zalrotro);
            tattoos.Tick(p, zalrotro, armor.Rect);

            // The window is looked up only for profiled bodies or style rows; otherwise the null
            // backdrop hides the panel.
            var backdrop = body != null || StyleRows ? NativeStyle.WindowBackground(p) : null;
            if (!who || !backdrop || !backdrop.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }
            // The old panel is destroyed and rebuilt when the player, window or profile changes.
            // The snapshot survives unless the player changed, so a cancel still restores the look
            // from this player's first showing.
            if (who != player || backdrop != frame || body != profile || !panel)
            {
                if (panel)
                {
                    Destroy(panel);
                }
                if (who != player)
                {
                    before = null;
                }
                player = who;
                frame = backdrop;
                profile = body;
                Build(p);
                // Build leaves the panel null when no canvas is found; the next Tick tries again.
                if (!panel)
                {
                    return;
                }
            }
            if (before == null)
            {
                // Taken after the rebuild, so a later cancel restores exactly these values.
                before = Keys.ToDictionary(k => k, k => who.m_customData.TryGetValue(k, out var v) ? v : null);
                zoom = 0f;
                orbit.Reset();
            }
            if (!panel.activeSelf)
            {
                panel.SetActive(true);
            }
            // Re-placed every frame so the panel keeps up with the game's window.
            Follow();
            foreach (var row in rows)
            {
                row.Show(row.Get());
            }
            if (body != null)
            {
                // The arrows' captions name the Zalrotro's hair and beard, not the game's.
                if (p.m_selectedHair) p.m_selectedHair.text = HairNames(who)[HairIndex(body, who)];
                if (p.m_selectedBeard) p.m_selectedBeard.text = Beards.Label(Beards.Of(who));
            }
            if (Creator == this)
            {
                var scroll = ZInput.GetMouseScrollWheel();
                if (scroll != 0f && !PreviewOrbit.OverPanel())
                {
                    // Scroll is clamped to ±1 and scaled by 0.15: at zoom 0.5, a scroll of 0.1
                    // gives 0.515 and a scroll of 3 gives 0.65; ignored while the mouse is over a
                    // panel.
                    zoom = Mathf.Clamp01(zoom + (Mathf.Clamp(scroll, -1f, 1f) * .15f));
                }
                orbit.Tick();
            }
        }

        private void Build(PlayerCustomizaton p)
        {
            // Cleared first so the destroyed panel's rows are no longer refreshed.
            rows.Clear();
            var canvas = p.GetComponentInParent<Canvas>();
            if (!canvas)
            {
                return;
            }
            // Top-left pivot on a centre anchor, so Follow's anchoredPosition is the panel's
            // top-left corner measured from the canvas centre.
            panel = Widgets.Box((RectTransform)canvas.rootCanvas.transform, "Zalrotro Appearance", Theme.Panel, Theme.PanelOutline, 2f).gameObject;
            var rt = (RectTransform)panel.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.pivot = new Vector2(0f, 1f);
            TitleBar(rt, Translations.Text("Appearance"), Pad);
            y = Pad + TitleHeight + Gap;
            if (StyleRows)
            {
                // Dropdown index 0 is male and 1 is female; dropdown rows ignore min and max.
                Row(p, "Body", () => player.GetPlayerModel(), v => SetModel((int)v), 0f, 1f,
                    new[] { Translations.Text("Male"), Translations.Text("Female") });
                Row(p, "Skin", SkinNow, SetSkin, 0f, 1f);
            }
            if (profile != null)
            {
                // The last two LookRows are left out unless the profile has Morphs.
                foreach (var (label, field, min, max) in LookRows.Take(profile.Morphs ? LookRows.Length : LookRows.Length - 2))
                {
                    Row(p, label, () => ZalrotroLookApi.GetField(Look(player), field), v => SetLook(field, v), min, max);
                }
                Row(p, "Hide Iris", () => Appearance.HideIrisOf(player) ? 1f : 0f, v => Appearance.SetHideIris(player, v > 0f), 0f, 1f,
                    new[] { Translations.Text("No"), Translations.Text("Yes") });
                if (profile.MuscleSlider)
                {
                    // Falls back to the profile's default while no muscle value is stored.
                    Row(p, "Muscle", () => Appearance.MuscleOf(player) ?? profile.MuscleDefault, v => Appearance.SetMuscle(player, v), 0f, 100f);
                }
                Row(p, "Hair", () => HairIndex(profile, player), v => SetHair(profile, player, (int)v), 0f, 0f, HairNames(player));
                if (profile.Beards)
                {
                    Row(p, "Beard", () => Beards.Of(player), v => Beards.Set(player, (int)v), 0f, 0f, ZalrotroLookApi.BeardNames());
                }
            }
            // The last row's trailing RowGap is swapped for Pad. Example: a profile with Morphs,
            // MuscleSlider and Beards gives 14 rows, so y = 58 + 14 × 36 = 562 and the height is
            // 562 − 2 + 10 = 570.
            rt.sizeDelta = new Vector2(Width, y - RowGap + Pad);
        }

        // A labelled row: a dropdown when there are options, otherwise a slider copied from the game's own.
        private void Row(PlayerCustomizaton p, string label, Func<float> get, Action<float> set, float min, float max, string[] options = null)
        {
            // Stripes alternate by the row's position in the panel.
            var row = Widgets.Box((RectTransform)panel.transform, label, rows.Count % 2 == 0 ? Theme.RowEven : Theme.RowOdd);
            PlaceRow(row.gameObject, y, RowHeight, Pad);
            // The label takes the left 40% of the row; the control fills the rest.
            Widgets.Place(Widgets.Label(row.transform, Translations.Text(label), 16f, Theme.Text).gameObject,
                Vector2.zero, new Vector2(.4f, 1f), new Vector2(12f, 2f), new Vector2(-6f, -2f));
            GameObject control;
            if (options != null)
            {
                var dropdown = Widgets.Dropdown(row.transform, 15f);
                dropdown.options = options.Select(o => new TMP_Dropdown.OptionData(o)).ToList();
                dropdown.SetValueWithoutNotify(Mathf.RoundToInt(get()));
                dropdown.onValueChanged.AddListener(i => set(i));
                // Refreshing uses SetValueWithoutNotify so the per-frame Show never fires set.
                rows.Add((get, v => dropdown.SetValueWithoutNotify(Mathf.RoundToInt(v))));
                control = dropdown.gameObject;
            }
            else
            {
                // The slider is cloned from the game's hair-level slider, else from its skin-hue
                // slider, else a bare Slider is added to a box.
                var template = p.m_hairLevel ? p.m_hairLevel : p.m_skinHue;
                var slider = template ? Instantiate(template, row.transform)
                    : Widgets.Box((RectTransform)row.transform, label, Theme.PanelOutline).gameObject.AddComponent<Slider>();
                // A new event, so the copy does not call the game's handlers.
                slider.onValueChanged = new Slider.SliderEvent();
                slider.minValue = min;
                slider.maxValue = max;
                // The value is set before the listener is added, so setup writes nothing.
                slider.SetValueWithoutNotify(get());
                slider.onValueChanged.AddListener(v => set(v));
                rows.Add((get, slider.SetValueWithoutNotify));
                control = slider.gameObject;
            }
            control.name = "Zalrotro " + label;
            Widgets.Place(control, new Vector2(.4f, 0f), Vector2.one, new Vector2(0f, 4f), new Vector2(-6f, -4f));
            y += RowHeight + RowGap;
        }

        private void SetLook(string field, float value)
        {
            // Null when no look is stored yet.
            var look = Look(player);
            // A hair colour set here replaces the game's hair colour.
            if (field.StartsWith("Hair", StringComparison.Ordinal))
            {
                look = ZalrotroLookApi.SetField(look, nameof(Appearance.CustomHair), 1f);
            }
            // The field is written into the look string, and the whole string is parsed and
            // stored, so every change goes through Appearance.Parse.
            Appearance.Set(player, Appearance.Parse(ZalrotroLookApi.SetField(look, field, value)));
        }

        // Beside the game's window, on the side with room for it, tops level.
        private void Follow()
        {
            var rt = (RectTransform)panel.transform;
            var parent = (RectTransform)rt.parent;
            frame.GetWorldCorners(Corners);
            // The window's bottom-left and top-right corners in the panel's parent space.
            var lo = (Vector2)parent.InverseTransformPoint(Corners[0]);
            var hi = (Vector2)parent.InverseTransformPoint(Corners[2]);
            var b = parent.rect;
            // The panel goes right of the window when it fits within the parent's right edge after
            // a 24-unit gap, otherwise left. Example: hi.x 500, width 400, xMax 960 gives 924 ≤
            // 960, so x = 524.
            var x = hi.x + Gap * 3f + rt.sizeDelta.x <= b.xMax ? hi.x + Gap * 3f : lo.x - Gap * 3f - rt.sizeDelta.x;
            // The centre is subtracted because the anchor sits at the parent's centre; the pivot
            // at the top lines the tops up.
            rt.anchoredPosition = new Vector2(x - b.center.x, hi.y - b.center.y);
        }

        internal void Finish(bool cancel)
        {
            // Every key is written back, including null for keys that were absent, and the visual
            // is redrawn to match.
            if (cancel && before != null && player)
            {
                foreach (var key in Keys)
                {
                    Appearance.SetExtra(player, key, before[key]);
                }
                var visual = player.GetComponent<ZalrotroVisual>();
                if (visual)
                {
                    visual.UpdateAppearance();
                }
            }
            // Cleared whether or not it was a cancel, so the next showing takes a fresh snapshot;
            // the armor and tattoo panels get the same flag.
            before = null;
            if (TryGetComponent(out ArmorPanel armor))
            {
                armor.Finish(cancel);
            }
            if (TryGetComponent(out TattooPanel tattoos))
            {
                tattoos.Finish(cancel);
            }
        }

        // The creator's camera while zoomed or spun: from the game's framing towards the face, turned
        // and lifted by the orbit, with a fill light from the camera.
        internal void Place(FejdStartup fs)
        {
            var cam = fs.m_mainCamera.transform;
            var marker = fs.m_cameraMarkerCharacter;
            var feet = player.transform.position;
            var eye = player.GetEyePoint();
            // Smoothstep of zoom: 0.5 stays 0.5, and 0.25 becomes 0.0625 × 2.5 = 0.15625.
            var ease = zoom * zoom * (3f - 2f * zoom);
            // The horizontal direction from the eye toward the game's camera marker; at full zoom
            // the camera sits 0.9 units out along it, looking back at the face.
            var away = Vector3.ProjectOnPlane(marker.position - eye, Vector3.up).normalized;
            cam.position = orbit.Apply(Vector3.Lerp(marker.position, eye + away * .9f, ease), feet);
            // The orbit's yaw turns the blended rotation about the vertical axis.
            cam.rotation = Quaternion.Euler(0f, orbit.yaw, 0f) * Quaternion.Slerp(marker.rotation, Quaternion.LookRotation(-away), ease);
            if (!fill)
            {
                fill = new GameObject("Zalrotro Fill").AddComponent<Light>();
            }
            fill.transform.position = cam.position;
            // Range is twice the camera-to-eye distance; intensity rises from 0.3 at rest to 1 at
            // full zoom.
            fill.range = Vector3.Distance(cam.position, eye) * 2f;
            fill.intensity = Mathf.Lerp(.3f, 1f, ease);
            fill.enabled = true;
        }

        internal static void TitleBar(RectTransform panel, string title, float pad)
        {
            PlaceRow(Widgets.Label(panel, title, 22f, Theme.Text, TextAlignmentOptions.Center).gameObject, pad, TitleHeight, pad);
        }

        // Across the panel below its top (or `width` wide from the left pad).
        internal static void PlaceRow(GameObject row, float y, float height, float pad, float width = -1f)
        {
            // Top edge at y below the panel's top and bottom edge at y + height. Example: y 58,
            // height 34 spans 58 to 92 down. With a width, the right edge sits pad + width from
            // the left instead of pad from the right.
            Widgets.Place(row, new Vector2(0f, 1f), new Vector2(width < 0f ? 1f : 0f, 1f),
                new Vector2(pad, -y - height), new Vector2(width < 0f ? -pad : pad + width, -y));
        }

        private void Hide()
        {
            if (panel && panel.activeSelf)
            {
                panel.SetActive(false);
            }
            // Hiding drops the snapshot and resets zoom and orbit, so the next showing starts from
            // the current look.
            before = null;
            zoom = 0f;
            orbit.Reset();
        }

        private void OnDisable()
        {
            Hide();
        }

        private void OnDestroy()
        {
            // The panel lives on the root canvas and the light on its own object, so neither goes
            // away with this component unless destroyed here.
            if (panel)
            {
                Destroy(panel);
            }
            if (fill)
            {
                Destroy(fill.gameObject);
            }
            if (Creator == this)
            {
                Creator = null;
            }
        }
    }
}

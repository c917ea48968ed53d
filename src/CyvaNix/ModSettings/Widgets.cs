/*
 * Each widget starts from New, which makes a GameObject with a RectTransform on the "UI" layer
 * under a parent. Box, Label and Dropdown then add their components and children, and size them
 * through Place, where anchors are fractions of the parent and offsets are pixels from those
 * anchors. Fill is Place with equal insets. Box draws its outline as four child Images, one per
 * edge. Dropdown puts a Label and an arrow inside itself and wires the label in as the caption, so
 * a caller only has to fill in the options.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyvaNix.ModSettings
{
    /// <summary>
    /// Shared colours for the widgets below, as RGBA components from 0 to 1. Every use in this file
    /// reads Field and Text.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Panel = new Color(0.11f, 0.08f, 0.06f, 0.94f);
        public static readonly Color PanelOutline = new Color(0.62f, 0.45f, 0.25f, 1f);
        public static readonly Color Header = new Color(0.24f, 0.17f, 0.11f, 1f);
        public static readonly Color RowEven = new Color(0.17f, 0.13f, 0.10f, 0.9f);
        public static readonly Color RowOdd = new Color(0.21f, 0.16f, 0.12f, 0.9f);
        public static readonly Color Field = new Color(0.07f, 0.05f, 0.04f, 1f);
        public static readonly Color Accent = new Color(1f, 0.631f, 0.235f, 1f);
        public static readonly Color Text = new Color(1f, 0.888f, 0.686f, 1f);
    }

    // Plain uGUI building blocks in the theme's colours.
    internal static class Widgets
    {
        // A coloured rectangle under parent, with an outline of the given width drawn inside its edges.
        internal static Image Box(RectTransform parent, string name, Color color, Color? outline = null, float width = 1f)
        {
            Image box = New<Image>(parent, name);
            box.color = color;
            if (outline.HasValue)
            {
                // Bottom edge: anchored along the parent's bottom, from offset 0 up to width. With
                // width 2 this is a 2-pixel strip inside the box. The next three lines do the same
                // for the top, left and right edges, with the offsets mirrored so each strip stays
                // inside.
                Edge(box, outline.Value, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, width));
                Edge(box, outline.Value, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -width), new Vector2(0, 0));
                Edge(box, outline.Value, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(width, 0));
                Edge(box, outline.Value, new Vector2(1, 0), new Vector2(1, 1), new Vector2(-width, 0), new Vector2(0, 0));
            }
            return box;
        }

        // A text filling its parent until placed; it takes no clicks.
        internal static TMP_Text Label(Transform parent, string text, float size, Color color,
            TextAlignmentOptions alignment = TextAlignmentOptions.Left, bool wrap = true)
        {
            // Fill with margin 0 stretches the label over its parent. Callers such as Dropdown
            // re-place it afterwards.
            TextMeshProUGUI label = New<TextMeshProUGUI>(parent, "Label");
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // The label takes no clicks, so clicks reach the control it sits on, such as the
            // dropdown.
            label.raycastTarget = false;
            Fill(label.gameObject, 0f);
            return label;
        }

        // A dropdown showing its chosen option in a caption, with an arrow at its right; options are the caller's.
        internal static TMP_Dropdown Dropdown(Transform parent, float size = 16f)
        {
            TMP_Dropdown dropdown = New<TMP_Dropdown>(parent, "Dropdown");
            dropdown.gameObject.AddComponent<Image>().color = Theme.Field;
            TMP_Text caption = Label(dropdown.transform, "", size, Theme.Text, TextAlignmentOptions.Left, false);
            caption.name = "Caption";
            // The caption keeps 8 px clear on the left and 24 px on the right, which leaves room
            // for the arrow placed below.
            Place(caption.gameObject, Vector2.zero, Vector2.one, new Vector2(8, 0), new Vector2(-24, 0));
            DownArrowIcon arrow = New<DownArrowIcon>(dropdown.transform, "Arrow");
            arrow.color = Theme.Text;
            arrow.raycastTarget = false;
            // Both anchors sit at the middle of the right edge, so the arrow is a fixed 12 by 8
            // pixel box, 8 to 20 px in from the right and vertically centred.
            Place(arrow.gameObject, new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(-20, -4), new Vector2(-8, 4));
            dropdown.captionText = caption;
            // Starts with an empty option list; the caller adds the options.
            dropdown.options = new List<TMP_Dropdown.OptionData>();
            return dropdown;
        }

        // Anchors go as fractions of the parent's rect; offsets are pixels from those anchors.
        internal static void Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
        }

        // Over the whole parent, inset by margin on every side.
        internal static void Fill(GameObject go, float margin)
        {
            Place(go, Vector2.zero, Vector2.one, new Vector2(margin, margin), new Vector2(-margin, -margin));
        }

        internal static T New<T>(Transform parent, string name) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerMask.NameToLayer("UI");
            // With worldPositionStays false, the new RectTransform keeps its local values rather
            // than being adjusted to hold its world position under the parent.
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        private static void Edge(Image box, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            Image edge = New<Image>(box.transform, "Outline");
            edge.color = color;
            // Outline strips take no clicks, so the box under them gets the click.
            edge.raycastTarget = false;
            Place(edge.gameObject, anchorMin, anchorMax, offsetMin, offsetMax);
        }
    }
}

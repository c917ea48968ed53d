using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BodyReplacer;

// Ties our widgets to the game's own windows and copied controls.
internal static class NativeStyle
{
    // Marks a window of the game's that our panels sit beside: drags that start on it are not the preview's.
    internal sealed class Frame : MonoBehaviour { }

    /// <summary>
    /// Reads Localization's private textMeshStrings map, which pairs each registered text with the
    /// key it is redone from.
    /// </summary>
    private static readonly AccessTools.FieldRef<Localization, Dictionary<TMP_Text, string>> TextKeys =
        AccessTools.FieldRefAccess<Localization, Dictionary<TMP_Text, string>>("textMeshStrings");

    // The backing panel of the customizer's window (the barber's or the style copy's root panel, or the creator's
    // controls): the nearest Image on it or above it. Marked as a Frame.
    internal static RectTransform WindowBackground(PlayerCustomizaton p)
    {
        if (!p)
            return null;
        // The fork has m_barberGui cleared, so it is recognised by being current.fork; any other
        // customizer uses its own object.
        GameObject window = (p.m_barberGui || StyleFork.current && p == StyleFork.current.fork) && p.m_rootPanel ? p.m_rootPanel : p.gameObject;
        Image background = window.GetComponentInParent<Image>(true);
        RectTransform rect = background ? background.rectTransform : window.transform as RectTransform;
        // The Frame is added once; later calls find the existing one.
        if (rect && !rect.GetComponent<Frame>())
            rect.gameObject.AddComponent<Frame>();
        return rect;
    }

    // A copied game button keeps the original's localization, which would put the game's word back over ours.
    // components: its Localize components go; registered: its texts leave the localization's list of texts to redo.
    internal static void Unlocalize(Button button, bool components, bool registered)
    {
        if (!button)
            return;
        if (components)
            foreach (Localize localize in button.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(localize);
        if (registered && Localization.instance is Localization localization)
            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                TextKeys(localization).Remove(text);
    }
}

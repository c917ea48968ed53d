/*
 * Shared settings helpers. Init rounds the plugin's numeric config entries and, on clients, adds
 * one settings panel to the plugin's object. DragMove lets a UI element be dragged with the left
 * mouse button and reports its final position when the drag ends.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;

namespace CyvaNix.ModSettings
{
    internal static class ModSettings
    {
        // Numbers in the plugin's config keep two decimals; the settings panel joins the plugin's object.
        internal static void Init(BaseUnityPlugin plugin)
        {
            ConfigRounding.RoundAll(plugin.Config);
            if (!Jotunn.Managers.GUIManager.IsHeadless() && !plugin.GetComponent<SettingsPanel>())
                plugin.gameObject.AddComponent<SettingsPanel>().Plugin = plugin;
        }
    }

    internal sealed class DragMove : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Target;
        public Action<Vector2> OnMoved;
        private Canvas m_canvas;

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The root canvas is cached at drag start so that OnDrag can convert pointer deltas
            // from screen pixels to canvas units by its scale factor; with no canvas the scale is
            // 1.
            m_canvas = GetComponentInParent<Canvas>()?.rootCanvas;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null || eventData.button != PointerEventData.InputButton.Left)
                return;
            var scale = m_canvas != null ? m_canvas.scaleFactor : 1f;
            Target.anchoredPosition = Clamp(Target.anchoredPosition + eventData.delta / scale);
        }

        public void OnEndDrag(PointerEventData eventData)
        { if (Target != null) OnMoved?.Invoke(Target.anchoredPosition); }

        /// <summary>
        /// Clamps the position against the parent's size with an 80-unit margin. For example, a
        /// 400×300 target in a 1920×1080 parent gets x in [-1080, 1080] and y in [-610, 390]. A
        /// target whose parent is not a RectTransform is left unclamped.
        /// </summary>
        public Vector2 Clamp(Vector2 position)
        {
            if (Target.parent is not RectTransform parent)
                return position;
            var half = parent.rect.size / 2f;
            var size = Target.rect.size;
            const float margin = 80f;
            position.x = Mathf.Clamp(position.x, -half.x - size.x / 2f + margin, half.x + size.x / 2f - margin);
            position.y = Mathf.Clamp(position.y, -half.y + size.y / 2f - size.y + margin, half.y - size.y / 2f);
            return position;
        }
    }
}

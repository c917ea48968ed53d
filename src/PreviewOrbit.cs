/*
 * Turns drags with mouse button 1 into a yaw angle and a vertical offset for the preview, and
 * Apply maps a point through them. Tick starts a drag only when the press lands off every UI
 * panel, so it can run each frame beside panel input. Reset clears both values and any drag in
 * progress.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BodyReplacer;

// Spins and pans the preview model: yaw turns it about its pivot, the pan offset lifts it.
internal sealed class PreviewOrbit
{
    private const float DegreesPerPixel = 0.3f;
    private const float MetresPerPixel = 0.004f;
    private const float LowestPan = -1.4f;
    private const float HighestPan = 0.4f;
    internal float yaw;
    internal float pan;
    private const int DragButton = 1;
    /// <summary>
    /// This list is shared by every call and cleared before each raycast.
    /// </summary>
    private static readonly List<RaycastResult> hits = new();
    private bool dragging;

    internal bool Moved => yaw != 0f || pan != 0f;

    internal void Tick()
    {
        if (ZInput.GetMouseButtonDown(DragButton))
        {
            // A drag that begins on the panel is left to the panel.
            dragging = !OverPanel();
        }
        if (!ZInput.GetMouseButton(DragButton))
        {
            dragging = false;
        }
        if (!dragging)
        {
            return;
        }
        var delta = ZInput.GetMouseDelta();
        // Yaw wraps into -180..180: at 170 degrees, a further 20 gives Repeat(370, 360) - 180 =
        // -170.
        yaw = Mathf.Repeat(yaw + delta.x * DegreesPerPixel + 180f, 360f) - 180f;
        // Moving the mouse up lowers pan by 0.004 m per pixel, and pan stays within -1.4..0.4.
        pan = Mathf.Clamp(pan - delta.y * MetresPerPixel, LowestPan, HighestPan);
    }

    // Whether the mouse rests on a control or one of our panels.
    internal static bool OverPanel()
    {
        var system = EventSystem.current;
        if (!system)
        {
            return false;
        }
        var pointer = new PointerEventData(system) { position = ZInput.pointerPosition };
        hits.Clear();
        system.RaycastAll(pointer, hits);
        foreach (var hit in hits)
        {
            var hitObject = hit.gameObject;
            if (hitObject && (hitObject.GetComponentInParent<Selectable>() != null
                || hitObject.GetComponentInParent<NativeStyle.Frame>() != null
                || Ours(hitObject.transform)))
            {
                return true;
            }
        }
        return false;
    }

    // Our own panels and dropdowns, found by name.
    private static bool Ours(Transform t)
    {
        for (; t; t = t.parent)
        {
            if (t.name == "Zalrotro Appearance" || t.name == "Zalrotro Buttons"
                || t.name == "Zalrotro Armor" || t.name == "Zalrotro Tattoos"
                || t.name == "Dropdown List" || t.name == "Blocker")
            {
                return true;
            }
        }
        return false;
    }

    internal void Reset()
    {
        yaw = pan = 0f;
        dragging = false;
    }

    /// <summary>
    /// The point is lifted by pan, then turned about the vertical axis through pivot by yaw; the
    /// turn leaves the lift unchanged.
    /// </summary>
    internal Vector3 Apply(Vector3 point, Vector3 pivot)
    {
        point += Vector3.up * pan;
        var local = point - pivot;
        return pivot + (Quaternion.Euler(0f, yaw, 0f) * local);
    }
}

// Stand-in for Valheim (the game): ZInput, read from state sets the host fills each frame. Not the game; see README.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    // Set by the host; EndFrame clears the one-frame parts (after each frame step).
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
    public static readonly HashSet<string> ButtonsDown = new HashSet<string>();
    public static readonly HashSet<int> MouseHeld = new HashSet<int>(), MouseDown = new HashSet<int>();
    public static Vector2 MouseDelta;
    public static float Scroll;
    public static Vector3 pointerPosition;

    public static bool GetButtonDown(string name) => ButtonsDown.Contains(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key) || Down.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);
    public static bool GetMouseButton(int button) => MouseHeld.Contains(button) || MouseDown.Contains(button);
    public static bool GetMouseButtonDown(int button) => MouseDown.Contains(button);
    public static Vector2 GetMouseDelta() => MouseDelta;
    public static float GetMouseScrollWheel() => Scroll;

    public static void EndFrame()
    {
        Down.Clear();
        ButtonsDown.Clear();
        MouseDown.Clear();
        MouseDelta = Vector2.zero;
        Scroll = 0f;
    }
}

// Stand-in for Valheim (the game): Utils, the stable string hash, MonoUpdaters, GameCamera, CameraEffects and Game. Not the game; see README.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static Vector3 ColorToVec3(Color c) => new Vector3(c.r, c.g, c.b);

    // The first descendant named aName (the parent itself is not checked).
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < aParent.childCount; i++)
            {
                Transform child = aParent.GetChild(i);
                if (child.name == aName) return child;
                Transform found = FindChild(child, aName, searchType);
                if (found) return found;
            }
            return null;
        }
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }
}

public static class StringExtensionMethods
{
    // The game's deterministic string hash (two djb2-xor hashes over alternating characters).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public class MonoUpdaters : MonoBehaviour
{
    // The frame loop has no fixed step, so the characters' fixed update runs once per frame here.
    private void Update()
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            if (c && c.isActiveAndEnabled) c.CustomFixedUpdate(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_freeFlySpeed = 20f;
    private float m_distance = 4f;
    private bool m_freeFly;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => instance && instance.m_freeFly;
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;

    // Follows the local player from behind, looking at its eye, unless flying free.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (m_freeFly || !player) return;
        Vector3 eye = player.GetEyePoint();
        transform.position = eye - player.transform.forward * m_distance + Vector3.up * 0.5f;
        transform.rotation = Quaternion.LookRotation(eye - transform.position);
    }
}

public class CameraEffects : MonoBehaviour
{
    public Behaviour m_dof;
    public bool m_forceDof;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_dof) m_dof.enabled = m_forceDof;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    private static bool m_pause;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPaused() => m_pause;
}

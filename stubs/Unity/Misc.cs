// Stand-in for UnityEngine (Unity engine): Animator, Camera, Light, Canvas, colliders, Physics, LayerMask, Debug, GUI, Sprite as plain values. Not the engine; see README.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Tag;
        public int fullPathHash => m_FullPath;
        public int tagHash => m_Tag;
    }

    // No animation playback: a tiny state model. A trigger moves to the state named like it (tag: the part before
    // the first '_'), which lasts TriggeredStateLength seconds of Update time; "…_stop" triggers end it.
    public class Animator : Behaviour
    {
        public const float TriggeredStateLength = 2f;
        private AnimatorControllerParameter[] m_parameters = Array.Empty<AnimatorControllerParameter>();

        // Stand-in only: the values callers set, readable back.
        public Dictionary<int, bool> Bools = new Dictionary<int, bool>();
        public HashSet<string> Triggers = new HashSet<string>();
        public string State = "";
        public float StateTime;

        // Unity's is read-only (from the controller); the stand-in's host sets it.
        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])m_parameters.Clone();
            set => m_parameters = value ?? Array.Empty<AnimatorControllerParameter>();
        }

        public AnimatorUpdateMode updateMode { get; set; }
        public bool isInitialized => isActiveAndEnabled;

        public void SetBool(int id, bool value) => Bools[id] = value;
        public void SetTrigger(string name) => Triggers.Add(name);
        public void ResetTrigger(string name) => Triggers.Remove(name);

        /// <summary>
        /// The layerIndex argument is ignored in this stub, so every layer reports the same state.
        /// Unity reads the state of the layer it is given.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string state = State;
            if (state.Length == 0)
            {
                int sat = int.MaxValue;
                foreach (var kv in Bools) if (kv.Value && kv.Key < sat) sat = kv.Key;
                state = sat == int.MaxValue ? "Idle" : "bool_" + sat;
            }
            int cut = State.IndexOf('_');
            return new AnimatorStateInfo
            {
                m_FullPath = StringToHash("Base Layer." + state),
                m_Tag = StringToHash(cut > 0 ? State.Substring(0, cut) : ""),
            };
        }

        public void Update(float deltaTime)
        {
            if (State.Length > 0)
            {
                StateTime += deltaTime;
                if (StateTime >= TriggeredStateLength) State = "";
            }
            foreach (string t in Triggers)
            {
                if (t.EndsWith("_stop")) State = "";
                else { State = t; StateTime = 0f; }
            }
            Triggers.Clear();
        }

        private static readonly uint[] s_crc = BuildCrc();
        private static uint[] BuildCrc()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        // CRC-32 of the UTF-8 bytes, as Unity's.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) crc = s_crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }
    }

    public class Camera : Behaviour
    {
        internal const float PixelHeight = 1080f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;

        // The first enabled camera in the scene.
        public static Camera main
        {
            get
            {
                // No tag is checked here. In Unity, main is the first enabled camera tagged
                // MainCamera, so an untagged enabled camera can be returned here where Unity would
                // return another camera or null.
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (c.enabled) return c;
                return null;
            }
        }

        // Screen of PixelHeight × PixelHeight·aspect pixels, origin bottom left.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float w = PixelHeight * aspect;
            var local = new Vector3((pos.x / w * 2f - 1f) * tan * aspect, (pos.y / PixelHeight * 2f - 1f) * tan, 1f);
            Transform t = transform;
            Vector3 dir = t.rotation * local;
            return new Ray(t.position + dir * nearClipPlane, dir);
        }
    }

    // A point light (Unity's default type); nothing is lit in the stand-in.
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.m_parent; t != null; t = t.m_parent)
                {
                    Canvas c = t.m_go.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// The body is empty in this stub, so nothing is laid out or rebuilt. Unity forces every
        /// canvas to update when this is called.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public class Collider : Component
    {
        // Distance along a unit direction to the first hit, or false.
        internal virtual bool Intersect(Vector3 origin, Vector3 dir, out float distance) { distance = 0f; return false; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public int direction { get; set; } = 1;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;

        internal override bool Intersect(Vector3 ro, Vector3 rd, out float distance)
        {
            distance = 0f;
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float sa = Mathf.Abs(s[direction]), sb = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float r = radius * sb;
            float half = Mathf.Max(0f, height * sa * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            axis = t.rotation * axis;
            Vector3 c = t.TransformPoint(center);
            Vector3 pa = c - axis * half, pb = c + axis * half;
            // Capsule intersection (segment pa-pb, radius r); rays starting inside report no hit, as Unity's.
            Vector3 ba = pb - pa, oa = ro - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa);
            float rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float best = float.PositiveInfinity;
            float a = baba - bard * bard;
            if (a > 1e-8f)
            {
                float b = baba * rdoa - baoa * bard, cc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = b * b - a * cc;
                if (h >= 0f)
                {
                    float tt = (-b - Mathf.Sqrt(h)) / a, y = baoa + tt * bard;
                    if (y > 0f && y < baba && tt >= 0f) best = tt;
                }
            }
            foreach (Vector3 p in new[] { pa, pb })
            {
                Vector3 oc = ro - p;
                float b = Vector3.Dot(rd, oc), h = b * b - (Vector3.Dot(oc, oc) - r * r);
                if (h < 0f) continue;
                float tt = -b - Mathf.Sqrt(h);
                if (tt >= 0f && tt < best) best = tt;
            }
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// This stub reads and writes the transform directly, so a new position shows at once. In
        /// Unity, setting Rigidbody.position moves the body, and the transform follows only after
        /// the next physics simulation step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    // No physics solving: rays are tested against the CapsuleColliders of active scene objects.
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => Cast(ray.origin, ray.direction, maxDistance, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => Cast(origin, direction, maxDistance, DefaultRaycastLayers);

        private static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return hits.ToArray();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // Collider has no enabled flag in this stub, so a collider on an active object is
                // always tested. Unity skips disabled colliders in raycasts.
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Intersect(origin, d, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t });
            }
            return hits.ToArray();
        }
    }

    public struct LayerMask
    {
        // Unity's built-in layers and Valheim's named ones.
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", null, "smoke", "LightCulling",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames ?? Array.Empty<string>())
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    // Opening a link is the desktop's business: the stand-in prints it.
    public static class Application
    {
        public static void OpenURL(string url) => System.Console.WriteLine("[Unity] OpenURL " + url);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => System.Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("[Unity error] " + message);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    // Immediate-mode GUI: nothing is drawn; each OnGUI pass's box texts are kept in Drawn (stand-in only).
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static readonly List<string> Drawn = new List<string>();
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture ? texture.name : "" };
    }
}

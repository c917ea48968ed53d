// Stand-in for UnityEngine (Unity engine): the player loop, run one frame at a time by the host example and tests; Time. Not the engine; see README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaled;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float time => (float)s_time;
        public static float unscaledTime => (float)s_unscaled;
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static int frameCount { get; internal set; }
    }

    // Stand-in only (Unity's player loop). Step: Time advances; pending Start; Update; animators; LateUpdate;
    // MagicaCloth2's pre-simulation; OnGUI; then the deferred Destroy calls.
    public static class FrameLoop
    {
        // Exceptions thrown by messages (Unity logs them and goes on); cleared by Reset.
        public static readonly List<Exception> Exceptions = new List<Exception>();
        // Raised by Reset after every object is destroyed, so other stand-ins can drop their caches.
        internal static event Action Resetting;

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.s_time += deltaTime;
            Time.s_unscaled += deltaTime;
            Time.frameCount++;

            List<MonoBehaviour> all = Live<MonoBehaviour>();
            foreach (MonoBehaviour b in all)
            {
                if (b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                Messages.Send(b, "Start");
            }
            Run(all, "Update");
            foreach (Animator a in Live<Animator>()) if (a.isActiveAndEnabled) a.Update(deltaTime);
            Run(all, "LateUpdate");
            try { MagicaCloth2.MagicaManager.PreSimulation(); }
            catch (Exception e) { Report(e, null, "MagicaManager.OnPreSimulation"); }
            GUI.Drawn.Clear();
            Run(all, "OnGUI");
            Object.ProcessDestroys();
        }

        private static void Run(List<MonoBehaviour> all, string message)
        {
            foreach (MonoBehaviour b in all) if (b.m_started && b.isActiveAndEnabled) Messages.Send(b, message);
        }

        private static List<T> Live<T>() where T : Component
        {
            var list = new List<T>();
            foreach (GameObject go in Object.s_gameObjects.Values.ToArray())
            {
                if (!go.activeInHierarchy || !go.InScene) continue;
                foreach (Component c in go.m_components) if (c is T t) list.Add(t);
            }
            return list;
        }

        // Destroys every live object (scene objects, templates, assets) at once.
        public static void Reset()
        {
            foreach (GameObject go in Object.s_gameObjects.Values.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null) Object.DestroyImmediate(go);
            foreach (GameObject go in Object.s_gameObjects.Values.ToArray()) Object.DestroyImmediate(go);
            foreach (Object o in Object.s_others.Values.ToArray()) Object.DestroyImmediate(o);
            Object.s_pendingDestroy.Clear();
            GUI.Drawn.Clear();
            Resetting?.Invoke();
            Exceptions.Clear();
        }

        internal static void Report(Exception e, Object target, string message)
        {
            Exceptions.Add(e);
            string where = target is null ? message : $"{target.GetType().Name}.{message} on '{target.name}'";
            System.Console.Error.WriteLine($"[Unity exception] {where}: {e}");
        }
    }
}

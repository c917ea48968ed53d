// Stand-in for UnityEngine (Unity engine): object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Instantiate). Not the engine; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        // Live objects: every GameObject, and every other non-Component object (meshes, materials, ...).
        internal static readonly SortedDictionary<int, GameObject> s_gameObjects = new SortedDictionary<int, GameObject>();
        internal static readonly SortedDictionary<int, Object> s_others = new SortedDictionary<int, Object>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        internal int m_id;
        internal string m_name = "";
        internal bool m_destroyed;

        public Object() { Register(); }

        internal void Register()
        {
            m_id = ++s_nextId;
            if (this is GameObject go) s_gameObjects[m_id] = go;
            else if (this is not Component) s_others[m_id] = this;
        }

        public string name
        {
            get => this is Component c ? c.m_go?.m_name : m_name;
            set { if (this is Component c) { if (c.m_go != null) c.m_go.m_name = value; } else m_name = value; }
        }

        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static implicit operator bool(Object exists) => exists is not null && !exists.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null, yNull = y is null;
            if (xNull && yNull) return true;
            if (yNull) return x.m_destroyed;
            if (xNull) return y.m_destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // Stand-in only: makes a GameObject hierarchy a prefab template (as the asset bundle reader's prefabs): out of the
        // scene (not found by Find/FindObjectsByType, no frame messages, no Awake) until Instantiated. Call it right after
        // creating the root, before adding components; children parented under it are templates too.
        public static void MarkTemplate(GameObject go)
        {
            if (!go) return;
            go.m_template = true;
            Messages.Refresh(go);
        }

        public static void Destroy(Object obj)
        {
            if (obj && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError($"Destroying the transform component of '{t.name}' is not allowed."); break;
                case Component c: DestroyComponent(c); break;
                default:
                    if (obj is ScriptableObject) { Messages.Send(obj, "OnDisable"); Messages.Send(obj, "OnDestroy"); }
                    obj.m_destroyed = true;
                    s_others.Remove(obj.m_id);
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            Messages.SyncEnabled(c, false);
            if (c.m_awoken) Messages.Send(c, "OnDestroy");
            c.m_go?.m_components.Remove(c);
            c.m_destroyed = true;
        }

        private static void DestroyGameObject(GameObject root)
        {
            var list = new List<GameObject>();
            root.Collect(list, true);
            foreach (GameObject go in list)
                foreach (Component c in go.m_components.ToArray()) Messages.SyncEnabled(c, false);
            foreach (GameObject go in list)
                foreach (Component c in go.m_components.ToArray())
                    if (c.m_awoken && !c.m_destroyed) Messages.Send(c, "OnDestroy");
            root.transform.Attach(null);
            foreach (GameObject go in list)
            {
                go.m_destroyed = true;
                s_gameObjects.Remove(go.m_id);
                foreach (Component c in go.m_components) c.m_destroyed = true;
            }
        }

        // Runs the deferred Destroy calls (end of the frame step).
        internal static void ProcessDestroys()
        {
            for (int guard = 0; s_pendingDestroy.Count > 0 && guard < 100; guard++)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch) DestroyImmediate(o);
            }
        }

        /// <summary>
        /// The sortMode argument is ignored in this stub. Results always follow the ascending
        /// instance id of the GameObject, with components grouped per object, or of the object
        /// itself, whatever mode is passed. In Unity, None gives no fixed order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsAssignableFrom(typeof(Component)))
            {
                foreach (GameObject go in s_gameObjects.Values.ToArray())
                {
                    if (!go.InScene || !go.activeInHierarchy) continue;
                    if (go is T g) found.Add(g);
                    foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
                }
            }
            else if (typeof(T) == typeof(GameObject))
            {
                foreach (GameObject go in s_gameObjects.Values) if (go.InScene && go.activeInHierarchy) found.Add(go as T);
            }
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
                foreach (Object o in s_others.Values) if (o is T t && !o.m_destroyed) found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, false, position, rotation);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_template;
        private int m_layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_name = name;
            SetTransform(new Transform());
        }

        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            bool rect = components != null && components.Any(t => t != null && typeof(RectTransform).IsAssignableFrom(t));
            SetTransform(rect ? new RectTransform() : new Transform());
            if (components != null)
                foreach (Type t in components)
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Clone constructor: no transform yet (Cloner adds the cloned one).
        internal GameObject(string name, bool bare) { m_name = name; }

        internal void SetTransform(Transform t)
        {
            t.m_go = this;
            m_components.Add(t);
            m_transform = t;
        }

        public Transform transform => m_transform;
        /// <summary>
        /// This stub accepts any int. Unity allows only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_go.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        internal bool IsTemplate
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (t.m_go.m_template) return true;
                return false;
            }
        }

        internal bool InScene => !m_destroyed && !IsTemplate;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Messages.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent: '{componentType}' is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && m_transform is not RectTransform) ToRectTransform();
                return componentType.IsInstanceOfType(m_transform) ? m_transform : null;
            }
            // This stub does not honour RequireComponent or DisallowMultipleComponent. Unity adds
            // the required components first and refuses a second component of a type that
            // disallows multiples.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            m_components.Add(c);
            Messages.Wake(c);
            return c;
        }

        private void ToRectTransform()
        {
            Transform old = m_transform;
            var rt = new RectTransform { m_go = this, m_parent = old.m_parent, m_children = old.m_children };
            rt.SetLocalPosition(old.m_localPosition); rt.m_localRotation = old.m_localRotation; rt.m_localScale = old.m_localScale;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (Transform c in rt.m_children) c.m_parent = rt;
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
        }

        // Preorder (self first, depth first); without includeInactive, inactive objects and their subtrees are skipped.
        internal void Collect(List<GameObject> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            CollectRaw(into, includeInactive);
        }

        private void CollectRaw(List<GameObject> into, bool includeInactive)
        {
            into.Add(this);
            foreach (Transform c in m_transform.m_children)
                if (includeInactive || c.m_go.m_activeSelf) c.m_go.CollectRaw(into, includeInactive);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<GameObject>();
            Collect(list, includeInactive);
            foreach (GameObject go in list)
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<GameObject>();
            Collect(list, includeInactive);
            var found = new List<T>();
            foreach (GameObject go in list)
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform p = m_transform; p != null; p = p.m_parent)
            {
                if (!includeInactive && !p.m_go.activeInHierarchy) continue;
                T t = p.m_go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        // Active scene objects by name, or by a path with '/' (a leading '/' anchors it at a root).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            foreach (GameObject go in s_gameObjects.Values)
            {
                if (!go.InScene || !go.activeInHierarchy || go.m_name != parts[^1]) continue;
                Transform t = go.m_transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_parent;
                    ok = t != null && t.m_go.m_name == parts[i];
                }
                if (ok && (!rooted || t.m_parent == null)) return go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        // Object-model state (not copied by Instantiate).
        internal GameObject m_go;
        internal bool m_awoken, m_started, m_enabledState;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_go != null) Messages.SyncEnabled(this, null);
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_go != null && m_go.activeInHierarchy && m_go.InScene;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Send(o, "Awake");
            Messages.Send(o, "OnEnable");
            return o;
        }
    }

    // The message machinery: Awake/OnEnable/OnDisable/... found by reflection and invoked through MethodInfo.Invoke.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Lookup(Type type, string message)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo mi)) return mi;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null) break;
            }
            return s_methods[(type, message)] = mi;
        }

        internal static void Send(Object target, string message)
        {
            if (target is not MonoBehaviour && target is not ScriptableObject) return;
            MethodInfo mi = Lookup(target.GetType(), message);
            if (mi == null) return;
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException e) { FrameLoop.Report(e.InnerException ?? e, target, message); }
        }

        // Awake (first time active in the scene), then OnEnable when enabled.
        internal static void Wake(Component c)
        {
            GameObject go = c.m_go;
            if (c.m_destroyed || go == null || !go.activeInHierarchy || !go.InScene) return;
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Send(c, "Awake");
            }
            SyncEnabled(c, null);
        }

        // OnEnable/OnDisable so that the behaviour's enabled-state follows enabled && activeInHierarchy && in scene.
        internal static void SyncEnabled(Component c, bool? force)
        {
            if (c is not Behaviour b) return;
            bool want = force ?? (!c.m_destroyed && b.enabled && c.m_awoken && c.m_go != null && c.m_go.activeInHierarchy && c.m_go.InScene);
            if (want == c.m_enabledState) return;
            c.m_enabledState = want;
            Send(c, want ? "OnEnable" : "OnDisable");
        }

        // After activity changes in a hierarchy: Awake on first activation, OnEnable/OnDisable as needed.
        internal static void Refresh(GameObject root)
        {
            var list = new List<GameObject>();
            root.Collect(list, true);
            foreach (GameObject go in list)
            {
                if (go.m_destroyed) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c.m_destroyed || c.m_go != go) continue;
                    if (go.activeInHierarchy && go.InScene) Wake(c);
                    else SyncEnabled(c, null);
                }
            }
        }
    }

    // Instantiate: clones a hierarchy, copies every instance field and remaps references into the clone.
    internal sealed class Cloner
    {
        private readonly Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<object, object> seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, int> s_kind = new Dictionary<Type, int>();
        private static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var cl = new Cloner();
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                copy.m_name = original.m_name + "(Clone)";
                copy.Register();
                cl.CopyFields(original, copy);
                if (copy is ScriptableObject) { Messages.Send(copy, "Awake"); Messages.Send(copy, "OnEnable"); }
                return copy;
            }
            GameObject src = original as GameObject ?? ((Component)original).m_go;
            Transform st = src.m_transform;
            Vector3 wp = st.position, ws = st.lossyScale;
            Quaternion wr = st.rotation;
            GameObject root = cl.Structure(src);
            foreach (var pair in cl.map.ToArray())
                if (pair.Key is Component c) cl.CopyFields(c, pair.Value);
            root.m_name = src.m_name + "(Clone)";
            Transform rt = root.m_transform;
            if (parent != null && !parent.m_destroyed) rt.Attach(parent);
            if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation.Value; }
            else if (parent == null || worldStays)
            {
                rt.position = wp; rt.rotation = wr;
                if (parent != null) rt.localScale = Transform.Divide(ws, parent.lossyScale);
            }
            Messages.Refresh(root);
            return original is GameObject ? root : cl.map[original];
        }

        // GameObjects and components, without field values yet; transforms get their local values and children.
        private GameObject Structure(GameObject src)
        {
            var go = new GameObject(src.m_name, true) { m_activeSelf = src.m_activeSelf, layer = src.layer };
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed) continue;
                if (c is Transform t)
                {
                    var nt = (Transform)Activator.CreateInstance(t.GetType(), true);
                    nt.m_localPosition = t.m_localPosition; nt.m_localRotation = t.m_localRotation; nt.m_localScale = t.m_localScale;
                    go.SetTransform(nt);
                    map[t] = nt;
                }
                else
                {
                    var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.m_go = go;
                    go.m_components.Add(nc);
                    map[c] = nc;
                }
            }
            foreach (Transform child in src.m_transform.m_children)
                Structure(child.m_go).m_transform.Attach(go.m_transform);
            return go;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(Transform)) continue;
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return s_fields[type] = list.ToArray();
        }

        /// <summary>
        /// This stub copies private fields even when they have no SerializeField, and on
        /// non-component objects it copies NonSerialized fields too. Unity's Instantiate copies
        /// only serialized fields, that is, public ones and those marked SerializeField, so such
        /// fields differ between a clone here and a Unity clone.
        /// </summary>
        private void CopyFields(object from, object to)
        {
            // A copied component's [NonSerialized] fields stay as a new component has them, as in Unity.
            foreach (FieldInfo f in Fields(from.GetType()))
                if (!f.IsNotSerialized || from is not Component) f.SetValue(to, Copy(f.GetValue(from), 0));
        }

        // 0: kept as is; 1: struct holding references (walked); 2: class copied deeply (serializable data).
        private static int Kind(Type t)
        {
            if (s_kind.TryGetValue(t, out int k)) return k;
            s_kind[t] = 0;
            if (t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string)) k = 0;
            else if (t.IsValueType) k = Fields(t).Any(f => !f.FieldType.IsValueType || Kind(f.FieldType) == 1) ? 1 : 0;
            else if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsArray
                     || t.IsDefined(typeof(CompilerGeneratedAttribute), false) || (t.Namespace ?? "").StartsWith("System")) k = 0;
            else if (t.IsDefined(typeof(SerializableAttribute), false) || (t.Namespace ?? "").StartsWith("UnityEngine") || NestedInObject(t)) k = 2;
            return s_kind[t] = k;
        }

        private static bool NestedInObject(Type t)
        {
            for (Type d = t.DeclaringType; d != null; d = d.DeclaringType)
                if (typeof(Object).IsAssignableFrom(d)) return true;
            return false;
        }

        private object Copy(object v, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 32) return v;
            if (t.IsValueType)
            {
                if (Kind(t) != 1) return v;
                foreach (FieldInfo f in Fields(t)) f.SetValue(v, Copy(f.GetValue(v), depth + 1));
                return v;
            }
            if (seen.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                seen[v] = c;
                Type et = t.GetElementType();
                if (a.Rank == 1 && (!et.IsValueType || Kind(et) == 1) && et != typeof(string))
                    for (int i = 0; i < c.Length; i++) c.SetValue(Copy(c.GetValue(i), depth + 1), i);
                return c;
            }
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var src = (IList)v;
                    var l = (IList)Activator.CreateInstance(t, src.Count);
                    seen[v] = l;
                    foreach (object item in src) l.Add(Copy(item, depth + 1));
                    return l;
                }
                // Dictionary and HashSet contents are carried into the clone here. Unity does not
                // serialize these collections, so a Unity clone holds only what the new object's
                // field initializer gives.
                if (def == typeof(Dictionary<,>))
                {
                    var src = (IDictionary)v;
                    var d = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                    seen[v] = d;
                    foreach (DictionaryEntry e in src) d[Copy(e.Key, depth + 1)] = Copy(e.Value, depth + 1);
                    return d;
                }
                if (def == typeof(HashSet<>))
                {
                    object h = Activator.CreateInstance(t, v, t.GetProperty("Comparer").GetValue(v));
                    seen[v] = h;
                    return h;
                }
            }
            // Reference types of kind 0, such as delegates and most System classes, are shared
            // between the original and the clone here. Unity serializes no delegates, so a Unity
            // clone would not share the original's delegate.
            if (Kind(t) != 2) return v;
            object copy = s_memberwise.Invoke(v, null);
            seen[v] = copy;
            foreach (FieldInfo f in Fields(t)) f.SetValue(copy, Copy(f.GetValue(v), depth + 1));
            return copy;
        }
    }
}

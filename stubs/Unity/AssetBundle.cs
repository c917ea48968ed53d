// Stand-in for UnityEngine (Unity engine): AssetBundle, reading the placeholder bundle format below. Not the engine; see README.
//
// Bundle format: a zip archive (System.IO.Compression), one entry per asset, entry path = asset path ('/'-separated).
// GetAllAssetNames() = every entry path lowercased; AssetBundle.name = the bundle file's name.
// Asset name = file name without directory and extension. Type by extension:
//   .prefab, .fbx  GameObject (prefab JSON)          .mesh  Mesh (mesh JSON)       .png  Texture2D (ImageConversion)
//   .shader        Shader named by the entry's trimmed text                         .mat  Material (material JSON)
//   .bytes, .txt   TextAsset (bytes raw, text UTF-8)
// LoadAsset<T>(name): the entry whose path, or asset name, equals name (case-insensitive) and whose type is
// assignable to T. Loaded assets are cached per bundle. Prefab GameObjects are inactive templates, kept out of the
// scene until instantiated.
// Prefab JSON: { "name", "active": true, "layer": 0, "position": [x,y,z], "rotation": [x,y,z,w], "scale": [x,y,z],
//   "components": [...], "children": [same shape] }   (local transform, every key optional)
//   components: { "type": "SkinnedMeshRenderer", "mesh": "<mesh asset name>" | {inline mesh JSON},
//                 "bones": ["path/relative/to/root", ...], "rootBone": "path", "materials": [material JSON | "<material asset name>"] }
//               { "type": "MeshFilter", "mesh": ... }   { "type": "MeshRenderer", "materials": [...] }
//               any other "type": a UnityEngine component class name, added plainly.
// Material JSON: { "name", "shader": "<shader name>", "textures": {"_MainTex": "<texture asset name>"},
//   "colors": {"_Color": [r,g,b,a]}, "floats": {"_Glossiness": 0.5}, "keywords": [], "renderQueue": 2000 }
// Mesh JSON: { "name", "vertices": [x,y,z,...], "normals": [...], "tangents": [x,y,z,w,...], "uv": [u,v,...], "uv2": [...],
//   "colors": [r,g,b,a,...], "submeshes": [[i,...], ...] (or "triangles": [...]), "boneWeights": [[b0,b1,b2,b3,w0,w1,w2,w3], ...],
//   "bindposes": [[16 floats, Matrix4x4 m[i] order (column-major)], ...],
//   "blendShapes": [ {"name", "frames": [ {"weight": 100, "vertices": [dx,dy,dz,...], "normals": [...], "tangents": [...]} ]} ],
//   "readable": true }   Missing arrays are empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private readonly string m_path;
        private readonly Dictionary<string, byte[]> m_entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly List<string> m_order = new List<string>();
        private readonly Dictionary<string, Object> m_cache = new Dictionary<string, Object>(StringComparer.Ordinal);
        private readonly Dictionary<string, Shader> m_shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);

        private AssetBundle(string path) { m_path = path; name = Path.GetFileName(path); }

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing or empty path gives null here without logging anything, whereas Unity logs
            // an error that it cannot open the archive file before returning null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string full = Path.GetFullPath(path);
            s_loaded.RemoveAll(b => !b);
            foreach (var b in s_loaded)
                if (string.Equals(b.m_path, full, StringComparison.Ordinal))
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            var bundle = new AssetBundle(full);
            try
            {
                using var zip = ZipFile.OpenRead(full);
                foreach (var e in zip.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    string p = e.FullName.Replace('\\', '/');
                    using var s = e.Open();
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    if (!bundle.m_entries.ContainsKey(p)) bundle.m_order.Add(p);
                    bundle.m_entries[p] = ms.ToArray();
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
            s_loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.FindAll(b => b).ToArray();

        public string[] GetAllAssetNames() => m_order.ConvertAll(p => p.ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            // A null name gives null here, whereas Unity throws an exception saying the input
            // asset name cannot be null.
            if (name == null) return null;
            foreach (string p in m_order)
            {
                if (!string.Equals(p, name, StringComparison.OrdinalIgnoreCase) && !string.Equals(AssetName(p), name, StringComparison.OrdinalIgnoreCase)) continue;
                Type t = TypeOf(p);
                if (t != null && typeof(T).IsAssignableFrom(t)) return (T)Load(p);
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var all = new List<T>();
            foreach (string p in m_order)
            {
                Type t = TypeOf(p);
                if (t != null && typeof(T).IsAssignableFrom(t) && Load(p) is T a) all.Add(a);
            }
            return all.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (var o in m_cache.Values) if (o) DestroyImmediate(o);
            m_cache.Clear();
            DestroyImmediate(this);
        }

        // --- reading ---
        private static string AssetName(string path) => Path.GetFileNameWithoutExtension(path);

        private static Type TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".prefab": case ".fbx": return typeof(GameObject);
                case ".mesh": return typeof(Mesh);
                case ".png": return typeof(Texture2D);
                case ".shader": return typeof(Shader);
                case ".mat": return typeof(Material);
                case ".bytes": case ".txt": return typeof(TextAsset);
                default: return null;
            }
        }

        private Object Load(string path)
        {
            if (m_cache.TryGetValue(path, out var hit)) return hit;
            byte[] data = m_entries[path];
            string an = AssetName(path);
            Object o;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mesh": o = ReadMesh(Json(data), an); break;
                case ".png":
                    var tex = new Texture2D(2, 2) { name = an };
                    if (!tex.LoadImage(data, false)) throw new InvalidDataException("Bundle texture " + path + " is not a readable image");
                    o = tex; break;
                case ".shader": o = ShaderNamed(Encoding.UTF8.GetString(data).Trim(), path); break;
                case ".mat": o = ReadMaterial(Json(data), an); break;
                case ".bytes": case ".txt": o = new TextAsset(data, an); break;
                default: o = ReadPrefab(Json(data), an); break;
            }
            m_cache[path] = o;
            return o;
        }

        private static JsonElement Json(byte[] data)
        {
            using var doc = JsonDocument.Parse(data, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return doc.RootElement.Clone();
        }

        private Shader ShaderNamed(string shaderName, string fromPath = null)
        {
            if (m_shaders.TryGetValue(shaderName, out var s)) return s;
            if (fromPath == null)
                foreach (string p in m_order)
                    if (TypeOf(p) == typeof(Shader) && Encoding.UTF8.GetString(m_entries[p]).Trim() == shaderName)
                        return (Shader)Load(p);
            return m_shaders[shaderName] = new Shader(shaderName);
        }

        private static bool Has(JsonElement e, string key, out JsonElement v)
        {
            v = default;
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out v) && v.ValueKind != JsonValueKind.Null;
        }

        private static float[] Floats(JsonElement e, string key)
        {
            if (!Has(e, key, out var v)) return Array.Empty<float>();
            var f = new float[v.GetArrayLength()];
            int i = 0;
            foreach (var x in v.EnumerateArray()) f[i++] = x.GetSingle();
            return f;
        }

        private static Vector3[] V3(float[] f)
        {
            var r = new Vector3[f.Length / 3];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector3(f[3 * i], f[3 * i + 1], f[3 * i + 2]);
            return r;
        }

        private static string Str(JsonElement e, string key, string def) => Has(e, key, out var v) ? v.GetString() : def;

        private Mesh ReadMesh(JsonElement j, string fallbackName)
        {
            var m = new Mesh { name = Str(j, "name", fallbackName) };
            m.vertices = V3(Floats(j, "vertices"));
            var n = Floats(j, "normals"); if (n.Length > 0) m.normals = V3(n);
            var t = Floats(j, "tangents");
            if (t.Length > 0)
            {
                var tv = new Vector4[t.Length / 4];
                for (int i = 0; i < tv.Length; i++) tv[i] = new Vector4(t[4 * i], t[4 * i + 1], t[4 * i + 2], t[4 * i + 3]);
                m.tangents = tv;
            }
            for (int ch = 0; ch < 2; ch++)
            {
                var u = Floats(j, ch == 0 ? "uv" : "uv2");
                if (u.Length == 0) continue;
                var uv = new Vector2[u.Length / 2];
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(u[2 * i], u[2 * i + 1]);
                m.SetUVs(ch, uv);
            }
            var c = Floats(j, "colors");
            if (c.Length > 0)
            {
                var cv = new Color[c.Length / 4];
                for (int i = 0; i < cv.Length; i++) cv[i] = new Color(c[4 * i], c[4 * i + 1], c[4 * i + 2], c[4 * i + 3]);
                m.colors = cv;
            }
            if (Has(j, "submeshes", out var subs))
            {
                m.subMeshCount = subs.GetArrayLength();
                int s = 0;
                foreach (var sm in subs.EnumerateArray())
                {
                    var idx = new List<int>();
                    foreach (var x in sm.EnumerateArray()) idx.Add(x.GetInt32());
                    m.SetTriangles(idx, s++, false);
                }
            }
            else if (Has(j, "triangles", out var tris))
            {
                var idx = new List<int>();
                foreach (var x in tris.EnumerateArray()) idx.Add(x.GetInt32());
                m.SetTriangles(idx, 0, false);
            }
            if (Has(j, "boneWeights", out var bws))
            {
                var list = new List<BoneWeight>();
                foreach (var bw in bws.EnumerateArray())
                {
                    var f = new float[8]; int k = 0;
                    foreach (var x in bw.EnumerateArray()) if (k < 8) f[k++] = x.GetSingle();
                    list.Add(new BoneWeight
                    {
                        boneIndex0 = (int)f[0], boneIndex1 = (int)f[1], boneIndex2 = (int)f[2], boneIndex3 = (int)f[3],
                        weight0 = f[4], weight1 = f[5], weight2 = f[6], weight3 = f[7]
                    });
                }
                m.boneWeights = list.ToArray();
            }
            if (Has(j, "bindposes", out var bps))
            {
                var list = new List<Matrix4x4>();
                foreach (var bp in bps.EnumerateArray())
                {
                    var f = new float[16]; int k = 0;
                    foreach (var x in bp.EnumerateArray()) if (k < 16) f[k++] = x.GetSingle();
                    list.Add(new Matrix4x4(new Vector4(f[0], f[1], f[2], f[3]), new Vector4(f[4], f[5], f[6], f[7]),
                                           new Vector4(f[8], f[9], f[10], f[11]), new Vector4(f[12], f[13], f[14], f[15])));
                }
                m.bindposes = list.ToArray();
            }
            if (Has(j, "blendShapes", out var shapes))
                foreach (var sh in shapes.EnumerateArray())
                {
                    string sn = Str(sh, "name", "shape");
                    if (!Has(sh, "frames", out var frames)) continue;
                    foreach (var fr in frames.EnumerateArray())
                    {
                        float w = Has(fr, "weight", out var wv) ? wv.GetSingle() : 100f;
                        var dn = Floats(fr, "normals"); var dt = Floats(fr, "tangents");
                        m.AddBlendShapeFrame(sn, w, V3(Floats(fr, "vertices")), dn.Length > 0 ? V3(dn) : null, dt.Length > 0 ? V3(dt) : null);
                    }
                }
            m.RecalculateBounds();
            if (Has(j, "readable", out var r) && r.ValueKind == JsonValueKind.False) m.UploadMeshData(true);
            return m;
        }

        private Material ReadMaterial(JsonElement j, string fallbackName)
        {
            var m = new Material(ShaderNamed(Str(j, "shader", "Standard"))) { name = Str(j, "name", fallbackName) };
            if (Has(j, "textures", out var tx))
                foreach (var p in tx.EnumerateObject())
                    m.SetTexture(p.Name, p.Value.ValueKind == JsonValueKind.String ? LoadAsset<Texture>(p.Value.GetString()) : null);
            if (Has(j, "colors", out var cs))
                foreach (var p in cs.EnumerateObject())
                {
                    var f = new float[] { 0, 0, 0, 1 }; int k = 0;
                    foreach (var x in p.Value.EnumerateArray()) if (k < 4) f[k++] = x.GetSingle();
                    m.SetColor(p.Name, new Color(f[0], f[1], f[2], f[3]));
                }
            if (Has(j, "floats", out var fs))
                foreach (var p in fs.EnumerateObject()) m.SetFloat(p.Name, p.Value.GetSingle());
            if (Has(j, "keywords", out var kw))
                foreach (var k in kw.EnumerateArray()) m.EnableKeyword(k.GetString());
            if (Has(j, "renderQueue", out var rq)) m.renderQueue = rq.GetInt32();
            return m;
        }

        private Mesh MeshRef(JsonElement c, string owner)
        {
            if (!Has(c, "mesh", out var v)) return null;
            return v.ValueKind == JsonValueKind.String ? LoadAsset<Mesh>(v.GetString()) : ReadMesh(v, owner);
        }

        private Material[] Materials(JsonElement c)
        {
            if (!Has(c, "materials", out var v)) return Array.Empty<Material>();
            var list = new List<Material>();
            foreach (var m in v.EnumerateArray())
                list.Add(m.ValueKind == JsonValueKind.String ? LoadAsset<Material>(m.GetString()) : m.ValueKind == JsonValueKind.Object ? ReadMaterial(m, "material") : null);
            return list.ToArray();
        }

        // Builds the prefab through the object model: the hierarchy first (a template, out of the scene), then components.
        private GameObject ReadPrefab(JsonElement j, string assetName)
        {
            var root = new GameObject(Str(j, "name", assetName));
            MarkTemplate(root);
            var made = new List<(GameObject go, JsonElement json)>();
            Build(root, j, made);
            foreach (var (go, json) in made) AddComponents(root, go, json);
            return root;
        }

        private static void Build(GameObject go, JsonElement j, List<(GameObject, JsonElement)> made)
        {
            var t = go.transform;
            var p = Floats(j, "position"); if (p.Length == 3) t.localPosition = new Vector3(p[0], p[1], p[2]);
            var r = Floats(j, "rotation"); if (r.Length == 4) t.localRotation = new Quaternion(r[0], r[1], r[2], r[3]);
            var s = Floats(j, "scale"); if (s.Length == 3) t.localScale = new Vector3(s[0], s[1], s[2]);
            if (Has(j, "layer", out var l)) go.layer = l.GetInt32();
            made.Add((go, j));
            if (Has(j, "children", out var kids))
                foreach (var k in kids.EnumerateArray())
                {
                    var child = new GameObject(Str(k, "name", "GameObject"));
                    child.transform.SetParent(t, false);
                    Build(child, k, made);
                }
            if (Has(j, "active", out var a) && a.ValueKind == JsonValueKind.False) go.SetActive(false);
        }

        private static Transform Bone(GameObject root, string path)
        {
            if (string.IsNullOrEmpty(path) || path == "." || path == root.name) return root.transform;
            return root.transform.Find(path) ?? (path.StartsWith(root.name + "/", StringComparison.Ordinal) ? root.transform.Find(path.Substring(root.name.Length + 1)) : null);
        }

        private void AddComponents(GameObject root, GameObject go, JsonElement j)
        {
            if (!Has(j, "components", out var comps)) return;
            foreach (var c in comps.EnumerateArray())
            {
                string type = Str(c, "type", "");
                switch (type)
                {
                    case "SkinnedMeshRenderer":
                    {
                        var smr = go.AddComponent<SkinnedMeshRenderer>();
                        smr.sharedMesh = MeshRef(c, go.name);
                        if (Has(c, "bones", out var bones))
                        {
                            var list = new List<Transform>();
                            foreach (var b in bones.EnumerateArray()) list.Add(Bone(root, b.GetString()));
                            smr.bones = list.ToArray();
                        }
                        if (Has(c, "rootBone", out var rb)) smr.rootBone = Bone(root, rb.GetString());
                        smr.sharedMaterials = Materials(c);
                        break;
                    }
                    case "MeshFilter": go.AddComponent<MeshFilter>().sharedMesh = MeshRef(c, go.name); break;
                    case "MeshRenderer": go.AddComponent<MeshRenderer>().sharedMaterials = Materials(c); break;
                    case "Transform": case "RectTransform": case "": break;
                    default:
                        Type t = ComponentType(type) ?? throw new InvalidDataException("Prefab component type " + type + " is unknown");
                        go.AddComponent(t);
                        break;
                }
            }
        }

        private static Type ComponentType(string n)
        {
            Type t = typeof(Component).Assembly.GetType(n) ?? typeof(Component).Assembly.GetType("UnityEngine." + n);
            if (t == null)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if ((t = a.GetType(n)) != null) break;
            return t != null && typeof(Component).IsAssignableFrom(t) ? t : null;
        }
    }
}

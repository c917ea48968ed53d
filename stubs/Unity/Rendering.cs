// Stand-in for UnityEngine (Unity engine): renderers (SkinnedMeshRenderer.BakeMesh skins for real), Material, Shader. Not the engine; see README.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Level-of-detail groups: only the renderer lists the game and the mod rebuild; no level is ever culled here.
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = { new LOD(0.01f, Array.Empty<Renderer>()) };
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = lods == null ? Array.Empty<LOD>() : (LOD[])lods.Clone();
    }

    // Immediate drawing: the stand-in renders nothing, so a draw is accepted and dropped.
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    // Arrays held here are replaced, never changed in place, so field-copying clones stay independent.
    public class Renderer : Component
    {
        private Material[] m_materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                var m = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
                m[0] = value;
                m_materials = m;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_mesh;
        private Transform[] m_bones = Array.Empty<Transform>();
        private Transform m_rootBone;
        private float[] m_weights = Array.Empty<float>();

        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        public Transform[] bones
        {
            get => (Transform[])m_bones.Clone();
            set => m_bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }
        public Transform rootBone { get => m_rootBone; set => m_rootBone = value; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_weights.Length ? m_weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || m_mesh == null || index >= m_mesh.blendShapeCount) return;
            var w = new float[Math.Max(m_weights.Length, index + 1)];
            Array.Copy(m_weights, w, m_weights.Length);
            w[index] = value;
            m_weights = w;
        }

        // Linear-blend skinning as the GPU does it: blend shapes first, then Σ w·(bone.localToWorld·bindpose),
        // expressed in the renderer's space (without its scale unless useScale).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = m_mesh;
            if (src == null) { mesh.vertices = Array.Empty<Vector3>(); return; }
            var v = (Vector3[])src.RawVertices.Clone();
            int n = v.Length;
            var nr = src.RawNormals.Length == n ? (Vector3[])src.RawNormals.Clone() : null;
            Vector4[] tan4 = src.RawTangents.Length == n ? src.RawTangents : null;
            Vector3[] t = tan4 == null ? null : Array.ConvertAll(tan4, q => new Vector3(q.x, q.y, q.z));
            for (int s = 0; s < src.blendShapeCount; s++)
            {
                float w = GetBlendShapeWeight(s);
                if (w != 0f) src.AddShape(s, w, v, nr, t);
            }

            Transform self = transform;
            Matrix4x4 toLocal = useScale ? self.worldToLocalMatrix : Matrix4x4.TRS(self.position, self.rotation, Vector3.one).inverse;
            var bw = src.RawBoneWeights;
            var bp = src.RawBindposes;
            var skin = new Matrix4x4[m_bones.Length];
            var has = new bool[m_bones.Length];
            for (int b = 0; b < m_bones.Length && b < bp.Length; b++)
            {
                if (m_bones[b] == null) continue;
                skin[b] = toLocal * m_bones[b].localToWorldMatrix * bp[b];
                has[b] = true;
            }
            bool skinned = bw.Length == n && n > 0 && Array.IndexOf(has, true) >= 0;

            var outV = new Vector3[n];
            var outN = nr == null ? null : new Vector3[n];
            var outT = t == null ? null : new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                if (!skinned)
                {
                    outV[i] = v[i];
                    if (outN != null) outN[i] = nr[i];
                    if (outT != null) outT[i] = new Vector4(t[i].x, t[i].y, t[i].z, tan4[i].w);
                    continue;
                }
                BoneWeight w = bw[i];
                Vector3 p = Vector3.zero, nn = Vector3.zero, tt = Vector3.zero;
                void Add(int bi, float wt)
                {
                    if (wt == 0f || bi < 0 || bi >= skin.Length || !has[bi]) return;
                    Matrix4x4 m = skin[bi];
                    p += m.MultiplyPoint3x4(v[i]) * wt;
                    if (nr != null) nn += m.MultiplyVector(nr[i]) * wt;
                    if (t != null) tt += m.MultiplyVector(t[i]) * wt;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                outV[i] = p;
                if (outN != null) outN[i] = nn.normalized;
                if (outT != null) { Vector3 d = tt.normalized; outT[i] = new Vector4(d.x, d.y, d.z, tan4[i].w); }
            }
            src.CopyLayoutTo(mesh);
            mesh.vertices = outV;
            mesh.normals = outN;
            mesh.tangents = outT;
            mesh.RecalculateBounds();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> s_names = new List<string>();
        internal Shader(string name) { this.name = name; }

        /// <summary>
        /// IDs here count up from 1 in the order names are first requested, so their values depend
        /// on call order; Unity hands out its own internal numbers, so only the returned ID should
        /// be kept and no particular value expected.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                s_ids[name] = id = s_names.Count + 1;
                s_names.Add(name);
                return id;
            }
        }
    }

    // Property store keyed by Shader.PropertyToID; a property "exists" once it has been set.
    public class Material : Object
    {
        private Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; m_owner = this; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            mainTextureOffset = source.mainTextureOffset; mainTextureScale = source.mainTextureScale;
            Unshare(source);
        }

        // Gives this material its own copies of the stores (after a memberwise clone too).
        private void Unshare(Material from)
        {
            m_colors = new Dictionary<int, Color>(from.m_colors); m_floats = new Dictionary<int, float>(from.m_floats);
            m_textures = new Dictionary<int, Texture>(from.m_textures); m_keywords = new HashSet<string>(from.m_keywords);
            m_owner = this;
        }
        private Material m_owner;
        private void Own() { if (!ReferenceEquals(m_owner, this)) Unshare(this); }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Vector2 mainTextureOffset { get; set; } = Vector2.zero;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Unlike Unity, which answers from the properties the shader declares, this is true only
        /// for an ID that has been set on this material or copied from a source, so a shader
        /// property that was never set reads as missing.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_colors.ContainsKey(nameID) || m_floats.ContainsKey(nameID) || m_textures.ContainsKey(nameID);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out var c) ? c : default;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) { Own(); m_colors[nameID] = value; }

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out var f) ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) { Own(); m_floats[nameID] = value; }

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) { Own(); m_textures[nameID] = value; }

        public void EnableKeyword(string keyword) { Own(); m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { Own(); m_keywords.Remove(keyword); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

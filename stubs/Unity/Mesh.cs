// Stand-in for UnityEngine (Unity engine): Mesh as a CPU container, its GPU-buffer view and UnityEngine.Rendering mesh types. Not the engine; see README.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Stored arrays are never changed in place (setters and edits replace them), so a memberwise clone made by
    // Object.Instantiate is an independent copy.
    public class Mesh : Object
    {
        internal sealed class Frame { public float weight; public Vector3[] dv, dn, dt; }
        internal sealed class Shape { public string name; public Frame[] frames; }
        internal struct Sub { public int[] indices; public MeshTopology topology; }

        private Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private Color[] m_colors = Array.Empty<Color>();
        private Vector4[][] m_uvs = new Vector4[8][];
        private int[] m_uvDims = new int[8];
        private BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        private Sub[] m_subs = { new Sub { indices = Array.Empty<int>(), topology = MeshTopology.Triangles } };
        private Shape[] m_shapes = Array.Empty<Shape>();
        private bool m_readable = true;
        private Bounds m_bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        /// <summary>
        /// When the mesh is not readable, the getters that use this return an empty array and say
        /// nothing. Unity also returns an empty array, but it logs an error saying the mesh is not
        /// readable.
        /// </summary>
        private T[] Out<T>(T[] a) => m_readable && a != null ? (T[])a.Clone() : Array.Empty<T>();
        private static T[] In<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        /// <summary>
        /// The stub recalculates bounds on every assignment and leaves the other vertex attributes
        /// at their old lengths. Unity recalculates bounds only if the mesh had no vertices before,
        /// and it resizes normals, colors, tangents and UVs to the new vertex count.
        /// </summary>
        public Vector3[] vertices { get => Out(m_vertices); set { m_vertices = In(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Out(m_normals); set => m_normals = In(value); }
        public Vector4[] tangents { get => Out(m_tangents); set => m_tangents = In(value); }
        public Color[] colors { get => Out(m_colors); set => m_colors = In(value); }
        public BoneWeight[] boneWeights { get => Out(m_boneWeights); set => m_boneWeights = In(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = In(value); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }

        private Vector2[] UV2(int ch)
        {
            var s = m_uvs[ch];
            if (!m_readable || s == null) return Array.Empty<Vector2>();
            return Array.ConvertAll(s, v => new Vector2(v.x, v.y));
        }

        private void SetUV(int channel, Vector4[] v, int dim)
        {
            var uvs = (Vector4[][])m_uvs.Clone(); var dims = (int[])m_uvDims.Clone();
            uvs[channel] = v == null || v.Length == 0 ? null : v; dims[channel] = v == null || v.Length == 0 ? 0 : dim;
            m_uvs = uvs; m_uvDims = dims;
        }
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs == null ? null : Array.ConvertAll(uvs, v => new Vector4(v.x, v.y, 0, 0)), 2);
        public void SetUVs(int channel, Vector3[] uvs) => SetUV(channel, uvs == null ? null : Array.ConvertAll(uvs, v => new Vector4(v.x, v.y, v.z, 0)), 3);
        public void SetUVs(int channel, Vector4[] uvs) => SetUV(channel, In(uvs), 4);

        // --- index data ---
        public int subMeshCount
        {
            get => m_subs.Length;
            set
            {
                var s = new Sub[Math.Max(0, value)];
                for (int i = 0; i < s.Length; i++)
                    s[i] = i < m_subs.Length ? m_subs[i] : new Sub { indices = Array.Empty<int>(), topology = MeshTopology.Triangles };
                m_subs = s;
            }
        }

        public int[] triangles
        {
            get
            {
                if (!m_readable) return Array.Empty<int>();
                var all = new List<int>();
                foreach (var s in m_subs) if (s.topology == MeshTopology.Triangles) all.AddRange(s.indices);
                return all.ToArray();
            }
            set
            {
                // The stub stores the indices as given. Unity refuses a triangle array whose
                // length is not a multiple of 3, or whose indices point past the vertex count.
                m_subs = new[] { new Sub { indices = In(value), topology = MeshTopology.Triangles } };
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_subs.Length) throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + m_subs.Length + ").");
            var idx = In(indices);
            if (baseVertex != 0) for (int i = 0; i < idx.Length; i++) idx[i] += baseVertex;
            var subs = (Sub[])m_subs.Clone();
            subs[submesh] = new Sub { indices = idx, topology = topology };
            m_subs = subs;
            if (calculateBounds) RecalculateBounds();
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= m_subs.Length) throw new IndexOutOfRangeException("Specified submesh (" + index + ") is out of range.");
            int start = 0;
            for (int i = 0; i < index; i++) start += m_subs[i].indices.Length;
            return new SubMeshDescriptor(start, m_subs[index].indices.Length, m_subs[index].topology);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Here this only clears readability when asked. Unity also uploads pending changes to the
        /// GPU, and frees the mesh's CPU-side copy when markNoLongerReadable is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }

        // --- blend shapes ---
        public int blendShapeCount => m_shapes.Length;

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = m_vertices.Length;
            if (deltaVertices == null || deltaVertices.Length != n) throw new ArgumentException("Mesh.AddBlendShapeFrame: The number of vertices in deltaVertices must match the mesh vertex count.");
            var f = new Frame { weight = frameWeight, dv = In(deltaVertices), dn = deltaNormals == null ? new Vector3[n] : In(deltaNormals), dt = deltaTangents == null ? new Vector3[n] : In(deltaTangents) };
            int at = GetBlendShapeIndex(shapeName);
            var shapes = (Shape[])m_shapes.Clone();
            if (at < 0) { Array.Resize(ref shapes, shapes.Length + 1); shapes[^1] = new Shape { name = shapeName, frames = new[] { f } }; }
            else
            {
                var old = shapes[at];
                if (frameWeight <= old.frames[^1].weight) throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame's weight.");
                var frames = (Frame[])old.frames.Clone(); Array.Resize(ref frames, frames.Length + 1); frames[^1] = f;
                shapes[at] = new Shape { name = old.name, frames = frames };
            }
            m_shapes = shapes;
        }

        public void ClearBlendShapes() => m_shapes = Array.Empty<Shape>();
        public int GetBlendShapeIndex(string blendShapeName) => Array.FindIndex(m_shapes, s => s.name == blendShapeName);
        public string GetBlendShapeName(int shapeIndex) => ShapeAt(shapeIndex).name;
        public int GetBlendShapeFrameCount(int shapeIndex) => ShapeAt(shapeIndex).frames.Length;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => FrameAt(shapeIndex, frameIndex).weight;

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = FrameAt(shapeIndex, frameIndex);
            void Copy(Vector3[] src, Vector3[] dst)
            {
                if (dst == null) return;
                if (dst.Length < src.Length) throw new ArgumentException("Mesh.GetBlendShapeFrameVertices: array too small.");
                Array.Copy(src, dst, src.Length);
            }
            Copy(f.dv, deltaVertices); Copy(f.dn, deltaNormals); Copy(f.dt, deltaTangents);
        }

        private Shape ShapeAt(int i)
        {
            if (i < 0 || i >= m_shapes.Length) throw new ArgumentOutOfRangeException(nameof(i), "Blend shape index " + i + " out of range.");
            return m_shapes[i];
        }
        private Frame FrameAt(int s, int f)
        {
            var sh = ShapeAt(s);
            if (f < 0 || f >= sh.frames.Length) throw new ArgumentOutOfRangeException(nameof(f), "Blend shape frame index " + f + " out of range.");
            return sh.frames[f];
        }

        // Adds one shape's contribution at weight w (0..100 in Unity's scale) as Unity interpolates frames:
        // linear from zero to the first frame, between neighbouring frames, extrapolated past the last.
        internal void AddShape(int shape, float w, Vector3[] v, Vector3[] n, Vector3[] t)
        {
            var fr = m_shapes[shape].frames;
            Frame a = null, b = fr[0]; float wa = 0, s;
            if (fr.Length == 1 || w <= fr[0].weight) s = w / b.weight;
            else
            {
                int k = 1;
                while (k < fr.Length - 1 && w > fr[k].weight) k++;
                a = fr[k - 1]; b = fr[k]; wa = a.weight;
                s = (w - wa) / (b.weight - wa);
            }
            for (int i = 0; i < v.Length; i++)
            {
                v[i] += (a == null ? Vector3.zero : a.dv[i] * (1 - s)) + b.dv[i] * s;
                if (n != null && i < n.Length) n[i] += (a == null ? Vector3.zero : a.dn[i] * (1 - s)) + b.dn[i] * s;
                if (t != null && i < t.Length) t[i] += (a == null ? Vector3.zero : a.dt[i] * (1 - s)) + b.dt[i] * s;
            }
        }

        // Raw access for the renderer (regardless of readability, as the GPU has it).
        internal Vector3[] RawVertices => m_vertices;
        internal Vector3[] RawNormals => m_normals;
        internal Vector4[] RawTangents => m_tangents;
        internal BoneWeight[] RawBoneWeights => m_boneWeights;
        internal Matrix4x4[] RawBindposes => m_bindposes;

        // Copies everything but positions/normals/tangents, weights and shapes onto a baked mesh.
        internal void CopyLayoutTo(Mesh o)
        {
            o.m_colors = m_colors; o.m_uvs = (Vector4[][])m_uvs.Clone(); o.m_uvDims = (int[])m_uvDims.Clone();
            o.m_subs = (Sub[])m_subs.Clone(); o.indexFormat = indexFormat;
            o.m_boneWeights = Array.Empty<BoneWeight>(); o.m_bindposes = Array.Empty<Matrix4x4>(); o.m_shapes = Array.Empty<Shape>();
            o.m_readable = true;
        }

        // --- GPU buffer view: stream 0, interleaved Float32 in Unity's attribute order ---
        private List<(VertexAttribute attr, int dim)> Layout()
        {
            var l = new List<(VertexAttribute, int)>();
            int n = m_vertices.Length;
            if (n == 0) return l;
            l.Add((VertexAttribute.Position, 3));
            if (m_normals.Length == n) l.Add((VertexAttribute.Normal, 3));
            if (m_tangents.Length == n) l.Add((VertexAttribute.Tangent, 4));
            if (m_colors.Length == n) l.Add((VertexAttribute.Color, 4));
            for (int c = 0; c < 8; c++) if (m_uvs[c] != null && m_uvs[c].Length == n) l.Add((VertexAttribute.TexCoord0 + c, m_uvDims[c]));
            if (m_boneWeights.Length == n) { l.Add((VertexAttribute.BlendWeight, 4)); l.Add((VertexAttribute.BlendIndices, 4)); }
            return l;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes()
            => Layout().ConvertAll(a => new VertexAttributeDescriptor(a.attr, VertexAttributeFormat.Float32, a.dim, 0)).ToArray();

        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int off = 0;
            foreach (var a in Layout()) { if (a.attr == attr) return off; off += a.dim * 4; }
            return -1;
        }

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int s = 0;
            foreach (var a in Layout()) s += a.dim * 4;
            return s;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= (m_vertices.Length == 0 ? 0 : 1)) throw new ArgumentOutOfRangeException(nameof(index), "Mesh vertex buffer stream " + index + " does not exist.");
            int n = m_vertices.Length, stride = GetVertexBufferStride(0);
            var f = new float[n * stride / 4];
            int o = 0;
            for (int i = 0; i < n; i++)
                foreach (var a in Layout())
                {
                    Vector4 v = Attr(a.attr, i);
                    for (int c = 0; c < a.dim; c++) f[o++] = v[c];
                }
            var bytes = new byte[f.Length * 4];
            Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(n, stride, bytes);
        }

        private Vector4 Attr(VertexAttribute a, int i)
        {
            switch (a)
            {
                case VertexAttribute.Position: { var p = m_vertices[i]; return new Vector4(p.x, p.y, p.z, 0); }
                case VertexAttribute.Normal: { var p = m_normals[i]; return new Vector4(p.x, p.y, p.z, 0); }
                case VertexAttribute.Tangent: return m_tangents[i];
                case VertexAttribute.Color: { var c = m_colors[i]; return new Vector4(c.r, c.g, c.b, c.a); }
                case VertexAttribute.BlendWeight: { var w = m_boneWeights[i]; return new Vector4(w.weight0, w.weight1, w.weight2, w.weight3); }
                case VertexAttribute.BlendIndices: { var w = m_boneWeights[i]; return new Vector4(w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3); }
                default: return m_uvs[a - VertexAttribute.TexCoord0][i];
            }
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            var all = new List<int>();
            foreach (var s in m_subs) all.AddRange(s.indices);
            bool large = indexFormat == IndexFormat.UInt32;
            var bytes = new byte[all.Count * (large ? 4 : 2)];
            for (int i = 0; i < all.Count; i++)
            {
                if (large) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (uint)all[i]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (ushort)all[i]);
            }
            return new GraphicsBuffer(all.Count, large ? 4 : 2, bytes);
        }
    }

    // A GPU buffer's contents, held in memory.
    public sealed class GraphicsBuffer : IDisposable
    {
        private byte[] m_data;
        internal GraphicsBuffer(int count, int stride, byte[] data) { this.count = count; this.stride = stride; m_data = data; }
        public int count { get; }
        public int stride { get; }
        internal byte[] Bytes => m_data ?? throw new ObjectDisposedException(nameof(GraphicsBuffer));
        public void GetData(Array data)
        {
            var b = Bytes;
            Buffer.BlockCopy(b, 0, data, 0, Math.Min(b.Length, Buffer.ByteLength(data)));
        }
        public void Dispose() => m_data = null;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum VertexAttribute
    {
        Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5,
        TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
    }

    public struct AsyncGPUReadbackRequest
    {
        private byte[] m_data;
        internal AsyncGPUReadbackRequest(byte[] data) { m_data = data; }
        public bool hasError => m_data == null;
        public void WaitForCompletion() { }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_data == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The stub copies the buffer's bytes at once, so the request is already complete and
        /// WaitForCompletion has nothing to wait for. In Unity the readback finishes frames later,
        /// and WaitForCompletion blocks until then.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            byte[] copy = null;
            try { copy = (byte[])src.Bytes.Clone(); } catch (ObjectDisposedException) { }
            return new AsyncGPUReadbackRequest(copy);
        }
    }
}

namespace Unity.Collections
{
    /// <summary>
    /// The stub wraps a managed array. Unity's NativeArray points at unmanaged memory from an
    /// Allocator and, with safety checks on, throws when used after Dispose, where this stub just
    /// reports a Length of 0.
    /// </summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_items;
        internal NativeArray(T[] items) { m_items = items; }
        public int Length => m_items?.Length ?? 0;
        public void CopyTo(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(m_items, array, Length);
        }
        public void Dispose() => m_items = null;
    }
}

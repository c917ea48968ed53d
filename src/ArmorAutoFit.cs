/*
 * Refits armor meshes onto a target body using precomputed per-target fit data, and keeps the
 * results both in memory and on disk. Fit and FitRigid first copy a mesh's arrays into a Job on
 * the calling thread; GPU-only meshes are read back before that. Start then rebuilds the answer
 * from a disk file keyed by a hash of all the inputs, or it runs Data.Fit or Data.FitRigid on a
 * task, with at most two running at once. Update runs once per frame: it collects finished tasks,
 * builds their meshes into the in-memory cache (null on failure) and frees the readback copies.
 * Each target's data is parsed once, and Prepare builds its search grids lazily under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace BodyReplacer
{
    /// <summary>
    /// Fits armor sets to Zalrotro bodies automatically, including the ones made by other mods.
    /// Their meshes are fitted to the target body with precompiled data (autofit_*.bytes):
    /// transfer of deviations from the vanilla body, covering of the skin, checks in sample poses
    /// and morph-target transfer. Items of SouthsilArmor versions older than SouthsilMinimum are left out.
    /// </summary>
    internal static class ArmorAutoFit
    {
        /// <summary>
        /// Build appends this to the source mesh's name to name the fitted copy.
        /// </summary>
        internal const string AutofitSuffix = "_zalrotro_autofit";
        /// <summary>
        /// Plugin GUID that TooOld looks up in the chainloader, to get that plugin's version and
        /// the manifest resources of its assembly.
        /// </summary>
        private const string SouthsilGuid = "southsil.SouthsilArmor";
        /// <summary>
        /// Mixed into every input hash and written as the version of each disk cache file. Read
        /// rejects a file with any other value, so raising this number makes every existing cache
        /// file be ignored and fitted again.
        /// </summary>
        private const int FitVersion = 4;
        /// <summary>
        /// Region byte of the head. FitRigid puts every vertex in this region. SkinPoints and Cover
        /// leave head-region skin out unless they are asked for head skin.
        /// </summary>
        private const byte Head = 1;

        /// <summary>
        /// Parsed fit data per target name. Load also stores null here when a target's data is
        /// absent or unreadable, so the search for that file isn't repeated on each request.
        /// </summary>
        private static readonly Dictionary<string, Data> data = new Dictionary<string, Data>();
        /// <summary>
        /// Fitted meshes by MemoryKey, written by Update and Start. A null value is a settled
        /// answer: no data, a failed fit or a skipped fit. Fit returns any entry that is present,
        /// so a key with a null entry is never fitted again. Entries are never removed here.
        /// </summary>
        private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();
        // Counts the changes of the option.
        internal static int Toggles;
        /// <summary>
        /// Set once the SettingChanged handler is attached, so later Update calls don't attach it a
        /// second time.
        /// </summary>
        private static bool hooked;

        // Backgrounded per-vertex work, two fits at a time.
        private static readonly SemaphoreSlim Running = new SemaphoreSlim(2);

        /// <summary>
        /// One fit request. Fit or FitRigid copy the source arrays into it before the task starts.
        /// The worker fills the out arrays, the shapes and the note, or the error. Update or Start
        /// then turn it into a mesh with Build. src is the mesh the arrays came from; copy is set
        /// only when Readback had to make a readable duplicate, and that duplicate is destroyed
        /// after Build.
        /// </summary>
        private sealed class Job
        {
            internal string name = "", note = "";
            internal Task task;
            /// <summary>
            /// Set only when the worker throws. Update then logs it and caches null for the key.
            /// </summary>
            internal string error;
            internal Mesh src, copy;
            /// <summary>
            /// Source arrays exactly as read from the mesh. Normals and tangents may be empty: Fit
            /// and FitRigid then use up for every normal and write no tangents.
            /// </summary>
            internal Vector3[] v, nIn;
            internal Vector4[] tIn;
            internal BoneWeight[] wIn;
            internal int[] tris;
            internal Matrix4x4[] bp;
            internal string[] bones;
            internal int count;
            internal Mesh bodyMesh;
            internal int bodyBones;
            /// <summary>
            /// Indexed like the fit data's morph list. An entry is null where the body mesh lacks
            /// that shape, and Fit skips it.
            /// </summary>
            internal Vector3[][] morphDelta;
            internal readonly List<(string name, Vector3[] delta)> shapes = new List<(string name, Vector3[] delta)>();
            /// <summary>
            /// Fit outputs. outT is null when the source has no tangents, and outW stays null for
            /// rigid jobs. A null outV means the fit produced nothing, and Build returns null.
            /// </summary>
            internal Vector3[] outV, outN;
            internal Vector4[] outT;
            internal BoneWeight[] outW;
            internal string target = "";
            /// <summary>
            /// A rigid job is fitted by FitRigid under HelmetLock. Its hash also covers toSocket,
            /// and Build keeps the source's own skinning for it.
            /// </summary>
            internal bool rigid;
            internal Matrix4x4 toSocket;
        }
        /// <summary>
        /// Fits in flight, keyed like cache. Start adds entries and Update removes them once their
        /// task completes; the task never touches this dictionary. While a key is here, Fit and
        /// FitRigid return null without starting another job.
        /// </summary>
        private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Frame of the last sweep. A second Update call in the same frame returns at once.
        /// </summary>
        private static int updated = -1;

        /// <summary>
        /// False until the config entry exists, so nothing is fitted before the config is bound.
        /// </summary>
        internal static bool Enabled =>
            MainConfig.fitOtherArmor != null && MainConfig.fitOtherArmor.Value;

        /// <summary>
        /// Main-thread pump. The first time the config entry exists, it attaches the option
        /// handler. After that, at most once per frame, it moves every completed job from jobs into
        /// cache.
        /// </summary>
        internal static void Update()
        {
            if (!hooked && MainConfig.fitOtherArmor != null)
            {
                hooked = true;
                // Each change of the option increments Toggles and calls ZalrotroArmor.Invalidate.
                // Meshes already in cache stay there, but Made and Fit return null while the
                // option is off.
                MainConfig.fitOtherArmor.SettingChanged += (_, __) =>
                {
                    Toggles++;
                    ZalrotroArmor.Invalidate();
                };
            }
            if (jobs.Count == 0 || Time.frameCount == updated) { return; }
            updated = Time.frameCount;
            List<string> done = null;
            // Keys are gathered first and removed in a second loop, because removing from a
            // Dictionary while enumerating it throws. A job without a task counts as finished.
            foreach (KeyValuePair<string, Job> kv in jobs)
            {
                if (kv.Value.task == null || kv.Value.task.IsCompleted) { (done ?? (done = new List<string>())).Add(kv.Key); }
            }
            if (done == null) { return; }
            foreach (string key in done)
            {
                Job job = jobs[key];
                jobs.Remove(key);
                if (job.error != null)
                {
                    BodyReplacerMod.Log.LogDebug("Auto-fit " + job.name + " failed: " + job.error);
                }
                else
                {
                    BodyReplacerMod.Log.LogDebug(string.Format("Auto-fit {0} ({1}, {2} v) for {3}: {4}",
                        job.name, job.src.name, job.count, job.target, job.note));
                }
                // Build on the main thread however it ended: the cache must hold the answer or null,
                // else Fit asks all over.
                if (job.bodyMesh)
                {
                    // A job whose body mesh has been destroyed gets no cache entry at all, so a
                    // later Fit for that key starts the work over.
                    cache[key] = job.error == null ? Build(job, job.bodyMesh) : null;
                }
                // The copy is destroyed only after Build, because Build instantiates from job.src,
                // and job.src is this copy when a readback was needed.
                if (job.copy) { UnityEngine.Object.Destroy(job.copy); }
            }
            // Reached only when at least one job was collected this frame.
            ZalrotroArmor.Invalidate();
        }

        // Per-target fit data (autofit_<target>.bytes), loaded once.
        private sealed class Data
        {
            // Hash of the file's exact bytes, so the cache keys on the data inside it.
            internal ulong Hash;
            /// <summary>
            /// Parallel arrays: the body blend shape names to transfer, and for each one a frame
            /// weight on the 0..100 scale. Fit subtracts each shape at this weight from the rest
            /// positions, so driving the shape to that weight on the fitted mesh restores the
            /// fitted position.
            /// </summary>
            private readonly string[] morphs;
            private readonly float[] fitWeights;
            /// <summary>
            /// Tuning distances read from the file. clearance is the gap that Cover and Posed push
            /// the cloth out to. The band from transferNear to transferFar is where target skin
            /// weights fade in. coverReach bounds skin searches and rays. coverDepth is how far
            /// behind a skin point a cloth hit still counts. maxPush caps the total displacement.
            /// </summary>
            private readonly float clearance, transferNear, transferFar, coverReach, coverDepth, maxPush;
            /// <summary>
            /// Distance band for morph strength: full strength up to morphFull from the skin, none
            /// beyond morphNone, linear in between.
            /// </summary>
            private readonly float morphFull, morphNone;

            /// <summary>
            /// Per vanilla bone, found by name through vIndex: the body region the bone drives, the
            /// target bone it maps to, and a matrix. Composed with the cloth's bindpose, that
            /// matrix takes cloth vertices into vanilla body space.
            /// </summary>
            private readonly byte[] vRegion;
            private readonly int[] nativeToTarget;
            private readonly Matrix4x4[] vBoneV;
            private readonly Dictionary<string, int> vIndex
                = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// The vanilla body surface: vertices, normals, and each vertex's displacement toward
            /// the target body, plus triangles and one region per triangle.
            /// </summary>
            private readonly Vector3[] sv, sn, disp;
            private readonly int[] sTris;
            private readonly byte[] sTriRegion;
            /// <summary>
            /// The target body: rest vertices tv and normals tn, the positions surf that surfGrid
            /// searches, per-vertex weights into tSkinV, triangles, and per-triangle regions.
            /// Vertex indices at or above bodyCount get no morph delta.
            /// </summary>
            private readonly Vector3[] tv, tn, surf;
            private readonly BoneWeight[] tw;
            private readonly int[] tTris;
            private readonly byte[] tTriRegion;
            private readonly int bodyCount;
            /// <summary>
            /// Rest skinning matrices of the target body, one per bone. Fit refuses a body whose
            /// bone count differs. Each sample pose holds the same number of matrices.
            /// </summary>
            private readonly Matrix4x4[] tSkinV;
            private readonly List<(string name, Matrix4x4[] skinV)> poses
                = new List<(string name, Matrix4x4[] skinV)>();
            /// <summary>
            /// Field's lattice, filled lazily, keyed by corner and region. Parallel workers write
            /// to it; two workers may compute the same corner, and both get the same value.
            /// </summary>
            private readonly ConcurrentDictionary<(Vector3Int, byte), (Vector3 disp, float signed)> lattice
                = new ConcurrentDictionary<(Vector3Int, byte), (Vector3 disp, float signed)>();
            private readonly object prepareLock = new object();
            /// <summary>
            /// Start holds this lock around FitRigid. AlignEyes leaves eye state in the shared
            /// Helmet, and helmet.Fit reads that state until ClearEyes runs.
            /// </summary>
            internal readonly object HelmetLock = new object();
            /// <summary>
            /// Null until Prepare runs. vanillaGrid also serves as the flag that Prepare has run.
            /// </summary>
            private Grid vanillaGrid, surfGrid;
            private Helmet helmet;
            private const float HelmetCoverDepth = 0.05263158f;
            private const float HelmetMaxPush = 0.047368422f;
            /// <summary>
            /// Within this distance of the vanilla surface, Field computes exact values instead of
            /// interpolating over the lattice.
            /// </summary>
            private const float NearField = 0.04f;
            /// <summary>
            /// Spacing of Field's lattice, and the cell size of every Grid built in this class.
            /// </summary>
            private const float LatticeStep = 0.03f;
            // Pieces smaller than this across (visor, ties, straps) are moved whole.
            private const float SmallPart = 0.06315789f;
            /// <summary>
            /// Posed only pushes cloth triangles that have a corner closer than this to the skin at
            /// rest.
            /// </summary>
            private const float NearSkin = 0.1f;
            /// <summary>
            /// Region of each target vertex, filled by Prepare and read through TargetRegion.
            /// </summary>
            private byte[] vertexRegion;

            /// <summary>
            /// Worker count for Parallel.For is the processor count minus two, clamped to 1..8.
            /// Four cores give 2, two cores give 1, and sixteen give 8.
            /// </summary>
            private static readonly ParallelOptions Workers = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(8, Environment.ProcessorCount - 2))
            };

            internal bool HasHelmet => helmet != null;

            /// <summary>
            /// Parses an autofit file of format version 1 to 3, in the writer's exact order. A
            /// short file throws from the reader, and Load logs it. Version 2 adds named sample
            /// poses; version 3 adds the helmet profile.
            /// </summary>
            internal Data(BinaryReader r)
            {
                int version = 0;
                // version is read only when the four-byte tag matches, because of short-circuit
                // evaluation.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "VAF1" || (version = r.ReadInt32()) < 1 || version > 3)
                    throw new InvalidDataException("not an auto-fit file");
                // A string field that is read past and not kept.
                r.ReadString();
                clearance = r.ReadSingle(); transferNear = r.ReadSingle(); transferFar = r.ReadSingle();
                coverReach = r.ReadSingle(); coverDepth = r.ReadSingle(); maxPush = r.ReadSingle();
                morphFull = r.ReadSingle(); morphNone = r.ReadSingle();
                int nm = r.ReadInt32();
                morphs = new string[nm]; fitWeights = new float[nm];
                for (int i = 0; i < nm; i++) { morphs[i] = r.ReadString(); fitWeights[i] = r.ReadSingle(); }
                int nv = r.ReadInt32();
                vRegion = new byte[nv]; nativeToTarget = new int[nv]; vBoneV = new Matrix4x4[nv];
                for (int i = 0; i < nv; i++)
                {
                    // If a bone name repeats, the later index wins.
                    vIndex[r.ReadString()] = i;
                    vRegion[i] = r.ReadByte();
                    nativeToTarget[i] = r.ReadInt32();
                    vBoneV[i] = Mat(r);
                }
                int ns = r.ReadInt32();
                sv = Vecs(r, ns); sn = Vecs(r, ns); disp = Vecs(r, ns);
                sTris = Ints(r); sTriRegion = Bytes(r);
                int nt = r.ReadInt32();
                // In the file, bodyCount sits between the target vertex count and the target
                // arrays.
                bodyCount = r.ReadInt32();
                tv = Vecs(r, nt); tn = Vecs(r, nt); surf = Vecs(r, nt);
                tw = new BoneWeight[nt];
                for (int i = 0; i < nt; i++)
                {
                    tw[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(),
                        boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }
                tTris = Ints(r); tTriRegion = Bytes(r);
                int nb = r.ReadInt32();
                tSkinV = new Matrix4x4[nb];
                for (int i = 0; i < nb; i++) { tSkinV[i] = Mat(r); }
                if (version >= 2)
                {
                    // Each pose has one matrix per target bone, so nb must already be known at
                    // this point.
                    for (int n = r.ReadInt32(), i = 0; i < n; i++)
                    {
                        string name = r.ReadString();
                        Matrix4x4[] skinV = new Matrix4x4[nb];
                        for (int j = 0; j < nb; j++) { skinV[j] = Mat(r); }
                        poses.Add((name, skinV));
                    }
                }
                // Arguments are evaluated left to right, so the socket matrix comes before the
                // helmet's own fields in the file.
                if (version >= 3) { helmet = new Helmet(r, Mat(r)); }
            }

            // Morph deltas ride the fit as named shape frames on the output mesh, scaled to a
            // frame weight of 100.
            internal Vector3[][] MorphDeltas(Mesh bodyMesh)
            {
                // Reads Mesh data, so Fit calls this on the calling thread before the task starts.
                Vector3[][] all = new Vector3[morphs.Length][];
                for (int m = 0; m < morphs.Length; m++)
                {
                    // A shape the body mesh lacks stays null in the result, and Fit skips it. Only
                    // the last frame is read. Example: if the last frame's weight is 50, its
                    // deltas are doubled.
                    int bi = bodyMesh.GetBlendShapeIndex(morphs[m]);
                    if (bi < 0) { continue; }
                    int last = bodyMesh.GetBlendShapeFrameCount(bi) - 1;
                    Vector3[] d = new Vector3[bodyMesh.vertexCount];
                    bodyMesh.GetBlendShapeFrameVertices(bi, last, d, null, null);
                    float scale = 100f / bodyMesh.GetBlendShapeFrameWeight(bi, last);
                    for (int i = 0; i < d.Length; i++) { d[i] *= scale; }
                    all[m] = d;
                }
                return all;
            }

            /// <summary>
            /// Fills the 16 entries in the indexer's order, which for Unity's Matrix4x4 goes column
            /// by column.
            /// </summary>
            private static Matrix4x4 Mat(BinaryReader r)
            {
                Matrix4x4 m = new Matrix4x4();
                for (int i = 0; i < 16; i++) { m[i] = r.ReadSingle(); }
                return m;
            }
            private static Vector3[] Vecs(BinaryReader r, int n)
            {
                Vector3[] v = new Vector3[n];
                for (int i = 0; i < n; i++) { v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                return v;
            }
            /// <summary>
            /// Ints and Bytes read an Int32 count and then that many items. Vecs takes its count
            /// from the caller, because several arrays share one count.
            /// </summary>
            private static int[] Ints(BinaryReader r)
            {
                int n = r.ReadInt32(); int[] v = new int[n];
                for (int i = 0; i < n; i++) { v[i] = r.ReadInt32(); }
                return v;
            }
            private static byte[] Bytes(BinaryReader r)
            {
                int n = r.ReadInt32(); return r.ReadBytes(n);
            }

            // Near the vanilla body: exact values. Further out: trilinear over a cached lattice.
            private (Vector3 disp, float signed) Field(Vector3 p, byte region)
            {
                // The near test uses the same region filter as the exact lookups. A point near
                // only triangles of non-neighbouring regions is therefore interpolated.
                if (vanillaGrid.Closest(p, NearField, k => Near(region, sTriRegion[k]), out _, out _) >= 0)
                {
                    return (DisplacementAt(p, region), VanillaSigned(p, region));
                }
                // Example: with a step of 0.03, p.x = 0.045 gives g.x = 1.5, cell 1 and fraction
                // 0.5. The corners at x cells 1 and 2 then weigh 0.5 each.
                Vector3 g = p / LatticeStep;
                Vector3Int c = new Vector3Int(Mathf.FloorToInt(g.x), Mathf.FloorToInt(g.y), Mathf.FloorToInt(g.z));
                Vector3 f = g - c;
                Vector3 disp = Vector3.zero; float signed = 0; bool outside = false;
                for (int k = 0; k < 8; k++)
                {
                    // Bits 0, 1 and 2 of k pick the +1 corner on x, y and z, so the loop covers
                    // all eight corners of the cell.
                    Vector3Int l = new Vector3Int(c.x + (k & 1), c.y + ((k >> 1) & 1), c.z + ((k >> 2) & 1));
                    if (!lattice.TryGetValue((l, region), out var vertex))
                    {
                        Vector3 corner = (Vector3)l * LatticeStep;
                        vertex = (DisplacementAt(corner, region), VanillaSigned(corner, region));
                        lattice[(l, region)] = vertex;
                    }
                    float w = ((k & 1) != 0 ? f.x : 1 - f.x) * (((k >> 1) & 1) != 0 ? f.y : 1 - f.y) * (((k >> 2) & 1) != 0 ? f.z : 1 - f.z);
                    disp += w * vertex.disp;
                    // If any corner has no surface in reach (MaxValue), the whole signed result
                    // becomes MaxValue instead of a mix that includes that sentinel.
                    if (vertex.signed == float.MaxValue) { outside = true; } else { signed += w * vertex.signed; }
                }
                return (disp, outside ? float.MaxValue : signed);
            }

            // Vanilla displacement at a point: distance-weighted mix of the displacements on the
            // vanilla triangles within twice the distance to the closest one.
            private Vector3 DisplacementAt(Vector3 p, byte region)
            {
                // Looks first for a neighbouring-region triangle within 0.6, then for any triangle
                // within 1.5. If neither exists, the point gets no displacement.
                int ti = vanillaGrid.Closest(p, 0.6f, k => Near(region, sTriRegion[k]), out Vector3 closest, out Vector3 bo);
                if (ti < 0) { ti = vanillaGrid.Closest(p, 1.5f, null, out closest, out bo); }
                if (ti < 0) { return Vector3.zero; }
                float dist = (closest - p).magnitude;
                // Triangles out to twice the closest distance join the mix, and the radius is
                // never less than one lattice step. At 0.02 from the closest triangle, the radius
                // is 0.04.
                float radius = Mathf.Max(2 * dist, LatticeStep);
                float eps = 0.01f;
                Vector3 sum = Vector3.zero; float wsum = 0;
                vanillaGrid.Visit(p - Vector3.one * radius, p + Vector3.one * radius, k =>
                {
                    if (!Near(region, sTriRegion[k])) { return; }
                    int a = sTris[k * 3], b = sTris[k * 3 + 1], c = sTris[k * 3 + 2];
                    float d = (Grid.ClosestPointOnTriangle(p, sv[a], sv[b], sv[c], out var bary) - p).magnitude;
                    if (d > radius) { return; }
                    // Inverse-square weight, softened by eps. At d = 0.01 the weight is 5000, at d
                    // = 0.02 it is 2000, and a point lying on a triangle gets 10000 instead of
                    // infinity.
                    float w = 1f / (d * d + eps * eps);
                    sum += w * (bary.x * disp[a] + bary.y * disp[b] + bary.z * disp[c]);
                    wsum += w;
                });
                // If no visited triangle passes the region filter and the radius test, the closest
                // triangle's own barycentric displacement is used.
                return wsum > 0 ? sum / wsum : bo.x * disp[sTris[ti * 3]] + bo.y * disp[sTris[ti * 3 + 1]] + bo.z * disp[sTris[ti * 3 + 2]];
            }

            // Signed distance to the vanilla surface along its interpolated normal.
            private float VanillaSigned(Vector3 p, byte region)
            {
                // Positive on the side the interpolated normal points to. MaxValue when no
                // neighbouring-region triangle lies within 0.3.
                int ti = vanillaGrid.Closest(p, 0.3f, k => Near(region, sTriRegion[k]), out var closest, out Vector3 bary);
                if (ti < 0) { return float.MaxValue; }
                Vector3 n = Unit(bary.x * sn[sTris[ti * 3]] + bary.y * sn[sTris[ti * 3 + 1]] + bary.z * sn[sTris[ti * 3 + 2]]);
                return Vector3.Dot(p - closest, n);
            }

            // Vanilla bone → target bone fractions, top 4.
            private BoneWeight MapNative(BoneWeight w)
            {
                // Vanilla bones that map to the same target bone add up: weights 0.6 and 0.4 on
                // two bones both mapped to target 5 become 1.0 on bone 5. Out-of-range indices and
                // zero weights are dropped, and Top4 renormalizes the rest.
                Dictionary<int, float> acc = new Dictionary<int, float>();
                void Add(int i, float x)
                {
                    if (x <= 0 || i < 0 || i >= nativeToTarget.Length) { return; }
                    int target = nativeToTarget[i];
                    acc.TryGetValue(target, out float prev);
                    acc[target] = prev + x;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                return Top4(acc);
            }

            /// <summary>
            /// Skinned fit, run on a worker. It takes the cloth into vanilla body space and moves
            /// it by the vanilla-to-target field. It blends in target weights near the skin, then
            /// pushes the cloth out of the skin at rest (Cover) and in the sample poses (Posed).
            /// Finally it transfers morphs and unskins into rest space. Any early return leaves
            /// outV null, so Build yields null and the key caches null.
            /// </summary>
            internal void Fit(Job j)
            {
                // A body with another bone count can't take the fit data's weights.
                if (j.bodyBones != tSkinV.Length)
                {
                    j.note = "body has " + j.bodyBones + " bones, fit data " + tSkinV.Length;
                    return;
                }
                // The grids must exist before Field, SkinPoints and Cover run. Start has already
                // called Prepare, so this call returns at once on that path.
                Prepare();
                string[] names = j.bones; Matrix4x4[] bindposes = j.bp;
                if (names.Length != bindposes.Length) { j.note = "bone/bindpose count mismatch"; return; }
                int[] boneMap = new int[names.Length];
                for (int b = 0; b < names.Length; b++)
                {
                    // Each cloth bone must match a vanilla bone by name. A single null or unknown
                    // bone stops the fit with a note.
                    if (names[b] == null || !vIndex.TryGetValue(names[b], out boneMap[b]))
                    { j.note = "bone " + (names[b] ?? "null") + " is not a vanilla body bone"; return; }
                }
                Matrix4x4[] skinV = new Matrix4x4[bindposes.Length];
                // Cloth mesh space to vanilla body space: the bindpose is applied first, then the
                // vanilla bone's matrix.
                for (int b = 0; b < bindposes.Length; b++) { skinV[b] = vBoneV[boneMap[b]] * bindposes[b]; }
                Vector3[] nv = j.v, nn = j.nIn;
                BoneWeight[] nw = j.wIn; Vector4[] nt = j.tIn;
                int n = nv.Length;
                // A mesh without per-vertex weights (an empty array) stops here.
                if (nw.Length != n) { j.note = "no skin weights"; return; }
                Vector3[] skin = new Vector3[n], skinN = new Vector3[n];
                BoneWeight[] vw = new BoneWeight[n];
                for (int i = 0; i < n; i++)
                {
                    skin[i] = Blend(skinV, nw[i], nv[i]);
                    // Without source normals, every vertex gets up.
                    skinN[i] = nn.Length == n ? Unit(BlendVector(skinV, nw[i], nn[i])) : Vector3.up;
                    BoneWeight w = nw[i];
                    // Only the indices are remapped to vanilla bones; the weights stay as they
                    // were. These remapped weights feed Dominant for the region and MapNative for
                    // the own weights.
                    w.boneIndex0 = boneMap[w.boneIndex0]; w.boneIndex1 = boneMap[w.boneIndex1];
                    w.boneIndex2 = boneMap[w.boneIndex2]; w.boneIndex3 = boneMap[w.boneIndex3];
                    vw[i] = w;
                }
                Stopwatch timer = Stopwatch.StartNew();
                Vector3[] pos = new Vector3[n];
                BoneWeight[] outW = new BoneWeight[n], own = new BoneWeight[n];
                float[] alpha = new float[n];
                byte[] region = new byte[n];
                float[] s0 = new float[n];
                int[] skinTri = new int[n];
                Vector3[] skinBary = new Vector3[n];
                float[] skinDist = new float[n];
                // 1) Distance transfer: pos = skin + Field(skin), then the skin weights blend in
                // toward the target body's by the distance to its surface.
                Parallel.For(0, n, Workers, i =>
                {
                    // The region is that of the vanilla bone with the largest weight.
                    region[i] = vRegion[Dominant(vw[i])];
                    var (disp, signed) = Field(skin[i], region[i]);
                    pos[i] = skin[i] + disp; s0[i] = signed;
                    byte r = region[i];
                    Vector3 closest = Vector3.zero, bary = Vector3.zero;
                    // The skin is looked up only where the vanilla signed distance is under twice
                    // transferFar plus 0.01. A MaxValue distance never qualifies.
                    int ti = Mathf.Abs(signed) < transferFar * 2f + 0.01f
                        ? surfGrid.Closest(pos[i], transferFar * 2f, k => Near(r, tTriRegion[k]), out closest, out bary)
                        : -1;
                    skinTri[i] = ti;
                    skinBary[i] = bary;
                    skinDist[i] = ti >= 0 ? (closest - pos[i]).magnitude : float.MaxValue;
                    own[i] = MapNative(vw[i]);
                    // Alpha falls from 1 at transferNear to 0 at transferFar. With 0.02 and 0.1, a
                    // skin distance of 0.06 gives 0.5. If no skin was found, alpha is 0 and the
                    // cloth keeps its own mapped weights.
                    alpha[i] = ti >= 0 ? 1 - Mathf.Clamp01((skinDist[i] - transferNear) / (transferFar - transferNear)) : 0;
                    outW[i] = Mix(own[i], ti, bary, alpha[i]);
                });
                // Welding uses the skinned positions before displacement, so vertices that share a
                // position form one weld piece and move together in Cover and Posed.
                int[] tris = j.tris, weld = Weld(skin, 1e-6f);
                List<int>[] adj = Adjacency(weld, tris, n);
                long tField = timer.ElapsedMilliseconds;
                // The skin set rides both the cover loop and the posed pass.
                List<int> skinPts = SkinPoints(pos, region);
                // Cover moves pos in place and returns the number of moved vertices. Posed then
                // starts from these covered positions.
                int coverFixes = Cover(pos, s0, region, tris, weld, adj, skinPts);
                long tCover = timer.ElapsedMilliseconds - tField;
                int posedAdopted = 0, posedMoved = 0;
                // Files older than version 2 have no poses, so the posed pass is skipped for them.
                if (poses.Count > 0)
                {
                    (posedAdopted, posedMoved) = Posed(pos, outW, own, alpha, skinTri, skinBary, skinDist, tris, weld, adj, skinPts);
                }
                long tPose = timer.ElapsedMilliseconds - tField - tCover;
                // Morph transfer: each body shape carries at full strength near the skin, down to
                // nothing with the distance from it.
                List<float> weights = new List<float>();
                // weights stays parallel to j.shapes, because a skipped morph is added to neither
                // list.
                for (int m = 0; m < morphs.Length; m++)
                {
                    Vector3[] morph = j.morphDelta[m];
                    if (morph == null) { continue; }
                    Vector3[] delta = new Vector3[n];
                    for (int i = 0; i < n; i++)
                    {
                        int ti = skinTri[i];
                        if (ti < 0) { continue; }
                        // keep is 1 up to morphFull and 0 from morphNone, linear in between. With
                        // 0.05 and 0.15, a distance of 0.1 keeps half.
                        float keep = 1 - Mathf.Clamp01((skinDist[i] - morphFull) / (morphNone - morphFull));
                        if (keep <= 0) { continue; }
                        Vector3 d = Vector3.zero;
                        for (int c = 0; c < 3; c++)
                        {
                            int b = tTris[ti * 3 + c];
                            // Triangle corners at or past bodyCount, or past the shape's length,
                            // add nothing, so the delta there sums fewer barycentric parts.
                            if (b >= bodyCount || b >= morph.Length) { continue; }
                            d += skinBary[i][c] * morph[b];
                        }
                        delta[i] = d * keep;
                    }
                    j.shapes.Add((morphs[m], delta));
                    weights.Add(fitWeights[m]);
                }
                Vector3[] outV = new Vector3[n], outN = new Vector3[n];
                Vector4[] outT = nt.Length == n ? new Vector4[n] : null;
                for (int i = 0; i < n; i++)
                {
                    // The inverse of the blended rest matrix of the fitted weights takes the
                    // fitted body-space position back to mesh space. Build pairs that space with
                    // the body mesh's bindposes.
                    Matrix4x4 inv = BlendMatrix(tSkinV, outW[i]).inverse;
                    Vector3 rest = inv.MultiplyPoint3x4(pos[i]);
                    // Subtracting each shape at its fit weight means the mesh returns to pos when
                    // the body drives those shapes to those weights.
                    for (int m = 0; m < j.shapes.Count; m++) { rest -= j.shapes[m].delta[i] * (weights[m] / 100f); }
                    outV[i] = rest;
                    // Normals come from the source normals in vanilla space, not from the moved
                    // surface.
                    outN[i] = Unit(inv.MultiplyVector(skinN[i]));
                    if (outT != null)
                    {
                        // Handedness rides in tangent.w and is kept from the source.
                        Vector3 sourceT = Unit(BlendVector(skinV, nw[i], nt[i]));
                        outT[i] = new Vector4(0, 0, 0, nt[i].w);
                        Vector3 outTangent = Unit(inv.MultiplyVector(sourceT));
                        outT[i].x = outTangent.x; outT[i].y = outTangent.y; outT[i].z = outTangent.z;
                    }
                }
                j.outV = outV; j.outN = outN; j.outT = outT; j.outW = outW;
                j.note = string.Format("{0} v, {1} pushed out of her skin, {2} follow her skin in motion, {3} pushed for motion, shapes {4} (field {5} ms, cover {6} ms, motion {7} ms)",
                    n, coverFixes, posedAdopted, posedMoved, j.shapes.Count, tField, tCover, tPose);
            }

            // Rigid fit: one mesh in the space of its socket, fitted with the helmet profile.
            internal void FitRigid(Job j)
            {
                if (helmet == null) { j.note = "no helmet fit data"; return; }
                Prepare();
                // Mesh local space to socket space, then into the vanilla head space where the
                // helmet profiles live.
                Matrix4x4 map = helmet.SocketV * j.toSocket;
                Vector3[] verts = j.v, nIn = j.nIn;
                Vector4[] tIn = j.tIn;
                int[] tris = j.tris;
                int n = verts.Length;
                Vector3[] skin = new Vector3[n], skinN = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    skin[i] = map.MultiplyPoint3x4(verts[i]);
                    skinN[i] = nIn.Length == n ? Unit(map.MultiplyVector(nIn[i])) : Vector3.up;
                }
                // AlignEyes sets eye state that helmet.Fit uses below, and ClearEyes resets it
                // afterwards. The returned text goes into the note; it is empty when no openings
                // were found.
                string eyes = helmet.AlignEyes(skin, tris);
                int[] weld = Weld(skin, 1e-6f);
                // Welding only joins verts that share a position, a mesh can split into pieces
                // that never touch, measure whole pieces below.
                int[] island = Islands(weld, tris, n);
                Dictionary<int, Bounds> islandBounds = new Dictionary<int, Bounds>();
                Dictionary<int, int> islandCount = new Dictionary<int, int>();
                for (int i = 0; i < n; i++)
                {
                    if (islandBounds.TryGetValue(island[i], out Bounds b)) { b.Encapsulate(skin[i]); islandBounds[island[i]] = b; }
                    else { islandBounds[island[i]] = new Bounds(skin[i], Vector3.zero); }
                    islandCount.TryGetValue(island[i], out int c0); islandCount[island[i]] = c0 + 1;
                }
                // The piece with the most vertices is the main shell. It is never moved whole,
                // whatever its size.
                int body = -1;
                foreach (KeyValuePair<int, int> kv in islandCount)
                {
                    if (body < 0 || kv.Value > islandCount[body]) { body = kv.Key; }
                }
                // Small pieces are moved whole, by the fit's delta at their centre.
                Dictionary<int, Vector3> partDelta = new Dictionary<int, Vector3>();
                Vector3[] pos = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    int isle = island[i];
                    Bounds bounds = islandBounds[isle];
                    // A piece counts as small when the diagonal of its bounds is under SmallPart.
                    // Moving it by one delta, taken at its centre, keeps its shape unchanged.
                    if (isle != body && bounds.size.magnitude < SmallPart)
                    {
                        if (!partDelta.TryGetValue(isle, out Vector3 delta))
                        {
                            partDelta[isle] = delta = helmet.Fit(islandBounds[isle].center) - islandBounds[isle].center;
                        }
                        pos[i] = skin[i] + delta;
                    }
                    else
                    {
                        pos[i] = helmet.Fit(skin[i]);
                    }
                }
                helmet.ClearEyes();
                // One cover loop for the whole mesh, all of it in the head region.
                byte[] region = new byte[n];
                float[] s0 = new float[n];
                // s0 compares the unfitted position against the vanilla head. MaxValue, meaning
                // nothing near, passes Cover's -0.01 test.
                for (int i = 0; i < n; i++) { region[i] = Head; s0[i] = VanillaSigned(skin[i], Head); }
                List<int>[] adj = Adjacency(weld, tris, n);
                // Cover runs here with head skin allowed and with the helmet's depth and push
                // limits.
                int fixup = Cover(pos, s0, region, tris, weld, adj, SkinPoints(pos, region, true), true);
                // Back to the mesh's local space, the cap's offset taken out.
                Matrix4x4 backward = (Matrix4x4.Translate(helmet.Delta) * map).inverse;
                Vector3[] outV = new Vector3[n], outN = new Vector3[n];
                Vector4[] outT = tIn.Length == n ? new Vector4[n] : null;
                for (int i = 0; i < n; i++)
                {
                    outV[i] = backward.MultiplyPoint3x4(pos[i]);
                    outN[i] = Unit(backward.MultiplyVector(skinN[i]));
                    if (outT != null)
                    {
                        // Tangents go forward through map and back through backward, and the
                        // source's handedness is kept in w.
                        Vector3 t = Unit(backward.MultiplyVector(map.MultiplyVector(tIn[i])));
                        outT[i] = new Vector4(t.x, t.y, t.z, tIn[i].w);
                    }
                }
                // No weights are written, so Build keeps the source's own skinning for a rigid
                // job.
                j.outV = outV; j.outN = outN; j.outT = outT;
                j.note = string.Format("{0} v, {1}{2} small parts moved whole, {3} pushed out of the skin",
                    n, eyes, partDelta.Count, fixup);
            }

            // Weld-level connected components over triangle adjacency.
            private static int[] Islands(int[] weld, int[] tris, int n)
            {
                // Union-find with path halving. Starting from the weld map joins coincident
                // vertices, because weld[i] is at most i and points to a vertex that maps to
                // itself. Each triangle then joins its three corners. An island's id is the index
                // of its root vertex.
                int[] parent = new int[n];
                int Find(int x)
                {
                    while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                    return x;
                }
                for (int i = 0; i < n; i++) { parent[i] = weld[i]; }
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int ra = Find(tris[t]);
                    parent[Find(tris[t + 1])] = ra; parent[Find(tris[t + 2])] = ra;
                }
                int[] island = new int[n];
                for (int i = 0; i < n; i++) { island[i] = Find(i); }
                return island;
            }

            // The own weights blended with the target body's at the skin point, by alpha.
            private BoneWeight Mix(BoneWeight own, int k, Vector3 bc, float alpha)
            {
                // With no skin triangle or zero alpha, the own weights are kept. Otherwise the own
                // weights count 1 - alpha, and each corner of the target triangle counts alpha
                // times its barycentric share. For example, alpha 0.5 on a corner with share 0.6
                // adds 0.3 of that corner's weights.
                if (alpha <= 0 || k < 0) { return own; }
                Dictionary<int, float> acc = new Dictionary<int, float>();
                Accumulate(acc, own, 1 - alpha);
                for (int c = 0; c < 3; c++) { Accumulate(acc, tw[tTris[k * 3 + c]], alpha * bc[c]); }
                return Top4(acc);
            }

            // The skin set: every target body vertex in reach of the cloth whose region borders
            // one of the cloth's.
            private List<int> SkinPoints(Vector3[] p, byte[] region, bool headSkin = false)
            {
                // The box around the cloth is grown by coverReach on each side. Target vertices
                // outside it are never candidates.
                Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                HashSet<byte> regions = new HashSet<byte>();
                for (int i = 0; i < p.Length; i++)
                {
                    lo = Vector3.Min(lo, p[i]); hi = Vector3.Max(hi, p[i]); regions.Add(region[i]);
                }
                lo -= Vector3.one * coverReach; hi += Vector3.one * coverReach;
                var list = new List<int>();
                for (int i = 0; i < tv.Length; i++)
                {
                    Vector3 q = tv[i];
                    if (q.x < lo.x || q.y < lo.y || q.z < lo.z ||
                        q.x > hi.x || q.y > hi.y || q.z > hi.z) { continue; }
                    // Relies on vertexRegion, which Prepare fills.
                    byte tr = TargetRegion(i);
                    if (tr == Head && !headSkin) { continue; }
                    // Near is called with the cloth region first and the skin region second.
                    foreach (byte r in regions)
                        if (Near(r, tr)) { list.Add(i); break; }
                }
                return list;
            }

            /// <summary>
            /// Pushes the cloth out of the target skin at rest, in up to eight passes. Each pass
            /// plans a push per weld piece from two tests: cloth vertex against skin, and skin ray
            /// against cloth. It smooths the plan over neighbours and applies it measured from the
            /// positions on entry, capped at distCap. It stops when a later pass has no ray hit or
            /// when nothing moves. Returns how many vertices ended away from their entry position.
            /// </summary>
            private int Cover(Vector3[] p, float[] s0, byte[] region,
                int[] tris, int[] weld, List<int>[] adj, List<int> skinPts, bool headSkin = false)
            {
                float depth = headSkin ? HelmetCoverDepth : coverDepth;
                float distCap = headSkin ? HelmetMaxPush : maxPush;
                int n = p.Length;
                Vector3[] raw = (Vector3[])p.Clone();
                for (int pass = 0; pass < 8; pass++)
                {
                    Vector3[] need = new Vector3[n];
                    float[] needLen = new float[n];
                    Vector3[] skinDir = new Vector3[n];
                    float[] skinAmount = new float[n];
                    Parallel.For(0, n, Workers, j =>
                    {
                        skinAmount[j] = -1;
                        // Vertices well inside the vanilla body at the start (signed below -0.01)
                        // are skipped. Non-representative weld members are skipped too; they
                        // follow their representative later.
                        if (s0[j] < -0.01f || weld[j] != j) { return; }
                        byte regionIndex = region[j];
                        int sk = surfGrid.Closest(p[j], coverReach,
                            k => Near(regionIndex, tTriRegion[k]) && (headSkin || tTriRegion[k] != Head), out Vector3 closest, out Vector3 b);
                        if (sk < 0) { return; }
                        Vector3 nm = Unit(b.x * tn[tTris[sk * 3]] + b.y * tn[tTris[sk * 3 + 1]] + b.z * tn[tTris[sk * 3 + 2]]);
                        float dist = Vector3.Dot(p[j] - closest, nm);
                        // Only cloth that lies closer than clearance along the skin normal, or
                        // behind the skin, asks to move, by the shortfall.
                        if (dist < clearance) { skinDir[j] = nm; skinAmount[j] = clearance - dist; }
                    });
                    // Per weld piece: the largest amount wins whole.
                    void Plan(int j, Vector3 dir, float amount)
                    {
                        // need is indexed by weld representative. Plan runs serially after the
                        // parallel loop because it writes shared arrays.
                        int w = weld[j];
                        if (amount <= needLen[w]) { return; }
                        needLen[w] = amount; need[w] = dir * amount;
                    }
                    for (int j = 0; j < n; j++) { if (skinAmount[j] >= 0) { Plan(j, skinDir[j], skinAmount[j]); } }
                    // The cloth grid and face normals are rebuilt from the current positions on
                    // every pass.
                    Grid grid = new Grid(p, tris, LatticeStep);
                    Vector3[] fn = new Vector3[tris.Length / 3];
                    for (int t = 0; t < fn.Length; t++)
                    {
                        fn[t] = Unit(Vector3.Cross(p[tris[t * 3 + 1]] - p[tris[t * 3]], p[tris[t * 3 + 2]] - p[tris[t * 3]]));
                    }
                    // 2) Each skin point's ray along its normal against the cloth, triangles facing
                    // the same way only.
                    int[] rayTri = new int[skinPts.Count];
                    float[] rayT = new float[skinPts.Count];
                    Vector3[] rayBary = new Vector3[skinPts.Count];
                    Parallel.For(0, skinPts.Count, Workers, q =>
                    {
                        Vector3 nq = tn[skinPts[q]];
                        // Only cloth faces whose normal lies within about 78 degrees of the skin
                        // normal (cosine above 0.2) can be hit.
                        rayTri[q] = grid.Ray(tv[skinPts[q]],
                            nq, coverReach, k => Vector3.Dot(fn[k], nq) > 0.2f,
                            out rayT[q], out rayBary[q]);
                    });
                    int rayFix = 0;
                    for (int q = 0; q < skinPts.Count; q++)
                    {
                        Vector3 nq = tn[skinPts[q]];
                        int ti = rayTri[q]; float t = rayT[q]; Vector3 bary = rayBary[q];
                        // A hit counts when the cloth lies less than clearance out along the skin
                        // normal and no more than depth behind it.
                        if (ti < 0 || t >= clearance || t < -depth) { continue; }
                        float amount = clearance - t; rayFix++;
                        // Each corner gets the amount scaled by 1.5 times its barycentric share,
                        // clamped to 1. A share of 2/3 or more gets all of it; a share of 0.4 gets
                        // 0.6 of it.
                        for (int c = 0; c < 3; c++) { Plan(tris[ti * 3 + c], nq, amount * Mathf.Clamp01(bary[c] * 1.5f)); }
                    }
                    // The first pass always goes on to smoothing and moving, even without ray
                    // hits, because the vertex tests may already have planned pushes.
                    if (rayFix == 0 && pass > 0) { break; }
                    Vector3[] avg = (Vector3[])need.Clone();
                    for (int j = 0; j < n; j++)
                    {
                        if (weld[j] != j || adj[j].Count == 0) { continue; }
                        Vector3 sum = Vector3.zero;
                        foreach (int a in adj[j]) { sum += need[a]; }
                        sum /= adj[j].Count;
                        // Each representative takes the halfway mix of its own push and its
                        // neighbours' mean, but only when that mix is longer. Smoothing can
                        // therefore grow a push but never shrink one.
                        Vector3 cand = Vector3.Lerp(need[j], sum, 0.5f);
                        avg[j] = cand.sqrMagnitude > need[j].sqrMagnitude ? cand : need[j];
                    }
                    // Never further from the first position than distCap.
                    bool moved = false;
                    for (int j = 0; j < n; j++)
                    {
                        Vector3 want = avg[weld[j]];
                        if (want.sqrMagnitude <= 0) { continue; }
                        // The move is measured from the entry position. With raw at 0, p already
                        // moved 0.03 and want 0.02, the total of 0.05 is cut to a cap of 0.04.
                        Vector3 delta = p[j] + want - raw[j];
                        if (delta.magnitude > distCap) { delta = delta.normalized * distCap; }
                        Vector3 cand = raw[j] + delta;
                        // A change shorter than 1e-6 doesn't count as movement, which lets the
                        // loop stop.
                        if ((cand - p[j]).sqrMagnitude < 1e-12f) { continue; }
                        p[j] = cand; moved = true;
                    }
                    if (!moved) { break; }
                }
                int fixes = 0;
                // A vertex counts as fixed when it ended more than 1e-5 from its entry position.
                for (int j = 0; j < n; j++) { if ((p[j] - raw[j]).sqrMagnitude > 1e-10f) { fixes++; } }
                return fixes;
            }

            // Sample poses: where the body pokes through the cloth, first the body's weights are
            // adopted (rounds 0-1), then the cloth is pushed out (rounds 2-3).
            private (int adopted, int moved) Posed(Vector3[] p, BoneWeight[] w, BoneWeight[] own,
                float[] alpha, int[] skinTri, Vector3[] skinBary, float[] skinDist,
                int[] tris, int[] weld, List<int>[] adj, List<int> skinPts)
            {
                // An empty skin set means there is nothing to test in any pose.
                int n = p.Length;
                int skinCount = skinPts.Count;
                if (skinCount == 0) { return (0, 0); }
                Vector3[][] shellPos = new Vector3[poses.Count][];
                Vector3[][] shellN = new Vector3[poses.Count][];
                Vector3[] skinLocal = new Vector3[skinCount], skinNormal = new Vector3[skinCount];
                // Target skin vertices are unskinned once to bone space by their rest blend. Each
                // pose then reskins them into shell positions and normals, which serve as ray
                // origins and directions.
                for (int q = 0; q < skinCount; q++)
                {
                    int i = skinPts[q];
                    Matrix4x4 inv = BlendMatrix(tSkinV, tw[i]).inverse;
                    skinLocal[q] = inv.MultiplyPoint3x4(tv[i]);
                    skinNormal[q] = inv.MultiplyVector(tn[i]);
                }
                for (int pose = 0; pose < poses.Count; pose++)
                {
                    shellPos[pose] = new Vector3[skinCount];
                    shellN[pose] = new Vector3[skinCount];
                    Matrix4x4[] skinV = poses[pose].skinV;
                    for (int q = 0; q < skinCount; q++)
                    {
                        Matrix4x4 m = BlendMatrix(skinV, tw[skinPts[q]]);
                        shellPos[pose][q] = m.MultiplyPoint3x4(skinLocal[q]);
                        shellN[pose][q] = Unit(m.MultiplyVector(skinNormal[q]));
                    }
                }
                // p0 is the baseline for the push cap. held marks vertices already counted as
                // adopted, so each vertex is counted once.
                Vector3[] p0 = (Vector3[])p.Clone();
                bool[] held = new bool[n];
                int adopted = 0;
                Vector3[] posed = new Vector3[n];
                Vector3[] restLocal = new Vector3[n];
                Matrix4x4[] meshPose = new Matrix4x4[n];
                Vector3[] triN = new Vector3[tris.Length / 3];
                for (int round = 0; round < 4; round++)
                {
                    bool balloonRound = round >= 2;
                    Vector3[] need = new Vector3[n];
                    float[] needDist = new float[n];
                    bool[] hit = new bool[n];
                    int shells = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // Cloth rest positions are unskinned with the current weights each round,
                        // so weights adopted in an earlier round change how the cloth follows the
                        // poses.
                        restLocal[i] = BlendMatrix(tSkinV, w[i]).inverse.MultiplyPoint3x4(p[i]);
                    }
                    for (int pose = 0; pose < poses.Count; pose++)
                    {
                        Matrix4x4[] skinV = poses[pose].skinV;
                        for (int i = 0; i < n; i++)
                        {
                            meshPose[i] = BlendMatrix(skinV, w[i]);
                            posed[i] = meshPose[i].MultiplyPoint3x4(restLocal[i]);
                        }
                        // A fresh grid per pose, built over the cloth posed with its current
                        // weights.
                        Grid grid = new Grid(posed, tris, LatticeStep);
                        for (int t = 0; t < triN.Length; t++)
                        {
                            triN[t] = Unit(Vector3.Cross(posed[tris[t * 3 + 1]] - posed[tris[t * 3]],
                                posed[tris[t * 3 + 2]] - posed[tris[t * 3]]));
                        }
                        int[] rayTri = new int[skinCount];
                        float[] rayT = new float[skinCount];
                        Vector3[] rayBary = new Vector3[skinCount];
                        Vector3[] origins = shellPos[pose], normals = shellN[pose];
                        Parallel.For(0, skinCount, Workers, q =>
                        {
                            Vector3 nq = normals[q];
                            rayTri[q] = grid.Ray(origins[q], nq, coverReach,
                                k => Vector3.Dot(triN[k], nq) > 0.2f,
                                out rayT[q], out rayBary[q]);
                        });
                        for (int q = 0; q < skinCount; q++)
                        {
                            Vector3 normal = shellN[pose][q];
                            int ti = rayTri[q];
                            float t = rayT[q];
                            Vector3 bary = rayBary[q];
                            // Unlike in Cover, any hit behind the skin within coverReach counts
                            // here. Only hits at clearance or further out are ignored.
                            if (ti < 0 || t >= clearance) { continue; }
                            bool near = false;
                            for (int c = 0; c < 3; c++)
                            {
                                if (skinDist[tris[ti * 3 + c]] < NearSkin) { near = true; }
                            }
                            if (!near) { continue; } // cloth far from the skin at rest is not pushed
                            shells++;
                            float amount = clearance - t;
                            for (int c = 0; c < 3; c++)
                            {
                                int vertex = tris[ti * 3 + c];
                                int target = weld[vertex];
                                hit[target] = true;
                                float push = amount * Mathf.Clamp01(bary[c] * 1.5f);
                                // Only balloon rounds plan pushes. They keep the largest push per
                                // weld piece across all poses.
                                if (balloonRound && push > needDist[target])
                                {
                                    needDist[target] = push;
                                    // The posed push taken back to the rest pose.
                                    need[target] = BlendMatrix(tSkinV, w[vertex]).MultiplyVector(
                                        meshPose[vertex].inverse.MultiplyVector(normal * push));
                                }
                            }
                        }
                    }
                    // A round with no hits in any pose ends the whole pass.
                    if (shells == 0) { break; }
                    if (!balloonRound)
                    {
                        // Adopt the body's weights where it pokes through, spread to the neighbours.
                        float[] reach = new float[n];
                        for (int i = 0; i < n; i++) { if (hit[i]) { reach[i] = 1f; } }
                        // Two spreads with a 0.6 falloff: a hit piece gets 1, its neighbours 0.6,
                        // and their neighbours 0.36.
                        for (int spread = 0; spread < 2; spread++)
                        {
                            float[] next = (float[])reach.Clone();
                            for (int i = 0; i < n; i++)
                            {
                                if (weld[i] != i) { continue; }
                                foreach (int a in adj[i]) { next[i] = Mathf.Max(next[i], reach[a] * 0.6f); }
                            }
                            reach = next;
                        }
                        bool raised = false;
                        for (int i = 0; i < n; i++)
                        {
                            float want = reach[weld[i]];
                            // Alpha is only ever raised, and only by more than 0.01. It is raised
                            // only where the vertex has a skin triangle to take weights from.
                            if (want <= alpha[i] + 0.01f || skinTri[i] < 0) { continue; }
                            if (!held[i]) { held[i] = true; adopted++; }
                            alpha[i] = want;
                            w[i] = Mix(own[i], skinTri[i], skinBary[i], want);
                            raised = true;
                        }
                        // When nothing was raised, setting round to 1 makes the loop's increment
                        // jump to the first balloon round.
                        if (!raised) { round = 1; }
                    }
                    else
                    {
                        // Uses the same smoothing and cap as Cover, with maxPush measured from p0,
                        // the positions on entry.
                        Vector3[] avg = (Vector3[])need.Clone();
                        for (int i = 0; i < n; i++)
                        {
                            if (weld[i] != i || adj[i].Count == 0) { continue; }
                            Vector3 sum = Vector3.zero;
                            foreach (int a in adj[i]) { sum += need[a]; }
                            sum /= adj[i].Count;
                            Vector3 cand = Vector3.Lerp(need[i], sum, 0.5f);
                            avg[i] = cand.sqrMagnitude > need[i].sqrMagnitude ? cand : need[i];
                        }
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 want = avg[weld[i]];
                            if (want.sqrMagnitude <= 0) { continue; }
                            Vector3 delta = p[i] + want - p0[i];
                            if (delta.magnitude > maxPush) { delta = delta.normalized * maxPush; }
                            p[i] = p0[i] + delta;
                        }
                    }
                }
                int moved = 0;
                for (int i = 0; i < n; i++) { if ((p[i] - p0[i]).sqrMagnitude > 1e-10f) { moved++; } }
                return (adopted, moved);
            }

            /// <summary>
            /// Builds the region map and both search grids once per Data, under prepareLock.
            /// Concurrent jobs on the same data wait until the first has finished building.
            /// </summary>
            internal void Prepare()
            {
                lock (prepareLock)
                {
                    if (vanillaGrid != null) { return; }
                    byte[] regions = new byte[tv.Length];
                    for (int t = 0; t < tTriRegion.Length; t++)
                    {
                        // A vertex shared by triangles of several regions takes the last
                        // triangle's region. A vertex in no triangle keeps region 0.
                        for (int c = 0; c < 3; c++) { regions[tTris[t * 3 + c]] = tTriRegion[t]; }
                    }
                    vertexRegion = regions;
                    // Skin queries search surf; vanilla queries search the vanilla vertices.
                    surfGrid = new Grid(surf, tTris, LatticeStep);
                    vanillaGrid = new Grid(sv, sTris, LatticeStep);
                }
            }

            private byte TargetRegion(int i)
            {
                return vertexRegion[i];
            }
        }

        // Helmets: a radius profile over sphere directions per body, the cap warped from one to the other.
        private sealed class Helmet
        {
            // 48 columns of 7.5 degrees longitude, 23 rows of 7.5 degrees latitude from -75 degrees up.
            private const int Lon = 48, Lat = 23;
            private const float LatMin = -75f;

            /// <summary>
            /// Maps socket space into the vanilla head space. It is read before the rest of the
            /// helmet data.
            /// </summary>
            internal readonly Matrix4x4 SocketV;
            internal readonly Vector3 Delta;    // cap centre shift
            /// <summary>
            /// hasEyes, herEyes and herEyeHalfSpan come from the file. AlignEyes probes only when
            /// hasEyes is set. It places the probes at a side offset derived from herEyeHalfSpan
            /// and aims the openings at the height of herEyes.
            /// </summary>
            private readonly bool hasEyes;
            private readonly Vector3 herEyes;
            private readonly float herEyeHalfSpan;
            private readonly Shape vanilla, target;
            /// <summary>
            /// Set by AlignEyes and read by Warp; ClearEyes resets both. An eyeShift of zero means
            /// no warp.
            /// </summary>
            private float eyeShift, eyeLat;
            /// <summary>
            /// Lazy cache for MeanRatio, below zero until computed.
            /// </summary>
            private float meanRatio = -1f;

            internal Helmet(BinaryReader r, Matrix4x4 socketV)
            {
                SocketV = socketV;
                Delta = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                hasEyes = r.ReadBoolean();
                herEyes = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                herEyeHalfSpan = r.ReadSingle();
                vanilla = ReadShape(); target = ReadShape();

                // Each shape is a centre followed by Lon columns of Lat radii.
                Shape ReadShape()
                {
                    var sh = new Shape { Centre = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                    for (int i = 0; i < Lon; i++) { for (int j = 0; j < Lat; j++) { sh.R[i, j] = r.ReadSingle(); } }
                    return sh;
                }
            }

            /// <summary>
            /// Maps a vanilla-space point to target space by direction and radius. Outside the
            /// vanilla profile the distance beyond it is kept; inside, it scales. With profile
            /// radii 0.1 and 0.12, a point at 0.05 lands at 0.06 and one at 0.13 lands at 0.15.
            /// Where either profile has no radius, the distance is scaled by MeanRatio. The centre
            /// maps to the target centre.
            /// </summary>
            internal Vector3 Fit(Vector3 p)
            {
                Vector3 rel = p - vanilla.Centre;
                float radius = rel.magnitude;
                if (radius < 1e-5f) { return target.Centre; }
                Vector3 d = rel / radius;
                Vector3 td = Warp(d);
                float vanillaRadius = vanilla.Radius(d);
                float targetRadius = target.Radius(td);
                if (vanillaRadius <= 0 || targetRadius <= 0) { return target.Centre + td * (radius * MeanRatio()); }
                return target.Centre + td * (radius >= vanillaRadius
                    ? targetRadius + (radius - vanillaRadius)
                    : radius * targetRadius / vanillaRadius);
            }

            // Lifts the direction (pitch only) toward the front, full at the eye openings' latitude
            // and fading to nothing at the bottom row and at the top.
            private Vector3 Warp(Vector3 d)
            {
                // A zero eye shift leaves the direction unchanged.
                if (eyeShift == 0) { return d; }
                float lat = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f));
                // Longitude 0 faces +z. side is 1 straight ahead and 0 at the sides and behind, so
                // only the front half is lifted.
                float dLon = Mathf.Atan2(d.x, d.z);
                float side = Mathf.Max(0f, Mathf.Cos(dLon));
                const float bottomLat = LatMin * Mathf.Deg2Rad;
                const float topLat = Mathf.PI / 2;
                // The weight rises linearly from the bottom latitude to eyeLat and falls to zero
                // at the pole. With eyeLat 0, a direction at -37.5 degrees gets half the shift.
                float w = lat <= eyeLat ? Mathf.Clamp01((lat - bottomLat) / (eyeLat - bottomLat))
                    : Mathf.Clamp01((topLat - lat) / (topLat - eyeLat));
                float l = lat + eyeShift * side * w;
                return new Vector3(Mathf.Cos(l) * Mathf.Sin(dLon), Mathf.Sin(l), Mathf.Cos(l) * Mathf.Cos(dLon));
            }

            // Finds the cap's eye openings by rays from the front, then lifts them to her eyes.
            internal string AlignEyes(Vector3[] verts, int[] tris)
            {
                // Cleared first, so the probes and the first Fit call see the unwarped mapping.
                ClearEyes();
                if (!hasEyes) { return ""; }
                Vector3 c = vanilla.Centre;
                float vR = vanilla.Radius(Vector3.right),
                    tR = target.Radius(Vector3.right);
                // The target's eye offset, scaled by the ratio of the vanilla to the target radius
                // straight to the side, places the probes on the vanilla cap.
                float span = herEyeHalfSpan * (vR > 0 && tR > 0 ? vR / tR : 1f);
                const float step = 0.0021052633f;
                float top = c.y + 0.12631579f;
                const float open = 0.3157895f;
                int n = Mathf.CeilToInt(0.25263157f / step);
                float ySum = 0, backSum = 0;
                int sidesFound = 0;
                // On each side, probes a column of rays along +z from the top row down. Every row
                // tests every triangle of the mesh.
                foreach (float side in new[] { -1f, 1f })
                {
                    bool[] hit = new bool[n];
                    float[] back = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 o = new Vector3(c.x + side * span, top - i * step, c.z - 0.02105263f);
                        float nearest = float.MaxValue;
                        for (int j = 0; j + 2 < tris.Length; j += 3)
                        {
                            if (Grid.RayTriangle(o, Vector3.forward, verts[tris[j]], verts[tris[j + 1]], verts[tris[j + 2]],
                                    out float t, out _, out _) && t > 0 && t < nearest) { nearest = t; }
                        }
                        // A row is a hit when the nearest forward crossing is closer than open.
                        // back holds the z where the crossing occurred.
                        hit[i] = nearest < open;
                        back[i] = o.z + nearest;
                    }
                    // The opening: the gap after the first run of hits.
                    int first = 0;
                    while (first < n && !hit[first]) { first++; }
                    while (first < n && hit[first]) { first++; }
                    int last = first;
                    while (last < n && !hit[last]) { last++; }
                    // The gap needs a run of hits above it and a hit below it, and its height must
                    // fall within the width bounds.
                    if (first == 0 || first >= n || last >= n) { continue; }
                    float width = (last - first) * step;
                    if (width < 0.008421053f || width > 0.06315789f) { continue; }
                    ySum += top - (first + last) * 0.5f * step;
                    // The depth is the mean of the last hit row above the gap and the first hit
                    // row below it.
                    backSum += (back[first - 1] + back[last]) * 0.5f;
                    sidesFound++;
                }
                // Both sides must find an opening; otherwise no eye warp is applied.
                if (sidesFound < 2) { return ""; }
                Vector3 vanillaEyes = new Vector3(c.x, ySum / sidesFound, backSum / sidesFound);
                eyeLat = Mathf.Asin(Mathf.Clamp(Unit(vanillaEyes - c).y, -1f, 1f));
                // Four fixed-point steps. The height error divided by the distance from the target
                // centre is a small-angle correction in radians: eyes fitted 0.01 too low at 0.1
                // from the centre add 0.1 to eyeShift.
                for (int itr = 0; itr < 4; itr++)
                {
                    Vector3 now = Fit(vanillaEyes);
                    eyeShift += (herEyes.y - now.y) / Mathf.Max(0.01f, (now - target.Centre).magnitude);
                }
                return string.Format("eye openings lifted {0:F1} deg, ", eyeShift * Mathf.Rad2Deg);
            }

            internal void ClearEyes()
            {
                eyeShift = 0;
                eyeLat = 0;
            }

            private float MeanRatio()
            {
                // Average of target over vanilla radius across the cells where both are set, or 1
                // when none are.
                if (meanRatio > 0) { return meanRatio; }
                float sum = 0; int n = 0;
                for (int i = 0; i < Lon; i++)
                {
                    for (int j = 0; j < Lat; j++)
                    {
                        if (vanilla.R[i, j] <= 0 || target.R[i, j] <= 0) { continue; }
                        sum += target.R[i, j] / vanilla.R[i, j];
                        n++;
                    }
                }
                return meanRatio = n > 0 ? sum / n : 1f;
            }

            private sealed class Shape
            {
                internal Vector3 Centre;
                internal readonly float[,] R = new float[Lon, Lat];
                internal float Radius(Vector3 d)
                {
                    // Longitude wraps at 360 degrees. Latitude counts 7.5-degree rows up from
                    // LatMin, and directions below it have no radius.
                    float lon = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f) / 7.5f;
                    float lat = (Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg - LatMin) / 7.5f;
                    if (lat < 0) { return -1f; }
                    int x = (int)lon % Lon, x1 = (x + 1) % Lon;
                    // The top row is clamped, so directions at the top row use row Lat-1 twice.
                    int y = Mathf.Min((int)lat, Lat - 1), y1 = Mathf.Min(y + 1, Lat - 1);
                    float fx = lon - Mathf.Floor(lon), fy = Mathf.Clamp01(lat - y);
                    // Empty cells don't count: too little left and the direction has no radius.
                    float sum = 0, sumW = 0;
                    void Add(int xi, int yi, float w)
                    {
                        if (R[xi, yi] <= 0 || w <= 0) { return; }
                        sum += R[xi, yi] * w; sumW += w;
                    }
                    Add(x, y, (1 - fx) * (1 - fy)); Add(x1, y, fx * (1 - fy));
                    Add(x, y1, (1 - fx) * fy);        Add(x1, y1, fx * fy);
                    // Empty neighbours drop out, and more than a quarter of the weight must
                    // remain. At the centre of four cells each weighs 0.25, so one set cell alone
                    // isn't enough and the result is -1.
                    return sumW > 0.25f ? sum / sumW : -1f;
                }
            }
        }

        // Uniform grid over triangles, with a coarser one for large queries.
        private sealed class Grid
        {
            /// <summary>
            /// The grid keeps the arrays passed in. Cells are built from the positions at
            /// construction, and queries read positions from the same arrays.
            /// </summary>
            private readonly Vector3[] v;
            private readonly int[] t;
            private readonly float cell;
            /// <summary>
            /// Per-thread visited marks, one int per triangle. Each query writes a new stamp value
            /// instead of clearing the array. query is a per-thread counter, so parallel queries
            /// don't share stamps.
            /// </summary>
            private readonly ThreadLocal<int[]> stamps;
            [ThreadStatic] private static int query;
            /// <summary>
            /// A coarse cell spans 4 fine cells on each axis.
            /// </summary>
            private const int Coarse = 4;
            private readonly Dictionary<Vector3Int, List<int>> cells = new Dictionary<Vector3Int, List<int>>();
            private readonly Dictionary<Vector3Int, List<int>> coarse = new Dictionary<Vector3Int, List<int>>();

            internal Grid(Vector3[] v, int[] tris, float cell)
            {
                this.v = v;
                t = tris;
                this.cell = cell;
                int n = tris.Length / 3;
                stamps = new ThreadLocal<int[]>(() => new int[n]);
                for (int k = 0; k < n; k++)
                {
                    Vector3 a = v[tris[k * 3]], b = v[tris[k * 3 + 1]], c = v[tris[k * 3 + 2]];
                    // Triangles with non-finite or very large coordinates, or that span more than
                    // 64 cells on any axis, are left out of both maps and can't be found.
                    if (!Sane(a) || !Sane(b) || !Sane(c)) { continue; }
                    Vector3Int lo = Cell(Vector3.Min(a, Vector3.Min(b, c)));
                    Vector3Int hi = Cell(Vector3.Max(a, Vector3.Max(b, c)));
                    if (hi.x - lo.x > 64 || hi.y - lo.y > 64 || hi.z - lo.z > 64) { continue; }
                    for (int x = lo.x; x <= hi.x; x++)
                    {
                        for (int y = lo.y; y <= hi.y; y++)
                        {
                            for (int z = lo.z; z <= hi.z; z++)
                            {
                                Vector3Int key = new Vector3Int(x, y, z);
                                if (!cells.TryGetValue(key, out List<int> list)) { list = cells[key] = new List<int>(); }
                                list.Add(k);
                            }
                        }
                    }
                    Vector3Int clo = Div(lo), chi = Div(hi);
                    for (int x = clo.x; x <= chi.x; x++)
                    {
                        for (int y = clo.y; y <= chi.y; y++)
                        {
                            for (int z = clo.z; z <= chi.z; z++)
                            {
                                Vector3Int key = new Vector3Int(x, y, z);
                                if (!coarse.TryGetValue(key, out List<int> list)) { list = coarse[key] = new List<int>(); }
                                list.Add(k);
                            }
                        }
                    }
                }
            }

            private static int FloorDiv(int a)
            {
                // Floor division by Coarse that also holds for negatives: -1 and -4 give -1, -5
                // gives -2, and 5 gives 1.
                return a < 0 ? -((-a + Coarse - 1) / Coarse) : a / Coarse;
            }

            private static Vector3Int Div(Vector3Int c)
            {
                return new Vector3Int(FloorDiv(c.x), FloorDiv(c.y), FloorDiv(c.z));
            }

            private static bool Sane(Vector3 p)
            {
                return !float.IsNaN(p.x + p.y + p.z) && !float.IsInfinity(p.x + p.y + p.z)
                    && Mathf.Abs(p.x) < 10000f && Mathf.Abs(p.y) < 10000f && Mathf.Abs(p.z) < 10000f;
            }

            private Vector3Int Cell(Vector3 p)
            {
                return new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
            }

            // Every triangle in the box, once.
            internal void Visit(Vector3 lo, Vector3 hi, Action<int> visit)
            {
                query++;
                int stamp = query;
                int[] seen = stamps.Value;
                Vector3Int a = Cell(lo), b = Cell(hi);
                Dictionary<Vector3Int, List<int>> map = cells;
                // A box more than eight fine cells wide on any axis uses the coarse map, visiting
                // fewer and larger buckets.
                if (b.x - a.x > 8 || b.y - a.y > 8 || b.z - a.z > 8)
                {
                    a = Div(a); b = Div(b);
                    map = coarse;
                }
                for (int x = a.x; x <= b.x; x++)
                {
                    for (int y = a.y; y <= b.y; y++)
                    {
                        for (int z = a.z; z <= b.z; z++)
                        {
                            if (!map.TryGetValue(new Vector3Int(x, y, z), out List<int> list)) { continue; }
                            foreach (int k in list)
                            {
                                // A triangle listed in several cells is passed to visit once per
                                // query.
                                if (seen[k] == stamp) { continue; }
                                seen[k] = stamp;
                                visit(k);
                            }
                        }
                    }
                }
            }

            // Closest accepted triangle within radius, searched in growing boxes.
            internal int Closest(Vector3 p, float radius, Func<int, bool> accept, out Vector3 point, out Vector3 bary)
            {
                // Starts at two cells or the full radius, whichever is smaller, and doubles. For
                // cell 0.03 and radius 0.3, the tries are 0.06, 0.12, 0.24 and 0.3.
                float r = Mathf.Min(cell * 2f, radius);
                int best;
                while (true)
                {
                    best = ClosestIn(p, r, accept, out point, out bary);
                    if (best >= 0 || r >= radius) { break; }
                    r = Mathf.Min(r * 2f, radius);
                }
                return best;
            }

            private int ClosestIn(Vector3 p, float radius, Func<int, bool> accept, out Vector3 point, out Vector3 bary)
            {
                int best = -1;
                // Only triangles within the query radius are accepted, even when a box corner
                // reaches further.
                float bestD = radius * radius;
                Vector3 bp = Vector3.zero, bb = Vector3.zero;
                Visit(p - Vector3.one * radius, p + Vector3.one * radius, k =>
                {
                    if (accept != null && !accept(k)) { return; }
                    Vector3 q = ClosestPointOnTriangle(p, v[t[k * 3]], v[t[k * 3 + 1]], v[t[k * 3 + 2]], out Vector3 b);
                    float d = (q - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = k; bp = q; bb = b; }
                });
                point = bp;
                bary = bb;
                return best;
            }

            // Nearest hit along the line through o in either direction, within maxT.
            internal int Ray(Vector3 o, Vector3 d, float maxT, Func<int, bool> accept, out float tHit, out Vector3 bary)
            {
                int best = -1;
                float bestT = float.MaxValue;
                Vector3 bestBary = Vector3.zero;
                // Walks the segment from o - d*maxT to o + d*maxT in pieces no longer than one
                // coarse cell when d is a unit vector, visiting the fine cells around each piece.
                Vector3 from = o - d * maxT, to = o + d * maxT;
                int steps = Mathf.Max(1, Mathf.CeilToInt(2f * maxT / (cell * Coarse)));
                query++;
                int stamp = query;
                int[] seen = stamps.Value;
                for (int s = 0; s < steps; s++)
                {
                    Vector3 a = Vector3.Lerp(from, to, (float)s / steps);
                    Vector3 b = Vector3.Lerp(from, to, (float)(s + 1) / steps);
                    Vector3Int lo = Cell(Vector3.Min(a, b)), hi = Cell(Vector3.Max(a, b));
                    for (int x = lo.x; x <= hi.x; x++)
                    {
                        for (int y = lo.y; y <= hi.y; y++)
                        {
                            for (int z = lo.z; z <= hi.z; z++)
                            {
                                if (!cells.TryGetValue(new Vector3Int(x, y, z), out List<int> list)) { continue; }
                                foreach (int k in list)
                                {
                                    if (seen[k] == stamp) { continue; }
                                    seen[k] = stamp;
                                    if (accept != null && !accept(k)) { continue; }
                                    if (RayTriangle(o, d, v[t[k * 3]], v[t[k * 3 + 1]], v[t[k * 3 + 2]], out float th, out float u, out float w)
                                        && Mathf.Abs(th) <= maxT && Mathf.Abs(th) < Mathf.Abs(bestT))
                                    {
                                        bestT = th;
                                        best = k;
                                        bestBary = new Vector3(1f - u - w, u, w);
                                    }
                                }
                            }
                        }
                    }
                }
                // tHit is 0 when nothing is hit.
                tHit = best >= 0 ? bestT : 0f;
                bary = bestBary;
                return best;
            }

            // Möller-Trumbore, double-sided, t of any sign.
            internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t, out float u, out float v)
            {
                t = u = v = 0f;
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 h = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, h);
                // A near-zero determinant means the ray runs parallel to the triangle's plane.
                if (det > -1e-14f && det < 1e-14f) { return false; }
                float inv = 1f / det;
                Vector3 s = o - a;
                // u and v weight b and c: the hit point is a + u(b - a) + v(c - a).
                u = Vector3.Dot(s, h) * inv;
                if (u < 0f || u > 1f) { return false; }
                Vector3 q = Vector3.Cross(s, e1);
                v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f) { return false; }
                t = Vector3.Dot(e2, q) * inv;
                return true;
            }

            /// <summary>
            /// Closest point on triangle abc to p. It tests the corner regions, the edge regions
            /// and finally the face. bary gives the weights of a, b and c for the returned point.
            /// </summary>
            internal static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
            {
                Vector3 ab = b - a, ac = c - a, ap = p - a;
                float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
                if (d1 <= 0f && d2 <= 0f) { bary = new Vector3(1f, 0f, 0f); return a; }
                Vector3 bp = p - b;
                float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                if (d3 >= 0f && d4 <= d3) { bary = new Vector3(0f, 1f, 0f); return b; }
                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0f && d1 >= 0f && d3 <= 0f)
                {
                    float x = d1 / (d1 - d3);
                    bary = new Vector3(1f - x, x, 0f);
                    return a + x * ab;
                }
                Vector3 cp = p - c;
                float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                if (d6 >= 0f && d5 <= d6) { bary = new Vector3(0f, 0f, 1f); return c; }
                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0f && d2 >= 0f && d6 <= 0f)
                {
                    float y = d2 / (d2 - d6);
                    bary = new Vector3(1f - y, 0f, y);
                    return a + y * ac;
                }
                float va = d3 * d6 - d5 * d4;
                if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                {
                    float z = (d4 - d3) / (d4 - d3 + (d5 - d6));
                    bary = new Vector3(0f, 1f - z, z);
                    return b + z * (c - b);
                }
                float denom = 1f / (va + vb + vc);
                float u = vb * denom, w = vc * denom;
                bary = new Vector3(1f - u - w, u, w);
                return a + ab * u + ac * w;
            }
        }

        /// <summary>
        /// Exposes a float's raw bits for hashing, so 0 and -0 hash differently and identical
        /// inputs always hash alike.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] internal float Value;
            [FieldOffset(0)] internal uint Bits;
        }

        /// <summary>
        /// Items of the plugin at SouthsilGuid are left out when its version is below this. The
        /// field is mutable, and TooOld rebuilds its set when the value changes.
        /// </summary>
        internal static Version SouthsilMinimum = new Version(3, 2, 1);
        private static readonly HashSet<string> none = new HashSet<string>();
        /// <summary>
        /// The cached set and the minimum it was built for.
        /// </summary>
        private static HashSet<string> tooOld;
        private static Version tooOldFor;

        // Items of an older SouthsilArmor, by prefab name from its loaded bundles.
        private static HashSet<string> TooOld()
        {
            // Version compares by value, so an equal new Version instance also reuses the cache.
            if (tooOld != null && tooOldFor == SouthsilMinimum) { return tooOld; }
            tooOldFor = SouthsilMinimum;
            // Cached as empty before the checks. An absent plugin, a new enough version or a
            // missing instance therefore stays settled until the minimum changes.
            tooOld = none;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(SouthsilGuid, out var info)
                || info.Metadata.Version >= SouthsilMinimum || !info.Instance) { return tooOld; }
            var modBundles = new HashSet<string>(StringComparer.Ordinal);
            foreach (string r in info.Instance.GetType().Assembly.GetManifestResourceNames())
            {
                // A bundle's name is taken as the last dot-separated part of a resource name:
                // "a.b.c" gives "c".
                int dot = r.LastIndexOf('.');
                modBundles.Add(dot >= 0 ? r.Substring(dot + 1) : r);
            }
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only bundles loaded at this moment are scanned, and the set stays cached afterwards.
            foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (!b || !modBundles.Contains(b.name)) { continue; }
                foreach (string asset in b.GetAllAssetNames())
                {
                    // Prefab file names without extension, looked up case-insensitively by
                    // Allowed.
                    if (asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                    { found.Add(Path.GetFileNameWithoutExtension(asset)); }
                }
            }
            tooOld = found;
            BodyReplacerMod.Log.LogWarning(string.Format("SouthsilArmor {0} is older than {1}: its armor is not fitted to Zalrotro characters (update SouthsilArmor).", info.Metadata.Version, SouthsilMinimum));
            BodyReplacerMod.Log.LogDebug(string.Format("Auto-fit: {0} SouthsilArmor items left out, from {1} of its bundles", found.Count, modBundles.Count));
            return tooOld;
        }

        /// <summary>
        /// True when the option is on and the item is not in TooOld's set.
        /// </summary>
        internal static bool Allowed(string item)
        {
            return Enabled && !TooOld().Contains(item);
        }
        internal static int LeftOut => TooOld().Count;
        internal static int Pending => jobs.Count;

        /// <summary>
        /// Per renderer, the mesh and bone names from the first RememberClothSource call. Later
        /// calls for the same renderer don't overwrite them.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, (Mesh mesh, string[] bones)> clothSources
            = new Dictionary<SkinnedMeshRenderer, (Mesh mesh, string[] bones)>();
        private static readonly List<SkinnedMeshRenderer> goneSources = new List<SkinnedMeshRenderer>();

        internal static void RememberClothSource(SkinnedMeshRenderer renderer)
        {
            if (!renderer || !renderer.sharedMesh || clothSources.ContainsKey(renderer)) { return; }
            // At 64 entries, destroyed renderers (false under Unity's null check) are dropped
            // first. Live renderers are kept, so the map can still grow past 64.
            if (clothSources.Count >= 64)
            {
                goneSources.Clear();
                foreach (var key in clothSources.Keys) { if (!key) { goneSources.Add(key); } }
                foreach (var key in goneSources) { clothSources.Remove(key); }
            }
            // A missing bone transform becomes a null name, and Fit stops on it as a non-vanilla
            // bone.
            clothSources[renderer] = (renderer.sharedMesh, Array.ConvertAll(renderer.bones, transform => transform ? transform.name : null));
        }

        private static Mesh SourceMesh(SkinnedMeshRenderer renderer)
        {
            // The captured mesh is used while it exists; otherwise the renderer's current shared
            // mesh.
            return clothSources.TryGetValue(renderer, out var captured) && captured.mesh
                ? captured.mesh : renderer.sharedMesh;
        }

        private static string MemoryKey(string target, Mesh mesh)
        {
            // The instance ID ties the key to this Mesh object, not only to its MeshKey.
            return target + "|" + ArmorAssets.MeshKey(mesh) + "|" + mesh.GetInstanceID();
        }

        internal static Mesh Made(string target, SkinnedMeshRenderer renderer)
        {
            // A lookup only; it never starts a fit. Returns null when the option is off, when
            // nothing is cached, or when the cached answer is null.
            return Enabled && renderer && SourceMesh(renderer) && cache.TryGetValue(MemoryKey(target, SourceMesh(renderer)), out Mesh made) ? made : null;
        }

        /// <summary>
        /// Returns the fitted mesh for a skinned renderer. It returns null while the mesh is being
        /// fitted, when it can't be fitted, or when the option is off. The first call for a key
        /// reads the source on this thread and starts a job; later calls return what Update or
        /// Start put in cache.
        /// </summary>
        internal static Mesh Fit(string target, SkinnedMeshRenderer smr, SkinnedMeshRenderer body)
        {
            if (!Enabled || !smr.sharedMesh || !body || !body.sharedMesh) { return null; }
            Mesh source = SourceMesh(smr);
            string key = MemoryKey(target, source);
            if (cache.TryGetValue(key, out Mesh cached)) { return cached; }
            if (jobs.TryGetValue(key, out Job j)) { return null; } // in flight: the Update joins it
            try
            {
                Data d = Load(target);
                if (d == null)
                {
                    BodyReplacerMod.Log.LogDebug("Auto-fit " + smr.name + " for " + target + ": no fit data");
                    cache[key] = null;
                    return null;
                }
                j = new Job { name = smr.name, target = target, bodyMesh = body.sharedMesh };
                Stopwatch read = Stopwatch.StartNew();
                j.src = source;
                // A GPU-only mesh is read back into a readable copy, which is destroyed after
                // Build.
                if (!j.src.isReadable) { j.src = j.copy = Readback(j.src); }
                var m = j.src;
                j.v = m.vertices; j.nIn = m.normals; j.tIn = m.tangents;
                j.wIn = m.boneWeights; j.tris = m.triangles; j.bp = m.bindposes;
                j.count = j.v.Length;
                // Bone names captured by RememberClothSource take precedence over the renderer's
                // current bones.
                j.bones = clothSources.TryGetValue(smr, out var captured) ? captured.bones : Array.ConvertAll(smr.bones, transform => transform ? transform.name : null);
                j.bodyBones = body.bones.Length;
                j.morphDelta = d.MorphDeltas(body.sharedMesh);
                return Start(key, d, j, read.ElapsedMilliseconds, job => d.Fit(job));
            }
            catch (Exception ex)
            {
                BodyReplacerMod.Log.LogDebug("Auto-fit " + smr.name + " failed: " + ex.Message);
                if (j?.copy) { UnityEngine.Object.Destroy(j.copy); }
                jobs.Remove(key);
                // A failure is cached as null, so the same key isn't tried again.
                cache[key] = null;
            }
            return null;
        }

        // Rigid armor: fitted in the space of the socket it is attached to, keyed by its placement there.
        internal static Mesh FitRigid(string target, Renderer r, Mesh mesh, Transform socket, SkinnedMeshRenderer body)
        {
            if (!Enabled || !mesh || !socket || !body || !body.sharedMesh) { return null; }
            // Transform from the renderer's space to the socket's space.
            Matrix4x4 toSocket = socket.worldToLocalMatrix * r.transform.localToWorldMatrix;
            var sb = new StringBuilder();
            // The first twelve matrix entries, rounded to thousandths, enter the key. In Unity's
            // column-major indexer these are the first three columns. For example, 0.70712 becomes
            // 707.
            for (int i = 0; i < 12; i++) { sb.Append(Mathf.RoundToInt(toSocket[i] * 1000f)).Append(','); }
            string key = MemoryKey(target, mesh) + "|rigid|" + sb;
            if (cache.TryGetValue(key, out Mesh cached)) { return cached; }
            if (jobs.TryGetValue(key, out Job j)) { return null; }
            try
            {
                Data d = Load(target);
                // Data without a helmet profile caches null for the key.
                if (d == null || !d.HasHelmet) { BodyReplacerMod.Log.LogDebug("Auto-fit " + r.name + " for " + target + ": no helmet fit data"); cache[key] = null; return null; }
                j = new Job { name = r.name, target = target, bodyMesh = body.sharedMesh, rigid = true, toSocket = toSocket };
                Stopwatch read = Stopwatch.StartNew();
                j.src = mesh;
                if (!mesh.isReadable) { j.src = j.copy = Readback(mesh); }
                var m = j.src;
                j.v = m.vertices; j.nIn = m.normals; j.tIn = m.tangents; j.tris = m.triangles;
                j.count = j.v.Length;
                // Rigid jobs carry empty skinning arrays so Hash can iterate them like a skinned
                // job's.
                j.wIn = Array.Empty<BoneWeight>();
                j.bp = Array.Empty<Matrix4x4>();
                j.bones = Array.Empty<string>();
                j.morphDelta = Array.Empty<Vector3[]>();
                return Start(key, d, j, read.ElapsedMilliseconds, job => d.FitRigid(job));
            }
            catch (Exception ex)
            {
                BodyReplacerMod.Log.LogDebug("Auto-fit " + r.name + " failed: " + ex.Message);
                if (j?.copy) { UnityEngine.Object.Destroy(j.copy); }
                jobs.Remove(key);
                cache[key] = null;
            }
            return null;
        }

        // From the disk cache when it holds this input, else on a worker thread.
        private static Mesh Start(string key, Data d, Job job, long read, Action<Job> fit)
        {
            // The hash covers the data file and every input, so a changed mesh or data file misses
            // the old cache file.
            string file = CacheFile(job.target, Hash(d, job));
            if (Read(job, file))
            {
                // A disk hit is built at once on this thread and cached, and no task is started.
                Mesh made = Build(job, job.bodyMesh);
                BodyReplacerMod.Log.LogDebug(string.Format("Auto-fit {0} ({1}, {2} v) for {3}: from the cache",
                    job.name, job.src.name, job.count, job.target));
                if (job.copy) { UnityEngine.Object.Destroy(job.copy); }
                cache[key] = made;
                return made;
            }
            // Registered before the task starts, so a repeat request in the meantime finds the job
            // in flight.
            jobs[key] = job;
            bool readBack = job.copy != null;
            job.task = Task.Run(() =>
            {
                // Each task blocks a pool thread on the semaphore until one of the two slots is
                // free.
                Running.Wait();
                var timer = Stopwatch.StartNew();
                try
                {
                    d.Prepare();
                    // Rigid fits on the same Data run one at a time through HelmetLock.
                    if (job.rigid) { lock (d.HelmetLock) { fit(job); } } else { fit(job); }
                    job.note = (readBack ? read + " ms read back from the GPU, " : "")
                        + job.note + string.Format(", {0} ms on a worker", timer.ElapsedMilliseconds);
                    // Written from the worker. Write returns early when the fit produced no
                    // output.
                    Write(job, file);
                }
                catch (Exception ex) { job.error = ex.Message; }
                finally { Running.Release(); }
            });
            return null;
        }

        private static string CacheFile(string target, ulong hash)
        {
            // One file per target and input hash under BepInEx's cache folder. A hash of 255 gives
            // BodyReplacer/autofit/<target>_00000000000000ff.bin.
            return Path.Combine(Paths.CachePath, "BodyReplacer", "autofit", target + "_" + hash.ToString("x16") + ".bin");
        }

        private static ulong Hash(Data d, Job j)
        {
            // The same 64-bit FNV-1a scheme as in Load, fed four bytes per value, low byte first.
            ulong h = 0xcbf29ce484222325;
            void Mix(uint v) { for (int i = 0; i < 4; i++) { h ^= (byte)(v >> 8 * i); h *= 0x100000001b3; } }
            // Floats enter the hash by their bits, through FloatBits.
            void F(float f) { FloatBits b = new FloatBits { Value = f }; Mix(b.Bits); }
            // The fit inputs and the output format.
            Mix((uint)d.Hash); Mix((uint)(d.Hash >> 32)); Mix(FitVersion);
            Mix((uint)j.count); Mix((uint)j.bodyBones); Mix(j.rigid ? 1u : 0u);
            foreach (Vector3 v in j.v) { F(v.x); F(v.y); F(v.z); }
            Mix((uint)j.nIn.Length); foreach (Vector3 v in j.nIn) { F(v.x); F(v.y); F(v.z); }
            Mix((uint)j.tIn.Length); foreach (Vector4 v in j.tIn) { F(v.x); F(v.y); F(v.z); F(v.w); }
            foreach (BoneWeight bw in j.wIn) { Mix((uint)bw.boneIndex0); Mix((uint)bw.boneIndex1); Mix((uint)bw.boneIndex2); Mix((uint)bw.boneIndex3); F(bw.weight0); F(bw.weight1); F(bw.weight2); F(bw.weight3); }
            foreach (int t in j.tris) { Mix((uint)t); }
            // A null bone name hashes like an empty one.
            foreach (string s in j.bones) { string v = s ?? ""; Mix((uint)v.Length); for (int i = 0; i < v.Length; i++) { Mix(v[i]); } }
            foreach (Matrix4x4 m in j.bp) { for (int i = 0; i < 16; i++) { F(m[i]); } }
            foreach (Vector3[] t in j.morphDelta) { Mix((uint)(t != null ? t.Length : 0)); if (t != null) { foreach (Vector3 v in t) { F(v.x); F(v.y); F(v.z); } } }
            if (j.rigid) { for (int i = 0; i < 16; i++) { F(j.toSocket[i]); } }
            return h;
        }

        private static void Write(Job j, string file)
        {
            // A fit that stopped early with a note has no output and leaves no file.
            if (j.outV == null) { return; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Layout: tag, version and count; positions and normals; an optional tangent block
                // and an optional weight block, each behind a flag; then the shapes, each a name
                // and count deltas. Read expects exactly this order.
                using (var w = new BinaryWriter(File.Create(file + ".tmp")))
                {
                    w.Write(Encoding.ASCII.GetBytes("VAFC")); w.Write(FitVersion);
                    w.Write(j.outV.Length);
                    foreach (Vector3 v in j.outV) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    foreach (Vector3 v in j.outN) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    w.Write(j.outT != null);
                    if (j.outT != null) { foreach (Vector4 v in j.outT) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); } }
                    w.Write(j.outW != null);
                    if (j.outW != null)
                    {
                        foreach (BoneWeight bw in j.outW)
                        {
                            w.Write(bw.boneIndex0); w.Write(bw.boneIndex1); w.Write(bw.boneIndex2); w.Write(bw.boneIndex3);
                            w.Write(bw.weight0); w.Write(bw.weight1); w.Write(bw.weight2); w.Write(bw.weight3);
                        }
                    }
                    w.Write(j.shapes.Count);
                    foreach ((string name, Vector3[] delta) in j.shapes)
                    {
                        w.Write(name);
                        foreach (Vector3 v in delta) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    }
                }
                // Written to a .tmp first, then moved into place: a torn write leaves no broken cache file.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                // Any failure here or above is swallowed by the catch below. The fitted result
                // still reaches the in-memory cache through Update.
                File.Move(file + ".tmp", file);
            }
            catch (Exception) { }
        }

        private static bool Read(Job j, string file)
        {
            // False means the mesh is fitted afresh: no file, a wrong tag or version, a different
            // vertex count, or any read error.
            if (!File.Exists(file)) { return false; }
            try
            {
                using (var r = new BinaryReader(File.OpenRead(file)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "VAFC" || r.ReadInt32() != FitVersion) { return false; }
                    int n = r.ReadInt32();
                    if (n != j.count) { return false; }
                    Vector3[] V() { var a = new Vector3[n]; for (int i = 0; i < n; i++) { a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); } return a; }
                    Vector3[] outV = V(), outN = V();
                    Vector4[] outT = null;
                    if (r.ReadBoolean())
                    {
                        outT = new Vector4[n];
                        for (int i = 0; i < n; i++) { outT[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                    }
                    BoneWeight[] outW = null;
                    if (r.ReadBoolean())
                    {
                        outW = new BoneWeight[n];
                        for (int i = 0; i < n; i++) { outW[i] = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() }; }
                    }
                    int shapeCount = r.ReadInt32();
                    var shapeList = new List<(string, Vector3[])>();
                    for (int i = 0; i < shapeCount; i++) { string shapeName = r.ReadString(); shapeList.Add((shapeName, V())); }
                    // The job is filled only after the whole file has parsed.
                    j.outV = outV; j.outN = outN; j.outT = outT; j.outW = outW;
                    j.shapes.Clear(); j.shapes.AddRange(shapeList);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static Mesh Build(Job j, Mesh bodyMesh)
        {
            // No output, from a failed or skipped fit, gives null, which the callers cache.
            if (j.outV == null) { return null; }
            // Instantiate copies the source mesh, so submeshes, UVs and colours carry over and
            // only the fitted arrays are replaced.
            Mesh m = UnityEngine.Object.Instantiate(j.src);
            m.name = j.src.name + AutofitSuffix;
            m.ClearBlendShapes(); // the source's shapes are replaced by the transferred ones
            m.vertices = j.outV; m.normals = j.outN;
            if (j.outT != null) { m.tangents = j.outT; }
            // Skinned output gets the fitted weights and the body mesh's bindposes; rigid output
            // keeps whatever skinning the source has.
            if (!j.rigid) { m.boneWeights = j.outW; m.bindposes = bodyMesh.bindposes; }
            foreach ((string name, Vector3[] delta) in j.shapes)
            {
                m.AddBlendShapeFrame(name, 100f, delta, null, null);
            }
            m.RecalculateBounds();
            return m;
        }

        // A readable copy of a mesh whose data lives on the GPU only.
        internal static Mesh Readback(Mesh m)
        {
            int nv = m.vertexCount;
            // Each vertex stream is copied from the GPU once and reused for every attribute it
            // holds.
            var streams = new Dictionary<int, byte[]>();
            byte[] Stream(int s)
            {
                if (streams.TryGetValue(s, out var b)) { return b; }
                using (var buf = m.GetVertexBuffer(s)) { b = Read(buf); }
                streams[s] = b;
                return b;
            }
            var @out = new Mesh
            {
                name = m.name,
                indexFormat = nv > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            var boneIdx = new Vector4[nv];
            var boneW = new Vector4[nv];
            int boneCount = 0, weightCount = 0;
            foreach (VertexAttributeDescriptor d in m.GetVertexAttributes())
            {
                byte[] b = Stream(d.stream);
                int stride = m.GetVertexBufferStride(d.stream);
                int offset = m.GetVertexAttributeOffset(d.attribute);
                int fs = Size(d.format);
                var val = new Vector4[nv];
                for (int i = 0; i < nv; i++)
                    for (int c = 0; c < d.dimension && c < 4; c++)
                        val[i][c] = Comp(b, i * stride + offset + c * fs, d.format);
                switch (d.attribute)
                {
                    case VertexAttribute.Position:
                        @out.vertices = Array.ConvertAll(val, x => (Vector3)x); break;
                    case VertexAttribute.Normal:
                        @out.normals = Array.ConvertAll(val, x => (Vector3)x); break;
                    case VertexAttribute.Tangent:
                        @out.tangents = val; break;
                    case VertexAttribute.Color:
                        @out.colors = Array.ConvertAll(val, x => (Color)x); break;
                    case VertexAttribute.BlendIndices:
                        boneIdx = val; boneCount = d.dimension; break;
                    case VertexAttribute.BlendWeight:
                        boneW = val; weightCount = d.dimension; break;
                    default:
                        // Other attributes are counted from TexCoord0. Channels 0 to 7 become UVs
                        // of their width; anything else is dropped.
                        int uv = (int)d.attribute - (int)VertexAttribute.TexCoord0;
                        if (uv >= 0 && uv < 8)
                        {
                            if (d.dimension <= 2) { @out.SetUVs(uv, Array.ConvertAll(val, x => (Vector2)x)); }
                            else if (d.dimension == 3) { @out.SetUVs(uv, Array.ConvertAll(val, x => (Vector3)x)); }
                            else { @out.SetUVs(uv, val); }
                        }
                        break;
                }
            }
            if (boneCount > 0)
            {
                var skin = new BoneWeight[nv];
                for (int i = 0; i < nv; i++)
                {
                    // A missing last weight is what the stored ones leave of 1.
                    Vector4 bw = boneW[i];
                    // Example: four indices but only three weights of 0.5, 0.3 and 0.1 give a
                    // fourth weight of 0.1. A negative remainder becomes 0.
                    float sum = 1;
                    for (int c = 0; c < weightCount && c < boneCount; c++) { sum -= bw[c]; }
                    if (weightCount < boneCount) { bw[weightCount] = Mathf.Max(sum, 0); }
                    Vector4 bi = boneIdx[i];
                    skin[i] = new BoneWeight
                    {
                        boneIndex0 = (int)bi.x, boneIndex1 = boneCount > 1 ? (int)bi.y : 0,
                        boneIndex2 = boneCount > 2 ? (int)bi.z : 0, boneIndex3 = boneCount > 3 ? (int)bi.w : 0,
                        weight0 = bw.x, weight1 = boneCount > 1 ? bw.y : 0,
                        weight2 = boneCount > 2 ? bw.z : 0, weight3 = boneCount > 3 ? bw.w : 0
                    };
                }
                @out.boneWeights = skin; @out.bindposes = m.bindposes;
            }
            byte[] ib;
            using (var buf = m.GetIndexBuffer()) { ib = Read(buf); }
            // The index width comes from the source mesh. baseVertex is added because the copy's
            // indices are absolute.
            bool large = m.indexFormat == IndexFormat.UInt32;
            @out.subMeshCount = m.subMeshCount;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                SubMeshDescriptor sub = m.GetSubMesh(s);
                int[] t = new int[sub.indexCount];
                for (int i = 0; i < t.Length; i++)
                {
                    int at = sub.indexStart + i;
                    t[i] = (int)(large ? BitConverter.ToUInt32(ib, at * 4) : BitConverter.ToUInt16(ib, at * 2)) + sub.baseVertex;
                }
                @out.SetIndices(t, sub.topology, s, false);
            }
            // Bounds are recalculated once here, not per submesh.
            @out.RecalculateBounds();
            return @out;
        }

        private static byte[] Read(GraphicsBuffer buf)
        {
            // The byte size is the element count times the stride.
            var b = new byte[buf.count * buf.stride];
            try { buf.GetData(b); }
            catch (Exception)
            {
                // Buffers that refuse a direct read are read back asynchronously and waited for.
                AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(buf);
                req.WaitForCompletion();
                if (req.hasError) { throw new InvalidOperationException("GPU readback failed"); }
                req.GetData<byte>().CopyTo(b);
            }
            return b;
        }

        private static int Size(VertexAttributeFormat f)
        {
            // Bytes per component. Formats not listed here, the 8-bit ones among them, take one
            // byte.
            switch (f)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }

        private static float Comp(byte[] b, int o, VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, o);
                case VertexAttributeFormat.Float16: return Mathf.HalfToFloat(BitConverter.ToUInt16(b, o));
                case VertexAttributeFormat.UNorm8: return b[o] / 255f;
                // SNorm values clamp at -1, so both -128 and -127 read as -1.
                case VertexAttributeFormat.SNorm8: return Mathf.Max((sbyte)b[o] / 127f, -1f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, o) / 65535f;
                case VertexAttributeFormat.SNorm16: return Mathf.Max(BitConverter.ToInt16(b, o) / 32767f, -1f);
                case VertexAttributeFormat.UInt8: return b[o];
                case VertexAttributeFormat.SInt8: return (sbyte)b[o];
                case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(b, o);
                case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(b, o);
                case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(b, o);
                default: return BitConverter.ToInt32(b, o);
            }
        }

        // The fit data: the embedded resource, else a loose autofit_<target>.bytes beside the dll.
        private static Data Load(string target)
        {
            // A cached null also returns here, so missing data isn't searched for again.
            if (data.TryGetValue(target, out Data existing)) { return existing; }
            Data d = null;
            try
            {
                // The resource name has no extension; the loose file does.
                Stream s = typeof(BodyReplacerMod).Assembly.GetManifestResourceStream(
                    "BodyReplacer.Resources.autofit_" + target);
                string loose = Path.Combine(Path.GetDirectoryName(typeof(BodyReplacerMod).Assembly.Location) ?? "", "autofit_" + target + ".bytes");
                if (s == null && File.Exists(loose)) { s = File.OpenRead(loose); }
                if (s != null)
                {
                    byte[] bytes;
                    using (s)
                    {
                        // The whole file is buffered so that the same bytes are both parsed and
                        // hashed.
                        var ms = new MemoryStream(); s.CopyTo(ms); bytes = ms.ToArray();
                    }
                    d = new Data(new BinaryReader(new MemoryStream(bytes)));
                    // FNV-1a over the file's exact bytes: the fit cache keys on the data inside.
                    ulong h = 0xcbf29ce484222325;
                    for (int i = 0; i < bytes.Length; i++) { h ^= bytes[i]; h *= 0x100000001b3; }
                    d.Hash = h;
                }
            }
            catch (Exception ex)
            {
                BodyReplacerMod.Log.LogWarning("Auto-fit data for " + target + " unreadable: " + ex.Message);
                d = null;
            }
            // Both outcomes, data or null, are cached.
            data[target] = d;
            return d;
        }

        /// <summary>
        /// Directional: b must be listed under a. Near(3, 0) is true but Near(0, 3) is false, and
        /// callers pass the cloth region first. a must be a region that has a row in Adjacent.
        /// </summary>
        private static bool Near(byte a, byte b) =>
            a == b || Array.IndexOf(Adjacent[a], b) >= 0;

        /// <summary>
        /// Normalizes in double precision and returns zero for a near-zero vector instead of NaN.
        /// </summary>
        private static Vector3 Unit(Vector3 v)
        {
            double l = Math.Sqrt((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
            return l > 1e-30 ? new Vector3((float)(v.x / l), (float)(v.y / l), (float)(v.z / l)) : Vector3.zero;
        }

        /// <summary>
        /// Adds a BoneWeight, scaled, into acc; Add drops non-positive weights.
        /// </summary>
        private static void Accumulate(Dictionary<int, float> acc, BoneWeight bw, float scale)
        {
            Add(acc, bw.boneIndex0, bw.weight0 * scale); Add(acc, bw.boneIndex1, bw.weight1 * scale);
            Add(acc, bw.boneIndex2, bw.weight2 * scale); Add(acc, bw.boneIndex3, bw.weight3 * scale);
        }

        private static void Add(Dictionary<int, float> acc, int bone, float w)
        {
            if (w <= 0) { return; }
            acc.TryGetValue(bone, out float prev); acc[bone] = prev + w;
        }

        private static BoneWeight Top4(Dictionary<int, float> acc)
        {
            // Keeps the four largest weights and renormalizes them to sum 1. Weights 0.5, 0.3,
            // 0.1, 0.06 and 0.04 drop the last and become about 0.521, 0.3125, 0.104 and 0.0625.
            // With nothing positive, the result is an all-zero BoneWeight.
            List<KeyValuePair<int, float>> top = new List<KeyValuePair<int, float>>(acc);
            top.Sort((x, y) => y.Value.CompareTo(x.Value));
            float sum = 0;
            for (int i = 0; i < top.Count && i < 4; i++) { sum += top[i].Value; }
            BoneWeight r = new BoneWeight();
            if (sum <= 0) { return r; }
            if (top.Count > 0) { r.boneIndex0 = top[0].Key; r.weight0 = top[0].Value / sum; }
            if (top.Count > 1) { r.boneIndex1 = top[1].Key; r.weight1 = top[1].Value / sum; }
            if (top.Count > 2) { r.boneIndex2 = top[2].Key; r.weight2 = top[2].Value / sum; }
            if (top.Count > 3) { r.boneIndex3 = top[3].Key; r.weight3 = top[3].Value / sum; }
            return r;
        }

        private static int Dominant(BoneWeight w)
        {
            // Index of the largest weight; on a tie the earlier slot wins.
            int bi = w.boneIndex0; float bw = w.weight0;
            if (w.weight1 > bw) { bw = w.weight1; bi = w.boneIndex1; }
            if (w.weight2 > bw) { bw = w.weight2; bi = w.boneIndex2; }
            if (w.weight3 > bw) { bi = w.boneIndex3; }
            return bi;
        }

        /// <summary>
        /// Linear blend skinning of a point. Nothing is renormalized here, so the weights are taken
        /// as given.
        /// </summary>
        private static Vector3 Blend(Matrix4x4[] m, BoneWeight w, Vector3 p) =>
            w.weight0 * m[w.boneIndex0].MultiplyPoint3x4(p) + w.weight1 * m[w.boneIndex1].MultiplyPoint3x4(p)
            + w.weight2 * m[w.boneIndex2].MultiplyPoint3x4(p) + w.weight3 * m[w.boneIndex3].MultiplyPoint3x4(p);

        private static Vector3 BlendVector(Matrix4x4[] m, BoneWeight w, Vector3 p) =>
            w.weight0 * m[w.boneIndex0].MultiplyVector(p) + w.weight1 * m[w.boneIndex1].MultiplyVector(p)
            + w.weight2 * m[w.boneIndex2].MultiplyVector(p) + w.weight3 * m[w.boneIndex3].MultiplyVector(p);

        /// <summary>
        /// Entrywise weighted sum of bone matrices. Fit and Posed invert it to take a skinned
        /// position back to rest space.
        /// </summary>
        private static Matrix4x4 BlendMatrix(Matrix4x4[] m, BoneWeight w)
        {
            Matrix4x4 r = new Matrix4x4();
            for (int i = 0; i < 16; i++)
            {
                r[i] = w.weight0 * m[w.boneIndex0][i] + w.weight1 * m[w.boneIndex1][i]
                    + w.weight2 * m[w.boneIndex2][i] + w.weight3 * m[w.boneIndex3][i];
            }
            return r;
        }

        private static int[] Weld(Vector3[] v, float cell)
        {
            // Buckets positions by rounding them to multiples of cell. The first vertex in a
            // bucket becomes the representative, so w[i] <= i and representatives map to
            // themselves.
            int[] w = new int[v.Length];
            Dictionary<Vector3Int, int> seen = new Dictionary<Vector3Int, int>();
            float inv = 1f / cell;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3Int q = new Vector3Int(Mathf.RoundToInt(v[i].x * inv), Mathf.RoundToInt(v[i].y * inv), Mathf.RoundToInt(v[i].z * inv));
                if (seen.TryGetValue(q, out int first)) { w[i] = first; }
                else { seen[q] = i; w[i] = i; }
            }
            return w;
        }

        private static List<int>[] Adjacency(int[] weld, int[] tris, int count)
        {
            // Undirected edges between weld representatives. Only representatives get neighbours;
            // every other vertex has an empty list.
            HashSet<int>[] sets = new HashSet<int>[count];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int i = 0; i < 3; i++)
                {
                    int a = weld[tris[t + i]], b = weld[tris[t + (i + 1) % 3]];
                    if (a == b) { continue; }
                    (sets[a] ?? (sets[a] = new HashSet<int>())).Add(b);
                    (sets[b] ?? (sets[b] = new HashSet<int>())).Add(a);
                }
            }
            List<int>[] adj = new List<int>[count];
            for (int i = 0; i < count; i++) { adj[i] = sets[i] != null ? new List<int>(sets[i]) : new List<int>(); }
            return adj;
        }

        // Body region adjacency.
        private static readonly byte[][] Adjacent =
        {
            new byte[] { 1, 2, 6, 10, 13 }, new byte[] { 0, 2, 6 }, new byte[] { 0, 3, 1 }, new byte[] { 2, 4, 0 },
            new byte[] { 3, 5 }, new byte[] { 4 }, new byte[] { 0, 7, 1 }, new byte[] { 6, 8, 0 }, new byte[] { 7, 9 },
            new byte[] { 8 }, new byte[] { 0, 11 }, new byte[] { 10, 12 }, new byte[] { 11 }, new byte[] { 0, 14 },
            new byte[] { 13, 15 }, new byte[] { 14 },
        };
    }
}

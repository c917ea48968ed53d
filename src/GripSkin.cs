/*
 * Redirects equipped items' skinning from the native arm bones onto a set of proxy transforms, so
 * that the items follow the worn arms instead of the native skeleton. Adopt builds the proxies on
 * first use and rewires each affected SkinnedMeshRenderer's bone array. Each Update then places
 * every proxy through the rig's GripArm.Carry and scales it, using WornScale when Worn is set. For
 * a fist item, Adopt can swap in a mesh copy whose finger vertices ride on two extra blade bones,
 * which Update moves separately. Restore puts back the bones, offscreen flag and mesh of each
 * renderer still alive, and clears the blade state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BodyReplacer
{
    // Redirects the skinning of equipped meshes onto proxy bones that follow the worn arms, and can split
    // the fingers of a fist mesh onto a bone of their own per hand.
    internal sealed class GripSkin
    {
        /// <summary>
        /// Number of renderers currently rewired and waiting for Restore.
        /// </summary>
        internal int Count => swapped.Count;

        /// <summary>
        /// Two extra blade bones exist while a split fist mesh is in use, one per hand.
        /// </summary>
        internal int Blades => !blades ? 0 : 2;

        private readonly Transform holder;
        private readonly SkinnedMeshRenderer body;
        private readonly GripRig rig;
        private readonly List<Proxy> proxies = new List<Proxy>();
        /// <summary>
        /// Native body bone to its proxy; an empty map is also what makes Adopt call Build.
        /// </summary>
        private readonly Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
        /// <summary>
        /// What Restore needs per rewired renderer; the mesh is non-null only when a split mesh
        /// replaced it.
        /// </summary>
        private readonly List<(SkinnedMeshRenderer renderer, Transform[] bones, bool updateWhenOffscreen, Mesh original)> swapped =
            new List<(SkinnedMeshRenderer, Transform[], bool, Mesh)>();
        /// <summary>
        /// Index 0 is the right hand and 1 the left, matching the extra bone slots boneCount and
        /// boneCount + 1 of a split mesh.
        /// </summary>
        private readonly Transform[] bladeBones = new Transform[2];
        /// <summary>
        /// Per hand, the hinge point of the blade in the hand's bind space, as computed by
        /// BladesOf.
        /// </summary>
        private Vector3[] bladeRoots = new Vector3[2];
        private bool blades;
        /// <summary>
        /// Selects in Update whether proxies get the native scale alone or the native scale times
        /// the arm's WornScale.
        /// </summary>
        internal bool Worn;

        internal GripSkin(GameObject visual, SkinnedMeshRenderer body, GripRig rig)
        {
            this.body = body;
            this.rig = rig;
            // Proxies and blade bones are children of this holder, so Update converts world scales
            // into its local space by dividing by its lossyScale.
            holder = new GameObject("zalrotro_grip_skin").transform;
            holder.SetParent(visual.transform, false);
            for (int i = 0; i < 2; i++)
            {
                bladeBones[i] = new GameObject(i == 0 ? "RightHand_blade" : "LeftHand_blade").transform;
                bladeBones[i].SetParent(holder, false);
            }
        }

        // One proxy per body bone that hangs from either arm, tagged with the arm segment it belongs to.
        private void Build()
        {
            foreach (Transform bone in body.bones)
            {
                // Skips destroyed bones and bones listed twice in the body's bone array.
                if (!bone || map.ContainsKey(bone)) continue;
                bool left = false;
                // The right arm is tried first; a bone under neither arm gets segment -1 from both
                // calls.
                int segment = Segment(rig.Right, bone);
                if (segment < 0)
                {
                    segment = Segment(rig.Left, bone);
                    left = true;
                }
                if (segment < 0) continue;
                Transform clone = new GameObject(bone.name + "_grip").transform;
                clone.SetParent(holder, false);
                proxies.Add(new Proxy { Native = bone, Bone = clone, Left = left, Segment = segment });
                map[bone] = clone;
            }
        }

        // 0: on the upper arm. 1: on the lower arm. 2: on the hand.
        private static int Segment(GripArm arm, Transform bone)
        {
            // Tested from the hand outward so the deepest matching segment wins; IsChildOf is also
            // true for the transform itself, so the native hand bone gets 2.
            if (bone.IsChildOf(arm.NativeHand)) return 2;
            if (bone.IsChildOf(arm.NativeLower)) return 1;
            if (bone.IsChildOf(arm.NativeUpper)) return 0;
            return -1;
        }

        // Points an equipped visual's skinning at the proxies, bone by bone; bones without a proxy are left alone.
        internal bool Adopt(GameObject instance, bool fist)
        {
            if (!instance) return false;
            bool any = false;
            foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Build runs when the first renderer is examined; if no body bone hangs from an
                // arm the map stays empty and Build runs again for the next renderer.
                if (map.Count == 0) Build();
                Transform[] bones = smr.bones;
                Transform[] proxied = new Transform[bones.Length];
                bool changed = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    // Null bones and bones without a proxy stay as they are in the new array.
                    proxied[i] = bones[i] && map.TryGetValue(bones[i], out Transform clone) ? clone : bones[i];
                    changed |= proxied[i] != bones[i];
                }
                // Renderers with no arm bones are neither touched nor recorded, so Restore ignores
                // them.
                if (changed)
                {
                    // Only for a fist, and only once.
                    Mesh original = smr.sharedMesh;
                    Mesh restore = null;
                    // An unreadable mesh is replaced by a readable copy when one is found; a null
                    // copy leaves source null and the split is skipped.
                    Mesh source = fist && original && !blades ? (original.isReadable ? original : Readable(original)) : null;
                    if (source)
                    {
                        // IndexOf returns -1 when a hand is not among this renderer's bones, and
                        // BladesOf then skips that side.
                        Split split = BladesOf(source, System.Array.IndexOf(bones, rig.Right.NativeHand), System.Array.IndexOf(bones, rig.Left.NativeHand), bones.Length);
                        if (split.Mesh)
                        {
                            // The split mesh carries two extra bones, one per hand, after the original ones.
                            restore = original;
                            smr.sharedMesh = split.Mesh;
                            blades = true;
                            bladeRoots = split.Roots;
                            System.Array.Resize(ref proxied, bones.Length + 2);
                            proxied[bones.Length] = bladeBones[0];
                            proxied[bones.Length + 1] = bladeBones[1];
                        }
                    }
                    // Recorded before the bones are replaced, so Restore gets the renderer's own
                    // array and offscreen flag back.
                    swapped.Add((smr, bones, smr.updateWhenOffscreen, restore));
                    smr.bones = proxied;
                    // The proxies can carry vertices outside the renderer's original bounds.
                    smr.updateWhenOffscreen = true;
                    any = true;
                }
            }
            // True when at least one renderer was rewired.
            return any;
        }
        internal void Update()
        {
            if (swapped.Count == 0) return;
            // Renderers destroyed since Adopt are dropped here, and the proxies stop updating once
            // none remain.
            swapped.RemoveAll(s => !s.renderer);
            if (swapped.Count == 0) return;
            // The scales below are divided by the holder's; a zero scale would break them.
            Vector3 holderScale = holder.lossyScale;
            if (Mathf.Abs(holderScale.x) < 1e-6f || Mathf.Abs(holderScale.y) < 1e-6f || Mathf.Abs(holderScale.z) < 1e-6f)
                return;
            foreach (Proxy proxy in proxies)
            {
                if (!proxy.Native) continue;
                GripArm arm = proxy.Left ? rig.Left : rig.Right;
                // Carry turns the native bone's world pose into the proxy's world pose for that
                // arm segment.
                arm.Carry(proxy.Segment, proxy.Native.position, proxy.Native.rotation, Worn, out Vector3 position, out Quaternion rotation);
                proxy.Bone.SetPositionAndRotation(position, rotation);
                Vector3 nativeScale = proxy.Native.lossyScale;
                // World scale into holder-local scale: a native lossy scale of (2, 2, 2) under a
                // holder scale of (2, 1, 1) gives (1, 2, 2).
                nativeScale = new Vector3(nativeScale.x / holderScale.x, nativeScale.y / holderScale.y, nativeScale.z / holderScale.z);
                proxy.Bone.localScale = Worn ? Vector3.Scale(nativeScale, arm.WornScale(proxy.Segment, proxy.Native)) : nativeScale;
            }
            if (!blades) return;
            // The blade bones follow the hand proxies, offset so that their root stays where the native scale put it.
            for (int i = 0; i < 2; i++)
            {
                GripArm arm = i == 0 ? rig.Right : rig.Left;
                Transform native = arm.NativeHand;
                if (native && map.TryGetValue(native, out Transform worn))
                {
                    // The scale the hand proxy applies relative to the native hand: WornScale for
                    // segment 2 when worn, otherwise none.
                    Vector3 nativeS = Worn ? arm.WornScale(2, native) : Vector3.one;
                    Vector3 target = nativeS;
                    // With FullBlades, the blade keeps native length along the hand's HandAlong
                    // axis while taking the hand's worn scale on the others.
                    if (GripData.FullBlades) target[arm.HandAlong] = 1f;
                    Vector3 world = native.lossyScale;
                    Vector3 nativeToWorld = Vector3.Scale(world, nativeS);
                    Vector3 targetToWorld = Vector3.Scale(world, target);
                    // The offset moves the blade so that its root lands where the hand's scale
                    // puts it: with world scale 1, a hand scale of 0.8, a target of 1 and a root
                    // of 0.05 on that axis, the offset is (0.8 - 1) * 0.05 = -0.01, so the root
                    // sits at 0.04 = 0.8 * 0.05.
                    bladeBones[i].SetPositionAndRotation(
                        worn.position + worn.rotation * Vector3.Scale(nativeToWorld - targetToWorld, bladeRoots[i]),
                        worn.rotation);
                    // The same holder-local conversion as for the proxies, applied to the blade's
                    // world scale.
                    bladeBones[i].localScale = new Vector3(targetToWorld.x / holderScale.x, targetToWorld.y / holderScale.y, targetToWorld.z / holderScale.z);
                }
            }
        }
        internal void Restore()
        {
            foreach (var (smr, bones, updateWhenOffscreen, original) in swapped)
            {
                // Renderers destroyed since Adopt are skipped.
                if (!smr) continue;
                smr.bones = bones;
                smr.updateWhenOffscreen = updateWhenOffscreen;
                // Only renderers that received a split mesh have an original mesh stored.
                if (original) smr.sharedMesh = original;
            }
            swapped.Clear();
            // Lets a later fist Adopt split again.
            blades = false;
        }

        // A readable copy of the mesh from ArmorAssets, used only when its vertex and submesh counts match.
        private static Mesh Readable(Mesh mesh)
        {
            // The copy is accepted only when its vertex and submesh counts match the original,
            // because its weights and triangles are used in place of the original's.
            Mesh got = ArmorAssets.Get("female", "readable|" + ArmorAssets.MeshKey(mesh));
            return got && got.isReadable && got.vertexCount == mesh.vertexCount && got.subMeshCount == mesh.subMeshCount
                ? got
                : null;
        }

        // Per side, the connected chunks of vertices bound mainly to the hand that straddle or lie beyond the
        // knuckle line are moved onto an extra bone bound with the hand's own bind pose.
        private static readonly Dictionary<(int mesh, int right, int left), Split> Splits =
            new Dictionary<(int mesh, int right, int left), Split>();

        private Split BladesOf(Mesh mesh, int right, int left, int boneCount)
        {
            // Splits is static, so one result serves every GripSkin that meets the same mesh with
            // the same hand bone indices.
            var key = (mesh.GetInstanceID(), right, left);
            // A cached entry is reused when it produced a mesh or left both roots at zero; any
            // other entry is computed again.
            if (Splits.TryGetValue(key, out Split made) && (made.Mesh || made.Roots[0] == Vector3.zero && made.Roots[1] == Vector3.zero))
                return made;
            var result = new Split();
            // Stored before any work, so each early return below is cached as an empty result.
            Splits[key] = result;
            if (!mesh.isReadable) return result;
            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            var triangles = mesh.triangles;
            var bindposes = mesh.bindposes;
            // Extra bones are appended at index boneCount, so the bind poses must line up with the
            // renderer's bone array.
            if (weights.Length != vertices.Length || bindposes.Length != boneCount) return result;

            bool anySplit = false;
            for (int side = 0; side < 2; side++)
            {
                int nativeHand = side == 0 ? right : left;
                if (nativeHand < 0) continue;
                Vector3 normal = (side == 0 ? rig.Right : rig.Left).NativeKnuckle;
                float magnitude = normal.magnitude;
                if (magnitude < 1e-6f) continue;
                // The knuckle vector's length is kept as the unit for every threshold below, and
                // its direction measures height.
                normal /= magnitude;
                // Vertices at the same position are welded into one component.
                float weld = magnitude * 1e-4f;
                // A union-find over vertices in which -1 marks a vertex that is not a candidate;
                // Find halves the path as it walks.
                var parent = new int[vertices.Length];
                int Find(int c) { while (parent[c] != c) c = parent[c] = parent[parent[c]]; return c; }
                var height = new float[vertices.Length];
                var welds = new Dictionary<(int, int, int), int>();
                for (int v = 0; v < vertices.Length; v++)
                {
                    parent[v] = -1;
                    // A candidate's first influence is the hand, with more than half the weight.
                    if (weights[v].boneIndex0 != nativeHand || weights[v].weight0 <= 0.5f) continue;
                    // The hand's bind pose takes the vertex into the hand bone's space, where
                    // height is measured along the knuckle normal.
                    Vector3 world = bindposes[nativeHand].MultiplyPoint3x4(vertices[v]);
                    height[v] = Vector3.Dot(world, normal);
                    var cell = ((int)Mathf.Round(world.x / weld), (int)Mathf.Round(world.y / weld), (int)Mathf.Round(world.z / weld));
                    // A vertex falling in an occupied cell joins the first vertex there, so copies
                    // split along seams count as one.
                    if (welds.TryGetValue(cell, out int prior)) parent[v] = prior;
                    else { welds[cell] = v; parent[v] = v; }
                }
                for (int tri = 0; tri + 2 < triangles.Length; tri += 3)
                {
                    int a = triangles[tri], b = triangles[tri + 1], c = triangles[tri + 2];
                    // Only triangles whose three corners are all candidates join components.
                    if (parent[a] < 0 || parent[b] < 0 || parent[c] < 0) continue;
                    int root = Find(a);
                    parent[Find(b)] = root;
                    parent[Find(c)] = root;
                }
                // Lowest and highest knuckle height per component, keyed by its root.
                var low = new Dictionary<int, float>();
                var high = new Dictionary<int, float>();
                for (int v = 0; v < vertices.Length; v++)
                {
                    if (parent[v] < 0) continue;
                    int root = Find(v);
                    if (!low.TryGetValue(root, out float l) || height[v] < l) low[root] = height[v];
                    if (!high.TryGetValue(root, out float h) || height[v] > h) high[root] = height[v];
                }
                float thickness = 0;
                int count = 0;
                var used = new HashSet<int>();
                foreach (var component in low)
                {
                    // With a knuckle length of 0.08, a chunk straddles when its lowest point is
                    // above 0.04 and it spans more than 0.12; a chunk that does not straddle is
                    // still used when its lowest point is above 0.12.
                    bool straddles = component.Value > 0.5f * magnitude && high[component.Key] - component.Value > 1.5f * magnitude;
                    if (!straddles && component.Value <= 1.5f * magnitude) continue;
                    used.Add(component.Key);
                    if (straddles) { thickness += component.Value; count++; }
                }
                // Without a straddling chunk there is no hinge height, so the side is left unsplit
                // even if chunks lie wholly beyond the line.
                if (count == 0) continue;
                for (int v = 0; v < vertices.Length; v++)
                {
                    if (parent[v] < 0 || !used.Contains(Find(v))) continue;
                    var w = weights[v];
                    int to = boneCount + side;
                    // Each slot naming the hand is repointed, so the weights themselves are
                    // unchanged.
                    if (w.boneIndex0 == nativeHand) w.boneIndex0 = to;
                    if (w.boneIndex1 == nativeHand) w.boneIndex1 = to;
                    if (w.boneIndex2 == nativeHand) w.boneIndex2 = to;
                    if (w.boneIndex3 == nativeHand) w.boneIndex3 = to;
                    weights[v] = w;
                }
                // The hinge lies on the knuckle normal at the mean lowest height of the straddling
                // chunks.
                result.Roots[side] = normal * (thickness / count);
                anySplit = true;
            }
            if (!anySplit) return result;
            // Only the copy's weights and bind poses change; the source mesh is left as it was.
            var copy = Object.Instantiate(mesh);
            copy.name = mesh.name + " (zalrotro blades)";
            var poses = new Matrix4x4[boneCount + 2];
            System.Array.Copy(bindposes, poses, boneCount);
            // Each blade bone is bound with its hand's bind pose, so at the hand's exact pose the
            // split mesh deforms like the original; a missing hand gets identity.
            poses[boneCount] = right >= 0 ? bindposes[right] : Matrix4x4.identity;
            poses[boneCount + 1] = left >= 0 ? bindposes[left] : Matrix4x4.identity;
            copy.boneWeights = weights;
            copy.bindposes = poses;
            result.Mesh = copy;
            return result;
        }

        // The bounds of the instance's enabled mesh renderers in the socket's frame.
        internal static Bounds? Box(GameObject instance, Transform socket)
        {
            bool any = false;
            Bounds box = default;
            // Points are taken relative to the socket's position and rotation only; the socket's
            // scale is not applied.
            Quaternion inverse = Quaternion.Inverse(socket.rotation);
            // Inactive objects are skipped, as are disabled renderers and filters without a mesh.
            foreach (MeshFilter filter in instance.GetComponentsInChildren<MeshFilter>(false))
            {
                Mesh mesh = filter.sharedMesh;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!mesh || !renderer || !renderer.enabled) continue;
                Bounds local = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The eight corners of the mesh's local bounds, one sign pattern per bit of i.
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    Vector3 point = inverse * (filter.transform.TransformPoint(corner) - socket.position);
                    // The first corner seeds a zero-size box, so the default box at the origin is
                    // never included.
                    if (!any) { box = new Bounds(point, Vector3.zero); any = true; }
                    else box.Encapsulate(point);
                }
            }
            // Null when no enabled mesh renderer contributed a corner.
            return any ? box : (Bounds?)null;
        }

        private sealed class Proxy
        {
            internal Transform Native;
            internal Transform Bone;
            internal bool Left;
            internal int Segment;
        }

        private sealed class Split
        {
            internal Mesh Mesh;
            /// <summary>
            /// A side that was not split keeps a zero root.
            /// </summary>
            internal readonly Vector3[] Roots = new Vector3[2];
        }
    }
}

/*
 * Replaces the MagicaCloth on an equipped armor item with cloth that runs on the replacement body.
 * BeforeSetupCloth runs first for an item. It swaps each cloth source renderer's mesh for a refit,
 * which is either stored or auto-made with pinned vertices marked in uv2. It bakes the body's
 * blend-shape weights in, rebinds the mesh to the body's bones, destroys the item's own cloth and
 * queues a Pending record per renderer under the item. AfterSetupCloth later takes that queue, and
 * for each entry adds a RuntimeArmorCloth child, copies the imported settings, picks a radius and
 * colliders, then builds it. Capsule colliders come from per-target asset strings, are cached per
 * visual object in static dictionaries and are resized by body morph weights, while FitToArmor
 * widens leg and hip capsules to clear other worn armor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;

namespace BodyReplacer
{
    internal static class ArmorCloth
    {
        /// <summary>
        /// Sits beside each capsule that Colliders builds, and Place reads it to recompute size and
        /// position. a and b are capsule ends in the bone's local space. ra and rb are their radii
        /// at full muscle. rest is the local position at creation.
        /// </summary>
        internal sealed class FitCollider : MonoBehaviour
        {
            public Vector3 rest;
            public Vector3 a;
            public Vector3 b;
            public float ra;
            public float rb;
            public float length;
            /// <summary>
            /// Minimum end radii demanded by nearby armor, set by FitToArmor. Place takes the
            /// larger of these and the body radius, so 0 leaves the body radius.
            /// </summary>
            public float needA;
            public float needB;
            /// <summary>
            /// Any other bone gets 0, which means no butt growth or lift in Place.
            /// </summary>
            public int kind; // 1 hip bone, 2 thigh bone.
            /// <summary>
            /// Butt morph weight on a 0..100 scale. 50 is neutral, as ButtExtra shows.
            /// </summary>
            public float butt = 50f;
            /// <summary>
            /// Radii at zero muscle. The -1 default means the entry had no low radii, so BodyA and
            /// BodyB return ra and rb unchanged.
            /// </summary>
            public float raLow = -1f;
            public float rbLow = -1f;
            public float muscle = 100f;
            /// <summary>
            /// False when the body mesh has no butt_bigger shape, which makes ButtExtra 0.
            /// </summary>
            public bool buttFit = true;
        }

        /// <summary>
        /// Holds two end/radius sets: the 0 set applies at butt 0 and the 1 set at butt 100.
        /// SitColliderSet interpolates between them.
        /// </summary>
        internal sealed class SitColliderFit : MonoBehaviour
        {
            public Vector3 a0;
            public Vector3 b0;
            public Vector3 a1;
            public Vector3 b1;
            public float ra0;
            public float rb0;
            public float ra1;
            public float rb1;
        }

        /// <summary>
        /// Cape collider cache per visual root. A list holding a destroyed component is rebuilt
        /// whole, and keys whose objects are gone are purged at rebuild time.
        /// </summary>
        private static readonly Dictionary<GameObject, List<ColliderComponent>> colliders =
            new Dictionary<GameObject, List<ColliderComponent>>();
        private static readonly Dictionary<GameObject, List<ColliderComponent>> sitColliders =
            new Dictionary<GameObject, List<ColliderComponent>>();
        /// <summary>
        /// World-space gap added beyond the armor percentile in FitToArmor. It is divided by the
        /// bone scale before use.
        /// </summary>
        internal static float ArmorClearance = 0.02f;
        /// <summary>
        /// World-space cap on how far an armor need may exceed the body radius.
        /// </summary>
        internal static float ArmorMaxGrowth = 0.06f;
        /// <summary>
        /// Position in the sorted distance list that FitToArmor takes as the armor's reach.
        /// </summary>
        internal static float ArmorPercentile = 0.98f;
        internal static bool FitLog = false;
        /// <summary>
        /// Item hash being attached, looked up through ObjectDB by AttachingName. 0 means none.
        /// </summary>
        internal static int Attaching;

        /// <summary>
        /// Hand-off record from BeforeSetupCloth to AfterSetupCloth, one per replaced source
        /// renderer.
        /// </summary>
        private sealed class Pending
        {
            public SkinnedMeshRenderer renderer;
            public ClothSerializeData settings;
            /// <summary>
            /// True when the asset store had a drape pose for the renderer's key. It switches
            /// AfterSetupCloth to the Sit settings and a fixed 0.02 radius.
            /// </summary>
            public bool draped;
            public string target = "female";
            /// <summary>
            /// -1 means no breast morph was baked in.
            /// </summary>
            public float breast = -1f;
            public float butt = 50f;
            public float muscle = 100f;
        }

        /// <summary>
        /// Keyed by item. AfterSetupCloth removes the entry, so each batch is used once, and a
        /// second BeforeSetupCloth for the same item replaces the earlier list.
        /// </summary>
        private static readonly Dictionary<GameObject, List<Pending>> pending =
            new Dictionary<GameObject, List<Pending>>();
        /// <summary>
        /// Used as the world inertia of draped cloth.
        /// </summary>
        internal const float SkirtPoseRatio = 0.3f;

        /// <summary>
        /// The Sit values apply only to draped cloth in AfterSetupCloth.
        /// </summary>
        internal static float SitFriction = 0.2f;
        internal static bool SitGround = true;
        internal static bool SitBackstop = false;
        /// <summary>
        /// Negative SitGravity or SitStretch keeps the value imported from the item's cloth.
        /// </summary>
        internal static float SitGravity = 9.8f;
        internal static float SitStretch = 0.1f;
        internal static float SitPoseRatio = 0.1f;
        internal static float SitMaxDistance = 0.25f;
        internal static float SitBackstopRadius = 0.1f;
        internal static float SitBackstopDistance = 0.02f;
        internal static float SitRestoration = 0.07f;
        /// <summary>
        /// 0 adds no seat, 1 adds a plane collider, and any other value adds a capsule of
        /// SitSeatRadius and SitSeatLength.
        /// </summary>
        internal static int SitSeat = 0;
        internal static float SitSeatRadius = 0.09f;
        internal static float SitSeatLength = 0.4f;
        /// <summary>
        /// Particle radius for non-draped cloth on a non-male target. It is also set on the built
        /// cloth along with CapeCrouchRadius.
        /// </summary>
        internal static float CapeRadius = 0.085f;
        internal static float CapeCrouchRadius = 0.02f;
        /// <summary>
        /// For non-draped cloth, 0 adds none of the equipment's own cloth colliders, 1 adds all of
        /// them, and any other value adds only those whose parent name ends with "Leg".
        /// </summary>
        internal static int CapeVanillaMode = 1;
        internal static int CapeVanillaModeMale = 2;

        internal static float CapeRadiusMale = 0.035f;
        /// <summary>
        /// Added to both radii of hip and thigh capsules in Place.
        /// </summary>
        internal static float CapeHipInflate = 0f;

        /// <summary>
        /// Returns the sit colliders for a visual. It builds them from 17-field entries (bone path,
        /// a0 xyz, b0 xyz, ra0, rb0, a1 xyz, b1 xyz, ra1, rb1) when none are cached or any has been
        /// destroyed. On every call it then repositions each collider for the current butt value.
        /// </summary>
        private static List<ColliderComponent> SitColliderSet(GameObject visual, string target, float butt)
        {
            if (!sitColliders.TryGetValue(visual, out var set) || !set.TrueForAll(c => c))
            {
                // set is null on first build, which DestroyAll ignores. Otherwise this removes the
                // leftover objects of a partly destroyed set.
                DestroyAll(set);
                set = new List<ColliderComponent>();
                foreach (string entry in ArmorAssets.SitColliders(target))
                {
                    string[] f = entry.Split('|');
                    // Parses with the invariant culture so decimal points read the same under any
                    // locale. It is only called after the field count check.
                    float P(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                    if (f.Length != 17) continue;
                    // The path is relative to the visual. Entries whose bone is missing are
                    // skipped.
                    var bone = visual.transform.Find(f[0]);
                    if (!bone) continue;
                    var go = new GameObject("zalrotro_sit_collider");
                    go.transform.SetParent(bone, false);
                    var fit = go.AddComponent<SitColliderFit>();
                    fit.a0 = new Vector3(P(1), P(2), P(3));
                    fit.b0 = new Vector3(P(4), P(5), P(6));
                    fit.ra0 = P(7);
                    fit.rb0 = P(8);
                    fit.a1 = new Vector3(P(9), P(10), P(11));
                    fit.b1 = new Vector3(P(12), P(13), P(14));
                    fit.ra1 = P(15);
                    fit.rb1 = P(16);
                    // Coincident butt-0 ends make a sphere. The shape is fixed at build time from
                    // the a0/b0 pair only, even though blending may later separate the ends.
                    if ((fit.a0 - fit.b0).sqrMagnitude < 1e-10f)
                    {
                        set.Add(go.AddComponent<MagicaSphereCollider>());
                    }
                    else
                    {
                        var cap = go.AddComponent<MagicaCapsuleCollider>();
                        cap.direction = MagicaCapsuleCollider.Direction.Y;
                        set.Add(cap);
                    }
                }
                // Keys are copied because removing from a dictionary while enumerating it throws.
                foreach (var key in new List<GameObject>(sitColliders.Keys))
                    if (!key) sitColliders.Remove(key);
                sitColliders[visual] = set;
            }
            // Butt 50 gives blend 0.5, the midpoint of both sets. Values outside 0..100 clamp to
            // the end sets.
            float blend = Mathf.Clamp01(butt / 100f);
            foreach (var col in set)
            {
                if (!col || !col.TryGetComponent(out SitColliderFit fit)) continue;
                var a = Vector3.Lerp(fit.a0, fit.a1, blend);
                var b = Vector3.Lerp(fit.b0, fit.b1, blend);
                float ra = Mathf.Lerp(fit.ra0, fit.ra1, blend);
                float rb = Mathf.Lerp(fit.rb0, fit.rb1, blend);
                if (col is MagicaSphereCollider sphere)
                {
                    sphere.transform.localPosition = a;
                    sphere.transform.localRotation = Quaternion.identity;
                    sphere.SetSize(ra);
                }
                else if (col is MagicaCapsuleCollider cap)
                {
                    // The capsule is centred between the ends. For example, a=(0,0.2,0), b=(0,0,0)
                    // and ra=rb=0.05 give dir up and length 0.3, so the position is a -
                    // up*(0.15-0.05) = (0,0.1,0).
                    var dir = (a - b).normalized;
                    float length = Vector3.Distance(a, b) + ra + rb;
                    cap.transform.localPosition = a - dir * (length * 0.5f - ra);
                    // Turns the capsule's local Y onto the b-to-a axis, matching Direction.Y.
                    cap.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                    cap.SetSize(ra, rb, length);
                }
                // Refreshes the collider after its size and transform changed.
                col.UpdateParameters();
            }
            return set;
        }

        /// <summary>
        /// With raLow set, muscle 0 gives raLow and muscle 100 gives ra. For example, raLow 0.08,
        /// ra 0.1 and muscle 50 give 0.09.
        /// </summary>
        private static float BodyA(FitCollider fit)
        {
            return fit.raLow >= 0f ? Mathf.Lerp(fit.raLow, fit.ra, Mathf.Clamp01(fit.muscle / 100f)) : fit.ra;
        }

        private static float BodyB(FitCollider fit)
        {
            return fit.rbLow >= 0f ? Mathf.Lerp(fit.rbLow, fit.rb, Mathf.Clamp01(fit.muscle / 100f)) : fit.rb;
        }

        /// <summary>
        /// Signed offset from the neutral 50, between -50 and 50. For example, butt 80 gives 30. It
        /// is 0 when buttFit is off.
        /// </summary>
        private static float ButtExtra(FitCollider fit)
        {
            return fit.buttFit ? Mathf.Clamp(fit.butt, 0f, 100f) - 50f : 0f;
        }

        /// <summary>
        /// Adds the last frame of each of three shapes, scaled by weight over that frame's weight,
        /// to a copy of the vertex positions. With frame weight 100 and weight 40, 0.4 of each
        /// delta is added. Only positions change. Returns null when the mesh has none of the
        /// shapes, and the caller then keeps refit. refit itself is left unchanged.
        /// </summary>
        internal static Mesh WithMorphs(Mesh refit, float breast, float butt, float muscle)
        {
            int breastShape = refit.GetBlendShapeIndex("breast_bigger");
            int buttShape = refit.GetBlendShapeIndex("butt_bigger");
            int muscleShape = refit.GetBlendShapeIndex("muscle");
            if (breastShape < 0 && buttShape < 0 && muscleShape < 0) return null;
            var verts = refit.vertices;
            // Reused for each shape. Each GetBlendShapeFrameVertices call overwrites it fully.
            var delta = new Vector3[verts.Length];
            void Add(int shape, float weight)
            {
                if (shape < 0) return;
                // Takes the last frame, so intermediate frames of multi-frame shapes are ignored.
                int frame = refit.GetBlendShapeFrameCount(shape) - 1;
                refit.GetBlendShapeFrameVertices(shape, frame, delta, null, null);
                float scale = Mathf.Clamp(weight, 0f, 100f) / refit.GetBlendShapeFrameWeight(shape, frame);
                for (int i = 0; i < verts.Length; i++)
                    verts[i] += delta[i] * scale;
            }
            Add(breastShape, breast);
            Add(buttShape, butt);
            Add(muscleShape, muscle);
            // The copy keeps the source name rather than Unity's clone suffix.
            var morphed = UnityEngine.Object.Instantiate(refit);
            morphed.name = refit.name;
            morphed.vertices = verts;
            morphed.RecalculateBounds();
            return morphed;
        }

        /// <summary>
        /// Returns 0 when the renderer has no mesh or the shape is missing, so a missing shape acts
        /// as unmorphed.
        /// </summary>
        internal static float Weight(SkinnedMeshRenderer body, string shape)
        {
            int index = body.sharedMesh ? body.sharedMesh.GetBlendShapeIndex(shape) : -1;
            return index < 0 ? 0f : body.GetBlendShapeWeight(index);
        }

        /// <summary>
        /// True only for skinned renderers whose root bone lies under visual.
        /// </summary>
        internal static bool OnZalrotro(Renderer r, Transform visual)
        {
            return r is SkinnedMeshRenderer s && s.rootBone && s.rootBone.IsChildOf(visual);
        }

        /// <summary>
        /// Empty when nothing is attaching or the prefab isn't found. Fits passes this on to
        /// ArmorAutoFit.Allowed.
        /// </summary>
        private static string AttachingName()
        {
            var prefab = Attaching != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Attaching) : null;
            return prefab ? prefab.name : "";
        }

        /// <summary>
        /// True only when the item has at least one source renderer on a cloth not added here, and
        /// each such renderer is skinned, has a mesh, and has either a stored refit for the target
        /// or an auto-fit that is allowed for this item. One failing renderer rejects the whole
        /// item, and an item without cloth returns false.
        /// </summary>
        internal static bool Fits(GameObject item, string target, string itemName)
        {
            bool any = false;
            foreach (var cloth in item.GetComponentsInChildren<MagicaCloth>(true))
            {
                // RuntimeArmorCloth components are the ones AfterSetupCloth adds.
                if (cloth is RuntimeArmorCloth) continue;
                foreach (var r in cloth.SerializeData.sourceRenderers)
                {
                    if (!(r is SkinnedMeshRenderer s) || !s.sharedMesh
                        || (!ArmorAssets.Get(target, Key(s))
                            && (!ArmorAutoFit.Allowed(itemName) || !ArmorAutoFit.Made(target, s))))
                        return false;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Destroys the object of each live collider. A null list does nothing.
        /// </summary>
        private static void DestroyAll(List<ColliderComponent> set)
        {
            if (set == null) return;
            foreach (var c in set)
                if (c) UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// The same key looks up both the refit mesh and, with a "drape|" prefix, the drape pose.
        /// </summary>
        private static string Key(SkinnedMeshRenderer s)
        {
            return "cloth|" + s.name + "|" + ArmorAssets.MeshKey(s.sharedMesh);
        }

        private static bool[] Held(MagicaCloth cloth, SkinnedMeshRenderer s)
        {
            var mesh = s.sharedMesh;
            // Unreadable meshes are read back into a temporary copy, which is destroyed once its
            // vertices are taken.
            var readback = mesh.isReadable ? null : ArmorAutoFit.Readback(mesh);
            var verts = (readback ? readback : mesh).vertices;
            if (readback) UnityEngine.Object.Destroy(readback);
            var held = new bool[verts.Length];
            // Brings mesh vertices into the cloth transform's local space, where they are compared
            // with the selection points.
            var toCloth = cloth.transform.worldToLocalMatrix * s.transform.localToWorldMatrix;
            var selection = cloth.GetSerializeData2().selectionData;
            var points = selection != null ? SelectionPoints(selection) : Array.Empty<Vector3>();
            if (points.Length != 0 && selection.attributes != null && selection.attributes.Length == points.Length)
            {
                int count = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    var v = toCloth.MultiplyPoint3x4(verts[i]);
                    int nearest = -1;
                    float best = float.MaxValue;
                    // Linear search, so the cost is vertices times selection points.
                    for (int j = 0; j < points.Length; j++)
                    {
                        float d = (points[j] - v).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            nearest = j;
                        }
                    }
                    held[i] = nearest >= 0 && !selection.attributes[nearest].IsMove();
                    if (held[i]) count++;
                }
                if (count > 0) return held;
            }
            float top = float.MinValue;
            float bottom = float.MaxValue;
            foreach (var v in verts)
            {
                top = Mathf.Max(top, v.y);
                bottom = Mathf.Min(bottom, v.y);
            }
            float line = top - 0.09f * (top - bottom);
            for (int i = 0; i < verts.Length; i++)
                held[i] = verts[i].y >= line;
            return held;
        }

        /// <summary>
        /// Reads the public "positions" field by reflection and copies its elements as raw floats,
        /// three per element. This treats each element as three packed floats. It returns empty
        /// when the field is missing or empty.
        /// </summary>
        private static Vector3[] SelectionPoints(object selection)
        {
            var positions = selection.GetType().GetField("positions")?.GetValue(selection) as Array;
            if (positions == null || positions.Length == 0) return Array.Empty<Vector3>();
            var floats = new float[positions.Length * 3];
            // Pinned so the garbage collector cannot move the array during the copy. It is freed
            // in finally, even if the copy throws.
            var handle = GCHandle.Alloc(positions, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), floats, 0, floats.Length);
            }
            finally
            {
                handle.Free();
            }
            var points = new Vector3[positions.Length];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vector3(floats[i * 3], floats[i * 3 + 1], floats[i * 3 + 2]);
            return points;
        }

        /// <summary>
        /// Copies fit with uv2.x set to 1 for held vertices and 0 for free ones. AfterSetupCloth
        /// reads x &gt; 0.5 as Fixed. Vertices past the end of held keep 0 and stay free. A null
        /// fit gives null.
        /// </summary>
        private static Mesh WithHeld(Mesh fit, bool[] held)
        {
            if (!fit) return null;
            var mesh = UnityEngine.Object.Instantiate(fit);
            mesh.name = fit.name;
            var uv2 = new Vector2[mesh.vertexCount];
            for (int i = 0; i < uv2.Length && i < held.Length; i++)
                uv2[i] = new Vector2(held[i] ? 1f : 0f, 0f);
            mesh.uv2 = uv2;
            return mesh;
        }

        /// <summary>
        /// Returns the cached cape capsules when all are alive. Otherwise it rebuilds them from
        /// entries of 9 or 11 fields: bone, a xyz, b xyz, ra, rb, and optionally raLow and rbLow.
        /// </summary>
        private static List<ColliderComponent> Colliders(GameObject visual, string target)
        {
            if (colliders.TryGetValue(visual, out var list) && list.TrueForAll(c => c)) return list;
            DestroyAll(list);
            list = new List<ColliderComponent>();
            var owner = visual.GetComponentInParent<ZalrotroVisual>();
            var body = owner ? ArmorAssets.BodyOf(owner) : null;
            // Counts as true when the body or its mesh is unknown, so butt growth stays on.
            bool buttFit = !body || !body.sharedMesh || body.sharedMesh.GetBlendShapeIndex("butt_bigger") >= 0;
            foreach (string entry in ArmorAssets.Colliders(target))
            {
                string[] f = entry.Split('|');
                float P(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                if (f.Length != 9 && f.Length != 11) continue;
                var bone = visual.transform.Find(f[0]);
                if (!bone) continue;
                var a = new Vector3(P(1), P(2), P(3));
                var b = new Vector3(P(4), P(5), P(6));
                float ra = P(7);
                float rb = P(8);
                var go = new GameObject("zalrotro_cloth_collider");
                go.transform.SetParent(bone, false);
                var dir = (a - b).normalized;
                float length = Vector3.Distance(a, b) + ra + rb;
                // Same centring as in SitColliderSet. rest records this unmorphed position.
                go.transform.localPosition = a - dir * (length * 0.5f - ra);
                go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                var fit = go.AddComponent<FitCollider>();
                fit.rest = go.transform.localPosition;
                fit.ra = ra;
                fit.rb = rb;
                fit.length = length;
                fit.a = a;
                fit.b = b;
                if (f.Length == 11)
                {
                    fit.raLow = P(9);
                    fit.rbLow = P(10);
                }
                // Bone names decide the kind. pelvis and root give 1, the two thighs give 2, and
                // all others give 0.
                fit.kind = bone.name == "pelvis" || bone.name == "root" ? 1
                    : bone.name == "thigh_l" || bone.name == "thigh_r" ? 2 : 0;
                fit.buttFit = buttFit;
                var cap = go.AddComponent<MagicaCapsuleCollider>();
                cap.direction = MagicaCapsuleCollider.Direction.Y;
                cap.SetSize(ra, rb, length);
                list.Add(cap);
            }
            foreach (var key in new List<GameObject>(colliders.Keys))
                if (!key) colliders.Remove(key);
            colliders[visual] = list;
            return list;
        }

        /// <summary>
        /// Stores the morph weights on each fitted capsule and places it again. needA and needB
        /// from the last FitToArmor are kept.
        /// </summary>
        private static void FitColliders(List<ColliderComponent> list, float butt, float muscle)
        {
            foreach (var col in list)
            {
                if (!col) continue;
                if (col is MagicaCapsuleCollider cap && col.TryGetComponent(out FitCollider fit))
                {
                    fit.butt = butt;
                    fit.muscle = muscle;
                    Place(cap, fit);
                }
            }
        }

        /// <summary>
        /// Recomputes radii and position from body radius, butt growth and armor need. For kind 1
        /// at butt 100, extra is 50, grow is 0.00675 and lift is 0.0024 on local Y. Lift moves both
        /// ends equally, so the axis and the rotation set at creation still hold, and only size and
        /// position are rewritten.
        /// </summary>
        private static void Place(MagicaCapsuleCollider cap, FitCollider fit)
        {
            float extra = ButtExtra(fit);
            float grow = fit.kind == 1 ? 0.000135f * extra : fit.kind == 2 ? 7.7e-05f * extra : 0f;
            var lift = fit.kind == 1 ? new Vector3(0f, 4.8e-05f * extra, 0f) : Vector3.zero;
            float ra = Mathf.Max(BodyA(fit) + grow, fit.needA);
            float rb = Mathf.Max(BodyB(fit) + grow, fit.needB);
            if (fit.kind == 1 || fit.kind == 2)
            {
                ra += CapeHipInflate;
                rb += CapeHipInflate;
            }
            var a = fit.a + lift;
            var b = fit.b + lift;
            var dir = (a - b).normalized;
            float length = Vector3.Distance(a, b) + ra + rb;
            cap.SetSize(ra, rb, length);
            cap.transform.localPosition = a - dir * (length * 0.5f - ra);
            cap.UpdateParameters();
        }

        /// <summary>
        /// Samples other armor in world space, skipping arm-weighted geometry. For each upright leg
        /// capsule, it collects distances from the segment to points at the sides and back, split
        /// by end half. The need becomes the percentile plus clearance, capped at body radius plus
        /// max growth. Other capsules are reset to body fit. It does nothing when the cache for
        /// visual is missing or stale.
        /// </summary>
        internal static void FitToArmor(GameObject visual, List<Renderer> armor)
        {
            if (!colliders.TryGetValue(visual, out var list) || !list.TrueForAll(c => c)) return;
            var points = new List<Vector3>();
            var pointBones = new List<Transform>();
            var baked = new Mesh();
            try
            {
                foreach (var r in armor)
                {
                    if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r is SkinnedMeshRenderer smr && smr.sharedMesh)
                    {
                        // Baked without scale, so toWorld uses position and rotation with unit
                        // scale.
                        smr.BakeMesh(baked, false);
                        var verts = baked.vertices;
                        var weights = smr.sharedMesh.boneWeights;
                        var bones = smr.bones;
                        var toWorld = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                        for (int i = 0; i < verts.Length; i++)
                        {
                            // A vertex's bone is its first bone index only. A vertex with no
                            // resolvable bone is kept.
                            var bone = i < weights.Length && weights[i].boneIndex0 < bones.Length
                                ? bones[weights[i].boneIndex0] : null;
                            if (!bone || !ArmBone(bone.name))
                            {
                                points.Add(toWorld.MultiplyPoint3x4(verts[i]));
                                pointBones.Add(bone);
                            }
                        }
                        // Triangle centroids add points inside large faces that have few vertices.
                        var tris = baked.triangles;
                        for (int t = 0; t + 2 < tris.Length; t += 3)
                        {
                            int v0 = tris[t];
                            var bone = v0 < weights.Length && weights[v0].boneIndex0 < bones.Length
                                ? bones[weights[v0].boneIndex0] : null;
                            if (!bone || !ArmBone(bone.name))
                            {
                                points.Add(toWorld.MultiplyPoint3x4((verts[v0] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f));
                                pointBones.Add(bone);
                            }
                        }
                    }
                    else if (r.TryGetComponent(out MeshFilter filter) && filter.sharedMesh)
                    {
                        // Plain meshes use the full transform and count every vertex, with the
                        // renderer's parent as their bone.
                        var toWorld = r.transform.localToWorldMatrix;
                        foreach (var v in filter.sharedMesh.vertices)
                        {
                            points.Add(toWorld.MultiplyPoint3x4(v));
                            pointBones.Add(r.transform.parent);
                        }
                    }
                }
            }
            finally
            {
                // The temporary mesh is destroyed even if sampling throws.
                UnityEngine.Object.Destroy(baked);
            }
            var character = visual.GetComponentInParent<Character>();
            // Forward and up come from the character when one exists, otherwise from the visual.
            var frame = character ? character.transform : visual.transform;
            var forward = frame.forward;
            var up = frame.up;
            var nearB = new List<float>();
            var nearA = new List<float>();
            var log = FitLog ? new StringBuilder() : null;
            foreach (var col in list)
            {
                if (!(col is MagicaCapsuleCollider cap) || !col.TryGetComponent(out FitCollider fit)) continue;
                var bone = cap.transform.parent;
                var toBone = bone.worldToLocalMatrix;
                float extra = ButtExtra(fit);
                var lift = fit.kind == 1 ? new Vector3(0f, 4.8e-05f * extra, 0f) : Vector3.zero;
                var a = fit.a + lift;
                var b = fit.b + lift;
                var axis = a - b;
                float axisSq = axis.sqrMagnitude;
                if (axisSq < 1e-10f) continue;
                // Capsules more than 60 degrees from up count as across, since their dot product
                // is below 0.5.
                bool across = Mathf.Abs(Vector3.Dot(bone.TransformDirection(axis).normalized, up)) < 0.5f;
                bool leg = fit.kind != 0 || bone.name.StartsWith("calf");
                // These capsules drop any armor need and go back to body radius.
                if (across || !leg)
                {
                    fit.needA = 0f;
                    fit.needB = 0f;
                    Place(cap, fit);
                    log?.Append(" " + bone.name + ": skin fit (above her hips);");
                    continue;
                }
                // World gaps are turned into bone-local units by the bone's x scale. At scale 0.5,
                // clearance 0.02 becomes 0.04. The floor avoids division by zero.
                float scale = Mathf.Max(bone.lossyScale.x, 0.0001f);
                // Fewer than 8 samples gives 0, so Place uses the body radius. For example,
                // percentile 0.12, clearance 0.02, scale 1, body 0.1 and max growth 0.06 give
                // min(0.14, 0.16) = 0.14.
                float Need(List<float> dist, float body)
                {
                    if (dist.Count >= 8)
                        return Mathf.Min(Percentile(dist, ArmorPercentile) + ArmorClearance / scale,
                            body + ArmorMaxGrowth / scale);
                    return 0f;
                }
                nearB.Clear();
                nearA.Clear();
                for (int i = 0; i < points.Count; i++)
                {
                    // Points weighted to the opposite side are ignored. Points with no bone are
                    // kept.
                    if (!SameSide(bone, pointBones[i])) continue;
                    var p = toBone.MultiplyPoint3x4(points[i]);
                    // along is 0 at b and 1 at a. Points slightly past the ends are kept, and
                    // their distance is measured to the nearest end.
                    float along = Vector3.Dot(p - b, axis) / axisSq;
                    if (along < -0.1f || along > 1.1f) continue;
                    var off = p - (b + Mathf.Clamp01(along) * axis);
                    float dist = off.magnitude;
                    // Drops points on the axis and points mostly in front (dot with forward over
                    // 0.3). Each kept point then goes to nearA when along is at least 0.5,
                    // otherwise to nearB.
                    if (dist < 1e-06f || Vector3.Dot(bone.TransformDirection(off / dist), forward) > 0.3f) continue;
                    (along >= 0.5f ? nearA : nearB).Add(dist);
                }
                float grow = fit.kind == 1 ? 0.000135f * extra : fit.kind == 2 ? 7.7e-05f * extra : 0f;
                fit.needA = Need(nearA, BodyA(fit) + grow);
                fit.needB = Need(nearB, BodyB(fit) + grow);
                Place(cap, fit);
                log?.Append(string.Format(" {0}: {1}/{2} points, need {3:F3}/{4:F3} (body {5:F3}/{6:F3});",
                    bone.name, nearA.Count, nearB.Count, fit.needA, fit.needB,
                    BodyA(fit) + grow, BodyB(fit) + grow));
            }
            if (log != null)
                BodyReplacerMod.Log.LogDebug(string.Format("cape colliders over armor: {0} armor renderer(s), {1} points;",
                    armor.Count, points.Count) + log);
        }

        /// <summary>
        /// False only when one name ends with "_l" and the other with "_r". A null other counts as
        /// same side.
        /// </summary>
        private static bool SameSide(Transform bone, Transform other)
        {
            if (!other) return true;
            string a = bone.name;
            string b = other.name;
            return (!a.EndsWith("_l") || !b.EndsWith("_r")) && (!a.EndsWith("_r") || !b.EndsWith("_l"));
        }

        /// <summary>
        /// "arm" matches anywhere in the name. The other tests are prefixes.
        /// </summary>
        private static bool ArmBone(string n)
        {
            return n.Contains("arm") || n.StartsWith("hand") || n.StartsWith("thumb") || n.StartsWith("index")
                || n.StartsWith("middle") || n.StartsWith("ring") || n.StartsWith("pinky");
        }

        /// <summary>
        /// Sorts the caller's list in place and takes index floor(p*(n-1)). With n=50 and p=0.98
        /// that is 48.02, so index 48. An empty list would fail, but Need only calls this with 8 or
        /// more.
        /// </summary>
        private static float Percentile(List<float> values, float p)
        {
            values.Sort();
            return values[Mathf.Clamp((int)(p * (values.Count - 1)), 0, values.Count - 1)];
        }

        /// <summary>
        /// Must be followed by AfterSetupCloth for the same item to build the cloth. Every skinned
        /// source is remembered first, even when the item is then left untouched because there is
        /// no active visual, no body, or Fits fails.
        /// </summary>
        internal static void BeforeSetupCloth(VisEquipment equipment, GameObject item)
        {
            foreach (var c in item.GetComponentsInChildren<MagicaCloth>(true))
            {
                if (c is RuntimeArmorCloth) continue;
                foreach (var src in c.SerializeData.sourceRenderers)
                    if (src is SkinnedMeshRenderer s2) ArmorAutoFit.RememberClothSource(s2);
            }
            if (!equipment.TryGetComponent(out ZalrotroVisual visual) || !visual.Active
                || !visual.Visual) return;
            SkinnedMeshRenderer body = ArmorAssets.BodyOf(visual);
            string target = ArmorAssets.TargetOf(visual);
            if (!body || !Fits(item, target, AttachingName())) return;
            var pending = new List<Pending>();
            foreach (var cloth in item.GetComponentsInChildren<MagicaCloth>(true))
            {
                var settings = new ClothSerializeData();
                // Copies the original parameters before that cloth is destroyed. Pending keeps
                // this copy.
                settings.Import(cloth, false);
                // The cast is safe after Fits, which rejected non-skinned sources.
                foreach (SkinnedMeshRenderer s in cloth.SerializeData.sourceRenderers)
                {
                    string key = Key(s);
                    var refit = ArmorAssets.Get(target, key);
                    Mesh owned = null;
                    // A stored refit is preferred. Otherwise the auto-made mesh gets held marks
                    // and is owned here.
                    if (!refit) refit = owned = WithHeld(
                        ArmorAutoFit.Made(target, s), Held(cloth, s));
                    float breast = Weight(body, "breast_bigger");
                    float butt = Weight(body, "butt_bigger");
                    float muscle = Weight(body, "muscle");
                    var morphed = WithMorphs(refit, breast, butt, muscle);
                    // The morphed copy keeps the owned mesh's uv2, so the owned one is no longer
                    // needed.
                    if (morphed && owned)
                    {
                        UnityEngine.Object.Destroy(owned);
                        owned = null;
                    }
                    s.sharedMesh = morphed ? morphed : refit;
                    // An owned mesh survives only when no morph was made, and BakedClothMesh then
                    // holds it.
                    if (owned)
                    {
                        s.gameObject.AddComponent<BakedClothMesh>().Mesh = owned;
                    }
                    s.rootBone = body.rootBone;
                    s.updateWhenOffscreen = true;
                    var pose = ArmorAssets.Value(target, "drape|" + key);
                    // Drape bones are used when a pose exists and ArmorDrape.Bones returns
                    // non-null. Otherwise the body's bones are used.
                    s.bones = pose != null ? ArmorDrape.Bones(s, body, s.sharedMesh, pose)
                        ?? body.bones : body.bones;
                    if (!s.GetComponent<ArmorClothPiece>()) s.gameObject.AddComponent<ArmorClothPiece>();
                    if (morphed)
                    {
                        var bm = s.gameObject.AddComponent<BakedClothMesh>();
                        bm.Mesh = morphed;
                        bm.Breast = refit.GetBlendShapeIndex("breast_bigger") >= 0 ? breast : -1f;
                        bm.Butt = refit.GetBlendShapeIndex("butt_bigger") >= 0 ? butt : -1f;
                        bm.Muscle = refit.GetBlendShapeIndex("muscle") >= 0 ? muscle : -1f;
                    }
                    // Breast is kept only when a breast morph was baked in. Butt and muscle are
                    // always passed on for collider fitting.
                    pending.Add(new Pending { renderer = s, settings = settings, target = target,
                        breast = morphed && refit.GetBlendShapeIndex("breast_bigger") >= 0 ? breast : -1f,
                        butt = butt, muscle = muscle, draped = pose != null });
                }
                // Destroyed at once, not at the end of the frame, so later lookups in this frame
                // no longer find it.
                UnityEngine.Object.DestroyImmediate(cloth);
            }
            ArmorCloth.pending[item] = pending;
        }

        /// <summary>
        /// Consumes the item's queued entries. A failure on one renderer is logged and the others
        /// still proceed.
        /// </summary>
        internal static void AfterSetupCloth(VisEquipment equipment, GameObject item)
        {
            if (!pending.TryGetValue(item, out var list)) return;
            pending.Remove(item);
            if (!equipment.TryGetComponent(out ZalrotroVisual visual) || !visual.Visual) return;
            foreach (var p in list)
            {
                try
                {
                    var uv2 = p.renderer.sharedMesh.uv2;
                    // Without uv2 there are no pin marks. The renderer keeps its refit mesh but
                    // gets no cloth.
                    if (uv2.Length == 0)
                    {
                        BodyReplacerMod.Log.LogWarning(
                            "Cape refit has no pinned vertices (no uv2), kept without cloth: "
                            + p.renderer.name);
                        continue;
                    }
                    bool hasFree = false;
                    for (int i = 0; i < uv2.Length && !hasFree; i++)
                        if (uv2[i].x <= 0.5f) hasFree = true;
                    // When every vertex is pinned there is nothing to simulate, so the entry is
                    // skipped silently.
                    if (!hasFree) continue;
                    var child = new GameObject("zalrotro_cloth");
                    // Kept inactive while configured, then activated just before Initialize.
                    child.SetActive(false);
                    child.transform.SetParent(p.renderer.transform, false);
                    var cloth = child.AddComponent<RuntimeArmorCloth>();
                    // The cloth builds only on the explicit BuildAndRun below.
                    cloth.DisableAutoBuild();
                    cloth.Breast = p.breast;
                    var sd = cloth.SerializeData;
                    sd.Import(p.settings, false);
                    sd.clothType = ClothProcess.ClothType.MeshCloth;
                    sd.sourceRenderers = new List<Renderer> { p.renderer };
                    sd.paintMode = ClothSerializeData.PaintMode.Manual;
                    sd.paintMaps.Clear();
                    sd.rootBones.Clear();
                    // Draped cloth gets 0.02, a male target gets CapeRadiusMale, and any other
                    // target gets CapeRadius.
                    sd.radius = new CurveSerializeData(p.draped ? 0.02f
                        : (p.target == "male" ? CapeRadiusMale : CapeRadius));
                    var colliders = Colliders(visual.Visual, p.target);
                    FitColliders(colliders, p.butt, p.muscle);
                    int vanilla = p.target == "male" ? CapeVanillaModeMale : CapeVanillaMode;
                    if (!p.draped && vanilla != 0 && equipment.m_clothColliders.Count > 0)
                    {
                        // Copied so the cached per-visual list in colliders is not extended. Each
                        // later addition copies again for the same reason.
                        colliders = new List<ColliderComponent>(colliders);
                        foreach (var bc in equipment.m_clothColliders)
                            if (bc) { if (vanilla == 1 || (bc.transform.parent && bc.transform.parent.name.EndsWith("Leg"))) colliders.Add(bc); }
                    }
                    sd.colliderCollisionConstraint.colliderList = colliders;
                    ColliderComponent sit = null, ground = null;
                    if (p.draped)
                    {
                        sd.animationPoseRatio = SitPoseRatio;
                        sd.inertiaConstraint.worldInertia = SkirtPoseRatio;
                        sd.damping = new CurveSerializeData(0.35f);
                        sd.motionConstraint.useMaxDistance = true;
                        sd.motionConstraint.maxDistance
                            = new CurveSerializeData(SitMaxDistance);
                        sd.motionConstraint.useBackstop = SitBackstop;
                        sd.motionConstraint.backstopRadius = SitBackstopRadius;
                        sd.motionConstraint.backstopDistance
                            = new CurveSerializeData(SitBackstopDistance);
                        sd.angleRestorationConstraint.stiffness
                            = new CurveSerializeData(SitRestoration, 1f, 0.0597f, true);
                        if (SitSeat != 0)
                        {
                            var seatObj = new GameObject("zalrotro_seat");
                            seatObj.transform.SetParent(visual.Visual.transform, false);
                            // Registered with ClothOwned under the cloth child.
                            ClothOwned.Add(child, seatObj);
                            if (SitSeat == 1)
                            {
                                sit = seatObj.AddComponent<MagicaPlaneCollider>();
                            }
                            else
                            {
                                var seat = seatObj.AddComponent<MagicaCapsuleCollider>();
                                seat.direction = MagicaCapsuleCollider.Direction.Y;
                                seat.SetSize(SitSeatRadius, SitSeatRadius,
                                    SitSeatLength);
                                sit = seat;
                            }
                            colliders = new List<ColliderComponent>(colliders) { sit };
                        }
                        sd.colliderCollisionConstraint.colliderList = colliders;
                        var sitFit = SitColliderSet(visual.Visual, p.target, p.butt);
                        if (sitFit.Count > 0)
                        {
                            colliders = new List<ColliderComponent>(colliders);
                            colliders.AddRange(sitFit);
                            sd.colliderCollisionConstraint.colliderList = colliders;
                        }
                        sd.colliderCollisionConstraint.mode
                            = ColliderCollisionConstraint.Mode.Edge;
                        sd.colliderCollisionConstraint.friction = SitFriction;
                        if (SitGround)
                        {
                            var gnd = new GameObject("zalrotro_sit_ground");
                            gnd.transform.SetParent(visual.Visual.transform, false);
                            ClothOwned.Add(child, gnd);
                            // The ground plane sits 100 units below the visual's origin.
                            gnd.transform.position += Vector3.down * 100f;
                            var floor = gnd.AddComponent<MagicaPlaneCollider>();
                            ground = floor;
                            colliders = new List<ColliderComponent>(colliders) { floor };
                            sd.colliderCollisionConstraint.colliderList = colliders;
                        }
                        if (ArmorDrape.DebugLog)
                            BodyReplacerMod.Log.LogDebug($"sit cloth: imported gravity {sd.gravity}, "
                                + $"distance stiffness {sd.distanceConstraint.stiffness.value}, "
                                + $"pose ratio {sd.animationPoseRatio}");
                        if (SitGravity >= 0f) sd.gravity = SitGravity;
                        if (SitStretch >= 0f)
                            sd.distanceConstraint.stiffness
                                = new CurveSerializeData(SitStretch);
                    }
                    // Applies to all entries, draped or not.
                    sd.inertiaConstraint.teleportMode = InertiaConstraint.TeleportMode.Reset;
                    sd.inertiaConstraint.teleportDistance = 2f;
                    // Attributes follow uv2: x > 0.5 is Fixed, and everything else is Move,
                    // including vertices past the end of uv2.
                    uv2 = p.renderer.sharedMesh.uv2;
                    var attrs = new MagicaCloth2.VertexAttribute[p.renderer.sharedMesh.vertexCount];
                    for (int i = 0; i < attrs.Length; i++)
                        attrs[i] = (i < uv2.Length && uv2[i].x > 0.5f)
                            ? MagicaCloth2.VertexAttribute.Fixed
                            : MagicaCloth2.VertexAttribute.Move;
                    var serialize2 = cloth.GetSerializeData2();
                    serialize2.vertexAttributeList.Clear();
                    serialize2.vertexAttributeList.Add(attrs);
                    child.SetActive(true);
                    cloth.Initialize();
                    // A failed build is logged and the inactive-free cloth is left as is.
                    if (!cloth.BuildAndRun())
                        BodyReplacerMod.Log.LogWarning(
                            "Cape cloth build failed on the Zalrotro body: " + p.renderer.name);
                    else if (p.draped && p.renderer.TryGetComponent<ArmorDrape>(out var drape))
                        drape.AttachSitCloth(cloth, sit, ground);
                    else if (!p.draped)
                    {
                        var pl = equipment.GetComponent<Player>();
                        if (pl)
                        {
                            cloth.Player = pl;
                            cloth.ResetWhenPlain = !RuntimeArmorCloth.Plain(pl);
                        }
                        // Only non-male targets get crouch radius handling and pose sync. One
                        // CapePoseSync per player is reused and pointed at the latest cloth.
                        if (p.target != "male")
                        {
                            cloth.Radius = CapeRadius;
                            cloth.CrouchRadius = CapeCrouchRadius;
                            if (pl)
                            {
                                var pose = pl.GetComponent<CapePoseSync>()
                                    ?? pl.gameObject.AddComponent<CapePoseSync>();
                                pose.Player = pl;
                                pose.Cloth = cloth;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged, and the loop moves on to the next renderer.
                    BodyReplacerMod.Log.LogWarning(
                        "Cape cloth unavailable on the Zalrotro body ("
                        + p.renderer.name + "): " + e.Message);
                }
            }
        }
    }
}

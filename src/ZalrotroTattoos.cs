using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace BodyReplacer
{
    /// <summary>
    /// Draws the chosen tattoos on a replaced character: one skinned overlay each for the body and the head
    /// mesh, following the source mesh's bones, blend shapes and visibility. The designs are baked on a
    /// worker thread from a mask read out of the assembly's resources, and the overlay switches to a new
    /// bake once it is ready.
    /// </summary>
    public sealed class ZalrotroTattoos : MonoBehaviour
    {
        /// <summary>
        /// This is the side length in pixels of a square bake. At RGBA32 a body bake is 2048 × 2048
        /// × 4 = 16,777,216 bytes at level 0, and a head bake is 4,194,304.
        /// </summary>
        private const int BodySize = 2048;
        private const int HeadSize = 1024;
        internal const int Queue = 2502;
        internal const int PaintQueue = 2503;
        /// <summary>Prefix of the overlays' object and material names, by which <see cref="IsTattoo"/> tells one apart.</summary>
        private const string MaterialPrefix = "zalrotro_tattoo_";

        /// <summary>Bakes per target, mesh kind and choice.</summary>
        private static readonly Dictionary<string, Baked> Images = new Dictionary<string, Baked>(StringComparer.Ordinal);
        /// <summary>Masks read back, by resource name. Null once a read failed.</summary>
        private static readonly Dictionary<string, TattooGeometry> Geometries = new Dictionary<string, TattooGeometry>(StringComparer.Ordinal);
        /// <summary>Guards the masks against the background workers the bakes run on.</summary>
        private static readonly object GeometryLock = new object();
        /// <summary>Bakes already logged about, so a failed one is said once.</summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int CoverMaskId = Shader.PropertyToID("_CoverMask");
        private static readonly int GlossId = Shader.PropertyToID("_ArmorGlossiness");

        /// <summary>
        /// One per tattooable mesh, with its current and incoming bake so a changed choice keeps showing the
        /// old one until the new one is ready.
        /// </summary>
        private sealed class Overlay
        {
            /// <summary>The body mesh this one follows (its bones, shape weights and visibility).</summary>
            public SkinnedMeshRenderer Source;
            public SkinnedMeshRenderer Renderer;
            public Material Material;
            public Baked Shown, Coming;
        }

        /// <summary>One bake: the pixels come from a worker thread, the texture is made on the main thread.</summary>
        private sealed class Baked
        {
            public int Size;
            /// <summary>
            /// This is written on a worker and read here on the main thread. It is set to null once
            /// uploaded so the buffer can be collected.
            /// </summary>
            public volatile byte[] Pixels;
            public volatile bool Failed;
            public Texture2D Texture;
            /// <summary>
            /// This counts the overlays holding the bake as Shown or Coming. The hold carries over
            /// unchanged when Coming becomes Shown.
            /// </summary>
            public int Users;
            public string Key = "";
        }

        private readonly Overlay body = new Overlay(), head = new Overlay();
        private TattooChoice choice = new TattooChoice();

        private GameObject seenVisual;
        private string seenChoice;
        private float nextRead;
        private bool wantKnown;
        private TattooChoice wantChoice;
        private string wantTarget;
        private Baked wantBody;
        private Baked wantHead;

        /// <summary>
        /// Reads the character's tattoo choice (at most every quarter second) and shows the matching pair of
        /// overlays on its visual, or hides them when the visual is not active.
        /// </summary>
        internal void Sync(VisEquipment ve, ZalrotroVisual visual)
        {
            // Overlays are only hidden here and are kept for when the visual is active again.
            if (!visual.Active || !visual.Visual || !ArmorAssets.Ready || !ArmorAssets.PaintShader)
            { Hide(body); Hide(head); return; }

            // A new visual drops every overlay and bake tied to the old one's meshes.
            if (seenVisual != visual.Visual)
            {
                Clear();
                seenVisual = visual.Visual;
                seenChoice = null;
                body.Source = ArmorAssets.BodyOf(visual);
                // With no head renderer named, the source is null and the head overlay stays
                // hidden.
                head.Source = Find(visual.Visual, visual.Profile?.HeadRenderer);
                // Zero makes the choice be read on this same frame.
                nextRead = 0;
            }

            if (Time.time >= nextRead)
            {
                nextRead = Time.time + 0.25f;
                string tattoos = Appearance.Extra(ve, TattooChoice.Key);
                // The choice is parsed only when the string changed, so an unchanged choice keeps
                // the same object. The reference check below relies on that.
                if (tattoos != seenChoice) { seenChoice = tattoos; choice = TattooChoice.Parse(tattoos); }
            }

            // The overlay has to match the mesh it follows.
            string target = ArmorAssets.TargetOf(visual);
            // A changed choice, a changed target or the first frame after Clear looks the bakes up
            // again. Otherwise the held ones are reused every frame.
            if (!wantKnown || !ReferenceEquals(choice, wantChoice) || target != wantTarget)
            {
                wantKnown = true;
                wantChoice = choice;
                wantTarget = target;
                // Want hands back the bake already in Images. Characters with the same target and
                // choice share one bake and one texture.
                wantBody = Want(target, "body", For(choice, face: false));
                wantHead = Want(target, "head", For(choice, face: true));
            }
            Show(body, wantBody);
            Show(head, wantHead);
        }

        /// <summary>One SkinnedMeshRenderer by name among a visual's children.</summary>
        private static SkinnedMeshRenderer Find(GameObject root, string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            foreach (SkinnedMeshRenderer skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            { if (skin.name == name) { return skin; } }
            return null;
        }

        /// <summary>
        /// A choice without the sites the mesh cannot carry: the head keeps only the first site, the body
        /// every site but that one.
        /// </summary>
        private static TattooChoice For(TattooChoice c, bool face)
        {
            var r = c.Copy();
            for (int i = 0; i < TattooDesigns.AreaCount; i++)
            { if ((i == 0) != face) { r.Designs[i] = 0; } }
            return r;
        }

        /// <summary>
        /// Shows `want` on one overlay: it becomes the incoming bake and replaces the shown one once its
        /// texture is ready or its bake failed.
        /// </summary>
        private void Show(Overlay o, Baked want)
        {
            if (want == null) { Release(o.Coming); o.Coming = null; Release(o.Shown); o.Shown = null; }
            else if (ReferenceEquals(want, o.Shown)) { Release(o.Coming); o.Coming = null; }
            else if (!ReferenceEquals(want, o.Coming))
            {
                Release(o.Coming);
                o.Coming = want; want.Users++;
            }
            // A failed bake is promoted too, so the overlay hides rather than keep showing the
            // older design.
            if (o.Coming != null && (Upload(o.Coming) || o.Coming.Failed))
            { Release(o.Shown); o.Shown = o.Coming; o.Coming = null; }

            Texture2D image = o.Shown != null ? Upload(o.Shown) : null;
            SkinnedMeshRenderer source = o.Source;
            if (!image || !source) { Hide(o); return; }

            if (!o.Renderer)
            {
                var go = new GameObject(MaterialPrefix + source.name);
                go.layer = source.gameObject.layer;
                // It is placed beside the source and shares its bones, so the same rig drives it.
                go.transform.SetParent(source.transform.parent, false);
                o.Renderer = go.AddComponent<SkinnedMeshRenderer>();
                o.Renderer.bones = source.bones;
                o.Renderer.rootBone = source.rootBone;
                // The overlay casts no shadow of its own.
                o.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                o.Renderer.receiveShadows = source.receiveShadows;
                o.Renderer.updateWhenOffscreen = true;
                o.Renderer.lightProbeUsage = source.lightProbeUsage;
                o.Renderer.reflectionProbeUsage = source.reflectionProbeUsage;
                // The name starts with MaterialPrefix so IsTattoo recognises it.
                o.Material = new Material(ArmorAssets.PaintShader) { name = MaterialPrefix + source.name, renderQueue = Queue };
                o.Material.SetTexture(CoverMaskId, Texture2D.whiteTexture);
                if (o.Material.HasProperty(GlossId)) { o.Material.SetFloat(GlossId, 0.35f); }
                o.Renderer.sharedMaterial = o.Material;
            }

            SkinnedMeshRenderer sr = o.Renderer;
            // The texture is set only on change, so the debug line is written once per new image.
            if (o.Material.GetTexture(MainTexId) != image)
            {
                o.Material.SetTexture(MainTexId, image);
                BodyReplacerMod.Log.LogDebug("Tattoos shown on " + source.name + ": " + image.name + ", queue " + o.Material.renderQueue + ".");
            }
            if (sr.sharedMesh != source.sharedMesh) { sr.sharedMesh = source.sharedMesh; }
            // The bones are reassigned only when the root bone differs from the source's.
            if (sr.rootBone != source.rootBone) { sr.bones = source.bones; sr.rootBone = source.rootBone; }
            Mesh mesh = source.sharedMesh;
            int blendShapes = mesh ? mesh.blendShapeCount : 0;
            for (int i = 0; i < blendShapes; i++)
            {
                float weight = source.GetBlendShapeWeight(i);
                // Weights are copied each frame so the overlay deforms with the source; only
                // changed ones are set.
                if (sr.GetBlendShapeWeight(i) != weight) { sr.SetBlendShapeWeight(i, weight); }
            }
            bool shown = source.enabled && source.gameObject.activeSelf;
            if (sr.enabled != shown) { sr.enabled = shown; }
            sr.forceRenderingOff = source.forceRenderingOff;
        }

        private static void Hide(Overlay o)
        {
            if (o.Renderer && o.Renderer.enabled) { o.Renderer.enabled = false; }
        }

        /// <summary>
        /// Finds the bake for one target, mesh kind and choice, starting it on a worker thread when there is
        /// none. Null for a choice of nothing.
        /// </summary>
        private static Baked Want(string target, string kind, TattooChoice c)
        {
            // An empty choice asks for no bake, and Show then releases both and hides.
            if (c.IsNone) { return null; }
            string key = target + "|" + kind + "|" + c.Encode();
            // It is returned without counting a user; Show counts one only when an overlay takes
            // the bake.
            if (Images.TryGetValue(key, out Baked have)) { return have; }

            var baked = new Baked { Key = key, Size = kind == "head" ? HeadSize : BodySize };
            // The bake is stored before the work is queued. A second request in the meantime gets
            // this bake rather than starting another.
            Images[key] = baked;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    TattooGeometry geometry = Geometry(target, kind);
                    if (geometry == null) { baked.Failed = true; return; }
                    baked.Pixels = TattooBake.Bake(geometry, c, baked.Size);
                }
                catch (Exception e)
                {
                    baked.Failed = true;
                    Debug.LogWarning("[BodyReplacer] Tattoos for " + target + " " + kind + " not drawn: " + e);
                }
            });
            return baked;
        }

        /// <summary>Whether a material is one of this mod's tattoo overlays.</summary>
        internal static bool IsTattoo(Material m) =>
            m.name.StartsWith(MaterialPrefix, StringComparison.Ordinal);

        /// <summary>One mesh's mask, read once from the assembly's resources.</summary>
        private static TattooGeometry Geometry(string target, string kind)
        {
            string name = "tattoo_" + target + "_" + kind;
            // Body and head workers can ask at once; the lock makes each resource read only once.
            lock (GeometryLock)
            {
                if (Geometries.TryGetValue(name, out TattooGeometry known)) { return known; }

                TattooGeometry mask = null;
                using (var stream = typeof(ZalrotroTattoos).Assembly.GetManifestResourceStream(
                    "BodyReplacer.Resources." + name))
                { if (stream != null) { mask = TattooGeometry.Read(stream, kind == "head"); } }
                // A missing resource is stored as null, so every later bake for that mesh fails
                // without reading again.
                Geometries[name] = mask;
                return mask;
            }
        }

        /// <summary>Uploads a bake's pixels on the main thread, once, and keeps the texture for its other users.</summary>
        private static Texture2D Upload(Baked b)
        {
            if (b.Texture) { return b.Texture; }
            byte[] pixels = b.Pixels;
            if (pixels == null)
            {
                // Add returns false for a key already logged, so each failed bake warns once.
                if (b.Failed && Warned.Add(b.Key))
                { BodyReplacerMod.Log.LogWarning("Tattoos not shown for " + b.Key + " (see the log above)."); }
                return null;
            }
            b.Pixels = null;
            var tex = new Texture2D(b.Size, b.Size, TextureFormat.RGBA32, true)
            {
                name = "zalrotro_tattoo " + b.Key,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            tex.SetPixelData(pixels, 0);
            // Mip levels are built from level 0 first, and the texture stays readable because
            // Compress needs the CPU copy.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            // Compressed from the uncompressed copy just made, after which the raw pixels are released.
            tex.Compress(highQuality: true);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            b.Texture = tex;
            return tex;
        }

        private static void Release(Baked b)
        {
            // Only the last holder removes the bake from Images and destroys its texture.
            if (b == null || --b.Users > 0) { return; }
            // A later Want for this key starts a fresh bake. A worker still running fills only
            // this dropped object.
            Images.Remove(b.Key);
            if (b.Texture) { Destroy(b.Texture); }
            b.Texture = null;
            b.Pixels = null;
        }

        /// <summary>
        /// Drops what this instance is showing: the overlays' objects and materials are destroyed rather
        /// than hidden, so they are made again for the next visual.
        /// </summary>
        private void Clear()
        {
            // Bakes are released before the objects go, so the shared counts stay right.
            foreach (Overlay o in new[] { body, head })
            {
                Release(o.Shown); o.Shown = null;
                Release(o.Coming); o.Coming = null;
                if (o.Renderer) { Destroy(o.Renderer.gameObject); }
                if (o.Material) { Destroy(o.Material); }
                o.Renderer = null; o.Material = null; o.Source = null;
            }
            seenVisual = null;
            wantKnown = false; wantBody = null; wantHead = null;
        }

        /// <summary>
        /// Going away gives up this instance's holds on shared bakes.
        /// </summary>
        private void OnDestroy() => Clear();

        /// <summary>Tears down every instance and frees the baked textures.</summary>
        internal static void UnloadAll()
        {
            foreach (ZalrotroTattoos t in UnityEngine.Object.FindObjectsByType<ZalrotroTattoos>(FindObjectsSortMode.None))
            { UnityEngine.Object.Destroy(t); }
            // Textures are destroyed whatever their user count, and clearing Images leaves no bake
            // to reuse.
            foreach (Baked baked in Images.Values)
            { if (baked.Texture) { UnityEngine.Object.Destroy(baked.Texture); } }
            Images.Clear();
        }
    }
}

using System.Linq;
using UnityEngine;

namespace BodyReplacer
{
    // Turns the spine toward the camera while a bow is drawn, keeping the spine's own pitch.
    internal static class BowAimBend
    {
        // Smooth in over the draw and release over the shot, so the lean follows the movement rather than a trigger.
        private const float BlendSpeed = 8f;

        private static bool? archeryMod; // null until scanned; the archery mods aim their own way
        internal static bool ArcheryModLoaded
        {
            get
            {
                if (archeryMod == null)
                {
                    // Set before the scan so the scan runs once; a plugin loaded after the first
                    // read is never seen.
                    archeryMod = false;
                    foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    {
                        // Key and display name are joined and lowercased, so a match in either
                        // field counts regardless of case.
                        string key = (info.Key + " " + info.Value.Metadata.Name).ToLowerInvariant();
                        if (key.Contains("bowplugin") || key.Contains("betterarchery")) { archeryMod = true; break; }
                    }
                }
                return archeryMod.Value;
            }
        }

        private static Transform spine;
        private static Player boundTo;
        private static float blend;

        // Applied once per frame, even when two callers drive the same player.
        private static int appliedFrame = -1;

        internal static void Apply(Player p)
        {
            if (!MainConfig.bowAimBend.Value || ArcheryModLoaded) return;

            if (boundTo != p)
            {
                boundTo = p;
                var visual = p.transform.Find("Visual");
                spine = visual ? Utils.FindChild(visual, "Spine", Utils.IterativeSearchType.DepthFirst) : null;
                // A new player starts unbent and is not skipped by a frame stamp left from the
                // previous one.
                blend = 0f;
                appliedFrame = -1;
            }
            if (!spine || !p.m_eye) return;
            if (appliedFrame == Time.frameCount) return;
            appliedFrame = Time.frameCount;

            // At 8 per second the blend crosses 0 to 1 in 0.125 s, about 8 frames at 60 fps.
            blend = Mathf.MoveTowards(blend, p.IsDrawingBow() ? 1f : 0f, Time.deltaTime * BlendSpeed);
            // At zero the animated pose is left as it is.
            if (blend <= 0f) return;

            var eye = p.m_eye.rotation.eulerAngles;
            var target = Quaternion.Euler(spine.rotation.eulerAngles.x, eye.y + 90f, eye.x);
            spine.rotation = Quaternion.Slerp(spine.rotation, target, blend);
        }
    }
}

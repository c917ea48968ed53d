/*
 * Builds a left-hand bow grip for one visual. The constructor finds the hand and finger bones and
 * stores their starting rotations. It also works out a target rotation for each finger and a wrist
 * offset. Apply turns the wrist by that offset on top of its current rotation and overwrites every
 * finger, and Reset puts only the fingers back. GetGrip separately gives the grip point and
 * rotation for a bow prefab, expressed in the left hand's frame.
 */
using System.Linq;
using Jotunn.Extensions;
using UnityEngine;

namespace BodyReplacer
{
    // The left hand pose that holds a drawn bow: a wrist rotation and fixed finger rotations,
    // restored to the original pose by Reset.
    internal sealed class BowGripPose
    {
        /// <summary>
        /// Fallback grip for any bow name not matched in GetGrip; it equals the "Bow" and
        /// "BowSpineSnap" entries.
        /// </summary>
        internal static readonly Vector3 Position = new Vector3(-0.017767979f, 0.030426627f, 0.0076083895f);
        internal static readonly Quaternion Rotation = new Quaternion(-0.05375936f, -0.94715303f, 0.16033909f, 0.27258497f);

        /// <summary>
        /// For example "BowHuntsman" starts from (-0.0117, 0.0257, 0.0019) before mapping, and an
        /// unknown name starts from Position.
        /// </summary>
        internal static void GetGrip(string prefab, out Vector3 position, out Quaternion rotation)
        {
            position = prefab switch
            {
                "Bow" => new Vector3(-0.017767979f, 0.030426627f, 0.0076083895f),
                "BowFineWood" => new Vector3(-0.0123f, 0.0229f, 0.0038f),
                "BowHuntsman" => new Vector3(-0.0117f, 0.0257f, 0.0019f),
                "BowDraugrFang" => new Vector3(-0.0183f, 0.0195f, -0.002f),
                "BowSpineSnap" => new Vector3(-0.017767979f, 0.030426627f, 0.0076083895f),
                "BowAshlands" => new Vector3(-0.0002f, 0.016f, -0.006f),
                _ => Position,
            };
            // The grip is given in the left hand's frame.
            position = GripData.Left.PointMap.MultiplyVector(position);
            // The rotation does not depend on the prefab: every bow gets the same Left.Frame times
            // Vanilla.
            rotation = GripData.Left.Frame * Vanilla;
        }

        private readonly Transform hand;
        private readonly Transform[] fingers;
        /// <summary>
        /// Captured once in the constructor, so Reset returns the fingers to those rotations, not
        /// to the ones they held before the latest Apply.
        /// </summary>
        private readonly Quaternion[] original;
        private readonly Quaternion[] pose;
        /// <summary>
        /// Apply multiplies this in, so calling Apply twice without the animation rewriting the
        /// hand turns the wrist twice.
        /// </summary>
        private readonly Quaternion wrist;

        private static readonly Quaternion Vanilla = new Quaternion(-0.0965219f, -0.9064774f, 0.1842454f,
            0.3674722f);

        // Rotation from the wrist bone to the grip frame.
        private static readonly Quaternion WristDelta = new Quaternion(0.089787856f, -0.06878676f,
            0.24031451f, 0.96408284f);

        internal BowGripPose(GameObject visual)
        {
            // Inactive children are included, and Single throws when any named bone is missing or
            // duplicated, so construction fails on such a rig.
            var all = visual.GetComponentsInChildren<Transform>(true);
            hand = all.Single(t => t.name == "hand_l");
            fingers = Names.Select(n => all.Single(t => t.name == n)).ToArray();
            original = fingers.Select(t => t.localRotation).ToArray();
            // Finger poses are taken from the left hand's own bow pose where it has one, otherwise
            // mapped from the female rig's rest pose onto this one.
            var zalrotro = GripData.Left;
            var hers = GripData.Hers(left: true);
            var frame = zalrotro.Frame;
            // Conjugating WristDelta by the frame re-expresses that rotation in the frame's axes,
            // and Offset is applied before it.
            wrist = zalrotro.Offset * (frame * WristDelta * Quaternion.Inverse(frame));
            pose = new Quaternion[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                // IndexOf gives -1 when a rig lacks the bone, which selects a later branch below.
                int e = System.Array.IndexOf(zalrotro.Names, Names[i]);
                int h = System.Array.IndexOf(hers.Names, Names[i]);
                // If both rigs have the bone, Pose[i] is taken relative to her rest and reapplied
                // to this rig's rest. When hers.Rest[h] equals Pose[i], the result is just
                // zalrotro.Rest[e]. A BowPose with the bone missing also falls through to Pose[i].
                pose[i] = zalrotro.BowPose != null && e >= 0 ? zalrotro.BowPose[e]
                    : e >= 0 && h >= 0 ? zalrotro.Rest[e] * (Quaternion.Inverse(hers.Rest[h]) * Pose[i])
                    : Pose[i];
            }
        }

        internal void Reset()
        {
            // Only the fingers are restored here; the wrist turn from Apply is left in place.
            for (int i = 0; i < fingers.Length; i++) fingers[i].localRotation = original[i];
        }

        internal void Apply()
        {
            hand.localRotation *= wrist;
            for (int i = 0; i < fingers.Length; i++) fingers[i].localRotation = pose[i];
        }

        /// <summary>
        /// This order sets the index shared by fingers, original, pose and Pose, so Pose must keep
        /// the same 19 entries in the same order.
        /// </summary>
        private static readonly string[] Names =
        {
            "index_metacarpal_l", "index_01_l", "index_02_l", "index_03_l",
            "middle_metacarpal_l", "middle_01_l", "middle_02_l", "middle_03_l",
            "pinky_metacarpal_l", "pinky_01_l", "pinky_02_l", "pinky_03_l",
            "ring_metacarpal_l", "ring_01_l", "ring_02_l", "ring_03_l",
            "thumb_01_l", "thumb_02_l", "thumb_03_l",
        };

        /// <summary>
        /// Finger rotations on the female rig, paired by index with Names. They are used relative
        /// to hers.Rest, or directly when either rig lacks the bone.
        /// </summary>
        private static readonly Quaternion[] Pose =
        {
            new Quaternion(-0.21172023f, 0.20718554f, 0.04507896f, 0.9540527f),
            new Quaternion(0.11872073f, -0.074651845f, -0.6517681f, 0.7453394f),
            new Quaternion(-0.18267904f, -0.0040117735f, -0.46244258f, 0.86761695f),
            new Quaternion(-0.117482156f, 0.058238752f, -0.37931108f, 0.9159308f),
            new Quaternion(-0.15072623f, 0.21400608f, 0.06726213f, 0.96278703f),
            new Quaternion(0.019446017f, -0.007782451f, -0.6517901f, 0.7581102f),
            new Quaternion(-0.059390586f, -0.14346631f, -0.4770092f, 0.8650737f),
            new Quaternion(-0.093039006f, 0.02320618f, -0.31241336f, 0.9450942f),
            new Quaternion(-0.15257983f, 0.2199082f, -0.07456446f, 0.9606248f),
            new Quaternion(-0.053596288f, -0.122424126f, -0.53923f, 0.8314871f),
            new Quaternion(-0.15057838f, -0.039249577f, -0.31146887f, 0.9374289f),
            new Quaternion(0.0387885f, -0.03023322f, -0.38080984f, 0.9233446f),
            new Quaternion(-0.13015051f, 0.17926756f, 0.0065790676f, 0.9751312f),
            new Quaternion(-0.03779111f, -0.055088084f, -0.58224046f, 0.8102673f),
            new Quaternion(-0.10949839f, -0.045458317f, -0.49068895f, 0.86323124f),
            new Quaternion(0.0050701937f, -0.010635755f, -0.31315452f, 0.9496291f),
            new Quaternion(0.4657922f, -0.41209796f, -0.13860977f, 0.77071416f),
            new Quaternion(0.21724673f, 0.16332823f, -0.30257067f, 0.9135529f),
            new Quaternion(0.008900454f, 0.040369704f, -0.37143552f, 0.927538f),
        };
    }
}

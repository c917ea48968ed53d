using System;
using System.Linq;
using UnityEngine;

namespace BodyReplacer
{
    /// <summary>
    /// Measures how far the drawn bow sits from the line the arrow is launched along, and the angle
    /// between the bow and that line.
    /// </summary>
    internal sealed class BowAimPose
    {
        private readonly Transform hand;
        private string prefab = "";

        private Vector3 restOffset;
        private Vector3 forwardAxis;

        // The arrow is cast from the attack origin joint along the aim direction. The joint is
        // cached and looked up again when the joint name or the visual root changes.
        private Transform jointRoot;
        private Transform jointTransform;
        private string joint = "";

        // Set once a fully drawn bow has been measured; until then the errors stay infinite.
        public bool Aligned { get; private set; }
        public float LineError { get; private set; } = float.PositiveInfinity;
        public float DirectionError { get; private set; } = float.PositiveInfinity;

        // The point on the held bow, in world space. Zero until the bow has been drawn.
        public Vector3 RestPoint { get; private set; }

        internal BowAimPose(GameObject visual)
        {
            var all = visual.GetComponentsInChildren<Transform>(true);
            // Single throws unless exactly one child is named hand_l.
            hand = all.Single(t => t.name == "hand_l");
        }

        // Clears anything learned about the previous shot.
        internal void ResetState()
        {
            Aligned = false;
            DirectionError = LineError = float.PositiveInfinity;
            RestPoint = Vector3.zero;
        }

        internal void Align(Humanoid owner, ItemDrop.ItemData item, Vector3 gripPosition, Quaternion gripRotation)
        {
            // Only a nearly full draw, 99% or more, is measured; items without a drop prefab are
            // skipped.
            if (owner.GetAttackDrawPercentage() < 0.99f || !item.m_dropPrefab) return;

            // The bow's axes are worked out once for each prefab name and reused.
            if (prefab != item.m_dropPrefab.name)
            {
                var attach = item.m_dropPrefab.transform.Find("attach");
                if (!attach) return;
                var visual = attach.GetComponentsInChildren<MeshFilter>(true)
                    .FirstOrDefault(m => m.sharedMesh && m.GetComponent<MeshRenderer>());
                if (!visual) return;

                var toGrip = Quaternion.Inverse(attach.rotation) * visual.transform.rotation;
                var size = visual.sharedMesh.bounds.size;

                // Forward runs along z when the mesh is longer in z than in x, otherwise along x.
                forwardAxis = toGrip * (size.x < size.z ? Vector3.back : Vector3.left);
                // The rest point lies 0.03 units below the grip, in the bow's own frame.
                restOffset = toGrip * Vector3.down * 0.03f;
                prefab = item.m_dropPrefab.name;
            }

            var attack = item.m_shared.m_attack;
            var origin = owner.transform;
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint))
            {
                var root = owner.GetVisual();
                if (!root) return;
                // Looked up again when the joint name or the visual changes, or when the cached
                // joint has been destroyed.
                if (joint != attack.m_attackOriginJoint || jointRoot != root.transform || !jointTransform)
                {
                    joint = attack.m_attackOriginJoint;
                    jointRoot = root.transform;
                    jointTransform = Utils.FindChild(root.transform, joint, Utils.IterativeSearchType.DepthFirst);
                }
                origin = jointTransform;
            }
            if (!origin) return;

            // The projectile spawn point: the attack's height, range and side offset applied along
            // the owner's own axes.
            var projectileSpawn = origin.position
                + owner.transform.up * attack.m_attackHeight
                + owner.transform.forward * attack.m_attackRange
                + owner.transform.right * attack.m_attackOffset;

            var natural = owner.GetAimDir(projectileSpawn).normalized; // the crosshair line
            // Tilts the aim up or down by the launch angle, about the horizontal axis across it.
            if (attack.m_launchAngle != 0f)
                natural = Quaternion.AngleAxis(attack.m_launchAngle,
                        Vector3.Cross(Vector3.up, natural)) * natural;  // forward angle, about the horizontal

            var gripNow = hand.TransformPoint(gripPosition);
            var handNow = hand.rotation * gripRotation;

            // The point the bow rests at, its distance from the shot line, and the angle between
            // the bow's forward axis and the shot direction.
            RestPoint = gripNow + handNow * restOffset;
            // With a unit direction, the cross product's length is the perpendicular distance from
            // the rest point to the line; a point 0.1 above the line gives 0.1.
            LineError = Vector3.Cross(RestPoint - projectileSpawn, natural).magnitude;
            // In degrees, 0 to 180.
            DirectionError = Vector3.Angle(handNow * forwardAxis, natural);
            Aligned = true;
        }
    }
}

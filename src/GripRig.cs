/*
 * Poses both arms each frame from what the two hands hold. Apply resolves a grip per hand and
 * picks an overhand arm that holds the main grip and a driven arm that may be free to support it.
 * It retargets both arms, then does one of three things: lays the driven hand along the item's
 * support segment, brings the left hand onto a two-handed carried item's bounds, or drops support.
 * A bow with a usable body frame takes ApplyBow instead and clears every grip. Support state is
 * kept in fields between frames and reset when the item or the supporting side changes, so the
 * hysteresis and easing below depend on one Apply call per frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BodyReplacer
{
    /// Owns both arms and drives their grips, supports and carries each frame.
    internal sealed class GripRig
    {
        private readonly GripArm right;
        private readonly GripArm left;

        /// <summary>
        /// The facing sign keeps its last value while the signed alignment stays within ±0.15.
        /// </summary>
        private const float SignHysteresis = 0.15f;
        /// <summary>
        /// Support engages only above an absolute alignment of 0.7, but once engaged it holds until
        /// the alignment drops below 0.5.
        /// </summary>
        private const float AlignEngage = 0.7f;
        private const float AlignRelease = 0.5f;
        /// <summary>
        /// Largest change of the smoothed slide parameter per second while support stays engaged.
        /// </summary>
        private const float SlideSpeed = 1.5f;
        /// <summary>
        /// Degrees per second the held roll may turn toward the measured twist while engaged; at 60
        /// fps that is 9° a frame.
        /// </summary>
        private const float RollSpeed = 540f;
        private float roll;
        /// <summary>
        /// Which part of a gapped support segment the hand uses: -1 below the gap, 1 above it, 0
        /// not chosen yet.
        /// </summary>
        private int side;
        private float parameter;
        /// <summary>
        /// Prefab name of the item currently supported, used to detect a new item and reset the
        /// engagement state.
        /// </summary>
        private string supportPrefab;
        /// <summary>
        /// Radial engage and release distances; for a carried box the hand engages under 0.08 and
        /// lets go only beyond 0.12.
        /// </summary>
        private const float EngageMargin = 0.08f;
        private const float ReleaseMargin = 0.12f;
        /// <summary>
        /// Extra length allowed past each end of the support segment before the hand counts as off
        /// it.
        /// </summary>
        private const float SegmentSlack = 0.05f;
        /// <summary>
        /// A fishing rod releases support when the reach-limited parameter strays more than this
        /// from the measured one.
        /// </summary>
        private const float RodRelease = 0.1f;

        private readonly Transform nativeChest;
        private readonly Transform nativeNeck;
        private readonly Transform nativeHead;
        private readonly Transform bodyChest;
        private readonly Transform bodyNeck;
        private readonly Transform bodyHead;

        internal GripArm Right => right;
        internal GripArm Left => left;

        internal GripData.Grip RightGrip { get; private set; }
        internal GripData.Grip LeftGrip { get; private set; }
        internal bool RightCarried { get; private set; }
        internal bool LeftCarried { get; private set; }
        internal bool SupportEngaged { get; private set; }
        internal float SupportRadial { get; private set; }
        internal float SupportParameter { get; private set; }
        internal float SupportRoll { get; private set; }
        internal float SupportAlignment { get; private set; }
        internal float SupportSmoothed { get; private set; }
        internal bool SupportIsRight { get; private set; }

        /// <summary>
        /// Index 0 is the right hand and 1 the left, matching the nativeSide argument of
        /// ApplySupport.
        /// </summary>
        private readonly Transform[] nativeHand = new Transform[2];
        private readonly Transform[] nativeIndex = new Transform[2];
        private readonly Transform[] nativeMiddle = new Transform[2];

        /// Which way round the support hand faces along the support axis.
        internal int SupportSign { get; private set; } = 1;

        /// <summary>
        /// The native dictionary must hold the hand and first index and middle finger bones of both
        /// sides, or the indexer throws. Torso and head bones are optional and stay null when
        /// absent, which makes Body return the default frame.
        /// </summary>
        internal GripRig(Dictionary<string, Transform> zalrotro, Dictionary<string, Transform> native)
        {
            right = new GripArm(zalrotro, native, "r", "Right");
            left = new GripArm(zalrotro, native, "l", "Left");
            foreach ((int j, string prefix) in new (int, string)[] { (0, "Right"), (1, "Left") })
            {
                nativeHand[j] = native[prefix + "Hand"];
                nativeIndex[j] = native[prefix + "HandIndex1"];
                nativeMiddle[j] = native[prefix + "HandMiddle1"];
            }
            native.TryGetValue("Spine2", out nativeChest);
            native.TryGetValue("Neck", out nativeNeck);
            native.TryGetValue("Head", out nativeHead);
            zalrotro.TryGetValue("spine_05", out bodyChest);
            zalrotro.TryGetValue("neck_01", out bodyNeck);
            zalrotro.TryGetValue("head", out bodyHead);
        }

        /// The native and model torso frames, or none when body-relative posing is off or a bone is missing.
        private GripArm.BodyFrame Body()
        {
            // Unity's overloaded bool test treats destroyed transforms as missing, as well as null
            // ones.
            if (!GripData.BodyRelative || !nativeChest || !nativeNeck || !nativeHead || !bodyChest || !bodyNeck || !bodyHead)
                return default;

            (Vector3 nLat, Vector3 nUp) = TorsoAxes(left.NativeUpper.position, right.NativeUpper.position, nativeChest.position, nativeNeck.position);
            (Vector3 bLat, Vector3 bUp) = TorsoAxes(left.Shoulder, right.Shoulder, bodyChest.position, bodyNeck.position);
            return new GripArm.BodyFrame(nLat, nUp, nativeNeck.position, nativeHead.position, bLat, bUp, bodyNeck.position, bodyHead.position);
        }

        internal void Reset()
        {
            right.Reset();
            left.Reset();
        }

        internal void Apply(ItemDrop.ItemData rightItem, ItemDrop.ItemData leftItem, bool bow, Vector3 nativeRightSocketPosition, Quaternion nativeRightSocketRotation, Vector3 nativeLeftSocketPosition, Quaternion nativeLeftSocketRotation, bool rightSkinned, Bounds? rightBox)
        {
            // A bow suppresses both grips, so neither hand counts as carrying or supporting.
            RightGrip = bow ? null : GripData.Resolve(rightItem, false);
            LeftGrip = bow ? null : GripData.Resolve(leftItem, true);

            right.Socket(nativeRightSocketPosition);
            left.Socket(nativeLeftSocketPosition);
            RightCarried = !bow && RightGrip == null && GripData.Carried(rightItem);
            LeftCarried = !bow && LeftGrip == null && GripData.Carried(leftItem);
            float dt = Time.deltaTime;
            // The right grip's support wins. onRight is true only when the right grip has no
            // support and the left one does. For example, with a supported left grip and an empty
            // right hand, the left arm grips as overhand and the right arm is driven to support.
            GripData.SupportGrip support = RightGrip?.Support ?? LeftGrip?.Support;
            bool onRight = RightGrip?.Support == null && LeftGrip?.Support != null;
            var gripped = onRight ? LeftGrip : RightGrip;
            // Supporting also needs the driven hand to hold nothing at all, not just to lack a
            // grip.
            bool supporting = support != null && (onRight ? RightGrip == null && rightItem == null : LeftGrip == null && leftItem == null);
            var overhand = onRight ? left : right;
            var driven = onRight ? right : left;
            var shortSpan = onRight ? RightGrip : LeftGrip;
            bool overhandReserved = onRight ? LeftCarried : RightCarried;
            bool drivenReserved = onRight ? RightCarried : LeftCarried;
            bool aimedSupport = RightCarried && rightSkinned && leftItem == null;
            // Carry support needs the right hand to hold a two-handed, unskinned carried item with
            // bounds while the left hand is empty, and no grip support already in use.
            bool carrySupport = !supporting && RightCarried && !rightSkinned && rightBox.HasValue && LeftGrip == null && leftItem == null && GripData.TwoHands(rightItem);
            bool matchRight = GripData.HandMatch && RightCarried;
            bool matchLeft = GripData.HandMatch && (LeftCarried || aimedSupport || carrySupport);
            GripArm.BodyFrame body = Body();
            // Without the Male flag a bow loses its body frame, so it skips ApplyBow and runs the
            // general path with both grips null.
            if (bow && !GripData.Male)
                body = default;
            bool bodyPose = body.Valid && (rightItem != null || leftItem != null);
            if (bow && bodyPose)
            {
                ApplyBow(in body, dt);
                return;
            }
            bool gripping = gripped != null || overhandReserved;
            bool reserved = shortSpan != null || drivenReserved || aimedSupport;
            var clear = GripClearance.For(GripData.Male);
            bool posed = gripping || bodyPose;
            bool towardHead = !supporting;
            // The overhand arm is posed toward the head unless the driven arm is supporting. Grip
            // clearance is passed only for grips it applies to.
            overhand.Retarget(posed, dt, gripping, in body, null, towardHead, GripClearance.Applies(gripped) ? gripped : null, bodyHead, clear, !gripping);
            if (onRight ? matchLeft : matchRight)
                overhand.Match();
            overhand.SpreadTwist();
            bool posedElbow = reserved || bodyPose;
            driven.Retarget(posedElbow, dt, reserved, in body, null, true, GripClearance.Applies(shortSpan) ? shortSpan : null, bodyHead, clear, !reserved);
            if (onRight ? matchRight : matchLeft)
                driven.Match();

            // The overhand arm is freed only when the driven arm has its own grip and the overhand
            // hand is empty.
            if (gripped != null)
                overhand.Hold(gripped);
            else if (shortSpan != null && (onRight ? leftItem : rightItem) == null)
                overhand.Free();

            if (supporting)
            {
                // A new prefab or a change of supporting side clears engagement and the gap side,
                // so hysteresis from the last item does not carry over.
                if (gripped.Prefab != supportPrefab || onRight != SupportIsRight)
                {
                    supportPrefab = gripped.Prefab;
                    SupportIsRight = onRight;
                    SupportEngaged = false;
                    side = 0;
                }
            }
            if (supporting)
            {
                ApplySupport(overhand, driven, onRight ? 0 : 1, gripped, support, onRight ? nativeLeftSocketPosition : nativeRightSocketPosition, onRight ? nativeLeftSocketRotation : nativeRightSocketRotation, dt);
            }
            else if (carrySupport)
            {
                // The drop prefab's name, or an empty string without one, serves as the key for
                // detecting a new carried item.
                ApplyCarrySupport(rightItem.m_dropPrefab ? rightItem.m_dropPrefab.name : "", nativeRightSocketPosition, nativeRightSocketRotation, rightBox.Value, dt);
            }
            else
            {
                // No support this frame: clear the engagement state so the next support starts by
                // snapping rather than easing.
                SupportEngaged = false;
                side = 0;
                supportPrefab = null;
                driven.DropSupport();
            }
            driven.SpreadTwist();
            // The driven hand's own grip takes priority over holding the support; it is freed only
            // when the overhand grips and the driven hand is empty.
            if (shortSpan != null)
                driven.Hold(shortSpan);
            else if (supporting)
                driven.HoldSupport(support.T);
            else if (gripped != null && (onRight ? rightItem : leftItem) == null)
                driven.Free();
        }

        /// A bow in hand: both arms posed about the body with grips, carries and supports cleared.
        private void ApplyBow(in GripArm.BodyFrame body, float dt)
        {
            LeftGrip = RightGrip = null;
            LeftCarried = RightCarried = SupportEngaged = false;
            side = 0;
            supportPrefab = null;
            right.DropSupport();
            left.DropSupport();
            left.Retarget(true, dt, false, in body, null, true, null, null, null, false);
            left.SpreadTwist();
            right.Retarget(true, dt, false, in body, null, true, null, null, null, true);
            right.SpreadTwist();
        }

        /// The palm pose a carried handle is drawn at, its adjuster off.
        internal void Carried(bool leftHand, Vector3 nativeSocketPosition, Quaternion nativeSocketRotation, out Vector3 position, out Quaternion rotation)
            => (leftHand ? left : right).Carry(2, nativeSocketPosition, nativeSocketRotation, false, out position, out rotation);

        /// The left hand brought onto a two-handed item carried in the right, engaging when its anchor falls near the item's bounds.
        private void ApplyCarrySupport(string prefab, Vector3 nativeSocketPosition, Quaternion nativeSocketRotation, Bounds box, float dt)
        {
            if (prefab != supportPrefab || SupportIsRight)
            {
                supportPrefab = prefab;
                SupportIsRight = false;
                SupportEngaged = false;
                side = 0;
            }
            // Puts the native left anchor into the right socket's local frame; the bounds are
            // compared in that same frame.
            Vector3 anchorLocal = Quaternion.Inverse(nativeSocketRotation) * (left.NativeAnchor - nativeSocketPosition);

            // Bounds.SqrDistance is zero inside the box, so any anchor inside it gives a radial of
            // 0.
            SupportRadial = Mathf.Sqrt(box.SqrDistance(anchorLocal));
            SupportSmoothed = SupportParameter = 0f;
            SupportAlignment = 1f;
            // A radial of 0.1 keeps an engaged hand engaged but will not engage a free one.
            SupportEngaged = SupportRadial < (SupportEngaged ? ReleaseMargin : EngageMargin);

            // Maps the local anchor through the carried pose with its adjuster off. The hand's
            // offset from its anchor is then subtracted, so the anchor lands on that point.
            Carried(false, nativeSocketPosition, nativeSocketRotation, out Vector3 carriedPosition, out Quaternion carriedRotation);
            Vector3 aimedHand = carriedPosition + carriedRotation * anchorLocal;
            left.Support(SupportEngaged, aimedHand - (left.Anchor - left.Hand.position), left.Hand.rotation, dt);
        }

        private void ApplySupport(GripArm primary, GripArm other, int nativeSide, GripData.Grip grip, GripData.SupportGrip support, Vector3 nativeSocketPosition, Quaternion nativeSocketRotation, float dt)
        {
            // The sample point lies 55% of the way from the wrist to the midpoint of the index and
            // middle knuckles. It is expressed in socket space relative to the support origin.
            Vector3 axisLocal = Quaternion.Inverse(nativeSocketRotation) * (Vector3.Lerp(nativeHand[nativeSide].position, (nativeIndex[nativeSide].position + nativeMiddle[nativeSide].position) * 0.5f, 0.55f) - nativeSocketPosition) - support.Origin;
            float parameter = Vector3.Dot(axisLocal, support.Axis);
            SupportRadial = (axisLocal - support.Axis * parameter).magnitude;
            SupportParameter = parameter;
            // With Lo 0 and Hi 0.4, the hand counts as over the segment for parameters strictly
            // between -0.05 and 0.45.
            bool overSegment = parameter > support.Lo - SegmentSlack && parameter < support.Hi + SegmentSlack;

            Transform primaryHand = primary.Hand;
            Quaternion gripRotation = primaryHand.rotation * grip.Rotation;
            Vector3 gripPoint = primaryHand.TransformPoint(grip.Position);
            Quaternion shaftRotation = Quaternion.Inverse(other.Hand.rotation) * nativeSocketRotation;
            // The cosine between the support axis as held and the axis at rest; its sign gives the
            // facing and its magnitude the alignment.
            float alignment = Vector3.Dot(shaftRotation * support.Axis, support.Rotation * support.Axis);
            SupportAlignment = Mathf.Abs(alignment);
            bool overBand = SupportEngaged;
            // overBand is last frame's engagement and widens both limits. With a radius of 0.03
            // the hand engages inside 0.11 and releases beyond 0.15.
            SupportEngaged = overSegment && SupportRadial < support.Radius + (overBand ? ReleaseMargin : EngageMargin) && SupportAlignment > (overBand ? AlignRelease : AlignEngage);

            // The facing sign only flips once the alignment leaves the hysteresis band.
            if (alignment > SignHysteresis)
                SupportSign = 1;
            else if (alignment < -SignHysteresis)
                SupportSign = -1;

            // A reversed hand uses the rest frame turned 180° about local x.
            Quaternion frameRest = SupportSign > 0 ? support.Rotation : support.Rotation * Quaternion.AngleAxis(180f, Vector3.right);
            Quaternion heldShaft = Quaternion.Inverse(frameRest) * shaftRotation;
            // Swing-twist split: the quaternion's vector part is projected onto the axis to keep
            // only the twist about it.
            Vector3 projection = support.Axis * Vector3.Dot(new Vector3(heldShaft.x, heldShaft.y, heldShaft.z), support.Axis);
            Quaternion twistRotation = new Quaternion(projection.x, projection.y, projection.z, heldShaft.w);
            float magnitude = Mathf.Sqrt(Quaternion.Dot(twistRotation, twistRotation));
            // A near-zero twist quaternion, as from a pure half-turn swing, falls back to no
            // twist.
            twistRotation = magnitude < 1e-6f ? Quaternion.identity : new Quaternion(twistRotation.x / magnitude, twistRotation.y / magnitude, twistRotation.z / magnitude, twistRotation.w / magnitude);
            // The twist angle is 2·atan2 of the axial part and w, wrapped into -180..180 by
            // DeltaAngle.
            float twist = Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(Vector3.Dot(new Vector3(twistRotation.x, twistRotation.y, twistRotation.z), support.Axis), twistRotation.w) * Mathf.Rad2Deg);
            // Roll snaps to the measured twist unless the hand was and still is engaged; only then
            // does it ease.
            if (!overBand || !SupportEngaged)
                roll = twist;
            roll = Mathf.MoveTowardsAngle(roll, twist, RollSpeed * dt);
            SupportRoll = roll;

            Quaternion rotation = gripRotation * Quaternion.Inverse(frameRest * Quaternion.AngleAxis(roll, support.Axis));
            Vector3 axisDirection = gripRotation * support.Axis;
            // World point of the support origin relative to the grip, less the scaled support hand
            // offset.
            Vector3 gripLocal = gripPoint + gripRotation * support.Origin - rotation * Vector3.Scale(support.Position, other.Hand.lossyScale);
            // Inside the gap the previous side is kept, or, if none is set, the nearer edge is
            // taken. With GapLo 0.2 and GapHi 0.3, a parameter of 0.22 picks -1 and is clamped to
            // [Lo, 0.2].
            if (parameter <= support.GapLo)
                side = -1;
            else if (parameter >= support.GapHi)
                side = 1;
            else if (side == 0)
                side = parameter - support.GapLo < support.GapHi - parameter ? -1 : 1;
            float clampLo = side < 0 ? support.Lo : support.GapHi, clampHi = side < 0 ? support.GapLo : support.Hi;
            parameter = Mathf.Clamp(parameter, clampLo, clampHi);
            // As with roll, the parameter snaps on new engagement and otherwise slides at
            // SlideSpeed.
            if (!overBand || !SupportEngaged)
                this.parameter = parameter;
            this.parameter = Mathf.MoveTowards(this.parameter, parameter, SlideSpeed * dt);
            parameter = this.parameter;

            // Keep the slide point within the other arm's reach of its shoulder.
            Vector3 shoulder = other.Shoulder;
            float reach = other.Reach;
            // Solves |offset + axis·t|² = reach², that is t² + 2·along·t + excess = 0, with roots
            // -along ± √(along² − excess) for a unit axis. The parameter is clamped between those
            // roots so the point stays within reach.
            Vector3 offset = gripLocal - shoulder;
            float along = Vector3.Dot(offset, axisDirection);
            float excess = offset.sqrMagnitude - reach * reach;
            float discriminant = along * along - excess;
            if (discriminant < 0f)
            {
                // When the line never comes within reach, the closest point on it, t = -along, is
                // used instead.
                parameter = Mathf.Clamp(-along, clampLo, clampHi);
            }
            else
            {
                float half = Mathf.Sqrt(discriminant);
                parameter = Mathf.Clamp(Mathf.Clamp(parameter, -along - half, -along + half), clampLo, clampHi);
            }
            SupportSmoothed = parameter;
            // Compares against the raw parameter saved before side clamping, easing and the reach
            // limit.
            if (grip.Class == "FishingRod" && Mathf.Abs(parameter - SupportParameter) > RodRelease)
                SupportEngaged = false;
            other.Support(SupportEngaged, gripLocal + axisDirection * parameter, rotation, dt);
        }

        /// A torso's lateral and up axes; the up is projected onto the plane across the lateral.
        internal static (Vector3 lateral, Vector3 up) TorsoAxes(Vector3 left, Vector3 right, Vector3 chest, Vector3 neck)
        {
            // Coincident left and right points give a zero lateral from normalized, so the up axis
            // is not projected.
            Vector3 lateral = (right - left).normalized;
            Vector3 up = Vector3.ProjectOnPlane(neck - chest, lateral).normalized;
            return (lateral, up);
        }
    }
}

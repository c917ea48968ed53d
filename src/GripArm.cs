using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BodyReplacer
{
    /// <summary>
    /// Poses this mod's arm chain from the base player's arm. It covers a two-bone solve for a
    /// holding arm (weight) and a supporting arm (support), the wrist's roll spread over the twist
    /// bones, and finger poses driven by the native finger curl.
    /// </summary>
    internal sealed class GripArm
    {
        const float BlendTime = 0.12f;                      // wrist's progression onto the item over grabbing
        const float WristLimit = 90f;                       // wrist-to-forearm angle the solvable arc allows, degrees
        const float NearShare = 0.66f, MidShare = 0.33f;    // the wrist roll along the forearm, apportioned the way the twist bones apportion it
        const float HoldOpen = 35f, HoldClosed = 70f;       // native curl range over which a holding hand closes onto its grip
        const float FreeOpen = 20f, FreeClosed = 200f;      // grip bias from finger curl across the whole range a closing hand travels
        const float SupportBlend = 0.1f;                    // time the supporting arm takes to arrive at and leave the off-hand grip
        const float ReachShare = 0.985f;                    // stop-short of a solved reach

        readonly Transform upper, lower, hand;          // this mod's arm chain, where the driver writes it
        readonly Transform twistNear, twistMid;         // and its twist bones, which live in this mod's armature
        readonly Transform knuckle;                     // the middle finger's first knuckle, this mod's own
        readonly Transform nativeUpper, nativeLower, nativeHand;
        readonly Transform[] nativeFingers;             // the base player's own finger chains
        readonly Transform[] fingers;
        readonly Transform[] chain, nativeChain;        // all five finger chains, ours and the base player's
        readonly Quaternion[] original;                 // the fingers' own local rotations at construction
        readonly GripData.Envelope envelope;            // the side's finger rest and grip poses
        readonly Quaternion handRest;                   // the wrist's rest, which a twist of the arm carries with it
        readonly Quaternion twistNearRest, twistMidRest; // the twist bones' rest, for the twist the grip gives them
        readonly Vector3 forearmAxis;                   // the wrist's bone, along which a twist winds
        readonly Vector3 handForward;                   // from the wrist to the middle knuckle at the rest, in the wrist's own frame

        float weight;                   // the grip's progression, 0 free, 1 holding

        // The supporting arm's support weight. While the hand controls the item, its weight ramps up toward 1.
        float support;                      // the supporting arm's progression, 0 wandering free, 1 at the off-hand grip
        readonly Vector3 palmLocal;         // the palm's centre, in the wrist's own frame
        Quaternion followedUpper, followedLower, followedHand;  // the chain's rotations as Retarget read them this frame
        readonly Vector3? seat;             // the side's authored wrist seat, null when it has none
        Vector3 nativeSocket;               // where the native hand holds the item
        bool socketKnown;                   // a native socket position has been given
        Vector3 supportPole;                // the elbow bend an engaged support arm settled on last frame, body space

        const float PoleSettle = 0.05f, PoleMin = 0.04f;    // how fast, and how near the body plane, a support elbow falls behind

        internal float Weight => weight;
        internal float SupportWeight => support;

        internal Transform Hand => hand;
        internal Transform NativeUpper => nativeUpper;
        internal Transform NativeLower => nativeLower;
        internal Transform NativeHand => nativeHand;
        internal Vector3 Palm => hand.TransformPoint(palmLocal);
        /// <summary>
        /// 55% of the way from the native wrist to the midpoint of the index and middle base
        /// knuckles (nativeFingers[0] and [3]). palmLocal takes the same share on our hand.
        /// </summary>
        internal Vector3 NativePalm => Vector3.Lerp(nativeHand.position, (nativeFingers[0].position + nativeFingers[3].position) * 0.5f, 0.55f);
        bool Seated => seat.HasValue && socketKnown;        // the wrist's own seat is known and reachable
        internal Vector3 Anchor => Seated ? hand.TransformPoint(seat.Value) : Palm;

        internal Vector3 NativeAnchor => Seated ? nativeSocket : NativePalm;
        internal Vector3 Shoulder => upper.position;
        /// <summary>
        /// Both segment lengths, stopped short by ReachShare: 0.30 and 0.25 m give 0.542 m.
        /// </summary>
        internal float Reach => (Vector3.Distance(upper.position, lower.position) + Vector3.Distance(lower.position, hand.position)) * ReachShare;

        internal void Socket(Vector3 position)
        {
            nativeSocket = position;
            // A zero position means none, so a socket exactly at the world origin counts as
            // unknown.
            socketKnown = position != Vector3.zero;
        }

        internal float Curl { get; private set; }       // what the native fingers showed, the only thing that says when the player let go
        internal float Shift { get; private set; }      // the metres the arm buys its reach, for the hand to give back
        internal float WristClamp { get; private set; } // how far the last clamp opened the wrist, degrees

        internal float Twist { get; private set; }      // the wrist's roll about the forearm
        internal Vector3 Correction => (correction + clear) * weight;
        /// <summary>
        /// chain and nativeChain run thumb, index, middle, ring, pinky, three joints each. [3] is
        /// the index base, [6] the middle base, [12] the pinky base.
        /// </summary>
        internal Vector3 NativeKnuckle => nativeChain[6].localPosition;     // the native middle finger's base knuckle
        internal int HandAlong => Axis(nativeChain[6].localPosition);       // the hand's own long axis, from its own bind
        /// <summary>
        /// The floored denominator keeps a collapsed native hand from dividing by zero. 0.09 m over
        /// 0.10 m gives 0.9.
        /// </summary>
        internal float HandScale => Vector3.Distance(hand.position, knuckle.position) / Mathf.Max(0.0001f, Vector3.Distance(nativeHand.position, nativeFingers[3].position));
        // The hand's wrist-to-knuckle length over the native hand's.

        internal GripArm(Dictionary<string, Transform> zalrotro, Dictionary<string, Transform> native, string side, string prefix)
        {
            upper = zalrotro[$"upperarm_{side}"];
            lower = zalrotro[$"lowerarm_{side}"];
            hand = zalrotro[$"hand_{side}"];
            twistNear = zalrotro[$"lowerarm_twist_01_{side}"];
            twistMid = zalrotro[$"lowerarm_twist_02_{side}"];
            nativeUpper = native[$"{prefix}Arm"];
            nativeLower = native[$"{prefix}ForeArm"];
            nativeHand = native[$"{prefix}Hand"];
            // Finger-major order: joint j of finger f sits at f*3 + j - 1.
            nativeFingers = Fingers.SelectMany(f => Enumerable.Range(1, 3).Select(j => native[$"{prefix}Hand{f}{j}"])).ToArray();
            // Any side other than "l" takes the right envelope.
            envelope = side == "l" ? GripData.Left : GripData.Right;
            fingers = envelope.Names.Select(n => zalrotro[n]).ToArray();
            original = fingers.Select(t => t.localRotation).ToArray();
            handRest = hand.localRotation;
            twistNearRest = twistNear.localRotation;
            twistMidRest = twistMid.localRotation;
            // Taken in the hand's parent frame, the frame hand.localRotation lives in, so
            // SpreadTwist can compare the two directly.
            forearmAxis = hand.localPosition.normalized;
            knuckle = zalrotro[$"middle_01_{side}"];
            chain = Chains.SelectMany(f => Enumerable.Range(1, 3).Select(j => zalrotro[$"{f.ToLowerInvariant()}_0{j}_{side}"])).ToArray();
            nativeChain = Chains.SelectMany(f => Enumerable.Range(1, 3).Select(j => native[$"{prefix}Hand{f}{j}"])).ToArray();
            handForward = hand.InverseTransformPoint(knuckle.position).normalized;
            // 55% of the way from the wrist to the index–middle knuckle midpoint, matching
            // NativePalm.
            palmLocal = hand.InverseTransformPoint((zalrotro[$"index_01_{side}"].position + zalrotro[$"middle_01_{side}"].position) * 0.5f) * 0.55f;
            seat = GripData.Seat(side == "l");
        }

        internal void Reset()
        {
            // Weight and support are kept; only the pose and the readouts go back.
            for (int i = 0; i < fingers.Length; i++) fingers[i].localRotation = original[i];
            twistNear.localRotation = twistNearRest;
            twistMid.localRotation = twistMidRest;
            Twist = WristClamp = Shift = 0;
        }

        // What the base's own chains are saying right now, averaged over the four, in degrees. 0 is a straightened finger.
        float NativeCurl()
        {
            float curl = 0;
            Vector3 palm = nativeHand.position;
            for (int f = 0; f < 4; f++)
            {
                Vector3 b0 = nativeFingers[f * 3].position;
                Vector3 b1 = nativeFingers[f * 3 + 1].position;
                Vector3 b2 = nativeFingers[f * 3 + 2].position;
                // Bend at the base knuckle plus the bend at the next joint. A finger bent 60° at
                // both gives 120, and the result is the mean over the four fingers.
                curl += Vector3.Angle(b0 - palm, b1 - b0) + Vector3.Angle(b1 - b0, b2 - b1);
            }
            return curl / 4;
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0.25 gives 0.156, 0.5 gives 0.5.
            return x * x * (3 - 2 * x);
        }

        const float LatLow = -0.3f, LatHigh = 0, FaceLow = -0.15f, FaceHigh = 0.2f, ExtFull = 0.92f, ExtNone = 0.67f;
        const float CorrectionTau = 0.08f;
        Vector3 correction, clear;

        const float ClearIn = 0.03f, ClearOut = 0.12f;

        // The two width corrections the wrist goal applies, in the body's own frame, scaled to how near the native
        // wrist has stretched toward full reach: across the body, and along the body's up, by how far the wrist
        // stands from the head. Returns zero where the arm is not stretched.
        static Vector3 BodyCorrection(in BodyFrame body, Vector3 start, Vector3 nativeStart, Vector3 nativeWrist, float nativeLength, bool lateralPart)
        {
            if (!body.Valid) return Vector3.zero;
            // The native wrist's distance from the shoulder as a share of arm length, eased from 0
            // at 0.67 to 1 at 0.92. A share of 0.795 gives 0.5.
            float extent = Smooth((ExtNone - Vector3.Distance(nativeWrist, nativeStart) / nativeLength) / (ExtNone - ExtFull));
            if (extent <= 0) return Vector3.zero;
            // The native wrist's height over the shoulder along the native up. The lateral part
            // fades in from 0.3 below to level, the head part from 0.15 below to 0.2 above.
            float along = Vector3.Dot(nativeWrist - nativeStart, body.NUp);
            // How far our shoulder's sideways offset from the neck differs from the native one.
            float lateral = lateralPart ? Vector3.Dot(nativeStart - body.NNeck, body.NLat) - Vector3.Dot(start - body.BNeck, body.BLat) : 0f;
            // Our head's height above our shoulder, minus the native head's height above the
            // native shoulder.
            float face = Vector3.Dot(body.BHead - start, body.BUp) - Vector3.Dot(body.NHead - nativeStart, body.NUp);
            return (body.BLat * (lateral * Smooth((along - LatLow) / (LatHigh - LatLow))) + body.BUp * (face * Smooth((along - FaceLow) / (FaceHigh - FaceLow)))) * extent;
        }

        // The propagated wrist goal is left as the base player expects it, and the solver closes the gap.
        internal void Retarget(bool active, float dt, bool holding = true, in BodyFrame body = default, Vector3? goal = null, bool lateral = true, GripData.Grip item = null, Transform head = null, GripClearance.Shape shape = null, bool carry = false)
        {
            // Read before anything is solved, so Carry's delta holds exactly this frame's solve.
            followedUpper = upper.rotation;
            followedLower = lower.rotation;
            followedHand = hand.rotation;
            // Ramps over BlendTime: at dt 0.016 the step is 0.133, and a full ramp takes 0.12 s.
            weight = Mathf.MoveTowards(weight, active ? 1 : 0, dt / BlendTime);
            // On release the smoothed offsets restart from zero for the next grab, and the chain
            // stays as the driver wrote it.
            if (weight <= 0) { correction = clear = Vector3.zero; return; }

            Vector3 eu = upper.position, el = lower.position, ew = hand.position;
            Vector3 nu = nativeUpper.position, nl = nativeLower.position, nw = nativeHand.position;
            float ourUpper = Vector3.Distance(eu, el), ourFore = Vector3.Distance(el, ew);
            float nativeLength = Vector3.Distance(nu, nl) + Vector3.Distance(nl, nw);
            // A collapsed chain is left unsolved, though the weight has already moved.
            if (ourUpper < 0.0001f || ourFore < 0.0001f || nativeLength < 0.0001f) return;

            // The holding hand's rotation, eased onto the envelope's grip offset.
            Quaternion handRotation = holding ? hand.rotation * Quaternion.Slerp(Quaternion.identity, envelope.Offset, weight) : hand.rotation;
            // An explicit goal gets no body correction and no head clearance.
            Vector3 corrective = goal.HasValue ? Vector3.zero : BodyCorrection(body, eu, nu, nw, nativeLength, lateral);
            // Frame-rate independent easing: at dt 0.016 the correction covers about 18% of the
            // remaining gap.
            correction = Vector3.Lerp(correction, corrective, 1 - Mathf.Exp(-dt / CorrectionTau));
            // The native wrist's offset from the native shoulder, scaled by our arm length over
            // the native one. 0.6 against 0.5 makes it 1.2 times as long.
            Vector3 intended = goal ?? eu + (nw - nu) * ((ourUpper + ourFore) / nativeLength) + correction;
            Vector3 push = Vector3.zero;
            if (item != null && head != null && shape != null && goal == null)
            {
                // The grip offset follows the hand's world scale, so a resized hand holds the item
                // at the same relative spot.
                Vector3 item0 = intended + handRotation * Vector3.Scale(hand.lossyScale, item.Position);
                Vector3 surface = item0 + handRotation * item.Rotation * item.Tip;
                // Solve from the carried item instead of from the hand itself.
                // Pushing the hand and then fitting the arm to it solves the
                // wrong target for the object actually rendered in the player's grasp.
                push = GripClearance.Push(head, shape, item0 - (surface - item0) * GripClearance.GripEnd, surface);
            }
            // Pushing clear of the head is quick; easing back toward the goal is the slower part.
            clear = Vector3.Lerp(clear, push, 1 - Mathf.Exp(-dt / (push.sqrMagnitude > clear.sqrMagnitude ? ClearIn : ClearOut)));
            intended += clear;
            // Blends from where the wrist stands toward the intended goal by weight, so a grab
            // eases in.
            Vector3 target = Vector3.Lerp(ew, intended, weight);
            Vector3 wrist = target - eu;
            if (wrist.sqrMagnitude < 1e-10f) return;
            Vector3 direction = wrist.normalized;
            // Clamped inside the triangle inequality so the two segments always meet. Segments of
            // 0.30 and 0.25 m allow a reach of 0.0501 to 0.5499 m.
            float reach = Mathf.Clamp(wrist.magnitude, Mathf.Abs(ourUpper - ourFore) + 0.0001f, ourUpper + ourFore - 0.0001f);   // the arm stops a fraction short of a straight line

            // The elbow bends toward where the native arm's elbow stands, else toward our own.
            Vector3 pole = Vector3.ProjectOnPlane(nl - nu, direction);
            // If the native arm lies along the reach line, our own elbow's bend is used instead.
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(el - eu, direction);
            // If both arms lie straight along the line there is no bend to choose, and the pose is
            // left as it is.
            if (pole.sqrMagnitude < 1e-10f) return;
            pole.Normalize();

            GripArmSolver.Bend(upper, lower, hand, ourUpper, ourFore, direction, reach, pole);
            // In carry mode the hand keeps the rotation the solve left.
            if (!carry) hand.rotation = handRotation;
            // How far this solve moved the wrist.
            Shift = Vector3.Distance(ew, hand.position);
        }

        // The rotation delta a chain segment has taken since this frame's Retarget read it, carried onto a native
        // position and rotation.
        internal void Carry(int segment, Vector3 nativePosition, Quaternion nativeRotation, bool worn, out Vector3 position, out Quaternion rotation)
        {
            // Segment 0 is the upper arm, 1 the forearm, and any other value the hand.
            Quaternion delta = (segment == 0 ? upper : segment == 1 ? lower : hand).rotation
                * Quaternion.Inverse(segment == 0 ? followedUpper : segment == 1 ? followedLower : followedHand);
            // A held item, not worn, turns about the grip anchor so it stays in the grasp. A worn
            // one turns about the wrist.
            Vector3 from = segment == 0 ? nativeUpper.position : segment == 1 ? nativeLower.position : worn ? nativeHand.position : NativeAnchor;
            Vector3 anchor = segment == 0 ? upper.position : segment == 1 ? lower.position : worn ? hand.position : Anchor;
            rotation = delta * nativeRotation;
            // Only a worn hand's offset is rescaled: 0.1 m from the native wrist at HandScale 0.9
            // lands 0.09 m from ours.
            position = anchor + delta * (nativePosition - from) * (segment == 2 && worn ? HandScale : 1);
        }

        // The size a worn bone takes on a propagated segment: how far our skeleton spans along the segment as a
        // share of native's. The hand scales by its wrist-to-knuckle share, and across the knuckles by their own.
        internal Vector3 WornScale(int segment, Transform bone)
        {
            if (segment == 2)
            {
                Vector3 scale = Vector3.one * HandScale;
                // Only the native hand bone gets the across-knuckle axis, measured on the
                // index-to-pinky base knuckle span.
                if (bone == nativeHand)
                    scale[Axis(nativeChain[3].localPosition - nativeChain[12].localPosition)] = Vector3.Distance(chain[3].position, chain[12].position) / Mathf.Max(0.0001f, Vector3.Distance(nativeChain[3].position, nativeChain[12].position));
                return scale;
            }
            Transform along = segment == 0 ? nativeUpper : nativeLower;
            Transform end = segment == 0 ? nativeLower : nativeHand;
            Vector3 result = Vector3.one;
            // Only the segment's own bone is stretched; other bones keep 1.
            if (bone != along) return result;
            Transform from = segment == 0 ? upper : lower;
            Transform to = segment == 0 ? lower : hand;
            // Stretched on the axis pointing at the next joint: 0.33 m against 0.30 m gives 1.1 on
            // that axis.
            result[Axis(end.localPosition)] = Vector3.Distance(from.position, to.position) / Mathf.Max(0.0001f, Vector3.Distance(along.position, end.position));
            return result;
        }

        // Turns our hand onto the native hand's palm frame, then aims each finger segment along its native counterpart.
        internal void Match()
        {
            // Maps our palm frame onto the native one. Applied to the world rotation, it carries
            // the fingers with the hand.
            hand.rotation = PalmFrame(nativeHand.position, nativeChain[6].position, nativeChain[3].position, nativeChain[12].position)
                * Quaternion.Inverse(PalmFrame(hand.position, chain[6].position, chain[3].position, chain[12].position)) * hand.rotation;
            // Later hand changes are measured from the matched rotation, so Carry does not count
            // this turn.
            followedHand = hand.rotation;
            for (int i = 0; i < chain.Length; i++)
            {
                // A finger's last joint has no next joint of its own, and i+1 would reach the next
                // finger's base.
                if (i % 3 == 2) continue;
                Vector3 ours = chain[i + 1].position - chain[i].position, theirs = nativeChain[i + 1].position - nativeChain[i].position;
                if (ours.sqrMagnitude <= 1e-10f || theirs.sqrMagnitude <= 1e-10f) continue;
                // Base to tip, so each aim sees its child's position after its parent has turned.
                chain[i].rotation = Quaternion.FromToRotation(ours, theirs) * chain[i].rotation;
            }
        }

        // The dominant axis of a vector: 0 for x, 1 for y, 2 for z.
        static int Axis(Vector3 v)
        {
            float x = Mathf.Abs(v.x), y = Mathf.Abs(v.y), z = Mathf.Abs(v.z);
            // Ties go to the later axis: equal x and y give y or z.
            return x > y ? (x > z ? 0 : 2) : (y > z ? 1 : 2);
        }

        // The hand's own frame at the wrist: forward toward the middle knuckle, up across the line the knuckles lie on.
        static Quaternion PalmFrame(Vector3 wrist, Vector3 middle, Vector3 index, Vector3 pinky)
        {
            Vector3 forward = middle - wrist;
            // Up is forward crossed with the line from the pinky knuckle to the index knuckle.
            return Quaternion.LookRotation(forward, Vector3.Cross(forward, index - pinky));
        }

        /// <summary>
        /// Drops at once, with no ease out, and forgets the settled elbow bend.
        /// </summary>
        internal void DropSupport() { support = 0; supportPole = Vector3.zero; }

        // The hand's twist about its own long axis, carried in local space, and each twist bone's share of it
        internal void SpreadTwist()
        {
            float spread = Mathf.Max(weight, support);      // a supporting arm spreads too
            if (spread <= 0) return;
            Vector3 along = hand.localRotation * handForward;
            float angle = Vector3.Angle(forearmAxis, along);
            if (angle > WristLimit && weight >= support)    // clamp only for the holding hand, so the supporting arm still reaches the item
            {
                // Turning back by the excess about the bend's normal leaves the wrist at exactly
                // WristLimit: 110° becomes 90°, with WristClamp 20.
                WristClamp = angle - WristLimit;
                hand.localRotation = Quaternion.AngleAxis(-WristClamp, Vector3.Cross(forearmAxis, along)) * hand.localRotation;
            }

            // The wrist's twist alone: the swing-twist split of its rotation from rest about the forearm axis
            Quaternion twist = hand.localRotation * Quaternion.Inverse(handRest);
            // The vector part projected on the forearm axis, with w kept, is the twist half of the
            // swing-twist split.
            Vector3 proj = forearmAxis * Vector3.Dot(new Vector3(twist.x, twist.y, twist.z), forearmAxis);
            Quaternion image = new Quaternion(proj.x, proj.y, proj.z, twist.w);
            float length = Mathf.Sqrt(Quaternion.Dot(image, image));
            // A pure 180° swing leaves nothing to normalise, so it counts as no twist.
            image = length < 1e-6f ? Quaternion.identity : new Quaternion(image.x / length, image.y / length, image.z / length, image.w / length);
            // The shorter way round, so Twist stays within ±180°.
            if (image.w < 0) image = new Quaternion(-image.x, -image.y, -image.z, -image.w);
            Twist = 2 * Mathf.Atan2(Vector3.Dot(new Vector3(image.x, image.y, image.z), forearmAxis), image.w) * Mathf.Rad2Deg;

            // 66% and 33% of the roll, scaled by spread: 60° at full spread gives 39.6° and 19.8°.
            twistNear.localRotation = Quaternion.AngleAxis(Twist * NearShare * spread, forearmAxis) * twistNearRest;
            twistMid.localRotation = Quaternion.AngleAxis(Twist * MidShare * spread, forearmAxis) * twistMidRest;
        }

        // The supporting arm's own solve, toward the item's off-hand grip, eased in and out by its support weight.
        internal void Support(bool engaged, Vector3 goal, Quaternion rotation, float dt)
        {
            // Ramps over SupportBlend, a full ramp taking 0.1 s.
            support = Mathf.MoveTowards(support, engaged ? 1 : 0, dt / SupportBlend);
            if (support <= 0) { supportPole = Vector3.zero; return; }

            Vector3 eu = upper.position, el = lower.position, ew = hand.position;
            float ourUpper = Vector3.Distance(eu, el), ourFore = Vector3.Distance(el, ew);
            if (ourUpper < 0.0001f || ourFore < 0.0001f) return;

            Vector3 wrist = Vector3.Lerp(ew, goal, support) - eu;
            if (wrist.sqrMagnitude < 1e-10f) return;
            Vector3 direction = wrist.normalized;
            // Unlike Retarget, the top of the range is held at ReachShare of the straight arm.
            float reach = Mathf.Clamp(wrist.magnitude, Mathf.Abs(ourUpper - ourFore) + 0.0001f, (ourUpper + ourFore) * ReachShare);

            // The elbow's standing, where the native arm holds it: a bend settled on
            // eases toward it each frame, and holds when the native arm leaves no
            // standing of its own to follow.
            Quaternion parent = upper.parent ? upper.parent.rotation : Quaternion.identity;
            // The settled bend is kept in the upper arm's parent frame, so it turns with the body.
            Vector3 pole = Vector3.ProjectOnPlane(nativeLower.position - nativeUpper.position, direction);
            Vector3 standing = parent * supportPole;
            // With nothing settled yet, the native bend is taken as it is. If the native bend is
            // shorter than PoleMin (0.04 m), the settled one holds. Otherwise the bend eases
            // toward the native at dt/PoleSettle, reaching it fully once dt reaches 0.05 s.
            if (standing.sqrMagnitude > 1e-8f) pole = pole.magnitude < PoleMin ? standing : Vector3.Slerp(standing.normalized, pole.normalized, Mathf.Clamp01(dt / PoleSettle));
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(el - eu, direction);
            if (pole.sqrMagnitude < 1e-10f) return;
            pole.Normalize();
            supportPole = Quaternion.Inverse(parent) * pole;

            GripArmSolver.Bend(upper, lower, hand, ourUpper, ourFore, direction, reach, pole);
            // The hand turns onto the grip rotation as support rises.
            hand.rotation = Quaternion.Slerp(hand.rotation, rotation, support);
            Shift = Vector3.Distance(ew, hand.position);
        }

        /// <summary>
        /// t gives each finger's grip share and needs one entry per finger. At support 0 the
        /// fingers follow the free curl; at 1 they sit at t.
        /// </summary>
        internal void HoldSupport(float[] t)
        {
            Curl = NativeCurl();
            float d = Mathf.InverseLerp(FreeOpen, FreeClosed, Curl);
            for (int i = 0; i < fingers.Length; i++)
                fingers[i].localRotation = Quaternion.Slerp(envelope.Rest[i], envelope.Grip[i], Mathf.Lerp(d, t[i], support));
        }

        // The holding hand closes from the grip's open pose onto its grip pose as the native curl rises through the hold range.
        internal void Hold(GripData.Grip grip)
        {
            Curl = NativeCurl();
            // A curl of 35° or less gives grip.Open, 70° or more gives grip.T, and 52.5° lands
            // halfway.
            float d = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(HoldOpen, HoldClosed, Curl));
            for (int i = 0; i < fingers.Length; i++)
                fingers[i].localRotation = Quaternion.Slerp(envelope.Rest[i], envelope.Grip[i], Mathf.Lerp(grip.Open[i], grip.T[i], d));
        }

        // A free hand follows the native curl across the whole free range.
        internal void Free() { Curl = NativeCurl(); float d = Mathf.InverseLerp(FreeOpen, FreeClosed, Curl); for (int i = 0; i < fingers.Length; i++) fingers[i].localRotation = Quaternion.Slerp(envelope.Rest[i], envelope.Grip[i], d); }

        static readonly string[] Fingers = { "Index", "Middle", "Ring", "Pinky" };
        static readonly string[] Chains = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

        // The native and our body's lateral, up, neck and head, for the wrist corrections.
        internal readonly struct BodyFrame
        {
            internal readonly bool Valid;
            internal readonly Vector3 NLat, NUp, NNeck, NHead;
            internal readonly Vector3 BLat, BUp, BNeck, BHead;

            internal BodyFrame(Vector3 nLat, Vector3 nUp, Vector3 nNeck, Vector3 nHead, Vector3 bLat, Vector3 bUp, Vector3 bNeck, Vector3 bHead)
            {
                // default(BodyFrame) leaves Valid false, so Retarget's default body gives no
                // correction.
                Valid = true;
                NLat = nLat;
                NUp = nUp;
                NNeck = nNeck;
                NHead = nHead;
                BLat = bLat;
                BUp = bUp;
                BNeck = bNeck;
                BHead = bHead;
            }
        }
    }
}

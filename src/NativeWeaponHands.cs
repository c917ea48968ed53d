/*
 * Poses the fingers and arms of one rig from what a Humanoid holds. The constructor builds a Hand
 * for each side from the rig's bone dictionary and the native body's bone dictionary. Apply picks
 * a curl for each hand that is not flagged owned, using the items and the owner's state. It blends
 * that hand's fingers, then moves chosen arms so their grip point meets the native grip. Reset
 * restores the finger rotations captured at construction and clears the properties; until then
 * ContactError keeps the largest fit distance seen.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace BodyReplacer;

// Curls the fingers for what each hand holds and fits the hands to the native body's grip.
internal sealed class NativeWeaponHands
{
    private readonly Hand left;
    private readonly Hand right;

    internal NativeWeaponHands(Dictionary<string, Transform> zalrotro, Dictionary<string, Transform> native)
    {
        left = new Hand(zalrotro, native, "l", "Left", GripData.Left);
        right = new Hand(zalrotro, native, "r", "Right", GripData.Right);
    }

    public float ContactError { get; private set; }
    public float LeftCurl { get; private set; }
    public float RightCurl { get; private set; }
    public bool Active { get; private set; }

    internal void Reset()
    {
        left.Reset();
        right.Reset();
        Active = false;
        ContactError = RightCurl = LeftCurl = 0f;
    }

    /// <summary>
    /// An owned hand is never curled or fitted here. Past the early returns, r ?? l is never null.
    /// With no hand owned, one item is a weapon. With one hand owned, the first test has already
    /// returned if the other hand is empty.
    /// </summary>
    internal void Apply(Humanoid owner, ItemDrop.ItemData r, ItemDrop.ItemData l, bool rightOwned, bool leftOwned)
    {
        // Leave the hands alone while a bow draws or when no free hand holds anything.
        if (l != null && l.m_shared.m_attack.m_bowDraw || rightOwned && (leftOwned || l == null) || leftOwned && r == null)
        {
            return;
        }
        var heldL = !leftOwned && Weapon(l);
        var heldR = !rightOwned && Weapon(r);
        if (!heldL && !heldR && !rightOwned && !leftOwned)
        {
            return;
        }
        Active = true;
        var bowing = !leftOwned && l is { m_shared.m_animationState: ItemDrop.ItemData.AnimationState.Crossbow };
        var shielding = !leftOwned && l is { m_shared.m_itemType: ItemDrop.ItemData.ItemType.Shield };
        var blocking = owner.IsBlocking();
        var striking = (r ?? l).m_shared.m_animationState switch
        {
            ItemDrop.ItemData.AnimationState.TwoHandedClub => blocking || owner.InAttack(),
            ItemDrop.ItemData.AnimationState.Atgeir or ItemDrop.ItemData.AnimationState.TwoHandedAxe
                or ItemDrop.ItemData.AnimationState.Staves => true,
            _ => false,
        };
        // The first matching case wins. A crossbow-style left item gives 0.3 left, and 0.85 right
        // when loaded or 0.12 otherwise. A shield gives 0.85, and a held weapon gives 0.9 left or
        // 1 right. Otherwise blocking gives 0.35, striking 0.7, and an open hand 0.12.
        LeftCurl = bowing ? 0.3f : shielding ? 0.85f
            : heldL ? 0.9f : blocking ? 0.35f
            : striking ? 0.7f : 0.12f;
        RightCurl = bowing ? (owner.IsWeaponLoaded() ? 0.85f : 0.12f)
            : heldR ? 1f : 0.12f;
        if (!leftOwned)
        {
            left.Curl(LeftCurl);
        }
        if (!rightOwned)
        {
            right.Curl(RightCurl);
        }
        if (heldR || (bowing && !rightOwned))
        {
            ContactError = Mathf.Max(ContactError, right.Fit());
        }

        if (!leftOwned && (heldL || shielding || blocking || striking))
        {
            ContactError = Mathf.Max(ContactError, left.Fit());
        }
    }

    /// <summary>
    /// A null item yields a null type, which matches none of the patterns, so an empty hand never
    /// counts as a weapon.
    /// </summary>
    private static bool Weapon(ItemDrop.ItemData item) => item?.m_shared.m_itemType is
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Attach_Atgeir;

    /// <summary>
    /// Holds one side's arm and finger bones with the native wrist and knuckles. Rest and Grip from
    /// the envelope must line up index for index with its Names.
    /// </summary>
    private sealed class Hand
    {
        private readonly Transform upper;
        private readonly Transform lower;
        private readonly Transform wrist;
        private readonly Transform index;
        private readonly Transform middle;
        private readonly Transform nativeWrist;
        private readonly Transform nativeIndex;
        private readonly Transform nativeMiddle;
        private readonly Transform[] fingers;
        private readonly Quaternion[] original;
        private readonly Quaternion[] rest;
        private readonly Quaternion[] grip;

        internal Hand(Dictionary<string, Transform> zalrotro, Dictionary<string, Transform> native,
            string side, string prefix, GripData.Envelope limits)
        {
            upper = zalrotro["upperarm_" + side];
            lower = zalrotro["lowerarm_" + side];
            wrist = zalrotro["hand_" + side];
            index = zalrotro["index_01_" + side];
            middle = zalrotro["middle_01_" + side];
            nativeWrist = native[prefix + "Hand"];
            nativeIndex = native[prefix + "HandIndex1"];
            nativeMiddle = native[prefix + "HandMiddle1"];
            fingers = limits.Names.Select(n => zalrotro[n]).ToArray();
            original = fingers.Select(t => t.localRotation).ToArray();
            rest = limits.Rest;
            grip = limits.Grip;
        }

        internal void Reset()
        {
            for (var i = 0; i < fingers.Length; i++)
            {
                fingers[i].localRotation = original[i];
            }
        }

        /// <summary>
        /// The value is clamped to 0..1, so 0.5 leaves each finger halfway between its stored rest
        /// and grip rotations.
        /// </summary>
        internal void Curl(float value)
        {
            value = Mathf.Clamp01(value);
            for (var i = 0; i < fingers.Length; i++)
            {
                fingers[i].localRotation = Quaternion.Slerp(rest[i], grip[i], value);
            }
        }

        /// <summary>
        /// The target sits 55% of the way from the native wrist to the midpoint of its index and
        /// middle knuckles, and local is the same 55% point on this hand in wrist space. The wrist
        /// is placed so that point lands on the target under the current rotation, the arm is
        /// solved toward it, and the leftover distance is returned.
        /// </summary>
        internal float Fit()
        {
            var target = Vector3.Lerp(nativeWrist.position,
                ((nativeIndex.position + nativeMiddle.position) * 0.5f), 0.55f);
            var local = wrist.InverseTransformPoint((index.position + middle.position) * 0.5f) * 0.55f;
            var rotation = wrist.rotation;
            var wristPosition = target - (rotation * Vector3.Scale(local, wrist.lossyScale));
            GripArmSolver.Solve(upper, lower, wrist, wristPosition, rotation);
            return Vector3.Distance(wrist.TransformPoint(local), target);
        }
    }
}

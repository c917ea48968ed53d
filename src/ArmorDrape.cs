using System.Collections.Generic;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace BodyReplacer;

// Adds a helper bone per thigh to an armor shell and turns it so the hanging
// part follows the legs. When the legs fold (sitting) or the body tips over
// (lying), a MagicaCloth sit cloth is blended in and its colliders are placed
// under the hips.
internal sealed class ArmorDrape : MonoBehaviour
{
    internal static readonly List<ArmorDrape> Active = new();

    internal static float LieStart = 40f;
    internal static float LieFull = 65f;

    // Both thighs raised ramps the fold in from 20 to 50 degrees; one thigh
    // alone from 90 to 110.
    internal const float BothStart = 20f;
    internal const float BothFull = 50f;
    internal const float OneStart = 90f;
    internal const float OneFull = 110f;

    internal const float FadeSeconds = 0.2f;
    internal const float SeatBelowHips = 0.1f;
    internal const float SitMaxSpeed = 2.5f;

    internal static float GroundDrop = 0.02f;
    internal static float LieMaxDistance = 0.5f;

    // Cloth reach while the legs move, eased up to the pose's full reach
    // once they have been still for SettleDelay over SettleRamp seconds.
    internal static float ReachMoving = 0.1f;
    internal static float SettleDelay = 0.4f;
    internal static float SettleRamp = 1.2f;
    internal static float MoveRate = 60f;

    private static readonly int GroundMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    internal static float GroundSitHeight = 0.3f;
    internal static float GroundMaxDistance = 0.12f;

    // 0: bed plane at the ray hit under the hips, 1: at the player's root,
    // otherwise the lower of the two.
    internal static int BedPlane = 1;
    internal static float LieDrop = 0.06f;

    internal static bool DebugLog = false;

    // Horizontal speed range over which the both-legs fold fades out.
    internal static float SneakStill = 0.2f;
    internal static float SneakWalk = 0.6f;

    internal static float GravityHang = 1f;

    private sealed class Side
    {
        public Transform thigh;
        public Transform knee;
        public Transform helper;
        public Quaternion rest;
        public Vector3 axis0;
        public float lift;
    }

    private readonly List<Side> sides = new();
    private Vector3 fwd, up, lat;
    private float lift;
    private MagicaCloth cloth;

    private ColliderComponent seat;
    private ColliderComponent ground;
    private Player player;
    private float blend;
    private float nextLog;
    private float nextBedLog;
    private float curReach = -1f;
    private int poseMode = -1;
    private bool lyingMode;
    private float settle;
    private bool playerLooked;
    private float prevL, prevR, prevTilt;

    internal void AttachSitCloth(MagicaCloth c, ColliderComponent s, ColliderComponent g)
    {
        cloth = c;
        seat = s;
        ground = g;
        player = GetComponentInParent<Player>();
        blend = 0f;
    }

    // The body's bones and the fields of the shell's drape entry.
    private struct Entry { public Transform[] bones; public string[] fields; }

    private static int FindBone(string name, ref Entry a)
    {
        for (int i = 0; i < a.bones.Length; i++)
            if (a.bones[i] && a.bones[i].name == name) return i;
        return -1;
    }

    private static float ReadFloat(int index, ref Entry a)
    {
        return float.Parse(a.fields[index],
            System.Globalization.CultureInfo.InvariantCulture);
    }

    // Appends a helper bone for each thigh to the body's bones and returns
    // the new bone array, or null if the entry or the mesh does not fit.
    internal static Transform[] Bones(SkinnedMeshRenderer r,
        SkinnedMeshRenderer body, Mesh mesh, string entry)
    {
        var f = entry.Split('|');
        // Fields 0-4 are bone names (thighs, knees, chest), 5-7 the forward axis, 8-10 the up axis
        // and 11 the lift share. float.Parse throws on a field that is not a number.
        if (f.Length < 12) return null;

        Entry a; a.bones = body.bones; a.fields = f;
        Matrix4x4[] bp = body.sharedMesh.bindposes;
        int thigh0 = FindBone(f[0], ref a), thigh1 = FindBone(f[1], ref a),
            knee0 = FindBone(f[2], ref a), knee1 = FindBone(f[3], ref a),
            chest = FindBone(f[4], ref a);
        // The shell mesh must carry exactly two more bind poses than the body has bones, one for
        // each helper appended at indices bones.Length and bones.Length + 1.
        if (thigh0 < 0 || thigh1 < 0 || knee0 < 0 || knee1 < 0 || chest < 0
            || mesh.bindposes.Length != a.bones.Length + 2)
            return null;

        var comp = r.gameObject.AddComponent<ArmorDrape>();

        // The axes live in the frame of the thigh's parent, falling back to
        // the chest's bind pose when that parent is not skinned.
        var pb = a.bones[thigh0].parent;
        int pi = System.Array.IndexOf(a.bones, pb);
        // Bind poses map shell mesh space into a bone's local space, so p turns the mesh-space
        // axes from the entry into the parent frame.
        Matrix4x4 p = pi >= 0 ? bp[pi] : bp[chest];
        comp.fwd = p.MultiplyVector(new Vector3(
            ReadFloat(5, ref a), ReadFloat(6, ref a), ReadFloat(7, ref a))).normalized;
        comp.up = p.MultiplyVector(new Vector3(
            ReadFloat(8, ref a), ReadFloat(9, ref a), ReadFloat(10, ref a))).normalized;
        // Perpendicular to up and fwd; if the entry gives parallel axes the cross is zero and lat
        // becomes the zero vector.
        comp.lat = Vector3.Cross(comp.up, comp.fwd).normalized;
        comp.lift = Mathf.Clamp01(ReadFloat(11, ref a));

        var bones = new Transform[a.bones.Length + 2];
        System.Array.Copy(a.bones, bones, a.bones.Length);

        var pairs = new[] {
            (thigh0, knee0, 0),
            (thigh1, knee1, 1),
        };

        foreach (var (ti, ki, side) in pairs)
        {
            var thigh = a.bones[ti];
            var knee = a.bones[ki];

            var helper = new GameObject(
                "zalrotro_skirt_hang_" + (side == 0 ? "l" : "r"));
            helper.transform.SetParent(thigh.parent, false);

            // The thigh's rest rotation relative to the parent frame.
            Matrix4x4 skin = p * bp[ti].inverse;

            comp.sides.Add(new Side {
                thigh = thigh,
                knee = knee,
                helper = helper.transform,
                rest = skin.rotation,
                axis0 = (p.MultiplyPoint3x4(bp[ki].inverse.MultiplyPoint3x4(Vector3.zero))
                       - p.MultiplyPoint3x4(bp[ti].inverse.MultiplyPoint3x4(Vector3.zero))).normalized
            });

            // Same parent and local position as the thigh, so the helper pivots where the thigh
            // does.
            helper.transform.localPosition = thigh.localPosition;
            helper.transform.localRotation = comp.sides[comp.sides.Count - 1].rest;

            bones[a.bones.Length + side] = helper.transform;
        }

        Active.Add(comp);
        // Poses the helpers at once instead of waiting for the next Follow call.
        comp.Follow();
        return bones;
    }

    // Fold factor for one leg: both thighs raised (faded out while moving)
    // or this thigh raised alone, whichever is higher.
    private static float Flex(float own, float other, float moving)
    {
        // The both-legs fold is only as strong as the lower thigh. Own 60, other 30 degrees,
        // standing still: InverseLerp(20, 50, 30) is 1/3, SmoothStep gives about 0.26. 60 is below
        // OneStart, so the result is 0.26.
        float bothDeg = Mathf.Min(own, other) * Mathf.Rad2Deg;
        float ownDeg = own * Mathf.Rad2Deg;
        return Mathf.Max(
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(BothStart, BothFull, bothDeg))
                * (1f - moving),
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(OneStart, OneFull, ownDeg)));
    }

    // Pitch is measured from -up toward fwd, spread is the sideways swing
    // toward lat.
    private void Angles(Vector3 a, out float pitch, out float spread)
    {
        // The clamp keeps rounding past ±1 out of Asin.
        spread = Mathf.Asin(
            Mathf.Clamp(Vector3.Dot(a, lat), -1f, 1f));
        // Pitch is 0 along -up and 90 degrees along fwd.
        pitch = Mathf.Atan2(
            Vector3.Dot(a, fwd), -Vector3.Dot(a, up));
    }

    internal void Follow()
    {
        // Flex and the lie test index sides 0 and 1 directly, so both must exist.
        bool live = cloth && sides.Count == 2;

        for (int i = 0; i < sides.Count; i++)
        {
            Side s = sides[i];
            // A leg with missing bones reads as unlifted, so the other leg's Flex does not use a
            // stale value.
            if (!s.thigh || !s.knee || !s.helper) { s.lift = 0f; continue; }
            var par = s.thigh.parent;
            Vector3 ds = (par.InverseTransformPoint(s.knee.position)
                        - par.InverseTransformPoint(s.thigh.position)).normalized;
            Angles(s.axis0, out float p0, out _);
            Angles(ds, out float p1, out _);

            // How far the thigh has pitched away from its rest pose.
            s.lift = Mathf.DeltaAngle(p0 * Mathf.Rad2Deg, p1 * Mathf.Rad2Deg)
                * Mathf.Deg2Rad;
        }

        if (!playerLooked)
        {
            playerLooked = true;
            // Looked up once only; a player missing on the first Follow is not searched for again.
            if (!player) player = GetComponentInParent<Player>();
        }
        float moving = 0f;
        // Unity's InverseLerp returns 0 when both bounds match; the check keeps moving at 0 for an
        // empty or inverted range.
        if (live && player && SneakWalk > SneakStill)
        {
            Vector3 pv = player.GetVelocity();
            moving = Mathf.InverseLerp(SneakStill, SneakWalk,
                new Vector2(pv.x, pv.z).magnitude);
        }
        float foldL = live ? Flex(sides[0].lift, sides[1].lift, moving) : 0f;
        float foldR = live ? Flex(sides[1].lift, sides[0].lift, moving) : 0f;

        float lie = 0f;
        if (live && sides[0].thigh && sides[1].thigh)
        {
            // Lying is read from how far the rest leg axis has tipped away
            // from straight down.
            Vector3 front = sides[0].thigh.parent.TransformDirection(
                (sides[0].axis0 + sides[1].axis0).normalized);
            // About 0 standing; lying fades in between LieStart and LieFull degrees.
            var tip = Vector3.Angle(front, Vector3.down);
            lie = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(LieStart, LieFull, tip));

            // Settle time restarts whenever the legs or the tilt move faster
            // than MoveRate degrees per second.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            // Lifts are radians and tip is degrees, so the lifts are converted first. The prev
            // values start at 0, so the first frame usually counts as moving.
            float rate = Mathf.Max(Mathf.Max(
                Mathf.Abs(sides[0].lift - prevL),
                Mathf.Abs(sides[1].lift - prevR)) * Mathf.Rad2Deg,
                Mathf.Abs(tip - prevTilt)) / dt;
            prevL = sides[0].lift;
            prevR = sides[1].lift;
            prevTilt = tip;
            settle = rate > MoveRate ? 0f : settle + dt;
        }

        for (int i = 0; i < sides.Count; i++)
        {
            Side s = sides[i];
            if (!s.thigh || !s.knee || !s.helper) continue;

            var par = s.thigh.parent;
            Vector3 ds = (par.InverseTransformPoint(s.knee.position)
                        - par.InverseTransformPoint(s.thigh.position)).normalized;

            Angles(s.axis0, out float p0, out _);
            Angles(ds, out _, out float sr1);
            float f = s.lift;

            float fa = Mathf.Max(i == 0 ? foldL : foldR, lie);
            Vector3 dd = par.InverseTransformDirection(Vector3.down);
            Angles(dd, out float pr, out _);

            // A raised thigh lifts the hang by the shell's lift share, fully
            // while folded; the rest of the hang is pulled toward gravity.
            float ftotal = p0 + (f > 0 ? f * (lift + (1f - lift) * fa) : f)
                         + pr * (1f - fa) * GravityHang;
            // Sideways swing comes straight from the current thigh.
            Vector3 aim = Mathf.Cos(sr1) * (Mathf.Cos(ftotal) * -up
                                          + Mathf.Sin(ftotal) * fwd)
                        + Mathf.Sin(sr1) * lat;

            s.helper.localPosition = s.thigh.localPosition;
            // Turns the rest pose so its leg axis points along aim.
            s.helper.localRotation =
                Quaternion.FromToRotation(s.axis0, aim.normalized) * s.rest;
        }

        // A tie between lie and fold counts as sitting.
        if (live) SitCloth(Mathf.Max(Mathf.Max(foldL, foldR), lie),
            lie > Mathf.Max(foldL, foldR));

        if (live && DebugLog && Time.time > nextLog)
        {
            nextLog = Time.time + 0.5f;
            BodyReplacerMod.Log.LogDebug(
                $"sit cloth flex: lift L {sides[0].lift * Mathf.Rad2Deg:F0} " +
                $"R {sides[1].lift * Mathf.Rad2Deg:F0} deg, " +
                $"follow {foldL:F2}/{foldR:F2}, lie {lie:F2}, " +
                $"blend {blend:F2}, cloth {cloth && cloth.enabled}");
        }
    }

    // Places the ground collider under the hips, at the player's root less
    // the drop; in bed the plane comes from BedPlane. When the player is
    // attached (and not in bed) it is moved well below the hips.
    private void PlaceGround()
    {
        if (!ground || !player || sides.Count < 2
            || !sides[0].thigh || !sides[1].thigh)
            return;

        var p = 0.5f * (sides[0].thigh.position + sides[1].thigh.position);

        float drop = lyingMode ? LieDrop : GroundDrop;

        bool embedded = !player.IsAttached();
        float y = player.transform.position.y - drop;

        if (player.InBed())
        {
            // Starts SeatBelowHips above the hips midpoint and looks 1.5 m down.
            bool hit = Physics.Raycast(p + Vector3.up * SeatBelowHips,
                Vector3.down, out var h, 1.5f, GroundMask);
            float feet = player.transform.position.y;
            // A missed ray falls back to the root, so every BedPlane mode then gives the root.
            float top = hit ? h.point.y : feet;
            y = (BedPlane == 0 ? top
               : BedPlane == 1 ? feet
               : Mathf.Min(feet, top)) - drop;
            embedded = true;

            if (DebugLog && Time.time > nextBedLog)
            {
                nextBedLog = Time.time + 2f;
                BodyReplacerMod.Log.LogDebug(
                    $"sit cloth bed: hips {p.y:F2} root {feet:F2} bed top " +
                    $"{(hit ? $"{h.point.y:F2} ({h.collider.name})" : "none")} " +
                    $"plane {y:F2}");
            }
        }

        // Ten metres below the hips keeps the collider out of reach while the player is attached.
        ground.transform.SetPositionAndRotation(
            new Vector3(p.x, embedded ? y : p.y - 10f, p.z),
            Quaternion.identity);
    }

    // Unattached with the hips less than GroundSitHeight above the root.
    private bool OnGround()
    {
        return player && !player.IsAttached() && sides.Count == 2
            && sides[0].thigh && sides[1].thigh
            && 0.5f * (sides[0].thigh.position.y + sides[1].thigh.position.y)
                - player.transform.position.y < GroundSitHeight;
    }

    // Sets the cloth's max distance for the pose: 0 sitting, 1 on the
    // ground, 2 lying.
    private void Reach(int pose, bool force)
    {
        bool lying = pose == 2;
        float max = pose == 0 ? ArmorCloth.SitMaxDistance
                  : pose == 1 ? GroundMaxDistance
                  : LieMaxDistance;

        float settled = Mathf.SmoothStep(0f, 1f,
            Mathf.InverseLerp(SettleDelay, SettleDelay + SettleRamp, settle));
        // The moving reach never exceeds the pose's max. With max 0.5 and settle 1.0 s:
        // InverseLerp(0.4, 1.6, 1.0) is 0.5, SmoothStep 0.5, want Lerp(0.1, 0.5, 0.5) = 0.3 m.
        float want = Mathf.Lerp(Mathf.Min(ReachMoving, max), max, settled);

        // Quantised to 2 cm steps so the ease does not rewrite the cloth
        // parameters every frame.
        want = Mathf.Round(want * 50f) / 50f;

        if (!force && pose == poseMode && Mathf.Abs(want - curReach) < 0.001f) return;

        if (DebugLog && (force || pose != poseMode))
        {
            var where = pose == 1 ? "on the ground" : pose == 2 ? "lying" : "sitting";
            BodyReplacerMod.Log.LogDebug(
                $"sit cloth reach {where} {want:F2} -> {max:F2} m");
        }

        curReach = want;
        // PlaceGround reads this to choose LieDrop or GroundDrop.
        lyingMode = lying;
        poseMode = pose;

        cloth.SerializeData.motionConstraint.maxDistance
            = new CurveSerializeData(want);
        // MagicaCloth only takes up edits to SerializeData after SetParameterChange.
        cloth.SetParameterChange();
    }

    // Fades the sit cloth toward the target blend; switches it off at once
    // while the unattached player is airborne, dodging or moving.
    private void SitCloth(float target, bool lying)
    {
        if (!cloth || !cloth.IsValid()) return;

        if (player && !player.IsAttached())
        {
            if (!player.IsOnGround() || player.InDodge()
                || new Vector2(player.GetVelocity().x,
                               player.GetVelocity().z).magnitude >= SitMaxSpeed)
            {
                if (cloth.enabled)
                {
                    // Reset so the next switch-on fades in from zero.
                    blend = 0f;
                    cloth.blendWeightProperty = 0f;
                    cloth.enabled = false;
                    if (DebugLog) BodyReplacerMod.Log.LogDebug("sit cloth off (moving)");
                }
                return;
            }
        }

        // A full fade from 0 to 1 takes FadeSeconds.
        blend = Mathf.MoveTowards(blend, target, Time.deltaTime / FadeSeconds);

        if (blend > 0.001f)
        {
            PlaceGround();

            int pose = lying ? 2 : OnGround() ? 1 : 0;

            if (!cloth.enabled)
            {
                cloth.enabled = true;
                // Reach is set before ResetCloth, so the reset starts with the pose's reach.
                Reach(pose, force: true);
                cloth.ResetCloth();
                if (DebugLog)
                    BodyReplacerMod.Log.LogDebug(
                        $"sit cloth on (flex {target:F2}{(lying ? ", lying" : "")})");
            }
            else
            {
                Reach(pose, force: false);
            }

            cloth.blendWeightProperty = blend;

            if (seat && sides.Count == 2 && sides[0].thigh)
            {
                // Between the hips; only placed under them while attached or
                // emoting, otherwise moved out of the way.
                var p = 0.5f * (sides[0].thigh.position + sides[1].thigh.position);
                bool embedded = player
                    && (player.IsAttached() || player.InEmote());

                float planeY = p.y - SeatBelowHips;

                if (seat is MagicaPlaneCollider)
                {
                    seat.transform.SetPositionAndRotation(
                        new Vector3(p.x, embedded ? planeY
                            : player ? player.transform.position.y : p.y - 1f, p.z),
                        Quaternion.identity);
                }
                else
                {
                    var d = sides[1].thigh.position - sides[0].thigh.position;
                    d.y = 0f;

                    // The collider's up axis lies along the horizontal hip line. Right is the
                    // fallback when the thighs are under 1 mm apart horizontally.
                    var tilt = Quaternion.FromToRotation(Vector3.up,
                        d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.right);

                    seat.transform.SetPositionAndRotation(
                        embedded
                            ? new Vector3(p.x, planeY - ArmorCloth.SitSeatRadius, p.z)
                            : p + Vector3.down * 10f,
                        tilt);
                }
            }
        }
        else if (cloth.enabled)
        {
            cloth.blendWeightProperty = 0f;
            cloth.enabled = false;
            if (DebugLog) BodyReplacerMod.Log.LogDebug("sit cloth off");
        }
    }

    private void OnDestroy()
    {
        // Drops out of the list filled in Bones.
        Active.Remove(this);

        // Helpers sit under the thigh's parent, not under this object, so they are destroyed here.
        foreach (var s in sides)
            if (s.helper) Destroy(s.helper.gameObject);
    }
}

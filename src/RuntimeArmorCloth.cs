using MagicaCloth2;
using UnityEngine;

namespace BodyReplacer;

// A cloth simulation that follows its player's crouch and recovers once the pose is plain.
public sealed class RuntimeArmorCloth : MagicaCloth
{
    internal Player Player;
    internal bool ResetWhenPlain;
    public float Breast = -1f;
    internal float Radius;
    internal float CrouchRadius;
    private bool crouched;
    private CurveSerializeData normalDamping;

    // While drawing, damping is raised so the cloth holds still; afterwards it is restored.
    internal void PrepareBowDamping(bool drawing)
    {
        // A saved normalDamping marks a draw in progress, so repeated calls with the same state do
        // nothing.
        if (drawing == (normalDamping != null)) return;
        if (drawing)
        {
            normalDamping = SerializeData.damping;
            // Cloned so the saved curve keeps its value; damping is raised to at least 0.9.
            var still = normalDamping.Clone();
            still.value = Mathf.Max(still.value, .9f);
            SerializeData.damping = still;
        }
        else
        {
            SerializeData.damping = normalDamping;
            normalDamping = null;
        }
        // Lets the simulation pick up the changed parameters.
        SetParameterChange();
    }

    internal static bool Plain(Player p) =>
        !p.IsCrouching() && !p.IsAttached() && !p.InEmote() && !p.InDodge() && p.IsOnGround();

    private void Start()
    {
    }

    private void LateUpdate()
    {
        if (!Player)
        {
            return;
        }
        // Crouching switches to the tighter radius; standing restores the normal one
        // and resets the cloth once the pose is plain.
        if (CrouchRadius > 0f && Player.IsCrouching() != crouched)
        {
            crouched = !crouched;
            SerializeData.radius = new CurveSerializeData(crouched ? CrouchRadius : Radius);
            SetParameterChange();
            // Growing back to the larger radius asks for a reset once the pose is plain.
            if (!crouched && Radius > CrouchRadius)
            {
                ResetWhenPlain = true;
            }
        }
        // Once the pose is finished, so the recovery motion is simulated.
        if (ResetWhenPlain && Plain(Player))
        {
            ResetWhenPlain = false;
            ResetCloth(false);
        }
    }
}

using MagicaCloth2;
using UnityEngine;

namespace BodyReplacer
{
    // Runs ahead of each cloth simulation step for the local player: prepares the cape's bow
    // damping, applies the bow lean and lets the visual follow before the solve.
    internal sealed class CapePoseSync : MonoBehaviour
    {
        internal Player Player;
        internal RuntimeArmorCloth Cloth;

        private void Awake() => MagicaManager.OnPreSimulation += Prepare;
        /// <summary>
        /// The event is static, so without removal it would keep calling into a destroyed
        /// component.
        /// </summary>
        private void OnDestroy() => MagicaManager.OnPreSimulation -= Prepare;

        // Only while the female model's visual is showing and the cloth is active.
        private void Prepare()
        {
            if (!Player || Player != Player.m_localPlayer) return;
            if (Player.GetPlayerModel() != 1 || !Cloth || !Cloth.isActiveAndEnabled) return;
            if (!Player.TryGetComponent<ZalrotroVisual>(out var v) || !v.Active) return;
            Cloth.PrepareBowDamping(Player.IsDrawingBow());
            BowAimBend.Apply(Player); // the lean this frame, ahead of the solve
            // Runs after the lean so the visual follows this frame's bent spine.
            v.FollowAfterNative(false);
        }
    }
}

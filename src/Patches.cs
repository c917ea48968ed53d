/*
 * Harmony patches that fit the replacement body into the game's equipment updates and frame
 * updates. When equipment visuals update, VisualUpdatePatch attaches, swaps or refreshes a
 * ZalrotroVisual follower; ArmorUpdatePatch then runs at lower priority and syncs armor, tattoos
 * and beard onto it. In each late update, followers take the finished native pose, armor drapes
 * follow them, and scalps and hair masks are drawn last. The local player gets an extra pass after
 * its own LateUpdate. The remaining patches track items while they are attached and redirect the
 * creator, barber and style-fork screens and their cameras.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using CyvaNix.ModSettings;

namespace BodyReplacer
{
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    static class VisualUpdatePatch
    {
        static void Postfix(VisEquipment __instance)
        {
            // Replacement is off entirely when the bundle failed to load; armor stands and objects
            // without a body model stay native.
            if (!BodyReplacerMod.VisualPrefab || !__instance.m_isPlayer || __instance.m_isArmorStand || !__instance.m_bodyModel)
                return;
            var character = __instance.TryGetComponent(out Character found) ? found : null;
            var follower = __instance.GetComponent<ZalrotroVisual>();
            // Anything that is not a Player, or that carries the ZalrotroLookApi.Creature
            // component, counts as a creature.
            bool isCreature = (character && character is not Player) || __instance.TryGetComponent(out ZalrotroLookApi.Creature _);
            if (isCreature && !MainConfig.creaturesAsZalrotro.Value)
            {
                // With creature replacement disabled, an existing follower is refreshed with false
                // rather than destroyed, and no new follower is created.
                if (follower) follower.Refresh(__instance, false);
                return;
            }
            var wanted = BodyProfile.ForModel(ZalrotroVisual.CurrentModel(__instance));
            // When the model switches profile, for example from female to male, the old follower
            // is restored and destroyed immediately. Destroy would wait until the end of the
            // frame, so later lookups in this same update could still find the old follower. A
            // null wanted profile keeps the follower and refreshes it with false.
            if (follower && follower.Profile != null && wanted != null && follower.Profile != wanted)
            {
                follower.Restore();
                UnityEngine.Object.DestroyImmediate(follower);
                follower = null;
            }
            var zalrotro = wanted != null;
            if (!follower && zalrotro)
                follower = __instance.gameObject.AddComponent<ZalrotroVisual>();
            if (follower)
                follower.Refresh(__instance, zalrotro);
        }
    }

    [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
    static class FinalizedPosePatch
    {
        static void Postfix()
        {
            // The loop walks from the end, so an instance that removes itself from Instances
            // during the call does not make it skip another.
            for (var i = ZalrotroVisual.Instances.Count - 1; i >= 0; i--)
                ZalrotroVisual.Instances[i].FollowAfterNative(false);
        }
    }

    [HarmonyPatch(typeof(Player), "LateUpdate")]
    static class FinalizedPoseAfterPlayerPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance)
        {
            // Runs last among Player.LateUpdate postfixes, and only for the local player with an
            // active follower. The bow bend is applied before the follower copies the pose.
            if (__instance != Player.m_localPlayer || !__instance.TryGetComponent(out ZalrotroVisual follower) || !follower.Active)
                return;
            BowAimBend.Apply(__instance);
            follower.FollowAfterNative(local: true);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
    static class LodAfterVanillaPatch
    {
        static void Postfix(VisEquipment __instance)
        {
            // Runs after the native LOD rebuild so that the follower joins the group the game has
            // just rebuilt.
            if (__instance.TryGetComponent(out ZalrotroVisual follower) && follower.Active)
                follower.JoinLodGroup();
        }
    }

    /// <summary>
    /// Hides another player's avatar when the camera comes closer to its collider capsule than
    /// the near clip plane reaches.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
    static class RemoteCameraHidePatch
    {
        static readonly AccessTools.FieldRef<Character, ZNetView> NetView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        static readonly Action<Character, bool> SetVisible =
            AccessTools.MethodDelegate<Action<Character, bool>>(AccessTools.Method(typeof(Character), "SetVisible"));

        static void Postfix(Humanoid __instance)
        {
            var player = __instance as Player;
            // Only remote players with a valid network view and an active follower are checked;
            // the local player is never hidden here.
            if (player == null || player == Player.m_localPlayer)
                return;
            var nview = NetView(player);
            if (!nview || !nview.IsValid() || !player.TryGetComponent(out ZalrotroVisual follower) || !follower.Active)
                return;
            var camera = Camera.main;
            var collider = player.GetCollider();
            if (!camera || !collider)
                return;
            // Gives the distance from the camera to a corner of the near clip plane: near·sqrt(1 +
            // tan²·(1 + aspect²)), where tan comes from the vertical half-angle. With near 0.1, a
            // field of view of 60 and aspect 16/9, this is 0.1·sqrt(1 + 0.333·4.16) ≈ 0.155.
            var tan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var nearPlane = camera.nearClipPlane * Mathf.Sqrt(1f + tan * tan * (1f + camera.aspect * camera.aspect));
            var t = collider.transform;
            var scale = t.lossyScale;
            // Capsule directions 0, 1 and 2 mean the local x, y and z axes. The radius scales by
            // the largest axis scale, and the segment half-length is clamped at zero; for example,
            // height 1.8 and radius 0.3 at scale 1 give a core segment 1.2 long.
            var up = collider.direction == 0 ? t.right : collider.direction == 2 ? t.forward : t.up;
            var axisScale = collider.direction == 0 ? Mathf.Abs(scale.x) : collider.direction == 2 ? Mathf.Abs(scale.z) : Mathf.Abs(scale.y);
            var radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            var half = Mathf.Max(0f, collider.height * 0.5f * axisScale - radius);
            var bottom = t.TransformPoint(collider.center) - up * half;
            var axis = up * (2f * half);
            var cameraPosition = camera.transform.position;
            // Projecting the camera onto the core segment and clamping to [0, 1] gives the closest
            // point on it; subtracting the radius then gives the gap to the surface. A degenerate
            // segment uses its bottom point.
            var weight = axis.sqrMagnitude > 0.000001f ? Mathf.Clamp01(Vector3.Dot(cameraPosition - bottom, axis) / axis.sqrMagnitude) : 0f;
            if (Vector3.Distance(cameraPosition, bottom + axis * weight) - radius < nearPlane)
                SetVisible(player, false);
        }
    }

    [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
    static class ScalpAfterFollowerPatch
    {
        /// <summary>
        /// Last priority places this after follower posing and armor drapes in the same late
        /// update.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix() => ZalrotroVisual.DrawScalps();
    }

    [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
    static class HairClipAfterFollowerPatch
    {
        /// <summary>
        /// Hair masks are also drawn from the finished poses, after posing and drapes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix() => ZalrotroVisual.DrawHairMasks();
    }

    /// <summary>
    /// Forced depth of field is switched off while any Zalrotro visual is active.
    /// </summary>
    [HarmonyPatch(typeof(CameraEffects), "LateUpdate")]
    static class MenuDofPatch
    {
        static void Postfix(CameraEffects __instance)
        {
            // Acts only while depth of field is forced and currently enabled; missing or destroyed
            // components are skipped. Because this runs after every CameraEffects.LateUpdate, the
            // effect stays off in every frame an active visual exists.
            if (!__instance.m_forceDof || __instance.m_dof is not Behaviour dof || !dof || !dof.enabled)
                return;
            foreach (var f in ZalrotroVisual.Instances)
                if (f && f.Active) { dof.enabled = false; break; }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    static class ArmorUpdatePatch
    {
        /// <summary>
        /// Low priority runs this after VisualUpdatePatch has created or refreshed the follower in
        /// the same update.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer || !__instance.TryGetComponent(out ZalrotroVisual follower))
                return;
            // An armor component is created only for an active follower, but one that already
            // exists is still synced while the follower is inactive. Tattoos and beard are synced
            // right after armor on every pass that gets this far.
            if (!__instance.TryGetComponent(out ZalrotroArmor armor))
            {
                if (!follower.Active)
                    return;
                armor = __instance.gameObject.AddComponent<ZalrotroArmor>();
            }
            armor.Sync(__instance, follower);
            if (!__instance.TryGetComponent(out ZalrotroTattoos tattoos))
                tattoos = __instance.gameObject.AddComponent<ZalrotroTattoos>();
            tattoos.Sync(__instance, follower);
            if (!__instance.TryGetComponent(out ZalrotroBeard beard))
                beard = __instance.gameObject.AddComponent<ZalrotroBeard>();
            beard.Sync(__instance, follower);
        }
    }

    // Records the item being attached for ArmorCloth while the attach runs
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    static class AttachArmorPatch
    {
        /// <summary>
        /// Attaching holds the item hash for the length of the native call and goes back to 0
        /// afterwards.
        /// </summary>
        static void Prefix(int itemHash) => ArmorCloth.Attaching = itemHash;
        static void Postfix() => ArmorCloth.Attaching = 0;
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    static class AttachItemPatch
    {
        static void Prefix(int itemHash) => ArmorCloth.Attaching = itemHash;
        static void Postfix() => ArmorCloth.Attaching = 0;
    }

    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    static class SetupClothPatch
    {
        /// <summary>
        /// Low priority lets other prefixes run first. ArmorCloth is called before and after the
        /// native cloth setup for the same item.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Prefix(VisEquipment __instance, GameObject item) => ArmorCloth.BeforeSetupCloth(__instance, item);
        static void Postfix(VisEquipment __instance, GameObject item) => ArmorCloth.AfterSetupCloth(__instance, item);
    }

    [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate")]
    static class ArmorDrapeAfterPosePatch
    {
        [HarmonyPriority(Priority.Low)]
        static void Postfix()
        {
            // Destroyed drapes are pruned while walking backwards, so removals do not shift
            // entries not yet visited; disabled drapes stay listed but are not moved. Low priority
            // places this after follower posing and before the scalp and hair-mask passes.
            for (var i = ArmorDrape.Active.Count - 1; i >= 0; i--)
            {
                var drape = ArmorDrape.Active[i];
                if (!drape)
                    ArmorDrape.Active.RemoveAt(i);
                else if (drape.isActiveAndEnabled)
                    drape.Follow();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetupVisEquipment")]
    static class MirrorEquipmentPatch
    {
        static void Postfix(Player __instance, VisEquipment visEq)
        {
            if (BodyReplacerMod.Replacing && visEq)
                Appearance.Mirror(__instance, visEq);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "UpdateCamera")]
    static class CreatorZoomPatch
    {
        static readonly AccessTools.FieldRef<FejdStartup, Vector3> CamSpeed = AccessTools.FieldRefAccess<FejdStartup, Vector3>("camSpeed");
        static readonly AccessTools.FieldRef<FejdStartup, Vector3> CamRotSpeed = AccessTools.FieldRefAccess<FejdStartup, Vector3>("camRotSpeed");
        static bool holding;

        static void Postfix(FejdStartup __instance)
        {
            var panel = ColorPanel.Creator;
            // Held while zoomed in - or while the full-body preview is spun - so the avatar does not
            // drift back to its authored pose.
            if (panel && (panel.zoom > 0f || panel.orbit.Moved) && panel.PreviewShown && __instance.m_characterSelectScreen.activeSelf)
            {
                holding = true;
                // While holding, the panel's placement overwrites the native camera result in
                // every frame.
                panel.Place(__instance);
                return;
            }
            if (holding)
            {
                holding = false;
                // On release, the stored camera speeds are zeroed once, so the native camera
                // starts again from rest instead of carrying speed built up before the hold.
                CamSpeed(__instance) = Vector3.zero;
                CamRotSpeed(__instance) = Vector3.zero;
            }
            if (panel && panel.fill)
                panel.fill.enabled = false;
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnHairLeft")]
    static class HairLeftPatch
    {
        /// <summary>
        /// Returning false skips the native handler, so StepHair and StepBeard decide whether the
        /// game's own hair and beard cycling still runs.
        /// </summary>
        static bool Prefix(PlayerCustomizaton __instance) => ColorPanel.StepHair(__instance, -1);
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnHairRight")]
    static class HairRightPatch
    {
        static bool Prefix(PlayerCustomizaton __instance) => ColorPanel.StepHair(__instance, 1);
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnBeardLeft")]
    static class BeardLeftPatch
    {
        static bool Prefix(PlayerCustomizaton __instance) => ColorPanel.StepBeard(__instance, -1);
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnBeardRight")]
    static class BeardRightPatch
    {
        static bool Prefix(PlayerCustomizaton __instance) => ColorPanel.StepBeard(__instance, 1);
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "Update")]
    static class ColorPanelRefreshPatch
    {
        /// <summary>
        /// The slider taken out here reaches Postfix and Finalizer through __state; it stays null
        /// when the panel is not involved.
        /// </summary>
        static void Prefix(PlayerCustomizaton __instance, out Slider __state)
        {
            // Native Update drives m_hairTone from the model's hue; for zalrotro the panel drives
            // the tint itself, so hide the slider from native code.
            __state = null;
            if (ColorPanel.IsZalrotro(__instance))
            {
                __state = __instance.m_hairTone;
                __instance.m_hairTone = null;
            }
        }

        // Prefix/postfix alone would skip the restore if the native Update threw, leaving the
        // customization screen's slider reference null.
        static void Postfix(PlayerCustomizaton __instance, Slider __state)
        {
            if (__state) __instance.m_hairTone = __state;
            var panel = __instance.GetComponent<ColorPanel>();
            if (!panel)
                panel = __instance.gameObject.AddComponent<ColorPanel>();
            // The panel is added on first use and then ticked after every native update.
            panel.Tick(__instance);
        }

        /// <summary>
        /// Harmony runs the finalizer whether or not the original threw. Returning the exception
        /// unchanged rethrows it, and null means there was none.
        /// </summary>
        static Exception Finalizer(PlayerCustomizaton __instance, Slider __state, Exception __exception)
        {
            if (__state) __instance.m_hairTone = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnCancel")]
    static class ColorPanelCancelPatch
    {
        /// <summary>
        /// Cancel finishes the panel with true and Apply with false, each before its native handler
        /// runs.
        /// </summary>
        static void Prefix(PlayerCustomizaton __instance)
        { if (__instance.TryGetComponent(out ColorPanel panel)) panel.Finish(true); }
    }

    [HarmonyPatch(typeof(PlayerCustomizaton), "OnApply")]
    static class ColorPanelApplyPatch
    {
        static void Prefix(PlayerCustomizaton __instance)
        { if (__instance.TryGetComponent(out ColorPanel panel)) panel.Finish(false); }
    }

    // The barber GUI counts as visible while the style fork is shown.
    [HarmonyPatch(typeof(PlayerCustomizaton), "IsBarberGuiVisible")]
    static class StyleForkBlocksPatch
    {
        /// <summary>
        /// This only ever turns false into true, so any other reason for the GUI to count as
        /// visible is kept.
        /// </summary>
        static void Postfix(ref bool __result)
        { if (!__result && StyleFork.Visible) __result = true; }
    }

    // The style fork's own customization instance skips the native Update: only the selected hair
    // and beard names and, for bodies without a profile, the hair color are refreshed here.
    [HarmonyPatch(typeof(PlayerCustomizaton), "Update")]
    static class StyleForkOwnUpdatePatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerCustomizaton __instance)
        {
            var fork = StyleFork.current;
            if (!fork || __instance != fork.fork)
                return true;
            // If hair loading fails, or the fork is closed or has no player, the native update is
            // still skipped.
            if (!StyleFork.LoadHair(__instance) || !fork.open || !fork.player)
                return false;
            __instance.m_selectedHair.text = StyleFork.Localize(StyleFork.HairName(__instance));
            __instance.m_selectedBeard.text = StyleFork.Localize(StyleFork.BeardName(__instance));
            // The color is the two hair colors mixed by the tone slider, scaled by a brightness
            // between the minimum and maximum levels. For example, tone 0.5 with level 0 gives the
            // midpoint color at the minimum level.
            if (BodyProfile.For(fork.player) == null)
                fork.player.SetHairColor(Utils.ColorToVec3(
                    Color.Lerp(__instance.m_hairColor0, __instance.m_hairColor1, __instance.m_hairTone.value) *
                    Mathf.Lerp(__instance.m_hairMinLevel, __instance.m_hairMaxLevel, __instance.m_hairLevel.value)));
            return false;
        }
    }

    // Face the customized model rather than the local player: the fork can be framing anyone.
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    static class StyleForkFaceCameraPatch
    {
        static void Postfix(GameCamera __instance)
        {
            if (!StyleFork.Visible)
                return;
            var fork = StyleFork.current;
            var player = fork.player;
            var transform = __instance.transform;
            var eye = player.GetEyePoint();
            var feet = player.transform.position;
            // Ease into the close framing: a linear lerp there steps the camera a long way in the
            // first moments of pinch and scroll, which reads as a jump.
            var followZoom = fork.zoom * fork.zoom * (3f - 2f * fork.zoom);
            // At zoom 0 the camera aims at a point 55% of the way from feet to eye, from 3.2 units
            // away; at full zoom it aims at the eye from 0.9 units.
            var target = Vector3.Lerp(Vector3.Lerp(feet, eye, 0.55f), eye, followZoom);
            var distance = Mathf.Lerp(3.2f, 0.9f, followZoom);
            var facing = player.transform.forward;
            // Facing is flattened to the horizontal and falls back to world forward when the
            // player points straight up or down.
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f)
                facing = Vector3.forward;
            facing.Normalize();
            // The camera sits in front of the player, raised by 0.15 of the distance (0.48 at zoom
            // 0). The orbit then turns both the camera and the target around the feet before the
            // look rotation is set.
            transform.position = fork.orbit.Apply(
                target + facing * distance + Vector3.up * (0.15f * distance), feet);
            target = fork.orbit.Apply(target, feet);
            transform.rotation = Quaternion.LookRotation(target - transform.position);
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    static class EmptyHairPatch
    {
        static void Postfix(Player __instance)
        {
            // Empty names after loading are replaced with the explicit none entries, so later hair
            // and beard code always gets a name.
            if (string.IsNullOrEmpty(__instance.GetHair())) __instance.SetHair("HairNone");
            if (string.IsNullOrEmpty(__instance.GetBeard())) __instance.SetBeard("BeardNone");
        }
    }
}

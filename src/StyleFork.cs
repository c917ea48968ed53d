/*
 * Manages one live copy of the game's barber GUI, placed beside the original. Open checks the
 * player and GUI state, builds the copy on first use or after it was destroyed, and begins a
 * session. Begin snapshots the player's look and syncs the controls; edits then act on the player
 * directly. Close either keeps the edits or writes the snapshot back. Update cancels on Escape or
 * when editing no longer fits the game state.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BodyReplacer;

// A copy of the barber GUI that edits the player's look in place; cancelling restores
// what was there before the window opened.
internal sealed class StyleFork : MonoBehaviour
{
    /// <summary>
    /// The single instance used by Open and Visible; OnDestroy clears it only while it still points
    /// here.
    /// </summary>
    internal static StyleFork current;
    internal PlayerCustomizaton fork;
    internal Player player;
    /// <summary>
    /// Begin takes this snapshot, and a cancelling Close writes it back.
    /// </summary>
    private string hair = "";
    private string beard = "";
    private Vector3 hairColor;
    private Vector3 skinColor;
    private int model;
    internal bool open;
    /// <summary>
    /// Preview zoom in 0..1. It is reset to 0.35 each time the window opens and changed by the
    /// scroll wheel in Update.
    /// </summary>
    internal float zoom = 0.35f;
    internal readonly PreviewOrbit orbit = new();

    /// <summary>
    /// These delegates are bound by name to non-public PlayerCustomizaton members, so the copy can
    /// be driven like the original.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Vector3> SkinColor =
        AccessTools.FieldRefAccess<Player, Vector3>("m_skinColor");
    internal static readonly Func<PlayerCustomizaton, bool> LoadHair =
        AccessTools.MethodDelegate<Func<PlayerCustomizaton, bool>>(
            AccessTools.Method(typeof(PlayerCustomizaton), "LoadHair"));
    internal static readonly Func<PlayerCustomizaton, string> HairName =
        AccessTools.MethodDelegate<Func<PlayerCustomizaton, string>>(
            AccessTools.Method(typeof(PlayerCustomizaton), "GetHair"));
    internal static readonly Func<PlayerCustomizaton, string> BeardName =
        AccessTools.MethodDelegate<Func<PlayerCustomizaton, string>>(
            AccessTools.Method(typeof(PlayerCustomizaton), "GetBeard"));

    internal static bool Visible => current && current.open && current.fork && current.fork.m_rootPanel && current.fork.m_rootPanel.activeInHierarchy;

    internal static string Localize(string token) => Localization.instance?.Localize(token) ?? token;

    /// <summary>
    /// Every path returns a translated message for the caller to show, and only the last means the
    /// window opened. A current instance whose copied GUI is gone is discarded and rebuilt.
    /// </summary>
    internal static string Open()
    {
        var p = Player.m_localPlayer;
        if (!p)
        {
            return Translations.T("bodyreplacer_style_join_world");
        }
        if (Visible)
        {
            return Translations.T("bodyreplacer_style_already_open");
        }
        if (PlayerCustomizaton.IsBarberGuiVisible())
        {
            return Translations.T("bodyreplacer_style_close_barber");
        }
        if (p.IsDead() || p.InCutscene() || p.IsTeleporting())
        {
            return Translations.T("bodyreplacer_style_not_now");
        }
        var template = PlayerCustomizaton.m_barberInstance;
        if (!template)
        {
            return Translations.T("bodyreplacer_style_no_barber");
        }
        if (!current || !current.fork)
        {
            if (current)
            {
                Destroy(current.gameObject);
            }
            current = new GameObject("Zalrotro StyleFork").AddComponent<StyleFork>();
            // After a failed build, current stays set with a null fork, so the next Open destroys
            // it and tries again.
            if (!current.Build(template))
            {
                return Translations.T("bodyreplacer_style_copy_failed");
            }
        }
        current.Begin(p);
        return Translations.T("bodyreplacer_style_help", MainConfig.styleKey.Value);
    }

    private bool Build(PlayerCustomizaton template)
    {
        GameObject copy;
        {
            // The copy is made under an inactive holder, so it stays inactive until configured.
            var hold = new GameObject("holder");
            hold.SetActive(false);
            copy = Instantiate(template.gameObject, hold.transform);
            copy.name = "Zalrotro StyleFork GUI";
            fork = copy.GetComponent<PlayerCustomizaton>();
            // The copy is accepted only if its root panel and the four controls used later sit
            // inside the copy, so none of them points back into the original.
            if (!fork || !fork.m_rootPanel || !fork.m_rootPanel.transform.IsChildOf(copy.transform)
                || !Bound(fork.m_apply) || !Bound(fork.m_cancel) || !Bound(fork.m_selectedHair) || !Bound(fork.m_hairTone))
            {
                BodyReplacerMod.Log.LogWarning("Zalrotro style: the barber GUI's layout is not what the fork expects; not opened.");
                Destroy(hold);
                fork = null;
                return false;
            }
            fork.m_barberGui = null;
            // The copy moves out of the holder to sit right after the original under the same
            // parent, keeping its local transform values. The holder is destroyed only once the
            // copy has left it.
            copy.transform.SetParent(template.transform.parent, false);
            copy.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            Destroy(hold);
        }
        // Kept hidden until Begin shows it.
        fork.m_rootPanel.SetActive(false);
        // Replace, never add: AddListener would leave the barber's handler bound.
        fork.m_apply.onClick = new Button.ButtonClickedEvent();
        fork.m_apply.onClick.AddListener(() => Close(false));
        fork.m_cancel.onClick = new Button.ButtonClickedEvent();
        fork.m_cancel.onClick.AddListener(() => Close(true));
        var page = copy.GetComponent<ColorPanel>();
        if (!page)
        {
            page = copy.AddComponent<ColorPanel>();
        }
        page.StyleRows = true;
        page.SetModel = SetModel;
        // Returns the slider position for the current skin, or 0 once the player is gone. SetSkin
        // maps a slider value back by blending the two skin colours.
        page.SkinNow = () => player ? SkinValue(fork, SkinColor(player)) : 0f;
        page.SetSkin = v => { if (player && fork) player.SetSkinColor(Utils.ColorToVec3(Color.Lerp(fork.m_skinColor0, fork.m_skinColor1, v))); };
        return true;

        bool Bound(Component c) => c && c.transform.IsChildOf(copy.transform);
    }

    /// <summary>
    /// The snapshot must be taken before anything changes, so that a cancel restores it exactly.
    /// </summary>
    private void Begin(Player p)
    {
        player = p;
        hair = p.GetHair();
        beard = p.GetBeard();
        hairColor = p.GetHairColor();
        skinColor = SkinColor(p);
        model = p.GetPlayerModel();
        p.HideHandItems(false, true);
        LoadHair(fork);
        MatchControls(fork, p);
        open = true;
        zoom = .35f;
        orbit.Reset();
        fork.m_rootPanel.SetActive(true);
        fork.m_apply.Select();
    }

    // Sets the sliders and toggles to the player's current look without firing their handlers.
    internal static void MatchControls(PlayerCustomizaton c, Player p)
    {
        var hairNow = p.GetHairColor();
        if (c.m_hairTone && c.m_hairLevel)
        {
            var best = float.MaxValue;
            var tone = 0f;
            var level = 0f;
            // Grid search over tone and level in .02 steps, scoring by the summed absolute RGB
            // difference; a tie keeps the first sample. A colour equal to hairColor0 at the
            // minimum level stops at tone 0, level 0.
            for (var t = 0f; t < 1f; t += .02f)
            {
                for (var l = 0f; l < 1f; l += .02f)
                {
                    var value = Utils.ColorToVec3(Color.Lerp(c.m_hairColor0, c.m_hairColor1, t) * Mathf.Lerp(c.m_hairMinLevel, c.m_hairMaxLevel, l));
                    var distance = Mathf.Abs(value.x - hairNow.x) + Mathf.Abs(value.y - hairNow.y) + Mathf.Abs(value.z - hairNow.z);
                    if (distance < best)
                    {
                        best = distance;
                        tone = t;
                        level = l;
                    }
                }
            }
            c.m_hairTone.SetValueWithoutNotify(tone);
            c.m_hairLevel.SetValueWithoutNotify(level);
        }
        if (c.m_skinHue)
        {
            c.m_skinHue.SetValueWithoutNotify(SkinValue(c, SkinColor(p)));
        }
        var model = p.GetPlayerModel();
        if (c.m_maleToggle)
        {
            c.m_maleToggle.SetIsOnWithoutNotify(model == 0);
        }
        if (c.m_femaleToggle)
        {
            c.m_femaleToggle.SetIsOnWithoutNotify(model == 1);
        }
    }

    /// <summary>
    /// Uses only the red channel. It returns where color.x falls between the two skin colours' red
    /// values, clamped to 0..1, or 0 when those reds nearly coincide. With reds 0.2 and 0.8, a red
    /// of 0.5 gives 0.5.
    /// </summary>
    private static float SkinValue(PlayerCustomizaton c, Vector3 color)
    {
        var a = Utils.ColorToVec3(c.m_skinColor0).x;
        var b = Utils.ColorToVec3(c.m_skinColor1).x;
        return Mathf.Abs(b - a) < .0001f ? 0f : Mathf.Clamp01((color.x - a) / (b - a));
    }

    private void SetModel(int index)
    {
        if (!player)
        {
            return;
        }
        player.SetPlayerModel(index);
        // Model 1, which MatchControls pairs with the female toggle, also sets the beard to the
        // no-beard option by its object name.
        if (index == 1)
        {
            player.SetBeard(fork.m_noBeard.gameObject.name);
        }
    }

    internal void Close(bool cancel)
    {
        // The open flag makes repeated calls from the buttons, Escape, Update or OnDestroy act
        // only once. The colour page finishes before any restore.
        if (!open)
        {
            return;
        }
        open = false;
        var page = fork ? fork.GetComponent<ColorPanel>() : null;
        if (page) page.Finish(cancel);
        if (cancel && player)
        {
            player.SetPlayerModel(model);
            player.SetHair(hair);
            player.SetBeard(beard);
            player.SetHairColor(hairColor);
            player.SetSkinColor(skinColor);
        }
        if (fork && fork.m_rootPanel)
        {
            fork.m_rootPanel.SetActive(false);
        }
        BodyReplacerMod.Log.LogDebug("Zalrotro style: " + (cancel ? "cancelled" : "applied"));
    }

    // Rotation, pan, and zoom run whenever the window is open.
    private void Update()
    {
        if (!open)
        {
            return;
        }
        // Any of these states ends the session as a cancel, which restores the snapshot.
        if (!fork || !player || player.IsDead() || player != Player.m_localPlayer || InventoryGui.IsVisible() || Minimap.IsOpen() || Game.IsPaused())
        {
            Close(true);
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            Close(true);
            return;
        }
        var scroll = ZInput.GetMouseScrollWheel();
        if (scroll != 0f && !PreviewOrbit.OverPanel())
        {
            // Scroll is limited to ±1 and scaled by .15, so a full notch from 0.35 gives 0.5.
            // Scrolling over a panel is left to that panel.
            zoom = Mathf.Clamp01(zoom + (Mathf.Clamp(scroll, -1f, 1f) * .15f));
        }
        orbit.Tick();
    }

    private void OnDestroy()
    {
        if (open && player)
        {
            Close(true);
        }
        // The copied GUI is a separate object, so it is destroyed here along with its owner.
        if (fork)
        {
            Destroy(fork.gameObject);
        }
        if (current == this)
        {
            current = null;
        }
    }
}

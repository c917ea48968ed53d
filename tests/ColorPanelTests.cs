/*
 * Opens the new-character creator and gives its preview no hair, a hair hue of 0.3 and the female
 * model. The tests check the appearance panel added for it: which rows appear, that edits write
 * into the player's custom data and Cancel restores it, and how the hair arrows step the custom
 * hairs. The two frames at the end of the constructor let the creator's update build the panel
 * before any test reads it.
 */
using System;
using System.IO;
using BodyReplacer;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The appearance panel as the game drives it: the mod's Awake patches the stand-in, the creator's
// PlayerCustomizaton.Update ticks the panel, and its arrows and Cancel go through the patches.
public class ColorPanelTests : IDisposable
{
    readonly PlayerCustomizaton custom;
    readonly Player player;

    public ColorPanelTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("colorpanel").FullName);
        Host.Menu();
        Host.Startup.OnCharacterNew();
        custom = Host.Startup.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
        player = Host.Startup.GetPreviewPlayer();
        player.SetHair("HairNone");
        Appearance.Set(player, new Appearance { HairHue = 0.3f });
        // With the female toggle on, the preview uses model 1. The panel then shows the Breasts
        // row and omits Muscle.
        custom.m_femaleToggle.isOn = true;
        FrameLoop.Step();
        FrameLoop.Step();
    }

    public void Dispose() => FrameLoop.Reset();

    /// <summary>
    /// Returns the first component of type T with that name anywhere in the scene, or null, so
    /// absence can be asserted.
    /// </summary>
    T Find<T>(string name) where T : Component
    {
        foreach (var c in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            if (c.name == name) return c;
        return null;
    }

    [Fact]
    public void CreatorWithAFemalePreviewGetsThePanel()
    {
        Assert.Empty(FrameLoop.Exceptions);
        Assert.Equal(1, player.GetPlayerModel());
        Assert.Same(custom.GetComponent<ColorPanel>(), ColorPanel.Creator);
        var panel = Find<Image>("Zalrotro Appearance");
        Assert.True(panel && panel.gameObject.activeSelf);
        Assert.NotNull(Find<Slider>("Zalrotro Breasts"));
        Assert.Null(Find<Slider>("Zalrotro Muscle"));
        Assert.Equal(0.3f, Find<Slider>("Zalrotro Hair Hue").value);
        Assert.NotNull(Find<Image>("Zalrotro Tattoos"));
    }

    [Fact]
    public void ChangingARowWritesTheLookAndCancelPutsItBack()
    {
        // The stored appearance before any edit; Cancel must restore it exactly.
        var old = player.m_customData[Appearance.Key];
        Find<Slider>("Zalrotro Eye Hue").value = 0.75f;
        // Dropdown index 1 turns iris hiding on, and the change is written at once, before any
        // frame.
        Find<TMP_Dropdown>("Zalrotro Hide Iris").value = 1;
        Assert.Equal(0.75f, Appearance.Of(player).EyeHue);
        Assert.True(Appearance.HideIrisOf(player));

        custom.OnCancel();
        Assert.Equal(old, player.m_customData[Appearance.Key]);
        Assert.False(Appearance.HideIrisOf(player));
    }

    [Fact]
    public void HairArrowsStepTheCustomHairsAndSkipTheGamesStep()
    {
        // Left from the start gives CustomHairs.None and right then steps to the first custom
        // hair. The game's own hair stays HairNone, and the selected-hair label shows the custom
        // name only after a frame.
        custom.OnHairLeft();
        Assert.Equal(CustomHairs.None, CustomHairs.Of(player));
        custom.OnHairRight();
        Assert.Equal("female_hair_01", CustomHairs.Of(player));
        Assert.Equal("HairNone", player.GetHair());
        FrameLoop.Step();
        Assert.Equal("Ponytail", custom.m_selectedHair.text);
    }
}

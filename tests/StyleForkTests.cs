/*
 * Tests the style screen that F8 opens with Bjorn spawned. The key opens a separate copy of the
 * game's barber window, frames the player from the front and shows the mod's three panels beside
 * it. Look() joins model, hair, beard, hair colour and skin colour into one string, so a test
 * compares the whole look before and after. Cancel, Escape, the inventory or the map put the look
 * back, while Apply or F8 again keep it. A keyboard owner or an open game barber blocks the key.
 * Visibility flags and maleZalrotro are static, so Dispose resets them.
 */
using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// J8, the style screen: in game with Bjorn (male, Hair1, Beard1), the style key opens a copy of the game's barber.
public class StyleForkTests : IDisposable
{
    readonly Player player;
    readonly PlayerCustomizaton barber;

    public StyleForkTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("style").FullName);
        player = Host.Spawn(SaveSystem.GetAllPlayerProfiles().Find(p => p.GetName() == "Bjorn"));
        Step();
        // The game's barber instance is taken after one step, so asserts can tell it apart from
        // the copy.
        barber = PlayerCustomizaton.m_barberInstance;
    }

    public void Dispose()
    {
        Console.Visible = Menu.Visible = TextInput.Visible = InventoryGui.Visible = Minimap.Open = false;
        MainConfig.maleZalrotro.Value = true;
        FrameLoop.Reset();
    }

    static void Step()
    {
        FrameLoop.Step();
        ZInput.EndFrame();
    }

    /// <summary>
    /// The key is added before the step, so that frame sees it pressed.
    /// </summary>
    static void Key(KeyCode key)
    {
        ZInput.Down.Add(key);
        Step();
    }

    // The mod's panels shown beside the window.
    static int PanelsShown() => Object.FindObjectsByType<Image>(FindObjectsSortMode.None)
        .Count(i => i.name is "Zalrotro Appearance" or "Zalrotro Armor" or "Zalrotro Tattoos");

    string Look() => $"{player.GetPlayerModel()} {player.GetHair()} {player.GetBeard()} {player.GetHairColor()} {Skin()}";

    /// <summary>
    /// The skin colour is read from the private field by reflection.
    /// </summary>
    Vector3 Skin() => (Vector3)typeof(Player).GetField("m_skinColor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(player);

    // What the window's rows do to the look while it is open.
    void Restyle()
    {
        player.SetPlayerModel(1);
        player.SetHair("HairNone");
        player.SetBeard("BeardNone");
        player.SetHairColor(new Vector3(0.1f, 0.2f, 0.3f));
        player.SetSkinColor(new Vector3(0.4f, 0.3f, 0.2f));
        Step();
    }

    [Fact]
    public void StyleKeyOpensTheCopyAndCancelPutsTheLookBack()
    {
        string before = Look();
        Key(KeyCode.F8);

        Assert.True(StyleFork.Visible);
        // The open window is a different instance from the game's barber. The barber's root panel
        // stays inactive, yet the game still reports a barber window as visible.
        Assert.NotSame(barber, StyleFork.current.fork);
        Assert.False(barber.m_rootPanel.activeSelf);
        Assert.True(PlayerCustomizaton.IsBarberGuiVisible());
        Assert.True(Camera.main.transform.position.z > player.transform.position.z); // framed from the front
        Restyle();
        Assert.NotEqual(before, Look());
        StyleFork.current.fork.m_cancel.onClick.Invoke();
        // One step after the click, so the close and restore have run.
        Step();

        Assert.False(StyleFork.Visible);
        Assert.Equal(before, Look());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ApplyOrTheKeyAgainKeepsTheLook(bool key)
    {
        Key(KeyCode.F8);
        Restyle();
        Assert.Equal(3, PanelsShown());
        string styled = Look();
        // Both paths close the window and keep the look Restyle set.
        if (key) Key(KeyCode.F8);
        else StyleFork.current.fork.m_apply.onClick.Invoke();
        Step();

        Assert.False(StyleFork.Visible);
        Assert.Equal(0, PanelsShown()); // they go with the window
        Assert.Equal(styled, Look());
    }

    [Theory]
    [InlineData("escape")]
    [InlineData("inventory")]
    [InlineData("map")]
    public void EscapeOrAnotherWindowCancels(string how)
    {
        string before = Look();
        Key(KeyCode.F8);
        Restyle();
        // Escape is pressed in the same frame in which the other cases open the inventory or the
        // map.
        if (how == "escape") ZInput.Down.Add(KeyCode.Escape);
        InventoryGui.Visible = how == "inventory";
        Minimap.Open = how == "map";
        Step();

        Assert.False(StyleFork.Visible);
        Assert.False(Menu.IsVisible()); // the style screen's Escape, not the game menu's
        Assert.Equal(0, PanelsShown());
        Assert.Equal(before, Look());
    }

    [Theory]
    [InlineData("console")]
    [InlineData("chat")]
    [InlineData("menu")]
    [InlineData("text")]
    public void IgnoredWhileSomethingHasTheKeyboard(string what)
    {
        Console.Visible = what == "console";
        Menu.Visible = what == "menu";
        TextInput.Visible = what == "text";
        if (what == "chat") new GameObject("Chat").AddComponent<Chat>().Focus = true;
        Key(KeyCode.F8);

        Assert.False(StyleFork.Visible);
        // Nothing is built at all: current stays null, not just hidden.
        Assert.Null(StyleFork.current);
    }

    [Fact]
    public void ApplyKeepsADarkHairOnTheGamesBody()
    {
        MainConfig.maleZalrotro.Value = false; // Bjorn keeps the game's body: the window's sliders set his hair
        // The midpoint of the window's two hair colour ends, scaled by m_hairMinLevel.
        Vector3 dark = Utils.ColorToVec3(Color.Lerp(barber.m_hairColor0, barber.m_hairColor1, 0.5f) * barber.m_hairMinLevel);
        player.SetHairColor(dark); // the hair level slider at its lowest
        Step();
        Key(KeyCode.F8);
        Step(); // the window's sliders drive the hair of a body without a profile
        StyleFork.current.fork.m_apply.onClick.Invoke();
        Step();

        // Only the first component is compared, to three decimals.
        Assert.Equal(dark.x, player.GetHairColor().x, 3);
    }

    [Fact]
    public void TheBarberAndTheStyleCopyKeepTheirOwnPanels()
    {
        barber.m_rootPanel.SetActive(true);
        Step();
        // The game's barber is opened and cancelled before F8 is pressed.
        barber.m_cancel.onClick.Invoke();
        Step();
        Key(KeyCode.F8);
        Step();

        Assert.Equal(3, PanelsShown());
        Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Zalrotro Body"); // the copy's own panel
        Key(KeyCode.Escape);
        // Reopening the game's barber after the copy closes still shows three panels.
        barber.m_rootPanel.SetActive(true);
        Step();
        Assert.Equal(3, PanelsShown());
    }

    [Fact]
    public void NotOpenedOverTheGamesOwnBarber()
    {
        barber.m_rootPanel.SetActive(true);
        Key(KeyCode.F8);

        // With the game's barber open, F8 builds no copy.
        Assert.Null(StyleFork.current);
    }
}

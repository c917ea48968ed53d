using System;
using System.IO;
using BodyReplacer;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// J8, the style screen: in game with Bjorn (male, Hair1, Beard1), the style key opens a copy of the barber.
// The host has no barber in game; Barber() builds the plain one the game's Hud holds.
public class StyleForkTests : IDisposable
{
    readonly Player player;
    readonly PlayerCustomizaton barber;

    public StyleForkTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("style").FullName);
        player = Host.Spawn(SaveSystem.GetAllPlayerProfiles().Find(p => p.GetName() == "Bjorn"));
        barber = Barber();
        Step();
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

    static void Key(KeyCode key)
    {
        ZInput.Down.Add(key);
        Step();
    }

    static T Ui<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    // The game's barber window: the customization with its root panel, Apply, Cancel, names and sliders.
    static PlayerCustomizaton Barber()
    {
        var canvas = new GameObject("Hud", typeof(RectTransform)).AddComponent<Canvas>();
        var pc = Ui<PlayerCustomizaton>("BarberGui", canvas.transform);
        pc.m_barberGui = pc.gameObject;
        pc.m_rootPanel = Ui<Image>("Root", pc.transform).gameObject;
        pc.m_apply = Ui<Button>("Apply", pc.m_rootPanel.transform);
        pc.m_cancel = Ui<Button>("Cancel", pc.m_rootPanel.transform);
        pc.m_selectedHair = Ui<TextMeshProUGUI>("Hair", pc.m_rootPanel.transform);
        pc.m_selectedBeard = Ui<TextMeshProUGUI>("Beard", pc.m_rootPanel.transform);
        pc.m_hairTone = Ui<Slider>("HairTone", pc.m_rootPanel.transform);
        pc.m_hairLevel = Ui<Slider>("HairLevel", pc.m_rootPanel.transform);
        pc.m_skinHue = Ui<Slider>("SkinHue", pc.m_rootPanel.transform);
        pc.m_noHair = ObjectDB.instance.GetItemPrefab("HairNone").GetComponent<ItemDrop>();
        pc.m_noBeard = ObjectDB.instance.GetItemPrefab("BeardNone").GetComponent<ItemDrop>();
        pc.m_rootPanel.SetActive(false);
        return pc;
    }

    string Look() => $"{player.GetPlayerModel()} {player.GetHair()} {player.GetBeard()} {player.GetHairColor()} {Skin()}";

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
        Assert.NotSame(barber, StyleFork.current.fork);
        Assert.False(barber.m_rootPanel.activeSelf);
        Assert.True(PlayerCustomizaton.IsBarberGuiVisible());
        Assert.True(Camera.main.transform.position.z > player.transform.position.z); // framed from the front
        Restyle();
        Assert.NotEqual(before, Look());
        StyleFork.current.fork.m_cancel.onClick.Invoke();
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
        string styled = Look();
        if (key) Key(KeyCode.F8);
        else StyleFork.current.fork.m_apply.onClick.Invoke();
        Step();

        Assert.False(StyleFork.Visible);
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
        if (how == "escape") ZInput.Down.Add(KeyCode.Escape);
        InventoryGui.Visible = how == "inventory";
        Minimap.Open = how == "map";
        Step();

        Assert.False(StyleFork.Visible);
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
        Assert.Null(StyleFork.current);
    }

    [Fact]
    public void ApplyKeepsADarkHairOnTheGamesBody()
    {
        MainConfig.maleZalrotro.Value = false; // Bjorn keeps the game's body: the window's sliders set his hair
        player.SetHairColor(new Vector3(0.1f, 0.1f, 0.1f)); // the hair level slider at its lowest
        Step();
        Key(KeyCode.F8);
        Step(); // the window's sliders drive the hair of a body without a profile
        StyleFork.current.fork.m_apply.onClick.Invoke();
        Step();

        Assert.Equal(0.1f, player.GetHairColor().x, 3);
    }

    [Fact]
    public void NotOpenedOverTheGamesOwnBarber()
    {
        barber.m_rootPanel.SetActive(true);
        Key(KeyCode.F8);

        Assert.Null(StyleFork.current);
    }
}

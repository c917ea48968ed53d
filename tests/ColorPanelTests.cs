using System;
using System.IO;
using BepInEx;
using BodyReplacer;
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
        Paths.ConfigPath = Directory.CreateTempSubdirectory("colorpanel").FullName;
        new GameObject("BepInEx").AddComponent<BodyReplacerMod>();

        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_items.Add(Item("HairNone"));
        db.m_items.Add(Item("Hair1"));

        var canvas = new GameObject("GUI", typeof(RectTransform)).AddComponent<Canvas>();
        var window = Child(canvas.transform, "NewCharacterPanel");
        window.AddComponent<Image>();
        window.SetActive(false);
        var fs = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        fs.m_characterSelectScreen = Child(canvas.transform, "CharacterSelect");
        fs.m_selectCharacterPanel = Child(canvas.transform, "SelectCharacter");
        fs.m_newCharacterPanel = window;
        fs.m_newCharacterError = Child(window.transform, "Error");
        fs.m_csNewCharacterName = Child(window.transform, "Name").AddComponent<GUIFramework.GuiInputField>();
        var prefab = new GameObject("Player");
        Object.MarkTemplate(prefab);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<VisEquipment>();
        prefab.AddComponent<Player>();
        fs.m_playerPrefab = prefab;

        custom = Child(window.transform, "Customization").AddComponent<PlayerCustomizaton>();
        custom.m_noHair = db.m_items[0].GetComponent<ItemDrop>();
        custom.m_hairLevel = Child(custom.transform, "HairLevel").AddComponent<Slider>();
        custom.m_maleToggle = Child(custom.transform, "Male").AddComponent<Toggle>();
        custom.m_femaleToggle = Child(custom.transform, "Female").AddComponent<Toggle>();
        custom.m_selectedHair = Child(custom.transform, "Hair").AddComponent<TextMeshProUGUI>();

        fs.OnCharacterNew();
        player = fs.GetPreviewPlayer();
        player.SetHair("HairNone");
        Appearance.Set(player, new Appearance { HairHue = 0.3f });
        custom.m_femaleToggle.isOn = true;
        FrameLoop.Step();
        FrameLoop.Step();
    }

    public void Dispose() => FrameLoop.Reset();

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static GameObject Item(string name)
    {
        var go = new GameObject(name);
        Object.MarkTemplate(go);
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + name;
        return go;
    }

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
        var old = player.m_customData[Appearance.Key];
        Find<Slider>("Zalrotro Eye Hue").value = 0.75f;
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
        custom.OnHairLeft();
        Assert.Equal(CustomHairs.None, CustomHairs.Of(player));
        custom.OnHairRight();
        Assert.Equal("female_hair_01", CustomHairs.Of(player));
        Assert.Equal("HairNone", player.GetHair());
        FrameLoop.Step();
        Assert.Equal("Ponytail", custom.m_selectedHair.text);
    }
}

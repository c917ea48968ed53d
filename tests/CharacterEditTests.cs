/*
 * Drives the character select and edit screens through the host's menu to check editing an
 * existing character. Open sets the chosen profile before opening the menu so the select screen
 * shows that file; Click asserts that a button is visible and interactable before invoking it and
 * stepping a frame. Tests rename and restyle, check the mod's name filter and error messages,
 * check that fields before the look in the saved player data are kept, and find the Edit button on
 * the game's own screen. Dispose cancels an edit left open, turns the mod's select screen back on
 * and clears the chosen profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BodyReplacer;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// J10, editing a character: the select screen opened on Bjorn (male), Edit, the new-character screen.
public class CharacterEditTests : IDisposable
{
    /// <summary>
    /// The private byte array holding the saved player data, read and written by reflection to
    /// build and check saves.
    /// </summary>
    static readonly FieldInfo PlayerData = typeof(PlayerProfile).GetField("m_playerData", BindingFlags.Instance | BindingFlags.NonPublic);

    public CharacterEditTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("edit").FullName);
    }

    public void Dispose()
    {
        // Fs can be null or destroyed, so the Unity bool check comes first.
        if (Fs && Fs.m_newCharacterPanel.activeSelf) Fs.OnNewCharacterCancel(); // ends an edit left open
        MainConfig.characterSelect.Value = true;
        FejdStartup.ChosenProfile = null;
        FrameLoop.Reset();
    }

    static FejdStartup Fs => Host.Startup;
    static TMP_InputField Name => Fs.m_csNewCharacterName;
    static TMP_Text Error => Fs.m_newCharacterError.GetComponentInChildren<TMP_Text>(true);

    static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            FrameLoop.Step();
            ZInput.EndFrame();
        }
    }

    static void Open(string filename)
    {
        FejdStartup.ChosenProfile = new PlayerProfile(filename);
        Host.Menu();
        Step();
    }

    static void Click(Button button)
    {
        Assert.True(button.gameObject.activeInHierarchy && button.interactable);
        button.onClick.Invoke();
        Step();
    }

    /// <summary>
    /// Single requires exactly one active button labelled Edit, so a duplicate fails the test.
    /// </summary>
    static Button Edit() => Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
        .Single(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<TMP_Text>(true)?.text == "Edit");

    [Fact]
    public void EditRenamesAndRestylesTheCharacter()
    {
        Open("bjorn");
        Click(Edit());
        Assert.True(Fs.m_newCharacterPanel.activeSelf);
        Assert.Equal("Bjorn", Name.text);
        Assert.Equal("Character Edit", Fs.m_newCharacterPanel.transform.Find("Topic").GetComponent<TMP_Text>().text);

        // The new name is typed before the model toggles; Done then saves both.
        Name.text = "Bjorn Ironside";
        PlayerCustomizaton pc = Fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>();
        pc.m_maleToggle.isOn = false;
        pc.m_femaleToggle.isOn = true;
        Step();
        Click(Fs.m_csNewCharacterDone);

        Assert.True(Fs.m_selectCharacterPanel.activeSelf);
        Assert.Equal(new[] { "Astrid", "Bjorn Ironside" }, SaveSystem.GetAllPlayerProfiles().Select(p => p.GetName()));
        // Renaming keeps the file name "bjorn"; only the name shown changes.
        Assert.Equal("bjorn", SaveSystem.GetAllPlayerProfiles()[1].GetFilename());
        Assert.Equal(1, Fs.GetPreviewPlayer().GetPlayerModel()); // loaded again from the saved file
    }

    [Theory]
    [InlineData("Bj  orn!!2", "Bj orn2")]
    [InlineData(" Astrid", "Astrid")]
    [InlineData("Abcdefghij Klmnopqrstuvwxyz", "Abcdefghij Klmnopqrs")]
    public void TheNameTakesLettersDigitsAndSingleSpacesUpToTwenty(string typed, string kept)
    {
        Open("bjorn");
        Click(Edit());
        Name.text = typed;

        Assert.Equal(kept, Name.text);
    }

    [Fact]
    public void TooShortANameKeepsTheScreenAndCancelPutsTheGamesRulesBack()
    {
        Open("bjorn");
        Click(Edit());
        // Two letters is below the three the mod requires.
        Name.text = "Bj";
        Click(Fs.m_csNewCharacterDone);

        Assert.True(Fs.m_newCharacterPanel.activeSelf);
        Assert.True(Fs.m_newCharacterError.activeSelf);
        Assert.Equal("The name needs at least 3 letters.", Error.text);
        // The failed save leaves the stored name unchanged.
        Assert.Equal("Bjorn", SaveSystem.GetAllPlayerProfiles()[1].GetName());

        Click(Fs.m_newCharacterPanel.transform.Find("Cancel").GetComponent<Button>());
        // After cancelling, a plain new character runs under the game's own rules and not the
        // mod's.
        Fs.OnCharacterNew();
        Name.text = "Sigrid!! the very Bold";
        Assert.Equal("Name taken or too short", Error.text);
        Assert.Equal("Sigrid!! the ve", Name.text); // the game's own limit of 15, any character
    }

    [Fact]
    public void TheSavedBuildBarAndHealthAreKept()
    {
        // As the game saves a player: version, max health, health, build bar, then the look and the rest.
        var pkg = new ZPackage();
        // Version 29, then max health 120 and health 42, which the test reads back below.
        pkg.Write(29);
        pkg.Write(120f);
        pkg.Write(42f);
        // The build bar bytes, kept as written by the save.
        pkg.Write(new byte[] { 7, 8, 9 });
        pkg.Write(0);
        pkg.Write("Hair1");
        pkg.Write("Beard1");
        pkg.Write(Vector3.one);
        pkg.Write(Vector3.one);
        pkg.Write(0);
        pkg.Write(0);
        var ragnar = new PlayerProfile("ragnar");
        ragnar.SetName("Ragnar");
        PlayerData.SetValue(ragnar, pkg.GetArray());
        ragnar.Save();

        Open("ragnar");
        Click(Edit());
        // Set to the max health so the preview's health matches what it reports.
        Fs.GetPreviewPlayer().SetHealth(120f); // the game's menu preview has no ZDO and reports its max health
        Click(Fs.m_csNewCharacterDone);

        ragnar.Load();
        var saved = new ZPackage((byte[])PlayerData.GetValue(ragnar));
        // The version and max health are read past, so the next values are health and the build
        // bar.
        saved.ReadInt();
        saved.ReadSingle();
        Assert.Equal(42f, saved.ReadSingle());
        Assert.Equal(new byte[] { 7, 8, 9 }, saved.ReadByteArray());
    }

    [Fact]
    public void OnTheGamesScreenTheEditButtonStandsBesideRemove()
    {
        // With the mod's select screen off, the game's own screen is shown, and the mod adds its
        // Edit button there.
        MainConfig.characterSelect.Value = false;
        Open("bjorn");
        Button edit = Edit();
        Assert.Equal("Zalrotro Edit", edit.name);
        Assert.Same(Fs.m_selectCharacterPanel.transform, edit.transform.parent);

        Click(edit);
        Assert.Equal("Bjorn", Name.text);
    }
}

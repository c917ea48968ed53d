/*
 * Starts the host and checks the settings kit the plugin sets up. The tests cover translation
 * lookups with and without a language file beside the plugin, the appearance panel's labels in
 * another language, and reloading the config when its file is replaced. They also cover edits
 * through the settings panel, which must save the file and raise SettingChanged. OpenPanel spawns
 * a player, presses Escape to reach the game menu and clicks Mod Settings. Dispose hides the menu
 * and sets English again, because tests switch language and open the panel.
 */
using System;
using System.IO;
using System.Threading;
using BodyReplacer;
using CyvaNix.ModSettings;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The CyvaNix.ModSettings kit as the plugin's Awake sets it up: translations, and the settings panel opened
// from the game's menu.
public class KitTests : IDisposable
{
    readonly BodyReplacerMod plugin;

    public KitTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("kit").FullName);
        plugin = BodyReplacerMod.Instance;
    }

    public void Dispose()
    {
        Menu.Visible = false;
        Localization.instance.SetLanguage("English");
        FrameLoop.Reset();
    }

    /// <summary>
    /// Unlike a null-returning lookup, this throws with the type and name, so a missing control
    /// fails with a readable message.
    /// </summary>
    static T Find<T>(string name) where T : Component
    {
        foreach (var c in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            if (c.name == name) return c;
        throw new InvalidOperationException("no " + typeof(T).Name + " " + name);
    }

    /// <summary>
    /// The config file as the plugin last wrote it.
    /// </summary>
    string Saved() => File.ReadAllText(plugin.Config.ConfigFilePath);

    // In game, Escape opens the game's menu, which shows the Mod Settings button.
    void OpenPanel()
    {
        Host.Spawn(Host.Profile("Astrid"));
        FrameLoop.Step();
        // Escape is added before a frame and ended after it, so that frame sees the press; one
        // more frame lets the menu show its button.
        ZInput.Down.Add(KeyCode.Escape);
        FrameLoop.Step();
        ZInput.EndFrame();
        FrameLoop.Step();
        Find<Button>("Mod Settings").onClick.Invoke();
        Assert.True(SettingsPanel.IsOpen);
    }

    [Fact]
    public void TextsFollowTheGamesLanguage()
    {
        // With no language file, a phrase comes back as itself, even one the plugin does not know.
        // KeyOf turns a phrase into its bodyreplacer_ key, and T fills a key's text with its
        // arguments or returns the key when none exists.
        Assert.Equal("Edit", Translations.Text("Edit"));
        Assert.Equal("Not a phrase of ours", Translations.Text("Not a phrase of ours"));
        Assert.Equal("bodyreplacer_character_edit", Translations.KeyOf("Character Edit"));
        Assert.Equal("Last played 2024-05-01", Translations.T("bodyreplacer_last_played", "2024-05-01"));
        Assert.Equal("bodyreplacer_missing", Translations.T("bodyreplacer_missing"));

        string file = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "translations_German.txt");
        // One key = text per line; {0} marks where T's argument goes.
        File.WriteAllText(file, "bodyreplacer_edit = Bearbeiten\nbodyreplacer_last_played = Zuletzt gespielt {0}\n");
        try
        {
            Localization.instance.SetLanguage("German");
            // A frame after the switch lets the file be picked up. Phrases missing from it, such
            // as Continue, stay English, and the game's Localize also resolves the plugin's keys.
            FrameLoop.Step();
            Assert.Equal("Bearbeiten", Translations.Text("Edit"));
            Assert.Equal("Continue", Translations.Text("Continue"));
            Assert.Equal("Zuletzt gespielt 2024-05-01", Translations.T("bodyreplacer_last_played", "2024-05-01"));
            Assert.Equal("Bearbeiten", Localization.instance.Localize("$bodyreplacer_edit"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void AppearancePanelFollowsTheGamesLanguage()
    {
        string file = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "translations_German.txt");
        File.WriteAllText(file, "bodyreplacer_appearance = Aussehen\nbodyreplacer_hair_hue = Haarfarbton\n");
        try
        {
            Localization.instance.SetLanguage("German");
            FrameLoop.Step();
            Host.Menu();
            Host.Startup.OnCharacterNew();
            Host.Startup.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true).m_femaleToggle.isOn = true;
            FrameLoop.Step();
            FrameLoop.Step();
            // Only active text components are read, so the labels must actually be showing, not
            // merely present.
            var texts = Array.ConvertAll(Find<Image>("Zalrotro Appearance").GetComponentsInChildren<TMP_Text>(false), t => t.text);
            Assert.Contains("Aussehen", texts);
            Assert.Contains("Haarfarbton", texts);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void AConfigFileReplacedByARenameIsReloaded()
    {
        string path = plugin.Config.ConfigFilePath, temp = path + ".tmp";
        // Sixty frames with 10 ms sleeps let reloads caused by the plugin's own startup writes
        // settle, so the reload awaited below comes from the rename.
        for (int i = 0; i < 60; i++) { FrameLoop.Step(); Thread.Sleep(10); } // the start's own writes reload first
        File.WriteAllText(temp, Saved().Replace("ToonShading = false", "ToonShading = true"));
        // The file is replaced by moving a new one over it, not edited in place. The loop then
        // waits up to 3 seconds for the value to be reloaded.
        File.Move(temp, path, true);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!MainConfig.toonShading.Value && clock.Elapsed.TotalSeconds < 3)
        {
            FrameLoop.Step();
            Thread.Sleep(20);
        }
        Assert.True(MainConfig.toonShading.Value);
    }

    [Fact]
    public void PanelEditsSaveTheFileAndRaiseSettingChanged()
    {
        OpenPanel();
        int raised = 0;
        MainConfig.toonShading.SettingChanged += (s, e) => raised++;
        Transform row = Find<Image>("ToonShading").transform;

        // Each change through the panel raises SettingChanged once and saves the file immediately:
        // the toggle brings the count to 1 and Reset to 2.
        row.GetComponentInChildren<Toggle>().isOn = true;
        Assert.Equal(1, raised);
        Assert.True(MainConfig.toonShading.Value);
        Assert.Contains("ToonShading = true", Saved());

        row.Find("Reset").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(2, raised);
        Assert.Contains("ToonShading = false", Saved());

        // Clicking the key's value waits for the next key press; K pressed during one frame
        // becomes the main key and is saved.
        Find<Image>("StyleKey").transform.Find("Value").GetComponent<Button>().onClick.Invoke();
        ZInput.Down.Add(KeyCode.K);
        FrameLoop.Step();
        ZInput.EndFrame();
        Assert.Equal(KeyCode.K, MainConfig.styleKey.Value.MainKey);
        Assert.Contains("StyleKey = K", Saved());

        GameObject styleKey = Find<Image>("StyleKey").gameObject;
        // The General section header hides its rows on one click and shows them again on the next.
        Find<Image>("General").GetComponent<Button>().onClick.Invoke();
        Assert.False(styleKey.activeSelf);
        Find<Image>("General").GetComponent<Button>().onClick.Invoke();

        Find<CloseIcon>("Close").GetComponent<Button>().onClick.Invoke();
        Assert.False(SettingsPanel.IsOpen);
    }

    [Fact]
    public void NumbersAreSavedWithTwoDecimals()
    {
        // A setting bound during the test must appear in a panel opened afterwards.
        var scale = plugin.Config.Bind("Test", "Scale", 1f, "A number.");
        OpenPanel();
        var field = Find<Image>("Scale").GetComponentInChildren<TMP_InputField>();
        // The typed value is rounded to two decimals: 1.23456 becomes 1.23 in the setting, the
        // field and the saved line.
        field.text = "1.23456";
        FrameLoop.Step();
        Assert.Equal(1.23f, scale.Value);
        Assert.Equal("1.23", field.text);
        Assert.Contains("Scale = 1.23\n", Saved());
    }
}

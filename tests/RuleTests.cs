/*
 * Checks the rules the plugin's features rest on, each against a host started only when the test
 * asks. The rules: a hairless character loads with the "None" hair and beard, and the settings
 * file is watched and reloaded after a half-second delay. Numbered old config sections fold into
 * the current one, and the saved look is encoded and clamped. Tattoo choices are parsed, and a
 * baked chest design stays on the chest. Start is separate from construction so a test can write
 * files into the temp directory before the mod reads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BodyReplacer;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The rules the jobs rest on: a patch firing on the game's method, the settings file, the saved look and the
// tattoo sampling.
public class RuleTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("rules").FullName;

    public void Dispose() => FrameLoop.Reset();

    void Start()
    {
        FrameLoop.Reset();
        Host.Start(dir);
    }

    /// <summary>
    /// Only valid after Start, once the mod instance exists.
    /// </summary>
    string ConfigPath => BodyReplacerMod.Instance.Config.ConfigFilePath;

    [Fact]
    public void LoadingACharacterWithoutHairGivesHairNone()
    {
        Start();
        Player astrid = Host.Spawn(Host.Profile("Astrid"));
        // Empty hair and beard are saved into a new local profile, then loaded back through a
        // fresh spawn.
        astrid.SetHair("");
        astrid.SetBeard("");
        var saved = new PlayerProfile("bald", FileHelpers.FileSource.Local);
        saved.SavePlayerData(astrid);

        Player loaded = Host.Spawn(saved);
        Assert.Equal("HairNone", loaded.GetHair());
        Assert.Equal("BeardNone", loaded.GetBeard());
    }

    [Fact]
    public void AChangedConfigFileIsReloadedHalfASecondLater()
    {
        Start();
        // A ref to the private static flag the file watcher sets, so the wait loop below sees it
        // change.
        ref bool changed = ref AccessTools.StaticFieldRefAccess<bool>(typeof(ZalrotroSettings), "fileChanged");
        Thread.Sleep(200); // the start's own writes are seen and reloaded first
        FrameLoop.Step(1f);
        FrameLoop.Step(1f);
        Assert.False(MainConfig.hideHelmets.Value);

        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("HideHelmets = false", "HideHelmets = true"));
        // Waits up to 100 × 50 ms = 5 s for the change to be noticed, then 100 ms more.
        for (int i = 0; i < 100 && !changed; i++) Thread.Sleep(50);
        Thread.Sleep(100);
        FrameLoop.Step(0.1f);  // the change seen
        FrameLoop.Step(0.45f);
        // 0.45 s after the change was seen, the old value still holds. The next 0.1 s step brings
        // the total to 0.55 s, past the half second, and the file is reloaded.
        Assert.False(MainConfig.hideHelmets.Value);
        FrameLoop.Step(0.1f);
        Assert.True(MainConfig.hideHelmets.Value);
    }

    [Fact]
    public void OldSectionsAreCarriedOverOnce()
    {
        // The file is written before Start, because the mod reads and migrates it as it starts.
        string file = Path.Combine(dir, "BepInEx", "config", BodyReplacerMod.PluginGUID + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "[1 - Look]\nHideHelmets = false\nToonShading = true\nBowAimBend = true\n\n"
            + "[2 - Look]\nHideHelmets = true\n\n[Look]\nBowAimBend = false\n\n[Other]\nKept = 1\n");
        Start();
        Assert.True(MainConfig.hideHelmets.Value);   // the highest number wins
        Assert.True(MainConfig.toonShading.Value);
        Assert.False(MainConfig.bowAimBend.Value);   // a value set under the current name stays
        string saved = File.ReadAllText(file);
        Assert.DoesNotContain("- Look]", saved);
        Assert.Contains("Kept = 1", saved);
    }

    [Fact]
    public void TheSavedLookRoundTripsAndIsClamped()
    {
        var look = new Appearance { CustomHair = true, HairHue = 0.3f, EyeValue = 0.6f, Glow = 2.5f, HairStyle = 4, IrisSize = 1.1f, BreastSize = -40f, ButtSize = 25f };
        string text = look.Encode();
        // Twelve pipe-separated fields; parsing the text and encoding it again gives the same
        // text.
        Assert.Equal(12, text.Split('|').Length);
        Assert.Equal(text, Appearance.Parse(text).Encode());

        var clamped = Appearance.Parse("1|2|-1|0.5|0.5|0.5|0.5|9|300|0.1|150|-150");
        // Worked clamps: 2 becomes 1, -1 becomes 0, 9 becomes 3, 300 becomes 100, 0.1 becomes 0.5,
        // 150 becomes 100 and -150 becomes -100.
        Assert.Equal("1|1|0|0.5|0.5|0.5|0.5|3|100|0.5|100|-100", clamped.Encode());
    }

    [Theory]
    [InlineData("")]
    [InlineData("1|0.3|0.2|0.5|0.5|0.5|0.5|1|0|0.8|0")]
    [InlineData("1|0.3|0.2|0.5|0.5|0.5|0.5|1|0|0.8|0|0|0")]
    [InlineData("1|0.3|x|0.5|0.5|0.5|0.5|1|0|0.8|0|0")]
    [InlineData("1|NaN|0.2|0.5|0.5|0.5|0.5|1|0|0.8|0|0")]
    public void AMalformedLookFallsBackToTheDefault(string value)
    {
        // Empty text, 11 or 13 fields, a non-number and NaN each give the default look, not a
        // partly parsed one.
        Assert.Equal(new Appearance().Encode(), Appearance.Parse(value).Encode());
    }

    [Fact]
    public void TattooChoiceKeepsOnlyKnownDesignsAndInks()
    {
        var choice = TattooChoice.Parse("2.1,99.0,1.7,0.3,3.-1");
        // "99.0" has an unknown design and "1.7" an unknown ink, and either clears its whole area.
        // "0.3" and "3.-1" also end as "0.0", so only "2.1" is kept.
        Assert.Equal(new[] { 2, 0, 0, 0, 0 }, choice.Designs);
        Assert.Equal(new[] { 1, 0, 0, 0, 0 }, choice.Inks);
        Assert.Equal("2.1,0.0,0.0,0.0,0.0", choice.Encode());
        // Design 9 with ink 6 and design 8 with ink 0 survive unchanged.
        Assert.Equal("9.6,0.0,0.0,0.0,8.0", TattooChoice.Parse("9.6,0.0,0.0,0.0,8.0").Encode());
    }

    [Fact]
    public void AChestDesignInksTheChestAndNothingElse()
    {
        using var stream = typeof(BodyReplacerMod).Assembly.GetManifestResourceStream("BodyReplacer.Resources.tattoo_female_body");
        TattooGeometry g = TattooGeometry.Read(stream, head: false);
        const int size = 128;
        // The second area gets design 1 in ink 2.
        var choice = TattooChoice.Parse("0.0,1.2,0.0,0.0,0.0");
        byte[] rgba = TattooBake.Bake(g, choice, size);

        // Which area each texel of the atlas belongs to.
        var area = new TattooArea?[size * size];
        // Each texel is tagged with the area Locate puts it in, or null where Locate fails.
        TattooBake.Rasterize(g, size, size, _ => true, (texel, part, p, px) =>
            area[texel] = TattooBake.Locate(g, part, p, px, out TattooArea a, out _) ? a : null);
        // rgba holds four bytes per texel with alpha last, so a texel counts as inked when byte
        // i*4+3 is above 0.
        int[] inked = Enumerable.Range(0, size * size).Where(i => rgba[i * 4 + 3] > 0).ToArray();
        Assert.NotEmpty(inked);
        Assert.Contains(inked, i => area[i] == TattooArea.Chest);
        Assert.Contains(area, a => a == TattooArea.Back);
        // Elsewhere only the edge the bake bleeds out (3 texels) against the filter's blur, never on the back.
        bool Edge(int i) => inked.Any(j => area[j] == TattooArea.Chest && Math.Abs(i % size - j % size) + Math.Abs(i / size - j / size) <= 3);
        Assert.All(inked, i => Assert.True(area[i] == TattooArea.Chest || (area[i] != TattooArea.Back && Edge(i))));
        // Byte i*4 is the red channel, which must equal ink 2's red.
        Assert.Equal(TattooDesigns.Inks[2].R, rgba[inked[0] * 4]);
    }
}

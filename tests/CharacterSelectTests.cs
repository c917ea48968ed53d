/*
 * Drives the start menu with the character select screen on and checks its list order, the preview
 * players at the fire, keyboard and mouse handling, and turning the screen off. The constructor
 * saves five new profiles and back-dates every save file by its index in ByLastPlayed, which fixes
 * the list order. It then opens the menu once with a profile chosen and clears the choice again.
 * Step pairs each frame with ZInput.EndFrame, and Key adds one key to ZInput.Down before a single
 * Step, so each test acts and then reads the screen a frame later.
 */
using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// J9, the character select screen: seven characters, last played from Astrid (longest ago) through
// Bjorn and C1..C5 (most recent).
public class CharacterSelectTests : IDisposable
{
    /// <summary>
    /// Newest first. Index i is stamped i days back, so C5 at index 0 gets the current time and the
    /// last entry six days ago; Listed must return this exact order.
    /// </summary>
    static readonly string[] ByLastPlayed = { "C5", "C4", "C3", "C2", "C1", "Bjorn", "Astrid" };

    public CharacterSelectTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("select").FullName);
        for (int i = 1; i <= 5; i++)
        {
            var profile = new PlayerProfile("c" + i, FileHelpers.FileSource.Local);
            profile.SetName("C" + i);
            profile.Save();
        }
        // Save files are named by the lowercased display name plus .fch. The two names not saved
        // in the loop must already exist after Host.Start, because File.SetLastWriteTime throws on
        // a missing file.
        for (int i = 0; i < ByLastPlayed.Length; i++)
            File.SetLastWriteTime(Path.Combine(SaveSystem.SaveFolder, "characters", ByLastPlayed[i].ToLowerInvariant() + ".fch"), DateTime.Now.AddDays(-i));
        FejdStartup.ChosenProfile = new PlayerProfile("c5"); // the game opens on the last one played
        Host.Menu();
        // Cleared once the menu is open, so a test that reads ChosenProfile sees only what the
        // screen itself sets when a row is played.
        FejdStartup.ChosenProfile = null;
        Step();
    }

    public void Dispose()
    {
        MainConfig.characterSelect.Value = true;
        FejdStartup.ChosenProfile = null;
        FrameLoop.Reset();
    }

    static FejdStartup Fs => Host.Startup;

    static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            FrameLoop.Step();
            ZInput.EndFrame();
        }
    }

    static void Key(KeyCode key)
    {
        ZInput.Down.Add(key);
        Step();
    }

    /// <summary>
    /// Rows are found by name under a parent named Content and sorted by sibling index, which is
    /// the on-screen order that Listed and Chosen depend on.
    /// </summary>
    static Transform[] Rows() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
        .Where(t => t.name == "Character" && t.parent && t.parent.name == "Content").OrderBy(t => t.GetSiblingIndex()).ToArray();

    static string[] Listed() => Rows().Select(r => r.Find("name").GetComponent<TMP_Text>().text).ToArray();

    /// <summary>
    /// SingleOrDefault gives null when no row shows its selected marker and throws when more than
    /// one does, so every call also checks that the selection is exclusive.
    /// </summary>
    static string Chosen() => Rows().Where(r => r.Find("selected").gameObject.activeSelf).Select(r => r.Find("name").GetComponent<TMP_Text>().text).SingleOrDefault();

    /// <summary>
    /// A player counts as at the fire when its distance from the world origin lies within 0.15 of
    /// 2.4, that is between 2.25 and 2.55, and it is active in the hierarchy.
    /// </summary>
    static Player[] AtTheFire() => Object.FindObjectsByType<Player>(FindObjectsSortMode.None)
        .Where(p => p.gameObject.activeInHierarchy && Mathf.Abs(p.transform.position.magnitude - 2.4f) < 0.15f).ToArray();

    [Fact]
    public void ListsByLastPlayedAndTheFiveMostRecentStandAtTheFire()
    {
        Assert.True(GameObject.Find("Zalrotro Characters").activeInHierarchy);
        Assert.Equal(ByLastPlayed, Listed());
        Assert.False(Fs.m_csName.gameObject.activeSelf);

        Assert.Equal(5, AtTheFire().Length);
        Assert.Contains(Fs.GetPreviewPlayer(), AtTheFire());
    }

    [Fact]
    public void TheChosenOneJoinsTheFireWhenNotAmongTheFive()
    {
        // Six presses from the first row reach the seventh, the oldest profile, which is outside
        // the five most recent. The preview must still stand among exactly five players.
        for (int i = 0; i < 6; i++) Key(KeyCode.DownArrow);

        Assert.Equal("Astrid", Chosen());
        Assert.Equal(5, AtTheFire().Length);
        Assert.Contains(Fs.GetPreviewPlayer(), AtTheFire());
    }

    [Fact]
    public void ArrowsMoveDownTheListAndEnterPlays()
    {
        Assert.Equal("C5", Chosen());
        Key(KeyCode.DownArrow);
        Key(KeyCode.DownArrow);
        Key(KeyCode.UpArrow);
        Assert.Equal("C4", Chosen());

        Key(KeyCode.Return);
        Assert.Equal(Chosen(), FejdStartup.ChosenProfile?.GetName());
        Assert.False(Fs.m_characterSelectScreen.activeSelf);
    }

    [Fact]
    public void EscapeGoesBackButNotOnTheFrameTheScreenAppeared()
    {
        // Backing out and starting again reopens the screen. The Escape pressed on the frame it
        // reappears must be ignored, and only the next one closes it.
        Fs.OnSelelectCharacterBack();
        Step();
        Fs.OnStartGame();
        Key(KeyCode.Escape);
        Assert.True(Fs.m_characterSelectScreen.activeSelf);

        Key(KeyCode.Escape);
        Assert.False(Fs.m_characterSelectScreen.activeSelf);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(30, false)]
    public void ClickSelectsAndAQuickSecondClickPlays(int frames, bool plays)
    {
        // Row 2 is the third newest. With frames = 1 the second click comes one frame later and
        // plays that profile; after 30 frames it only selects it again, so ChosenProfile stays
        // null.
        Button row = Rows()[2].GetComponent<Button>();
        row.onClick.Invoke();
        Step(frames);
        Assert.Equal(ByLastPlayed[2], Chosen());

        row.onClick.Invoke();
        Step();
        Assert.Equal(plays ? ByLastPlayed[2] : null, FejdStartup.ChosenProfile?.GetName());
    }

    [Fact]
    public void TheSettingOffGivesTheGamesScreenBack()
    {
        // Two frames are allowed for the screen to be torn down. After that only the game's own
        // name label, arrow buttons and a single preview player are left.
        MainConfig.characterSelect.Value = false;
        Step(2);

        Assert.Null(GameObject.Find("Zalrotro Characters"));
        Assert.Empty(Rows());
        Assert.True(Fs.m_csName.gameObject.activeSelf);
        Assert.True(Fs.m_csLeftButton.gameObject.activeSelf);
        Assert.Single(Object.FindObjectsByType<Player>(FindObjectsSortMode.None));
    }
}

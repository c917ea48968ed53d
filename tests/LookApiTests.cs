/*
 * Drives the look API against a hosted game with Astrid spawned, as another mod would call it.
 * Each test checks where a call lands: the player's saved custom data, the strings shared through
 * the character's ZDO, and the eye material of the built visual. Each test gets a fresh host in
 * its own temp directory, and the constructor steps one frame so the visual exists before any
 * assert. FrameLoop and the MainConfig switches are static and outlive a test, so Dispose resets
 * both.
 */
using System;
using System.IO;
using BodyReplacer;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Api = BodyReplacer.ZalrotroLookApi;

// J14, the look API as another mod calls it, J13, the look shared through the character's ZDO, and J17, the
// developer commands left out: in game as Astrid (female, the Zalrotro body).
public class LookApiTests : IDisposable
{
    readonly Player player;
    /// <summary>
    /// The default look with EyeHue set to 0, encoded once so every test compares against the same
    /// string.
    /// </summary>
    static readonly string RedEyes = Api.SetField(Api.DefaultLook(), "EyeHue", 0f);

    public LookApiTests()
    {
        // Reset comes before Host.Start so objects and frames left by an earlier test are gone
        // before this host spawns anything.
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("lookapi").FullName);
        // Astrid is looked up by name among all saved profiles; Find gives null if no profile has
        // that name.
        player = Host.Spawn(SaveSystem.GetAllPlayerProfiles().Find(p => p.GetName() == "Astrid"));
        Step();
    }

    public void Dispose()
    {
        // The Replaces theory turns this switch on, and the config value is shared by all tests,
        // so it is put back here.
        MainConfig.creaturesAsZalrotro.Value = false;
        FrameLoop.Reset();
    }

    /// <summary>
    /// One game frame, then the input frame is closed; the other fixtures use the same pairing.
    /// </summary>
    static void Step()
    {
        FrameLoop.Step();
        ZInput.EndFrame();
    }

    static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Reads by the key's stable hash with "" as the default, so a key that was never written reads
    /// as "", which the ownership asserts rely on.
    /// </summary>
    static string Shared(GameObject go, string key) => Zdo(go).GetString(key.GetStableHashCode(), "");

    /// <summary>
    /// Inactive children are searched too, so a hair that is only hidden is still found; null means
    /// no hair object exists.
    /// </summary>
    static Transform FindHair(Player p) => Array.Find(p.GetComponentsInChildren<Transform>(true), t => t.name == "zalrotro_hair");

    /// <summary>
    /// Reads sharedMaterial so the check does not make Unity create a per-renderer material copy.
    /// </summary>
    static Material Eyes(Player p) => p.transform.Find("zalrotro_female_visual/zalrotro_female_eyes").GetComponent<SkinnedMeshRenderer>().sharedMaterial;

    [Fact]
    public void ApplyLookWritesTheSavedLookSharesItAndRedraws()
    {
        Assert.NotNull(FindHair(player)); // the body's first hair until another is chosen
        Api.ApplyLook(player.gameObject, RedEyes, 30f);
        Api.ApplyCustomHair(player.gameObject, Api.CustomHairNone);
        // The asserts come after one step, so any part of the change that waits for the frame loop
        // has run.
        Step();

        Assert.Null(FindHair(player));
        Assert.Equal(RedEyes, player.m_customData[Appearance.Key]);
        // Muscle is stored as text with one decimal: 30f is written as "30.0".
        Assert.Equal("30.0", player.m_customData[Appearance.MuscleKey]);
        Assert.Equal(RedEyes, Shared(player.gameObject, Appearance.Key));
        Assert.Equal(Appearance.Parse(RedEyes).Eye, Eyes(player).GetColor("_Color"));
    }

    [Fact]
    public void ARemotePlayerBuiltFromTheSharedRecordShowsTheLook()
    {
        player.m_customData[Appearance.Key] = RedEyes;
        player.m_customData[Appearance.HideIrisKey] = "1";
        PlayerProfile astrid = Host.Profile("Astrid");
        astrid.SavePlayerData(player);

        Player remote = Host.Remote(astrid, Vector3.zero); // Astrid in another client's game, as it sees her
        Step();
        // Two steps give the remote copy its ZDO and a frame to draw from it.
        Step();

        // The remote copy's own custom data is empty, so the eye colour and iris size it shows
        // came through the shared record.
        Assert.Empty(remote.m_customData);
        Assert.Equal(Appearance.Parse(RedEyes).Eye, Eyes(remote).GetColor("_Color"));
        Assert.Equal(0f, Eyes(remote).GetFloat("_IrisSize"));
    }

    [Theory]
    [InlineData(false, true, true)]   // a creature the caller owns: its record
    [InlineData(false, false, false)] // someone else's creature
    [InlineData(true, false, false)]  // someone else's player
    public void OnlyTheOwnersRecordIsWritten(bool isPlayer, bool owned, bool written)
    {
        // A creature needs only a ZNetView for its record and a VisEquipment for visuals; a player
        // comes from the real prefab.
        GameObject other = isPlayer ? Object.Instantiate(Host.PlayerPrefab) : new GameObject("Npc", typeof(ZNetView), typeof(VisEquipment));
        Zdo(other).Owned = owned;
        Api.ApplyLook(other, RedEyes, 30f);
        Api.ApplyTattoos(other, Api.SetTattoo("", 1, 3, 2));
        Api.ApplyBeard(other, 2);

        Assert.Equal(written ? RedEyes : "", Shared(other, Appearance.Key));
        // Five areas, each "design.ink": SetTattoo("", 1, 3, 2) fills the second slot with "3.2"
        // and leaves the rest "0.0".
        Assert.Equal(written ? "0.0,3.2,0.0,0.0,0.0" : "", Shared(other, "zalrotro_tattoo_v1"));
        Assert.Equal(written ? "2" : "", Shared(other, "zalrotro_beard_v1"));
        if (isPlayer) Assert.Empty(other.GetComponent<Player>().m_customData);
    }

    [Fact]
    public void UnknownFieldsReadZeroAndChangeNothing()
    {
        string look = Api.DefaultLook();
        Assert.Equal(0f, Api.GetField(look, "Nose"));
        // Setting an unknown field returns the input string unchanged.
        Assert.Equal(look, Api.SetField(look, "Nose", 5f));
    }

    [Theory]
    [InlineData("Glow", 5f, 3f)]
    [InlineData("IrisSize", 0.1f, 0.5f)]
    [InlineData("ButtSize", -300f, -100f)]
    [InlineData("HairHue", 2f, 1f)]
    [InlineData("HairStyle", 2.6f, 3f)]
    public void ValuesAreKeptInTheirRange(string field, float value, float kept)
    {
        // Worked cases: Glow 5 reads back as 3, IrisSize 0.1 as 0.5, ButtSize -300 as -100,
        // HairHue 2 as 1, and HairStyle 2.6 as the whole number 3.
        Assert.Equal(kept, Api.GetField(Api.SetField(Api.DefaultLook(), field, value), field));
    }

    [Fact]
    public void TattoosOutOfRangeMeanNone()
    {
        string chest = Api.SetTattoo("", 1, 3, 2);
        Assert.Equal((3, 2), (Api.GetTattooDesign(chest, 1), Api.GetTattooInk(chest, 1)));
        // Area 7 lies outside the five areas, so the choice comes back unchanged. An unknown
        // design (99), an unknown ink (9) or a negative area reads back as 0.
        Assert.Equal(chest, Api.SetTattoo(chest, 7, 1, 1));
        Assert.Equal(0, Api.GetTattooDesign(Api.SetTattoo(chest, 1, 99, 2), 1));
        Assert.Equal(0, Api.GetTattooInk(Api.SetTattoo(chest, 1, 3, 9), 1));
        Assert.Equal(0, Api.GetTattooDesign(chest, -1));
        Assert.Empty(Api.TattooDesignNames(5));
        Assert.Equal(new float[3], Api.TattooInkColor(9));
    }

    [Fact]
    public void MuscleIsClampedAndNegativeLeavesItUnset()
    {
        Api.ApplyLook(player.gameObject, RedEyes, 150f);
        // 150 is clamped to 100 and written as "100.0".
        Assert.Equal("100.0", player.m_customData[Appearance.MuscleKey]);

        // A negative muscle removes the saved key and leaves the shared record reading "".
        Api.ApplyLook(player.gameObject, RedEyes, -1f);
        Assert.False(player.m_customData.ContainsKey(Appearance.MuscleKey));
        Assert.Equal("", Shared(player.gameObject, Appearance.MuscleKey));
    }

    [Fact]
    public void BeardsIrisAndHairOffAreClearedAndShared()
    {
        Api.ApplyBeard(player.gameObject, 2);
        Api.ApplyHideIris(player.gameObject, true);
        Assert.Equal(("2", "1"), (Shared(player.gameObject, Beards.Key), Shared(player.gameObject, Appearance.HideIrisKey)));
        Assert.Equal(0f, Eyes(player).GetFloat("_IrisSize"));

        // 99 is no beard, so it clears the beard just as HideIris false and an empty custom hair
        // clear theirs, and all three keys leave the custom data.
        Api.ApplyBeard(player.gameObject, 99);
        Api.ApplyHideIris(player.gameObject, false);
        Api.ApplyCustomHair(player.gameObject, "");
        Assert.Empty(player.m_customData.Keys);
        Assert.Equal(("", ""), (Shared(player.gameObject, Beards.Key), Shared(player.gameObject, Appearance.HideIrisKey)));
        // With the iris shown again, the size returns to the default look's IrisSize from
        // Appearance.Parse(null).
        Assert.Equal(Appearance.Parse(null).IrisSize, Eyes(player).GetFloat("_IrisSize"));
    }

    [Theory]
    [InlineData(1, true, false, true)]
    [InlineData(1, false, false, false)]
    [InlineData(1, false, true, true)]
    [InlineData(7, true, true, false)]
    public void ReplacesPlayersAndCreaturesOnlyWithTheSwitch(int model, bool isPlayer, bool creatures, bool replaced)
    {
        MainConfig.creaturesAsZalrotro.Value = creatures;
        // Model 1 is replaced for a player with the switch off, and for a creature only with it
        // on; model 7 is not replaced even for a player with the switch on.
        Assert.Equal(replaced, Api.Replaces(model, isPlayer));
    }

    [Fact]
    public void TheDeveloperCommandsAreNotRegistered()
    {
        // Running the names must not throw; the console answers with its unknown-command line
        // instead.
        Console.Run("zalrotro_beardtest female");
        Console.Run("zalrotro_hairtest male");

        Assert.False(Console.Commands.ContainsKey("zalrotro_beardtest"));
        Assert.False(Console.Commands.ContainsKey("zalrotro_hairtest"));
        Assert.Contains("Unknown command: zalrotro_hairtest", Console.instance.Lines);
    }
}

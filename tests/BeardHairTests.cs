/*
 * Drives the new-character screen and an in-game character to check beards and bundled hairstyles.
 * Creator starts a host in a temporary folder, opens the menu and the new-character screen, then
 * switches the preview's model. Press clicks a named button as the UI would and steps enough
 * frames for the periodic beard read. Tests then check the stored choice, the renderer the mod
 * draws, its bones, blend shapes and helmet behaviour. Dispose puts the helmet settings back and
 * resets the frame loop.
 */
using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Beards (male body) and the bundled hairstyles as the creator's arrows and the look API choose them: the
// arrows' patches step the saved choice, ZalrotroBeard draws the beard and ZalrotroVisual places the hair.
public class BeardHairTests : IDisposable
{
    /// <summary>
    /// A new temporary folder per test instance, used by every host started in the test.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("beardhair").FullName;

    public void Dispose()
    {
        MainConfig.hideHelmets.Value = false;
        MainConfig.hideHairWithHelmet.Value = false;
        FrameLoop.Reset();
    }

    // The new-character screen with a male or female preview, as the player opens it from the menu.
    Player Creator(bool male)
    {
        FrameLoop.Reset();
        Host.Start(dir);
        Host.Menu();
        // One step after opening the screen lets it build the preview before the model is
        // switched.
        Host.Startup.OnCharacterNew();
        InGame.Step();
        return Toggle(male);
    }

    static PlayerCustomizaton Customizer => Host.Startup.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);

    static Player Toggle(bool male)
    {
        // Both toggles are set so that exactly one of them is on.
        Customizer.m_maleToggle.isOn = male;
        Customizer.m_femaleToggle.isOn = !male;
        InGame.Step(2);
        // The preview is fetched after the two steps so the test holds the one shown for the
        // chosen model.
        return Host.Startup.GetPreviewPlayer();
    }

    static void Press(string button, int times = 1)
    {
        // First throws if no button of that name exists, which fails the test at once.
        Button b = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(x => x.name == button);
        for (int i = 0; i < times; i++)
        {
            b.onClick.Invoke();
            InGame.Step();
        }
        // At 1/60 s per frame, 16 frames pass a quarter second with one frame to spare.
        InGame.Step(16); // the beard choice is read every quarter second
    }

    static SkinnedMeshRenderer Beard(Player p) => InGame.Find<SkinnedMeshRenderer>(p, "zalrotro_beard");

    [Fact]
    public void TheCreatorsBeardArrowsDrawTheChosenBeardOnAMalePreview()
    {
        Player preview = Creator(male: true);
        string nativeBeard = preview.GetBeard();
        Press("BeardRight", 2);
        // Two right presses from no beard store choice 2.
        Assert.Equal(2, Beards.Of(preview));
        Assert.Equal(nativeBeard, preview.GetBeard()); // the game's own step is skipped
        // The label shows the mod's style name instead of the game's.
        Assert.Equal("Full Beard", Customizer.m_selectedBeard.text);
        var beard = Beard(preview);
        Assert.True(beard.enabled);
        Assert.Equal("zalrotro_full_beard", beard.sharedMesh.name);
        // Sharing the male head's root bone keeps the beard skinned to the head.
        Assert.Same(InGame.Find<SkinnedMeshRenderer>(preview, "zalrotro_male_head").rootBone, beard.rootBone);

        Press("BeardLeft", 2);
        Assert.Equal(0, Beards.Of(preview));
        // The Unity bool check on beard also passes if the renderer was destroyed, so either
        // removal or disabling is accepted.
        Assert.False(beard && beard.enabled);
    }

    [Theory]
    [InlineData("BeardLeft", 1, 0)]
    [InlineData("BeardRight", 12, 9)]
    public void TheBeardArrowsStopAtNoBeardAndAtTheLastStyle(string arrow, int presses, int beard)
    {
        Player preview = Creator(male: true);
        Press(arrow, presses);
        Assert.Equal(beard, Beards.Of(preview));
    }

    [Fact]
    public void AFemalePreviewTakesNoBeard()
    {
        Player preview = Creator(male: false);
        Press("BeardRight");
        Assert.Equal(0, Beards.Of(preview));
        // A female preview gets no beard renderer at all, not just a disabled one.
        Assert.Null(Beard(preview));
    }

    // Bjorn (male) in game with a beard chosen through the look API.
    Player BeardedInGame()
    {
        Player player = InGame.Start(dir, "Bjorn");
        // Style 3 is set through the API, then 16 frames pass for the periodic read.
        ZalrotroLookApi.ApplyBeard(player.gameObject, 3);
        InGame.Step(16);
        return player;
    }

    [Fact]
    public void TheBeardFollowsTheHeadsShapes()
    {
        Player player = BeardedInGame();
        var head = InGame.Find<SkinnedMeshRenderer>(player, "zalrotro_male_head");
        // The head mesh has exactly Beards.ChannelCount blend shapes, the channels the beard
        // copies.
        Assert.Equal(Beards.ChannelCount, head.sharedMesh.blendShapeCount);
        head.SetBlendShapeWeight(0, 70f);
        InGame.Step();
        // A weight set on the head appears on the beard one frame later.
        Assert.Equal(70f, Beard(player).GetBlendShapeWeight(0));
    }

    [Fact]
    public void AHelmetThatHidesTheBeardHidesItUnlessHelmetsAreHidden()
    {
        Player player = BeardedInGame();
        // The copied helmet is marked to hide the beard.
        InGame.Copy("HelmetLeather", "HelmetHood").GetComponent<ItemDrop>().m_itemData.m_shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;
        InGame.Equip(player, "HelmetHood");
        Assert.False(Beard(player).enabled);
        MainConfig.hideHelmets.Value = true;
        InGame.Step();
        // With helmets hidden the helmet is no longer drawn, so the beard shows again.
        Assert.True(Beard(player).enabled);
    }

    static MeshRenderer Hair(Player p) => InGame.Find<MeshRenderer>(p, "zalrotro_hair");

    [Fact]
    public void TheCreatorsHairArrowsPlaceTheBundledHairOnTheRigsHairBoneWithItsScalpMask()
    {
        Player preview = Creator(male: true);
        Press("HairLeft");
        // A left press from the default stores None and removes the hair renderer.
        Assert.Equal(CustomHairs.None, CustomHairs.Of(preview));
        Assert.Null(Hair(preview));
        Press("HairRight");
        Assert.Equal("male_hair_01", CustomHairs.Of(preview));

        var visual = preview.GetComponent<ZalrotroVisual>();
        MeshRenderer hair = Hair(preview);
        // The hair hangs from the rig's hair bone under the replacement visual.
        Assert.Same(visual.Visual.transform.Find(visual.Profile.Rig.hairPath), hair.transform.parent);
        CustomHairs.Def def = CustomHairs.Find(visual.Profile, "male_hair_01");
        Assert.Same(def.Mesh, hair.GetComponent<MeshFilter>().sharedMesh);
        var mask = new Texture2D(2, 2);
        // The material's mask is round-tripped through PNG into a new texture, which LoadImage
        // resizes, so its pixels can be read; the alpha channel must equal the style's scalp mask.
        mask.LoadImage(((Texture2D)hair.sharedMaterial.GetTexture("_ScalpMask")).EncodeToPNG(), false);
        Assert.Equal(CustomHairs.ScalpOf(def).Mask, mask.GetPixels32().Select(p => p.a));
    }

    [Fact]
    public void UnderAHelmetTheHairIsClippedAtItsRimOrHiddenWithHideHairWithHelmet()
    {
        Player player = InGame.Start(dir, "Astrid");
        InGame.Equip(player, "HelmetLeather");
        MeshRenderer hair = Hair(player);
        Assert.True(hair.enabled);
        // A value of 1 turns on clipping at the helmet rim instead of hiding the hair.
        Assert.Equal(1f, hair.sharedMaterial.GetFloat("_HelmetClip"));
        MainConfig.hideHairWithHelmet.Value = true;
        InGame.Step();
        Assert.False(hair.enabled);
    }

    [Fact]
    public void WithNoHairChosenTheFirstBundledOneIsWornAndKeepsItsMaterialAfterAModelSwitch()
    {
        Creator(male: false);
        Toggle(male: true);
        Player preview = Toggle(male: false);
        // No choice is stored, which differs from the None that the left arrow stores.
        Assert.Null(CustomHairs.Of(preview));
        Assert.Equal("female_hair_01", Hair(preview).GetComponent<MeshFilter>().sharedMesh.name);
        // The Unity bool check on the material fails if the switches left it destroyed.
        Assert.True(Hair(preview).sharedMaterial);
    }
}

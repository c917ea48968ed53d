using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using UnityEngine;
using Xunit;

// Tattoos as another mod or the creator chooses them: the choice written to the player (zalrotro_tattoo_v1), read
// by the UpdateVisuals postfix, baked on a worker thread and drawn as an overlay over the body or head mesh.
public class TattooTests : IDisposable
{
    Player player;

    void Start(string character) => player = InGame.Start(Directory.CreateTempSubdirectory("tattoo").FullName, character);

    public void Dispose() => FrameLoop.Reset();

    /// <summary>
    /// A choice built from empty with one area set.
    /// </summary>
    static string Choice(int area, int design, int ink) => ZalrotroLookApi.SetTattoo("", area, design, ink);

    // Steps until the overlay over that mesh draws a baked texture, for at most about thirty seconds.
    SkinnedMeshRenderer Overlay(string mesh, int frames = 3000)
    {
        for (int i = 0; i < frames; i++)
        {
            var r = InGame.Find<SkinnedMeshRenderer>(player, "zalrotro_tattoo_" + mesh);
            // The texture appears only once the worker thread's bake is done. The sleep gives that
            // thread time.
            if (r && r.enabled && r.sharedMaterial.mainTexture) return r;
            System.Threading.Thread.Sleep(10);
            InGame.Step(1);
        }
        return null;
    }

    // The overlay's texture as a screenshot would show it (it is no longer readable once uploaded).
    static Color32[] Pixels(Renderer overlay)
    {
        var copy = new Texture2D(2, 2);
        // LoadImage resizes the 2×2 placeholder to the PNG's size.
        copy.LoadImage(((Texture2D)overlay.sharedMaterial.mainTexture).EncodeToPNG(), false);
        return copy.GetPixels32();
    }

    [Fact]
    public void AChosenChestTattooIsBakedAndDrawnOverTheBody()
    {
        Start("Astrid");
        ZalrotroLookApi.ApplyTattoos(player.gameObject, Choice((int)TattooArea.Chest, 1, 2));
        var overlay = Overlay("zalrotro_female_body");
        Assert.NotNull(overlay);
        // The body atlas is 2048 wide; the head's is 1024.
        Assert.Equal(2048, overlay.sharedMaterial.mainTexture.width);
        Assert.Same(ArmorAssets.BodyOf(player.GetComponent<ZalrotroVisual>()).sharedMesh, overlay.sharedMesh);
        var ink = TattooDesigns.Inks[2];
        // A mostly opaque texel in exactly ink 2's colour.
        Assert.Contains(Pixels(overlay), p => p.a > 128 && p.r == ink.R && p.g == ink.G && p.b == ink.B);
    }

    [Fact]
    public void TheFaceSiteIsDrawnOnTheHeadAlone()
    {
        Start("Astrid");
        ZalrotroLookApi.ApplyTattoos(player.gameObject, Choice((int)TattooArea.Face, 1, 0));
        var overlay = Overlay("zalrotro_female_head");
        Assert.NotNull(overlay);
        Assert.Equal(1024, overlay.sharedMaterial.mainTexture.width);
        Assert.Contains(Pixels(overlay), p => p.a > 128);
        // A face choice makes no body overlay.
        Assert.Null(InGame.Find<SkinnedMeshRenderer>(player, "zalrotro_tattoo_zalrotro_female_body"));
    }

    [Fact]
    public void TheOverlayFollowsTheBodyShapesAndGoesWhenTheChoiceIsCleared()
    {
        Start("Astrid");
        ZalrotroLookApi.ApplyTattoos(player.gameObject, Choice((int)TattooArea.Back, 2, 1));
        var overlay = Overlay("zalrotro_female_body");
        Appearance.Set(player, new Appearance { BreastSize = 80f });
        InGame.Step(1);
        int breast = overlay.sharedMesh.GetBlendShapeIndex("breast_bigger");
        // The overlay copies the body's blend shape weight.
        Assert.Equal(80f, overlay.GetBlendShapeWeight(breast));

        ZalrotroLookApi.ApplyTattoos(player.gameObject, "");
        InGame.Step(16); // the choice is read every quarter second
        Assert.False(overlay.enabled);
    }

    [Fact]
    public void WithoutTattooGeometryForTheMaleBodyNoOverlayIsDrawn()
    {
        Start("Bjorn");
        ZalrotroLookApi.ApplyTattoos(player.gameObject, Choice((int)TattooArea.Chest, 1, 0));
        // Only 100 frames, about one second. Missing geometry must not raise either.
        Assert.Null(Overlay("zalrotro_male_body", 100));
        Assert.Empty(FrameLoop.Exceptions);
    }
}

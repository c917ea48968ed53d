/*
 * Checks the female Zalrotro visual on a hosted Astrid after one frame. The visual replaces the
 * native body mesh and is parented to the player. A bound bone follows the native bone's rotation
 * times its binding offset. Restore removes the visual and re-enables the native body, and the
 * saved breast size drives the breast blend shape. The native skeleton is read through
 * VisEquipment's body model and compared with the rig's bindings.
 */
using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using Example;
using UnityEngine;
using Xunit;

// The Zalrotro body as the plugin joins it: the mod's Awake loads the bundle's female body and rig and
// patches the stand-in, and VisEquipment.UpdateVisuals adds the visual to a female player in game.
public class ZalrotroVisualTests : IDisposable
{
    readonly Player player;
    readonly VisEquipment ve;

    public ZalrotroVisualTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("zvisual").FullName);
        player = Host.Spawn(Host.Profile("Astrid"));
        ve = player.GetComponent<VisEquipment>();
        FrameLoop.Step();
    }

    public void Dispose() => FrameLoop.Reset();

    ZalrotroVisual Follower => player.GetComponent<ZalrotroVisual>();

    /// <summary>
    /// Native bones are found by name in the game body renderer's bone list; First throws if the
    /// name is missing.
    /// </summary>
    Transform Native(string name) => ve.m_bodyModel.bones.First(b => b.name == name);

    [Fact]
    public void RefreshShowsTheBodyInPlaceOfTheNativeOne()
    {
        Assert.NotNull(Follower);
        Assert.True(Follower.Active);
        Assert.Equal("zalrotro_female_visual", Follower.Visual.name);
        Assert.Same(player.transform, Follower.Visual.transform.parent);
        Assert.False(ve.m_bodyModel.enabled);
    }

    [Fact]
    public void FollowGivesABoundBoneTheNativeRotationWithItsOffset()
    {
        Native("Head").rotation = Quaternion.Euler(20f, 30f, 0f);
        // One step so the visual has followed the changed native rotation.
        FrameLoop.Step();
        var binding = Array.Find(BodyReplacerMod.FemaleProfile.Rig.bindings, b => b.sourceName == "Head");
        var head = Follower.Visual.transform.Find(binding.targetPath);
        Quaternion want = Native("Head").rotation * binding.rotationOffset;
        // q and -q are the same rotation, so the absolute dot product is compared; a value near 1
        // means the rotations are equal.
        Assert.True(Mathf.Abs(Quaternion.Dot(want, head.rotation)) > 0.99999f);
        Assert.True(Mathf.Abs(Quaternion.Dot(Quaternion.identity, binding.rotationOffset)) < 0.99f); // the head's offset is not identity
    }

    [Fact]
    public void RestoreBringsTheNativeBodyBack()
    {
        Follower.Restore();
        Assert.True(ve.m_bodyModel.enabled);
        Assert.Null(Follower.Visual);
        Assert.Null(player.transform.Find("zalrotro_female_visual"));
    }

    [Fact]
    public void UpdateAppearanceSetsTheBreastShapeFromTheSavedSize()
    {
        // Read back without a step, so Set applies the blend shape at once.
        Appearance.Set(player, new Appearance { BreastSize = 60f });
        var body = ArmorAssets.BodyOf(Follower);
        Assert.Equal(60f, body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex("breast_bigger")));
    }
}

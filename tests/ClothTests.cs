/*
 * Equips capes on a player started in game and checks the cloth built for them. The tests cover
 * the refit mesh and bones, the runtime cloth with its colliders and pinned vertices, and its
 * removal with the cape. They also cover the sit blend driven by thigh rotation and movement, and
 * the auto-fit path for a cape outside the armour index. Each test gets its own player from the
 * field initializer, and Dispose resets the frame loop. RagsCape serves the last two tests and
 * polls frames until the auto-fitted cloth appears.
 */
using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using MagicaCloth2;
using UnityEngine;
using Xunit;

// Capes as the game attaches them: VisEquipment.SetupCloth runs the mod's prefix (the cloth source refit onto
// the body) and postfix (the runtime cloth with its colliders), MonoUpdaters.LateUpdate drapes it each frame.
public class ClothTests : IDisposable
{
    readonly Player player = InGame.Start(Directory.CreateTempSubdirectory("cloth").FullName, "Astrid");

    public void Dispose() => FrameLoop.Reset();

    /// <summary>
    /// Looks up a component by object name under this player.
    /// </summary>
    T Find<T>(string name) where T : Component => InGame.Find<T>(player, name);

    /// <summary>
    /// The body's skinned renderer: the rig whose root bone and bones the refit cape must share.
    /// </summary>
    SkinnedMeshRenderer Body => ArmorAssets.BodyOf(player.GetComponent<ZalrotroVisual>());

    [Fact]
    public void TheDeerHideCapeGetsItsRefitAndARuntimeClothOnTheBody()
    {
        InGame.Equip(player, "CapeDeerHide");
        var cape = Find<SkinnedMeshRenderer>("CapeDeerHide");
        Assert.Equal("zalrotro_CapeDeerHide", cape.sharedMesh.name);
        Assert.Same(Body.rootBone, cape.rootBone);
        Assert.Equal(Body.bones.Length + 2, cape.bones.Length); // the two drape bones
        var cloth = Assert.Single(cape.GetComponentsInChildren<MagicaCloth>(true));
        Assert.IsType<RuntimeArmorCloth>(cloth);
        Assert.True(cloth.IsValid());
        var colliders = cloth.SerializeData.colliderCollisionConstraint.colliderList;
        Assert.Equal(6, colliders.Count(c => c.GetComponent<ArmorCloth.FitCollider>()));
        Assert.Single(colliders, c => c.GetComponent<ArmorCloth.SitColliderFit>());
        Assert.Single(colliders, c => c is MagicaPlaneCollider && c.name == "zalrotro_sit_ground");
        // The first vertex attribute list must mix fixed and moving vertices. IsMove false marks a
        // pinned vertex, so a cape with none pinned or all pinned fails.
        var pinned = cloth.GetSerializeData2().vertexAttributeList[0];
        Assert.Contains(pinned, a => !a.IsMove());
        Assert.Contains(pinned, a => a.IsMove());
    }

    [Fact]
    public void TakingTheCapeOffTakesItsClothAndGroundPlaneAlong()
    {
        InGame.Equip(player, "CapeDeerHide");
        Assert.NotNull(Find<MagicaPlaneCollider>("zalrotro_sit_ground"));
        player.UnequipItem(player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "CapeDeerHide"));
        InGame.Step(2);
        Assert.Null(Find<RuntimeArmorCloth>("zalrotro_cloth"));
        Assert.Null(Find<MagicaPlaneCollider>("zalrotro_sit_ground"));
        // Unity's bool conversion is false for a destroyed object, so this passes even if Active
        // keeps destroyed entries, as long as no live drape remains.
        Assert.DoesNotContain(ArmorDrape.Active, d => d);
    }

    [Fact]
    public void RaisedThighsFoldTheDrapeAndBlendInTheSitClothUntilThePlayerMoves()
    {
        InGame.Equip(player, "CapeDeerHide");
        var cloth = Find<RuntimeArmorCloth>("zalrotro_cloth");
        Transform hang = Find<Transform>("zalrotro_skirt_hang_l");
        // The hang bone's standing rotation, kept for comparison after the thighs are raised.
        Quaternion standing = hang.localRotation;
        // The cloth starts disabled while standing and is switched on only once the thighs fold.
        Assert.False(cloth.enabled);

        foreach (string side in new[] { "Left", "Right" })
            Find<Transform>(side + "UpLeg").localRotation = Quaternion.Euler(-80f, 0f, 0f); // sitting
        InGame.Step(30);
        Assert.True(Mathf.Abs(Quaternion.Dot(standing, hang.localRotation)) < 0.97f); // turned by more than about 28°
        Assert.True(cloth.enabled);
        Assert.Equal(1f, cloth.blendWeightProperty);

        // A velocity of 3 along x counts as moving, and the cloth must be switched off within a
        // single frame.
        player.m_currentVel = new Vector3(3f, 0f, 0f); // walking off
        InGame.Step(1);
        Assert.False(cloth.enabled);
    }

    // A cape outside the armour index (its renderer renamed): auto-fitted on a worker, then attached again.
    RuntimeArmorCloth RagsCape()
    {
        // Copy makes a new item from the deer hide cape. Renaming its renderer takes it out of the
        // armour index, so equipping it goes through auto-fit.
        InGame.Copy("CapeDeerHide", "CapeRags").GetComponentInChildren<SkinnedMeshRenderer>(true).name = "CapeRags";
        InGame.Equip(player, "CapeRags");
        // Auto-fit finishes on a worker, so frames are stepped with 10 ms sleeps, up to 2000 times
        // (over 20 seconds of sleeping), until the cloth object exists. On timeout null is
        // returned and the caller's NotNull fails.
        for (int i = 0; i < 2000; i++)
        {
            if (Find<RuntimeArmorCloth>("zalrotro_cloth") is RuntimeArmorCloth cloth) return cloth;
            System.Threading.Thread.Sleep(10);
            InGame.Step(1);
        }
        return null;
    }

    [Fact]
    public void ACapeOutsideTheIndexIsAutoFittedWithAPoseSyncAndCrouchRadius()
    {
        RuntimeArmorCloth cloth = RagsCape();
        Assert.NotNull(cloth);
        Assert.EndsWith(ArmorAutoFit.AutofitSuffix, Find<SkinnedMeshRenderer>("CapeRags").sharedMesh.name);
        // An auto-fitted cape gets no ArmorDrape; the player's CapePoseSync is handed the cloth
        // instead.
        Assert.Null(Find<ArmorDrape>("CapeRags"));
        Assert.Same(cloth, player.GetComponent<CapePoseSync>().Cloth);
        Assert.Equal(ArmorCloth.CapeRadius, cloth.SerializeData.radius.value);

        // Crouching must switch the radius to the crouch value within one frame.
        player.m_crouching = true;
        InGame.Step(1);
        Assert.Equal(ArmorCloth.CapeCrouchRadius, cloth.SerializeData.radius.value);
    }

    [Fact]
    public void ADrawnBowStillsTheCapeAheadOfTheSolveAndReleasingRestoresIt()
    {
        RuntimeArmorCloth cloth = RagsCape();
        // The damping before the bow is drawn; releasing must restore exactly this value.
        float damping = cloth.SerializeData.damping.value;
        InGame.Equip(player, "Bow");
        player.m_attackHold = true;
        InGame.Step(1);
        Assert.True(cloth.SerializeData.damping.value >= 0.9f);
        player.m_attackHold = false;
        InGame.Step(1);
        Assert.Equal(damping, cloth.SerializeData.damping.value);
    }
}

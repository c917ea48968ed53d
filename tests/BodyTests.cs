/*
 * Runs the plugin through the host as a game would and checks when the replacement body is shown
 * in place of the native body, and how the bow draw bends the spine. The constructor resets the
 * frame loop and starts a host in a new temporary folder, so each test has its own scene;
 * characters come from saved profiles, a remote client or the player prefab. Shown is the shared
 * test for a visible replacement: its visual active and the native body renderer disabled. The bow
 * tests reset the game spine to rest before each frame, draw with a set eye rotation, and compare
 * world rotations with a quaternion angle helper.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BodyReplacer;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The body in game (J1) and the bow's spine bend (J11), through the host: the plugin started as BepInEx does,
// a saved character spawned, items equipped from the inventory, the bow drawn by holding the attack.
public class BodyTests : IDisposable
{
    public BodyTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("body").FullName);
    }

    public void Dispose() => FrameLoop.Reset();

    /// <summary>
    /// Unlike InGame.Step, this does not close the input frame.
    /// </summary>
    static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) FrameLoop.Step();
    }

    // A saved character in game: Astrid is female, Bjorn male.
    static Player Spawn(string name)
    {
        // First throws if the profile is missing.
        Player player = Host.Spawn(SaveSystem.GetAllPlayerProfiles().First(p => p.GetName() == name));
        Step();
        return player;
    }

    // A creature standing at a place, built from the player prefab.
    static Humanoid Creature(Vector3 at, int model)
    {
        GameObject go = Object.Instantiate(Host.PlayerPrefab, at, Quaternion.identity);
        // Removing Player and adding Humanoid leaves a creature with the player prefab's
        // VisEquipment and model.
        Object.DestroyImmediate(go.GetComponent<Player>());
        Humanoid creature = go.AddComponent<Humanoid>();
        // Model 1 is the female model and 0 the male one, as the model-switch test below shows.
        go.GetComponent<VisEquipment>().SetModel(model);
        Step();
        return creature;
    }

    // Bjorn coming in as another client's player.
    static Player Remote(Vector3 at)
    {
        Player remote = Host.Remote(Host.Profile("Bjorn"), at);
        Step();
        return remote;
    }

    /// <summary>
    /// The property pattern also handles a missing ZalrotroVisual; all three conditions must hold.
    /// </summary>
    static bool Shown(Humanoid c) => c.GetComponent<ZalrotroVisual>() is { Active: true } v && v.Visual.activeSelf
        && !c.GetComponent<VisEquipment>().m_bodyModel.enabled;

    [Fact]
    public void SpawnedCharacterIsDrawnWithTheBodyOfItsModel()
    {
        Player astrid = Spawn("Astrid");
        Assert.True(Shown(astrid));
        Assert.Equal("zalrotro_female_visual", astrid.GetComponent<ZalrotroVisual>().Visual.name);

        // The creator's model switch: the female visual gives way to the male one.
        astrid.SetPlayerModel(0);
        Step();
        Assert.True(Shown(astrid));
        Assert.Same(BodyReplacerMod.MaleProfile, astrid.GetComponent<ZalrotroVisual>().Profile);
        // Only the male visual is left among the zalrotro_ children, so the female one was
        // removed, not just hidden.
        Assert.Equal(new[] { "zalrotro_male_visual" }, astrid.transform.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("zalrotro_")));
    }

    [Theory]
    [InlineData("Astrid")]
    [InlineData("Bjorn")]
    public void ModelWhoseSettingIsOffKeepsTheNativeBody(string name)
    {
        (name == "Astrid" ? MainConfig.femaleZalrotro : MainConfig.maleZalrotro).Value = false;
        Player player = Spawn(name);
        // With the setting off before spawning, no ZalrotroVisual is added at all.
        Assert.Null(player.GetComponent<ZalrotroVisual>());
        Assert.True(player.GetComponent<VisEquipment>().m_bodyModel.enabled);
    }

    [Fact]
    public void SettingSwitchedOffInGameShowsTheNativeBodyAgain()
    {
        Player astrid = Spawn("Astrid");
        MainConfig.femaleZalrotro.Value = false;
        Step();
        // Turned off after spawning, the component stays and goes inactive instead of being
        // removed.
        var follower = astrid.GetComponent<ZalrotroVisual>();
        Assert.False(follower.Active);
        Assert.False(follower.Visual.activeSelf);
        Assert.True(astrid.GetComponent<VisEquipment>().m_bodyModel.enabled);
    }

    [Fact]
    public void CreatureIsReplacedOnlyWithCreaturesAsZalrotro()
    {
        Spawn("Astrid");
        Humanoid creature = Creature(new Vector3(3f, 0f, 0f), 1);
        // Creatures are not replaced while creaturesAsZalrotro is off, which is its default here.
        Assert.Null(creature.GetComponent<ZalrotroVisual>());
        MainConfig.creaturesAsZalrotro.Value = true;
        Step();
        Assert.True(Shown(creature));
        MainConfig.creaturesAsZalrotro.Value = false;
        Step();
        Assert.False(Shown(creature));
        Assert.True(creature.GetComponent<VisEquipment>().m_bodyModel.enabled);
    }

    [Fact]
    public void RemotePlayerIsHiddenWhileTheCameraIsInsideItsCapsule()
    {
        Spawn("Astrid");
        Step();
        Vector3 camera = Camera.main.transform.position;
        // Placed 0.9 below the camera, so the camera sits inside the remote player's capsule.
        Player remote = Remote(camera - new Vector3(0f, 0.9f, 0f));
        var body = remote.GetComponent<ZalrotroVisual>().Visual.GetComponentInChildren<SkinnedMeshRenderer>();
        Step();
        Assert.True(body.forceRenderingOff);
        // Moving the player 3 units aside takes the camera out of the capsule, and the body draws
        // again.
        remote.transform.position = camera + new Vector3(3f, 0f, 0f);
        Step();
        Assert.False(body.forceRenderingOff);
    }

    [Fact]
    public void ForcedDepthOfFieldIsSwitchedOffWhileABodyIsShown()
    {
        var effects = Object.FindObjectsByType<CameraEffects>(FindObjectsSortMode.None)[0];
        // An empty local component stands in the dof slot, so only its enabled flag is tested.
        effects.m_dof = effects.gameObject.AddComponent<DepthOfField>();
        effects.m_forceDof = true;
        Step();
        // Forced depth of field stays on in the main menu, where no body is shown.
        Assert.True(effects.m_dof.enabled); // the main menu, no body shown
        Spawn("Astrid");
        Step();
        Assert.False(effects.m_dof.enabled);
    }

    sealed class DepthOfField : MonoBehaviour { }

    [Fact]
    public void LodGroupRebuiltByTheGameTakesTheBodyBackIn()
    {
        Player astrid = Spawn("Astrid");
        var ve = astrid.GetComponent<VisEquipment>();
        astrid.EquipItem(astrid.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, ""));
        Step();
        // Equipping the sword makes the game rebuild its LOD group; LOD 0 must hold the native
        // body and every replacement renderer, inactive ones included.
        Renderer[] lod = ve.m_lodGroup.GetLODs()[0].renderers;
        Assert.Contains(ve.m_bodyModel, lod); // the game's own part
        Assert.All(astrid.GetComponent<ZalrotroVisual>().Visual.GetComponentsInChildren<Renderer>(true), r => Assert.Contains(r, lod));
    }

    [Fact]
    public void PluginDestroyedGivesEveryCharacterItsNativeBody()
    {
        Player astrid = Spawn("Astrid");
        Player other = Remote(new Vector3(3f, 0f, 0f));
        // Destroying the plugin must restore both the local and the remote character.
        Object.DestroyImmediate(Object.FindObjectsByType<BodyReplacerMod>(FindObjectsSortMode.None)[0]);
        foreach (Player p in new[] { astrid, other })
        {
            Assert.True(p.GetComponent<VisEquipment>().m_bodyModel.enabled);
            // The Visual reads as null once destroyed, through Unity's null check.
            Assert.Null(p.GetComponent<ZalrotroVisual>().Visual);
            Assert.DoesNotContain(p.transform.Cast<Transform>(), t => t.name.StartsWith("zalrotro_"));
        }
    }

    // ---- J11: the bow's aim bend. The host's animator does not pose the spine, so each frame starts it at rest.

    static Transform Spine(Player p) => p.transform.Find("Visual/Armature/Hips/Spine");
    static readonly Quaternion Rest = Quaternion.Euler(0f, 90f, 0f); // the game's Spine rest, a quarter turn about Y

    static Player DrawBow(Quaternion aim, int frames)
    {
        Player astrid = Spawn("Astrid");
        astrid.EquipItem(astrid.GetInventory().AddItem("Bow", 1, 1, 0, 0L, ""));
        // The eye rotation is the aim, and holding the attack keeps the bow drawn.
        astrid.m_eye.rotation = aim;
        astrid.m_attackHold = true;
        for (int i = 0; i < frames; i++)
        {
            // Each frame starts with the spine at rest, so the bend cannot build up over frames.
            Spine(astrid).localRotation = Rest;
            Step();
        }
        return astrid;
    }

    /// <summary>
    /// Angle between two rotations as 2·acos(|dot|), in degrees; the absolute value treats q and −q
    /// as the same rotation and Min keeps rounding above 1 out of acos. Identity against a quarter
    /// turn about Y gives dot ≈ 0.7071, acos 45°, angle 90°.
    /// </summary>
    static float Angle(Quaternion a, Quaternion b) => 2f * (float)Math.Acos(Math.Min(1f, Mathf.Abs(Quaternion.Dot(a, b)))) * Mathf.Rad2Deg;

    [Fact]
    public void DrawnBowTurnsTheSpineToTheAim()
    {
        // An aim of 20° pitch and 30° yaw, held for ten frames.
        Player astrid = DrawBow(Quaternion.Euler(-20f, 30f, 0f), 10);
        // Valheim's spine bone turns its pitch about its own Z, a quarter turn round from the character's yaw.
        Assert.True(Angle(Quaternion.Euler(0f, 120f, -20f), Spine(astrid).rotation) < 0.01f);
        var binding = Array.Find(BodyReplacerMod.FemaleProfile.Rig.bindings, b => b.sourceName == "Spine");
        Transform body = astrid.GetComponent<ZalrotroVisual>().Visual.transform.Find(binding.targetPath);
        // The body's bound bone must follow the game spine turned by the binding's rotation
        // offset.
        Assert.True(Angle(Spine(astrid).rotation * binding.rotationOffset, body.rotation) < 0.01f);
        // The walk follows each bone's first child up to neck_01; every bone on the way must face
        // within 3° of the eye.
        for (Transform t = body; t.name != "neck_01"; t = t.GetChild(0)) // spine_01..05 face the aim, not sideways
            Assert.True(Vector3.Angle(t.forward, astrid.m_eye.forward) < 3f, t.name);
    }

    [Fact]
    public void BendBlendsInOverTheDrawAndOutAfterTheShot()
    {
        Quaternion target = Quaternion.Euler(0f, 120f, -20f);
        Player astrid = DrawBow(Quaternion.Euler(-20f, 30f, 0f), 1);
        // The share of the way from rest to the full bend after one frame: 1 minus the remaining
        // angle over the whole angle.
        float share = 1f - Angle(target, Spine(astrid).rotation) / Angle(target, Rest);
        Assert.InRange(share, 8f / 60f - 0.01f, 8f / 60f + 0.01f); // BlendSpeed 8 per second, one 1/60 s frame
        for (int i = 0; i < 10; i++) { Spine(astrid).localRotation = Rest; Step(); }
        astrid.m_attackHold = false;
        // Ten frames after release, at 8 per second, cover more than a full blend out, so the
        // spine must end at rest.
        for (int i = 0; i < 10; i++) { Spine(astrid).localRotation = Rest; Step(); }
        Assert.True(Angle(Rest, Spine(astrid).localRotation) < 0.01f);
    }

    [Theory]
    [InlineData("setting")]
    [InlineData("archery mod")]
    public void BendIsSkippedWhenOffOrAnArcheryModAims(string why)
    {
        // A static field caches the archery plugin check; it is cleared before and after so each
        // run checks the plugin list again.
        var cache = AccessTools.Field(typeof(BowAimBend), "archeryMod");
        cache.SetValue(null, null); // as at a start with this set of plugins
        if (why == "setting") MainConfig.bowAimBend.Value = false;
        else Chainloader.PluginInfos["com.example.betterarchery"] = new PluginInfo { Metadata = new BepInPlugin("com.example.betterarchery", "Better Archery", "1.0.0") };
        try
        {
            Player astrid = DrawBow(Quaternion.Euler(-20f, 30f, 0f), 10);
            Assert.True(Angle(Rest, Spine(astrid).localRotation) < 0.01f);
        }
        finally
        {
            // The finally block removes the fake plugin and clears the cache even when an assert
            // fails, so later tests do not inherit them.
            Chainloader.PluginInfos.Remove("com.example.betterarchery");
            cache.SetValue(null, null);
        }
    }
}

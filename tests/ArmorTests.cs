/*
 * Drives the host game through inventory equips and frame steps to check how the body mod handles
 * armour on the replacement body: refitting indexed pieces to its bones, painting them onto a
 * shared paint renderer, auto-fitting unknown items on a worker and caching the fit on disk, and
 * hiding pieces as the config asks. xUnit builds a new instance per test, so the constructor
 * starts a fresh host in a new temporary folder for each test. Dispose restores the static config
 * toggles, removes any plugin entry a test registered, clears the reflected item list and resets
 * the frame loop. The InGame class at the end holds the start, step, equip, copy and find helpers
 * that the other test files also use.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Bootstrap;
using BodyReplacer;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Armour on the Zalrotro body as the game puts it on: items equipped from the inventory, VisEquipment attaching
// them, and the mod's UpdateVisuals postfix refitting, auto-fitting or hiding each piece.
public class ArmorTests : IDisposable
{
    /// <summary>
    /// One temporary folder per test instance; a second Begin in the same test passes the same
    /// folder, which the cache test relies on.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("armor").FullName;
    Player player;

    public ArmorTests() => Begin();

    public void Dispose()
    {
        // Removing the id the generated plugin's BepInPlugin attribute carries keeps a later test
        // from seeing it; removing an absent key does nothing.
        Chainloader.PluginInfos.Remove("southsil.SouthsilArmor");
        ForgetSouthsil();
        // The config entries are static and outlive the test, so they go back to the values the
        // other tests expect.
        MainConfig.hideHelmets.Value = false;
        MainConfig.fitOtherArmor.Value = true;
        FrameLoop.Reset();
    }

    /// <summary>
    /// Reassigns player, so a second call stands for a new game start in the same folder.
    /// </summary>
    void Begin() => player = InGame.Start(dir, "Astrid");
    static void Step(int frames) => InGame.Step(frames);
    void Equip(string item) => InGame.Equip(player, item);
    static void Copy(string item, string name) => InGame.Copy(item, name);
    T Find<T>(string name) where T : Component => InGame.Find<T>(player, name);

    /// <summary>
    /// Looked up on each use, since Begin can replace the player and its visual.
    /// </summary>
    SkinnedMeshRenderer Body => ArmorAssets.BodyOf(player.GetComponent<ZalrotroVisual>());

    [Fact]
    public void LeatherArmourIsRefitFromTheIndexAndPaintedOnTheBody()
    {
        // Chest is equipped before legs, yet the paint's materials are expected with legs first
        // and chest second.
        Equip("ArmorLeatherChest");
        Equip("ArmorLeatherLegs");
        var chest = Find<SkinnedMeshRenderer>("LeatherChest");
        // The zalrotro_ prefix marks the mesh taken from the armour index in place of the item's
        // own mesh.
        Assert.Equal("zalrotro_LeatherChest", chest.sharedMesh.name);
        // Sharing the body's root bone makes the piece skin to the replacement skeleton.
        Assert.Same(Body.rootBone, chest.rootBone);
        Assert.True(chest.enabled);
        var paint = Find<SkinnedMeshRenderer>("zalrotro_armor_paint");
        Assert.True(paint.enabled);
        Assert.Equal(new[] { "LeatherLegsArmor_d", "LeatherChestArmor_d" },
            Array.ConvertAll(paint.sharedMaterials, m => m.GetTexture("_MainTex").name));
        // Only the chest material, at index 1, is checked for a cover mask.
        Assert.Equal("zalrotro_cover_leather_chest", paint.sharedMaterials[1].GetTexture("_CoverMask").name);
        Assert.True(Find<SkinnedMeshRenderer>("zalrotro_armor_shoes").enabled);
        Assert.Equal("zalrotro_top_leather_d", Find<SkinnedMeshRenderer>("zalrotro_armor_top").sharedMaterial.mainTexture.name);
    }

    [Fact]
    public void TheBodyShapeSlidersReachTheRefitAndThePaint()
    {
        Equip("ArmorLeatherChest");
        // The slider value is set on the player and needs one frame to reach the renderers.
        Appearance.Set(player, new Appearance { BreastSize = 70f });
        Step(1);
        foreach (string name in new[] { "LeatherChest", "zalrotro_armor_paint" })
        {
            var r = Find<SkinnedMeshRenderer>(name);
            // Both the refitted piece and the paint layer carry the value unchanged: 70 in gives
            // weight 70 on breast_bigger.
            Assert.Equal(70f, r.GetBlendShapeWeight(r.sharedMesh.GetBlendShapeIndex("breast_bigger")));
        }
    }

    /// <summary>
    /// Chest pieces are skinned and helmets are static mesh renderers, so the mesh is read from
    /// whichever the renderer is.
    /// </summary>
    Mesh MeshOf(string renderer)
    {
        var r = Find<Renderer>(renderer);
        return r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>().sharedMesh;
    }

    // Steps until the piece draws its auto-fit, for at most about two seconds (the fit runs on a worker).
    Mesh UntilFitted(string renderer)
    {
        // Each pass sleeps 10 ms so the worker can run, then steps one frame so the main thread
        // can take its result; after 2000 passes without a fit the method returns null.
        for (int i = 0; i < 2000; i++)
        {
            // The renderer can still be missing before the piece is attached, so the type pattern
            // also rejects null; a fitted mesh is known by the autofit suffix on its name.
            if (Find<Renderer>(renderer) is Renderer r && MeshOf(r.name).name.EndsWith(ArmorAutoFit.AutofitSuffix)) return MeshOf(r.name);
            System.Threading.Thread.Sleep(10);
            Step(1);
        }
        return null;
    }

    [Theory]
    [InlineData("ArmorLeatherChest", "LeatherChest")]
    [InlineData("HelmetLeather", "HelmetLeather")]
    public void AnItemOutsideTheIndexIsAutoFittedThenReadFromTheCache(string item, string renderer)
    {
        // The copy's name is one the index does not know, which sends the item to auto-fit.
        Copy(item, "Rags");
        // Equipped directly instead of through Equip, whose two steps would pass the frame where
        // the piece is hidden.
        Assert.True(player.EquipItem(player.GetInventory().AddItem("Rags", 1, 1, 0, 0L, "")));
        Step(1); // the piece is attached and its fit starts on a worker, whose result is taken on a later frame
        Assert.False(Find<Renderer>(renderer).enabled); // hidden while the fit runs
        Mesh fit = UntilFitted(renderer);
        Assert.NotNull(fit);
        Assert.True(Find<Renderer>(renderer).enabled);
        // A single female_*.bin file means one fit was written for the female body and this one
        // item.
        Assert.Single(Directory.GetFiles(Path.Combine(Paths.CachePath, "BodyReplacer", "autofit"), "female_*.bin"));

        Begin(); // the next game start: new meshes, the same folders
        // The item is registered again for this start before it is equipped.
        Copy(item, "Rags");
        Equip("Rags");
        // Visible straight after Equip's two frames, with the first run's vertices, so the fit
        // came from the cache file and not from a new worker run.
        Assert.True(Find<Renderer>(renderer).enabled);
        Assert.Equal(fit.vertices, MeshOf(renderer).vertices);
    }

    [Fact]
    public void WithFitOtherArmorOffAnItemOutsideTheIndexIsHidden()
    {
        // Set before equipping so the first UpdateVisuals already sees it.
        MainConfig.fitOtherArmor.Value = false;
        Copy("ArmorLeatherChest", "ArmorRagsChest");
        Equip("ArmorRagsChest");
        Step(30);
        var chest = Find<SkinnedMeshRenderer>("LeatherChest");
        Assert.False(chest.enabled);
        // The mesh keeps the item's own name: no refit or fit was applied, and the piece is only
        // hidden.
        Assert.Equal("LeatherChest", chest.sharedMesh.name);
    }

    [Fact]
    public void HideHelmetsHidesTheWornHelmetAndShowsItAgainWhenOff()
    {
        Equip("HelmetLeather");
        var helmet = Find<MeshRenderer>("HelmetLeather");
        Assert.Equal("zalrotro_HelmetLeather", helmet.GetComponent<MeshFilter>().sharedMesh.name);
        MainConfig.hideHelmets.Value = true;
        // Toggling the setting takes effect on the next frame without equipping again.
        Step(1);
        Assert.False(helmet.enabled);
        MainConfig.hideHelmets.Value = false;
        Step(1);
        Assert.True(helmet.enabled);
        // Showing the helmet again keeps the refitted mesh instead of the item's own.
        Assert.Equal("zalrotro_HelmetLeather", helmet.GetComponent<MeshFilter>().sharedMesh.name);
    }

    [Fact]
    public void TheBerserkerChestIsPaintedWithTheBearLayerAndPaw()
    {
        // The copy takes the name the bear paint looks for, so the game treats it as that chest.
        Copy("ArmorLeatherChest", BearPaint.Chest);
        Equip(BearPaint.Chest);
        var paint = Find<SkinnedMeshRenderer>("zalrotro_armor_paint");
        Assert.Equal("zalrotro_bear_chest", paint.sharedMaterial.GetTexture("_MainTex").name);
        var paw = Find<SkinnedMeshRenderer>("zalrotro_armor_bear_paw");
        Assert.True(paw.enabled);
        // A non-empty first submesh shows the paw has geometry to draw, not just an enabled
        // renderer.
        Assert.True(paw.sharedMesh.GetSubMesh(0).indexCount > 0);
    }

    // The list of SouthsilArmor's items is made once per game start; a test starts it again.
    static void ForgetSouthsil() =>
        typeof(ArmorAutoFit).GetField("tooOld", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    // SouthsilArmor as the game loads it: a plugin whose assembly carries its asset bundle as a resource, and
    // that bundle loaded, with one armour prefab.
    void Southsil(string version, string item)
    {
        // An in-memory assembly with one BaseUnityPlugin subclass whose BepInPlugin attribute
        // carries the version under test.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("SouthsilArmor"), typeof(object).Assembly);
        TypeBuilder type = builder.DefineDynamicModule("SouthsilArmor").DefineType("SouthsilArmor.Plugin", TypeAttributes.Public, typeof(BaseUnityPlugin));
        type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { "southsil.SouthsilArmor", "SouthsilArmor", version }));
        type.DefineDefaultConstructor(MethodAttributes.Public);
        type.CreateType();
        // GenerateMetadata also returns the IL and field-data blobs the PE builder needs.
        MetadataBuilder metadata = builder.GenerateMetadata(out BlobBuilder il, out BlobBuilder fields);
        var resources = new BlobBuilder();
        // Managed resources are each prefixed with a four-byte length, so this writes one empty
        // resource that the manifest entry below points to at offset 0.
        resources.WriteInt32(0);
        metadata.AddManifestResource(ManifestResourceAttributes.Public, metadata.GetOrAddString("SouthsilArmor.southsilarmor"), default, 0);
        var pe = new BlobBuilder();
        new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(metadata), il, fields, managedResources: resources).Serialize(pe);
        // The loaded plugin type is added to a new GameObject, as the loader would create it.
        new GameObject("SouthsilArmor").AddComponent(Assembly.Load(pe.ToArray()).GetType("SouthsilArmor.Plugin"));

        string bundle = Path.Combine(dir, "southsilarmor");
        // AssetBundle.LoadFromFile accepts this zip, whose one prefab entry carries the item's
        // name.
        using (ZipArchive zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry("assets/" + item + ".prefab").Open()))
            entry.Write("{ \"name\": \"" + item + "\" }");
        Assert.NotNull(AssetBundle.LoadFromFile(bundle));
        // Cleared last so the item list is built again with this plugin and bundle present.
        ForgetSouthsil();
    }

    [Theory]
    [InlineData("3.2.0", false)]
    [InlineData("3.2.1", true)]
    public void SouthsilArmorOlderThan321IsNotAutoFitted(string version, bool fitted)
    {
        // 3.2.0 must stay unfitted and 3.2.1 must fit; in the false case UntilFitted waits out all
        // its passes.
        Southsil(version, "ArmorRagsChest");
        Copy("ArmorLeatherChest", "ArmorRagsChest");
        Equip("ArmorRagsChest");
        Assert.Equal(fitted, UntilFitted("LeatherChest") != null);
        // An item that is not fitted also stays hidden.
        Assert.Equal(fitted, Find<SkinnedMeshRenderer>("LeatherChest").enabled);
    }
}

// The game's side for these tests: the host started in a folder with a character in game, frames, the inventory.
internal static class InGame
{
    /// <summary>
    /// Frames are reset before the host starts, so no state from an earlier test's frame loop
    /// carries over.
    /// </summary>
    internal static Player Start(string dir, string character)
    {
        FrameLoop.Reset();
        Host.Start(dir);
        Player player = Host.Spawn(SaveSystem.GetAllPlayerProfiles().Find(p => p.GetName() == character));
        // Two frames let the spawned player build its visual before the test reads it.
        Step(2);
        return player;
    }

    internal static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            FrameLoop.Step();
            // The input frame is closed after each step, as the game loop does between frames.
            ZInput.EndFrame();
        }
    }

    internal static void Equip(Player player, string item)
    {
        // The assert fails the test if the game refuses the equip; the two steps let VisEquipment
        // attach the piece and the postfix refit it.
        Assert.True(player.EquipItem(player.GetInventory().AddItem(item, 1, 1, 0, 0L, "")));
        Step(2);
    }

    // A new item in the ObjectDB: a copy of an example item under a name the armour index does not know.
    internal static GameObject Copy(string item, string name)
    {
        // For example, Copy("ArmorLeatherChest", "ArmorRagsChest") gives a prefab named
        // ArmorRagsChest whose shared name is "$item_armorragschest".
        GameObject copy = Object.Instantiate(ObjectDB.instance.GetItemPrefab(item));
        copy.name = name;
        Object.MarkTemplate(copy);
        copy.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        // Adding it to the item list lets AddItem find the copy by its new name.
        ObjectDB.instance.m_items.Add(copy);
        return copy;
    }

    internal static T Find<T>(Component root, string name) where T : Component
    {
        // Inactive children are included, so hidden pieces are found; the first match wins and
        // null means no match.
        foreach (T c in root.GetComponentsInChildren<T>(true))
            if (c.name == name) return c;
        return null;
    }
}

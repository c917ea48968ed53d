/*
 * Starts the host and checks that the plugin finds its asset bundle and both rigs, and that it
 * keeps the native visuals when the bundle is missing. It also reads the embedded tables: hand
 * grips, auto-fit data, tattoo geometry, beards and scalp masks. LoadGrips feeds altered grip
 * tables to GripData.Load by patching GetManifestResourceStream, so that only the test resource
 * name is answered from the static serving buffer; the patch is removed afterwards. Deflated and
 * Inflated let the tattoo test unpack, edit and repack a resource.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BodyReplacer;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The shipped data through the plugin's own readers, and the plugin's start finding it.
public class DataTests : IDisposable
{
    static readonly Assembly Mod = typeof(BodyReplacerMod).Assembly;

    public DataTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("data").FullName);
    }

    public void Dispose() => FrameLoop.Reset();

    static byte[] Resource(string name)
    {
        using var s = Mod.GetManifestResourceStream("BodyReplacer.Resources." + name);
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// First throws when the profile prefab has no renderer of that name.
    /// </summary>
    static SkinnedMeshRenderer Renderer(BodyProfile profile, string name) =>
        profile.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == name);

    [Fact]
    public void AwakeFindsTheBundleReadsBothRigsAndBuildsBothProfiles()
    {
        Assert.NotNull(BodyReplacerMod.VisualPrefab);
        Assert.NotNull(BodyReplacerMod.CharacterBundle);
        Assert.True(BodyReplacerMod.FemaleProfile.Rig.bindings.Length >= 35);
        Assert.True(BodyReplacerMod.MaleProfile.Rig.bindings.Length >= 35);
        Assert.Equal("zalrotro_male", BodyReplacerMod.MaleProfile.Prefab.name);
    }

    [Fact]
    public void AMissingBundleLeavesTheNativeBodyAndLogsTheError()
    {
        // Reset again so this start runs on a clean frame loop after the constructor's own start.
        FrameLoop.Reset();
        string dir = Directory.CreateTempSubdirectory("nobundle").FullName;
        // Points the plugin's location at an empty folder, so no bundle sits beside it. The
        // finally restores the console and removes the entry whether or not Host.Start throws.
        Chainloader.PluginInfos[BodyReplacerMod.PluginGUID] = new BepInEx.PluginInfo { Location = Path.Combine(dir, "BodyReplacer.dll") };
        TextWriter console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try { Host.Start(dir); }
        finally
        {
            System.Console.SetOut(console);
            Chainloader.PluginInfos.Remove(BodyReplacerMod.PluginGUID);
        }
        Assert.Null(BodyReplacerMod.VisualPrefab);
        Assert.Contains("[Error: BodyReplacer] BodyReplacer initialization failed; native visuals retained. System.IO.FileNotFoundException", log.ToString());
    }

    // Serves a made-up resource to the mod's own reader.
    static object LoadGrips(byte[] table)
    {
        var harmony = new Harmony("tests.grips");
        // Mod.GetType() is the runtime type of the Assembly object, so the patch targets the
        // method actually called on the mod's assembly.
        var served = AccessTools.Method(Mod.GetType(), "GetManifestResourceStream", new[] { typeof(string) });
        harmony.Patch(served, new HarmonyMethod(typeof(DataTests), nameof(Serve)));
        serving = table;
        // Reflection wraps anything Load throws in TargetInvocationException. Rethrowing the inner
        // exception lets the tests assert the loader's own exception types.
        try { return AccessTools.Method(typeof(GripData), "Load").Invoke(null, new object[] { "BodyReplacer.Resources.test-grips" }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
        finally { harmony.UnpatchSelf(); }
    }

    static byte[] serving;

    /// <summary>
    /// Harmony prefix: returning true lets the real method run for every other name, and returning
    /// false skips it and returns a fresh stream over serving.
    /// </summary>
    static bool Serve(string name, ref Stream __result)
    {
        if (name != "BodyReplacer.Resources.test-grips") return true;
        __result = new MemoryStream(serving);
        return false;
    }

    [Fact]
    public void GripTablesLoadAndABadTableIsRefused()
    {
        var shield = ObjectDB.instance.GetItemPrefab("ShieldWood");
        var item = shield.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = shield;
        // The wood shield has its own solved grip for the left hand.
        var grip = GripData.Resolve(item, leftHand: true);
        Assert.True(grip.Solved);
        Assert.Equal("Shield", grip.Class);
        Assert.Equal("index_metacarpal_l", GripData.Hers(left: true).Names[0]);

        byte[] shipped = Resource("native-hand-grips");
        Assert.NotNull(LoadGrips(shipped));
        // A single extra trailing byte is enough for the table to be refused.
        Assert.Throws<InvalidDataException>(() => LoadGrips(shipped.Append((byte)0).ToArray()));
        // "Spear" renamed "Staff": two grip classes of one name.
        string text = Encoding.Latin1.GetString(shipped);
        // Latin1 maps each byte to one character and back unchanged, so the table can be edited as
        // text. The count of 1 ensures one class name is changed, and the new name has the same
        // length, so only the duplicate is introduced.
        Assert.Equal(1, text.Split("\u0005Spear").Length - 1);
        Assert.Throws<ArgumentException>(() => LoadGrips(Encoding.Latin1.GetBytes(text.Replace("\u0005Spear", "\u0005Staff"))));
    }

    [Fact]
    public void TheAutoFitDataReadsForTheFemaleBody()
    {
        object data = AccessTools.Method(typeof(ArmorAutoFit), "Load").Invoke(null, new object[] { "female" });
        Assert.NotNull(data);
        // tSkinV is read by reflection and must hold one matrix per bone of the female body
        // renderer.
        var skin = (Matrix4x4[])AccessTools.Field(data.GetType(), "tSkinV").GetValue(data);
        Assert.Equal(Renderer(BodyReplacerMod.FemaleProfile, BodyReplacerMod.FemaleProfile.BodyRenderer).bones.Length, skin.Length);
    }

    static Stream Deflated(byte[] raw)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the deflate stream is disposed, which flushes the
        // compressed data. The position is then rewound for reading.
        using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(raw);
        ms.Position = 0;
        return ms;
    }

    static byte[] Inflated(string name)
    {
        using var d = new DeflateStream(new MemoryStream(Resource(name)), CompressionMode.Decompress);
        var ms = new MemoryStream();
        d.CopyTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public void TattooGeometryReadsWithItsPointsAndOneLackingAPointIsRefused()
    {
        // Read takes the compressed resource directly; Inflated is only needed to edit one.
        var body = TattooGeometry.Read(new MemoryStream(Resource("tattoo_female_body")), head: false);
        Assert.True(body.Arm.Length > 0 && body.Leg.Length > 0 && body.NeckY > body.ChestY);
        var head = TattooGeometry.Read(new MemoryStream(Resource("tattoo_female_head")), head: true);
        Assert.True(head.EyeY > 0f && head.FaceUnit > 0.01f);

        string raw = Encoding.Latin1.GetString(Inflated("tattoo_female_head"));
        // The nose label is renamed to a word of the same length, so the data still parses and
        // only that point is missing.
        byte[] noNose = Encoding.Latin1.GetBytes(raw.Replace("\u0004nose", "\u0004nosy"));
        var e = Assert.Throws<InvalidDataException>(() => TattooGeometry.Read(Deflated(noNose), head: true));
        Assert.Equal("tattoo geometry lacks nose", e.Message);
    }

    [Fact]
    public void BeardsAndScalpMasksRead()
    {
        // Beard 1 must yield a mesh and at least one channel, and the beard bone count must match
        // the male head renderer's bones.
        Assert.NotNull(Beards.MeshOf(1, out int[] channels));
        Assert.NotEmpty(channels);
        Assert.Equal(Renderer(BodyReplacerMod.MaleProfile, BodyReplacerMod.MaleProfile.HeadRenderer).bones.Length, Beards.BoneCount);
        foreach (var profile in new[] { BodyReplacerMod.FemaleProfile, BodyReplacerMod.MaleProfile })
        {
            // Single: each profile must have exactly one custom hair, whose scalp mask holds 64
            // entries.
            var hair = CustomHairs.For(profile).Single();
            Assert.Equal(64, CustomHairs.ScalpOf(hair).Mask.Length);
        }
    }
}

// The female armour index and its refit meshes; the shaders, the beard prefab and the bundled hairs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MakeData;

internal static partial class Program
{
    // Refits are skinned to the female body's bones (ZalrotroArmor gives them body.bones), in its bind space.
    private static void Armour(Skeleton s, MeshData body)
    {
        string[] all = AllBones(s);
        var index = new List<(string key, string value)>();

        var chest = new MeshData { Name = "zalrotro_LeatherChest", Bones = all, Skeleton = s };
        Body.Tube(chest, Body.TorsoRings(s, new[] { 1.05f, 1.30f, 1.45f }), 6, false, 90f, 0f, 1f, new byte[] { 0, 0 }, 0.012f);
        Body.FemaleShapes(chest, butt: false);
        MeshFile(chest);
        index.Add(("skin|ArmorLeatherChest|LeatherChest|LeatherChest|8|1", chest.Name));

        var legs = new MeshData { Name = "zalrotro_LeatherLegs", Bones = all, Skeleton = s };
        Body.Tube(legs, Body.TorsoRings(s, new[] { 0.88f, 1.05f }), 6, false, 90f, 0f, 0.5f, new byte[] { 0 }, 0.012f);
        foreach (string side in new[] { "l", "r" })
            Body.Tube(legs, Body.LegRings(s, side), 4, false, 0f, side == "l" ? 0f : 0.5f, side == "l" ? 0.5f : 1f,
                new[] { Body.LegRegion(side, 0), Body.LegRegion(side, 1) }, 0.01f);
        Body.FemaleShapes(legs, breast: false);
        MeshFile(legs);
        index.Add(("skin|ArmorLeatherLegs|LeatherLegs|LeatherLegs|8|1", legs.Name));

        // A rigid helmet in the space of the helmet item's renderer (under the native head joint).
        var helmet = Body.Box("zalrotro_HelmetLeather", new V3(-0.11f, 0.02f, -0.12f), new V3(0.11f, 0.2f, 0.12f));
        MeshFile(helmet);
        index.Add(("rigid|HelmetLeather|0|HelmetLeather|8|1", helmet.Name));

        var shoes = new MeshData { Name = "zalrotro_shoes_leather", Bones = all, Skeleton = s };
        foreach (string side in new[] { "l", "r" })
        {
            var rings = new[]
            {
                new Body.Ring(s["foot_" + side].Position + new V3(0, 0.05f, 0), 0.05f, 0.06f, Weight.One("foot_" + side), 0, 0f),
                new Body.Ring(s["ball_" + side].Position + new V3(0, 0.01f, 0), 0.045f, 0.04f, Weight.One("ball_" + side), 0, 1f),
            };
            Body.Tube(shoes, rings, 4, false, 0f, side == "l" ? 0f : 0.5f, side == "l" ? 0.5f : 1f, new[] { Body.LegRegion(side, 2) });
        }
        MeshFile(shoes);
        index.Add(("shoes|ArmorLeatherLegs", shoes.Name));

        var top = new MeshData { Name = "zalrotro_top_leather", Bones = all, Skeleton = s };
        Body.Tube(top, Body.TorsoRings(s, new[] { 1.30f, 1.45f }), 6, false, 90f, 0f, 1f, new byte[] { 0 }, 0.009f);
        Body.FemaleShapes(top, butt: false);
        MeshFile(top);
        index.Add(("top|ArmorLeatherChest", top.Name));
        index.Add(("toptex|ArmorLeatherChest", "zalrotro_top_leather_d"));

        index.Add(("cover|ArmorLeatherChest|_Chest", "zalrotro_cover_leather_chest"));
        index.Add(("cover|ArmorLeatherLegs|_Legs", "zalrotro_cover_leather_legs"));

        // The paint shell: the body without its arms, a little outside it, vertex for vertex the same skin.
        var paint = Body.Make(s, "zalrotro_paint", all, arms: false, inflate: 0.003f);
        Body.FemaleShapes(paint);
        MeshFile(paint);
        index.Add(("paint", paint.Name));

        MeshData cape = Cape(s, all);
        MeshFile(cape);
        string clothKey = "cloth|CapeDeerHide|CapeDeerHide|12|1";
        index.Add((clothKey, cape.Name));
        // thighA|thighB|kneeA|kneeB|chest|forward|up|lift (ArmorDrape.Bones): two helper bones past the body's.
        index.Add(("drape|" + clothKey, "thigh_l|thigh_r|calf_l|calf_r|spine_05|0|0|1|0|1|0|0.5"));

        // Cloth colliders: bone path | a | b | radius a | radius b [| radii at no muscle], bone-local.
        string P(string bone) => s[bone].Path;
        string F(params float[] v) => string.Join("|", v.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
        index.Add(("collider|pelvis", P("pelvis") + "|" + F(-0.07f, -0.02f, -0.01f, 0.07f, -0.02f, -0.01f, 0.12f, 0.12f, 0.11f, 0.11f)));
        index.Add(("collider|spine_03", P("spine_03") + "|" + F(0, -0.08f, 0, 0, 0.12f, 0, 0.12f, 0.13f)));
        foreach (string side in new[] { "l", "r" })
        {
            index.Add(("collider|thigh_" + side, P("thigh_" + side) + "|" + F(0, -0.02f, 0, 0, -0.38f, 0, 0.08f, 0.058f, 0.075f, 0.055f)));
            index.Add(("collider|calf_" + side, P("calf_" + side) + "|" + F(0, 0, 0, 0, -0.38f, 0, 0.055f, 0.042f)));
        }
        // Seat capsules: bone | a0 | b0 | ra0 | rb0 | a1 | b1 | ra1 | rb1 (at butt 0 and butt 100).
        index.Add(("sitcollider|seat", P("pelvis") + "|" + F(-0.08f, -0.08f, -0.05f, 0.08f, -0.08f, -0.05f, 0.1f, 0.1f,
            -0.085f, -0.08f, -0.07f, 0.085f, -0.08f, -0.07f, 0.115f, 0.115f)));

        var text = new StringBuilder();
        text.Append("# Zalrotro female armour index: key<TAB>value per line (ArmorAssets.cs). Placeholder data made by tools/MakeData.\n");
        foreach (var (key, value) in index) text.Append(key).Append('\t').Append(value).Append('\n');
        Text("zalrotro_armor_index_female.txt", text.ToString());
    }

    // The cape refit: 4 columns by 3 rows down the back; the top row is pinned (uv2.x = 1). The lower rows hang
    // from the drape's helper bones (indices bones.Length and bones.Length + 1, bound like the thighs).
    private static MeshData Cape(Skeleton s, string[] all)
    {
        var m = new MeshData { Name = "zalrotro_CapeDeerHide", Bones = all, Skeleton = s, UV2 = new(), RawWeights = new() };
        float[] xs = { -0.2f, -0.07f, 0.07f, 0.2f };
        float[] ys = { 1.42f, 1.0f, 0.6f };
        float[] zs = { -0.13f, -0.16f, -0.17f };
        int nb = all.Length;
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 4; col++)
            {
                int helper = nb + (xs[col] < 0 ? 0 : 1);
                int i = m.AddVertex(new V3(xs[col], ys[row], zs[row]), new V3(0, 0, -1), col / 3f, 1f - row / 2f, null);
                m.UV2.Add((row == 0 ? 1f : 0f, 0f));
                m.RawWeights.Add(row switch
                {
                    0 => (new[] { Array.IndexOf(all, "spine_05"), 0, 0, 0 }, new[] { 1f, 0, 0, 0 }),
                    1 => (new[] { Array.IndexOf(all, "spine_01"), helper, 0, 0 }, new[] { 0.5f, 0.5f, 0, 0 }),
                    _ => (new[] { helper, 0, 0, 0 }, new[] { 1f, 0, 0, 0 }),
                });
            }
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
            {
                int a = row * 4 + col;
                m.Quad(a, a + 1, a + 5, a + 4);
            }
        m.ExtraBindposes.Add(s["thigh_l"].Bind);
        m.ExtraBindposes.Add(s["thigh_r"].Bind);
        m.AddShape("butt_bigger", (p, n) => p.Y < 1.1f && p.Y > 0.8f ? new V3(0, 0, -0.02f) : V3.Zero);
        return m;
    }

    private static Obj MeshRendererObject(string name, MeshData mesh, Obj material, V3? position = null)
    {
        var o = new Obj().Add("name", name).Add("active", true).Add("layer", 0);
        if (position.HasValue) o.Add("position", Vec(position.Value));
        return o.Add("components", new List<object>
        {
            new Obj().Add("type", "MeshFilter").Add("mesh", mesh.ToJson()),
            new Obj().Add("type", "MeshRenderer").Add("materials", new List<object> { material }),
        });
    }

    private static void Extras(Skeleton male)
    {
        Text("shaders/ArmorPaint.shader", "Zalrotro/ArmorPaint\n");
        Text("shaders/ArmorShoe.shader", "Zalrotro/ArmorShoe\n");

        // beard_01: its first renderer's material is every beard's material (Beards.Material).
        var beardMesh = Body.Box("beard_01", new V3(-0.05f, -0.04f, 0f), new V3(0.05f, 0.02f, 0.03f));
        Text("beard_01.prefab", Json.Write(MeshRendererObject("beard_01", beardMesh, Material("zalrotro_beard", "zalrotro_beard_d",
            floats: new Obj().Add("_UseCustomColor", 0f), colors: new Obj().Add("_Color", new[] { 1f, 1f, 1f, 1f }).Add("_HairColor", new[] { 0.43f, 0.31f, 0.2f, 1f })))));

        // One hairstyle per body, under CustomHairs' folder and with built-in names, so their fits apply. The mesh
        // is a cap around the fit origin (CustomHairs.Place puts that origin on the head).
        foreach (string asset in new[] { "female_hair_01", "male_hair_01" })
        {
            var cap = Body.Box(asset, new V3(-0.095f, 0f, -0.12f), new V3(0.095f, 0.16f, 0.05f));
            Text("assets/gameobject/hair/" + asset + ".fbx", Json.Write(MeshRendererObject(asset, cap, Material("zalrotro_" + asset, "zalrotro_hair_d",
                floats: new Obj().Add("_UseCustomColor", 0f), colors: new Obj().Add("_Color", new[] { 1f, 1f, 1f, 1f }).Add("_HairColor", new[] { 0.43f, 0.31f, 0.2f, 1f })))));
        }
    }
}

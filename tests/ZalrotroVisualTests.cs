using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BodyReplacer;
using UnityEngine;
using Xunit;

// The Zalrotro body as the plugin joins it: the mod's Awake loads the bundle's female body and rig and
// patches the stand-in, and VisEquipment.UpdateVisuals adds the visual to a female player.
public class ZalrotroVisualTests : IDisposable
{
    readonly Player player;
    readonly VisEquipment ve;
    readonly Dictionary<string, Transform> native = new Dictionary<string, Transform>();

    public ZalrotroVisualTests()
    {
        FrameLoop.Reset();
        Paths.ConfigPath = Directory.CreateTempSubdirectory("zvisual").FullName;
        new GameObject("BepInEx").AddComponent<BodyReplacerMod>();
        new GameObject("_Main").AddComponent<MonoUpdaters>();

        // The native skeleton (spec "Skeletons"), unrotated, under the player's "Visual".
        var root = new GameObject("Player");
        var visual = new GameObject("Visual").transform;
        visual.SetParent(root.transform, false);
        void Bone(string name, string parent, float x, float y)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent == null ? visual : native[parent], false);
            t.position = new Vector3(x, y, 0f);
            native[name] = t;
        }
        Bone("Armature", null, 0f, 0f);
        Bone("Hips", "Armature", 0f, 0.98f);
        Bone("Spine", "Hips", 0f, 1.04f);
        Bone("Spine1", "Spine", 0f, 1.19f);
        Bone("Spine2", "Spine1", 0f, 1.36f);
        Bone("Neck", "Spine2", 0f, 1.5f);
        Bone("Head", "Neck", 0f, 1.62f);
        foreach (var (side, m) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "Shoulder", "Spine2", m * 0.03f, 1.44f);
            Bone(side + "Arm", side + "Shoulder", m * 0.17f, 1.43f);
            Bone(side + "ForeArm", side + "Arm", m * 0.445f, 1.43f);
            Bone(side + "Hand", side + "ForeArm", m * 0.69f, 1.43f);
            Bone(side + "Hand_Attach", side + "Hand", m * 0.69f, 1.43f);
            foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
                for (int j = 1; j <= 3; j++)
                    Bone(side + "Hand" + finger + j, j == 1 ? side + "Hand" : side + "Hand" + finger + (j - 1), m * (0.7f + 0.04f * j), 1.43f);
            Bone(side + "UpLeg", "Hips", m * 0.09f, 0.93f);
            Bone(side + "Leg", side + "UpLeg", m * 0.09f, 0.51f);
            Bone(side + "Foot", side + "Leg", m * 0.09f, 0.08f);
            Bone(side + "ToeBase", side + "Foot", m * 0.09f, 0.01f);
        }
        var body = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(visual, false);
        body.bones = new List<Transform>(native.Values).ToArray();
        body.rootBone = native["Hips"];

        root.AddComponent<ZNetView>();
        ve = root.AddComponent<VisEquipment>();
        ve.m_isPlayer = true;
        ve.m_bodyModel = body;
        ve.m_rightHand = native["RightHand_Attach"];
        ve.m_leftHand = native["LeftHand_Attach"];
        ve.m_helmet = native["Head"];
        player = root.AddComponent<Player>();
        player.SetPlayerModel(1);
        ve.SetModel(1);
        FrameLoop.Step();
    }

    public void Dispose() => FrameLoop.Reset();

    ZalrotroVisual Follower => player.GetComponent<ZalrotroVisual>();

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
        native["Head"].rotation = Quaternion.Euler(20f, 30f, 0f);
        FrameLoop.Step();
        var binding = Array.Find(BodyReplacerMod.FemaleProfile.Rig.bindings, b => b.sourceName == "Head");
        var head = Follower.Visual.transform.Find(binding.targetPath);
        Quaternion want = native["Head"].rotation * binding.rotationOffset;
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
        Appearance.Set(player, new Appearance { BreastSize = 60f });
        var body = ArmorAssets.BodyOf(Follower);
        Assert.Equal(60f, body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex("breast_bigger")));
    }
}

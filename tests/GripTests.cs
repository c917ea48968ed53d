/*
 * GripTests spawns a player from a saved profile, equips items from the inventory and steps
 * frames, then compares the visual rig's bones with the grip table. It checks fingers placed
 * between rest and grip by the grip's per-finger shares, and the weapon at the hand. It also
 * checks a fist weapon's forearm stretch, a shoulder correction given only to a straight arm, and
 * the bow pose while drawing. GripDataTests calls GripData.Resolve on bare items to check how
 * type, animation state and skill choose a grip class. It also checks how an item without its own
 * grip borrows its class's grip and which hand each grip is for.
 */
using System;
using System.IO;
using System.Linq;
using BodyReplacer;
using Example;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Anim = ItemDrop.ItemData.AnimationState;
using Skill = Skills.SkillType;

// Weapon grips and hand poses (J12), driven from ZalrotroVisual.FollowAfterNative as the frame's LateUpdate
// runs it: Astrid in game, items equipped from the inventory, her native fingers curled as the game's animation
// curls them round a handle, the bow drawn through Humanoid's draw time.
public class GripTests : IDisposable
{
    readonly Player astrid;

    public GripTests()
    {
        FrameLoop.Reset();
        Host.Start(Directory.CreateTempSubdirectory("grip").FullName);
        astrid = Host.Spawn(SaveSystem.GetAllPlayerProfiles().First(p => p.GetName() == "Astrid"));
        FrameLoop.Step();
    }

    public void Dispose() => FrameLoop.Reset();

    ItemDrop.ItemData Equip(string name)
    {
        // Adds one item and fails the test at once if it cannot be equipped.
        ItemDrop.ItemData item = astrid.GetInventory().AddItem(name, 1, 1, 0, 0L, "");
        Assert.True(astrid.EquipItem(item));
        return item;
    }

    /// <summary>
    /// Searches the visual hierarchy rather than the native skeleton, so it reads the bones the
    /// grip code writes.
    /// </summary>
    Transform Bone(string name) => astrid.GetComponent<ZalrotroVisual>().Visual.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    // The native fingers (not the thumbs) bent 45° at each joint: a closed hand.
    void CurlNative(string side)
    {
        // Matches native finger joints: names that start with the side plus Hand and end in a
        // digit, with thumbs skipped.
        foreach (Transform t in astrid.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith(side + "Hand") && char.IsDigit(t.name[^1]) && !t.name.Contains("Thumb"))
                t.localRotation = Quaternion.Euler(0f, 0f, 45f);
    }

    /// <summary>
    /// q and -q are the same rotation, hence the absolute dot. 0.9999 allows about 1.6° of
    /// difference.
    /// </summary>
    static bool Near(Quaternion a, Quaternion b) => Mathf.Abs(Quaternion.Dot(a, b)) > 0.9999f;

    // Each finger of the envelope at its share between the table's rest and grip rotations.
    void AssertFingers(GripData.Envelope hand, float[] share)
    {
        // A share of 0 gives the rest rotation and 1 the grip rotation; the bone's name is the
        // failure message.
        for (int i = 0; i < GripData.Bones; i++)
            Assert.True(Near(Quaternion.Slerp(hand.Rest[i], hand.Grip[i], share[i]), Bone(hand.Names[i]).localRotation), hand.Names[i]);
    }

    [Fact]
    public void HeldSwordAndShieldCloseEachHandOnItsTablePose()
    {
        ItemDrop.ItemData sword = Equip("SwordIron"), shield = Equip("ShieldWood");
        FrameLoop.Step();
        GripData.Grip swordGrip = GripData.Resolve(sword), shieldGrip = GripData.Resolve(shield);
        // While the native hand is open the rig follows the grip's Open shares; once the native
        // fingers curl, it follows T.
        AssertFingers(GripData.Right, swordGrip.Open); // the native hand still open
        CurlNative("Right");
        CurlNative("Left");
        FrameLoop.Step();
        AssertFingers(GripData.Right, swordGrip.T);
        AssertFingers(GripData.Left, shieldGrip.T);
        Transform sock = astrid.GetComponent<VisEquipment>().m_rightHand;
        // The equipped item sits under the right hand socket as attach(Clone) and must be within 2
        // cm of the visual hand bone.
        Assert.Equal("attach(Clone)", sock.GetChild(0).name);
        Assert.True(Vector3.Distance(sock.GetChild(0).position, Bone("hand_r").position) < 0.02f);
    }

    // A worn fist weapon: its forearm bone is stretched along the forearm only, not shrunk across it.
    [Fact]
    public void WornClawStretchesItsForearmOnlyAlongIt()
    {
        Equip("FistFenrirClaw");
        FrameLoop.Step();
        Vector3 worn = Bone("RightForeArm_grip").lossyScale;
        // Only y and z are checked, so any stretch must lie along the remaining axis, the
        // forearm's length.
        Assert.Equal(1f, worn.y, 3);
        Assert.Equal(1f, worn.z, 3);
    }

    // The native shoulders stand wider than the body's: the correction is given to the stretched arm holding a
    // sword, not to a bent one.
    [Fact]
    public void HeldSwordCorrectsTheStretchedArmOnly()
    {
        Transform Native(string name) => astrid.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        // Moving the native right shoulder out by 0.1 makes it wider than the body's.
        Native("RightShoulder").localPosition += new Vector3(0.1f, 0f, 0f);
        Equip("SwordIron");
        InGame.Step(30);
        // rig is a private field, reached by reflection.
        var rig = (GripRig)typeof(ZalrotroVisual).GetField("rig", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(astrid.GetComponent<ZalrotroVisual>());
        Assert.True(rig.Right.Correction.magnitude > 0.05f);
        // Bending the native forearm 120° about z makes a bent arm, and its correction must fall
        // below 0.001 within 30 frames.
        Native("RightForeArm").localRotation = Quaternion.Euler(0f, 0f, 120f);
        InGame.Step(30);
        Assert.True(rig.Right.Correction.magnitude < 0.001f);
    }

    [Fact]
    public void DrawnBowPosesTheLeftHandAndTheReleaseGivesItBack()
    {
        Equip("Bow");
        FrameLoop.Step();
        // Left finger rotations with the bow equipped but not drawn; the release must bring back
        // exactly these.
        Quaternion[] rest = GripData.Left.Names.Select(n => Bone(n).localRotation).ToArray();
        astrid.m_attackHold = true;
        astrid.m_attackDrawTime = 1f; // held for a second: the full draw
        FrameLoop.Step();
        for (int i = 0; i < GripData.Bones; i++)
            Assert.True(Near(GripData.Left.BowPose[i], Bone(GripData.Left.Names[i]).localRotation), GripData.Left.Names[i]);
        astrid.m_attackHold = false;
        FrameLoop.Step();
        Assert.Equal(rest, GripData.Left.Names.Select(n => Bone(n).localRotation).ToArray());
    }
}

// GripData's rules: which grip an item gets from the female table (the mod embeds no male one).
public class GripDataTests
{
    /// <summary>
    /// Each test instance loads the female table first, so Resolve reads it.
    /// </summary>
    public GripDataTests() => GripData.Use("female");

    static ItemDrop.ItemData Item(string prefab, ItemType type, Anim anim = Anim.OneHanded, Skill skill = Skill.Swords)
    {
        var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
        UnityEngine.Object.MarkTemplate(item.m_dropPrefab);
        item.m_shared.m_itemType = type;
        item.m_shared.m_animationState = anim;
        item.m_shared.m_skillType = skill;
        return item;
    }

    [Theory]
    [InlineData(ItemType.Shield, Anim.Shield, Skill.None, "Shield")]
    [InlineData(ItemType.Bow, Anim.Crossbow, Skill.None, "Crossbow")]
    [InlineData(ItemType.Bow, Anim.Bow, Skill.Bows, null)]
    [InlineData(ItemType.Tool, Anim.OneHanded, Skill.None, "Tool")]
    [InlineData(ItemType.Tool, Anim.Atgeir, Skill.None, "Hoe")]
    [InlineData(ItemType.Tool, Anim.TwoHandedClub, Skill.None, null)]
    [InlineData(ItemType.Torch, Anim.Torch, Skill.Clubs, "Torch")]
    [InlineData(ItemType.Torch, Anim.OneHanded, Skill.Clubs, null)]
    [InlineData(ItemType.TwoHandedWeapon, Anim.TwoHandedClub, Skill.Pickaxes, "Pickaxe")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.FishingRod, Skill.None, "FishingRod")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.Atgeir, Skill.Polearms, "Polearm")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.Atgeir, Skill.Farming, "Hoe")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.Atgeir, Skill.Spears, null)]
    [InlineData(ItemType.TwoHandedWeapon, Anim.Staves, Skill.None, "Staff")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.Greatsword, Skill.Swords, "TwoHanded")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.TwoHandedAxe, Skill.Axes, "TwoHanded")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.TwoHandedClub, Skill.Clubs, "TwoHanded")]
    [InlineData(ItemType.TwoHandedWeapon, Anim.Greatsword, Skill.Spears, null)]
    [InlineData(ItemType.OneHandedWeapon, Anim.Torch, Skill.Clubs, "Torch")]
    [InlineData(ItemType.OneHandedWeapon, Anim.OneHanded, Skill.Axes, "OneHanded")]
    [InlineData(ItemType.OneHandedWeapon, Anim.Unarmed, Skill.Knives, "OneHanded")]
    [InlineData(ItemType.OneHandedWeapon, Anim.OneHanded, Skill.Spears, "Spear")]
    [InlineData(ItemType.OneHandedWeapon, Anim.OneHanded, Skill.Unarmed, null)]
    [InlineData(ItemType.OneHandedWeapon, Anim.Knives, Skill.Knives, null)]
    [InlineData(ItemType.Helmet, Anim.OneHanded, Skill.Swords, null)]
    public void ItemsTypeAnimationAndSkillChooseItsGripClass(ItemType type, Anim anim, Skill skill, string grip)
    {
        // Each probe's prefab name is unique, so it matches no solved grip and only the class
        // rules decide. When Resolve gives null, the class is null.
        Assert.Equal(grip, GripData.Resolve(Item($"Probe {type} {anim} {skill}", type, anim, skill))?.Class);
    }

    [Fact]
    public void SolvedWeaponKeepsItsOwnGripAndAnotherTakesItsClassBlendedByRadius()
    {
        GripData.Grip own = GripData.Resolve(Item("SwordIron", ItemType.OneHandedWeapon));
        Assert.True(own.Solved);
        // The iron sword's own grip has radius 0.018.
        Assert.Equal(0.018f, own.Radius);
        GripData.Grip other = GripData.Resolve(Item("SwordBronzeProbe", ItemType.OneHandedWeapon));
        Assert.False(other.Solved);
        Assert.Equal(0.02f, other.Radius); // the class's default, a third of the way from the 0.015 pose to the 0.03 one
        // The first finger's T follows the same third: 0.95 at the 0.015 pose and 0.7 at the 0.03
        // one, so 0.95 - 0.25/3 ≈ 0.8667.
        Assert.Equal(0.95f + (0.7f - 0.95f) / 3f, other.T[0], 4);
    }

    [Fact]
    public void GripIsGivenOnlyToTheHandItIsMadeFor()
    {
        // A one-handed sword resolves only for the right hand and a shield only for the left. A
        // torch resolves for both, as LeftTorch on the left.
        Assert.Null(GripData.Resolve(Item("SwordIron", ItemType.OneHandedWeapon), leftHand: true));
        Assert.Null(GripData.Resolve(Item("ShieldWood", ItemType.Shield, Anim.Shield), leftHand: false));
        Assert.Equal("LeftTorch", GripData.Resolve(Item("TorchProbe", ItemType.Torch, Anim.Torch), leftHand: true).Class);
        Assert.Equal("Torch", GripData.Resolve(Item("TorchProbe", ItemType.Torch, Anim.Torch), leftHand: false).Class);
    }
}

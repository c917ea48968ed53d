/*
 * Loads hand-grip tables from embedded resources when the class is first used: one required table
 * and one optional table. If the optional table fails to load, the error is logged and the
 * required table is used instead. Use picks which table the public accessors and caches read, so
 * each table keeps its own Resolved cache. Resolve turns an item's drop prefab into a Grip. It
 * first checks the cache, then derives a class with ClassOf, then prefers a solved per-weapon
 * entry whose class matches, and otherwise interpolates the class poses at the class's default
 * radius. Held rebuilds items for characters this client does not own from VisEquipment item
 * hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace BodyReplacer;

// Per-weapon hand grips loaded from embedded tables, one per body. A weapon without a
// solved grip of its own falls back to its class's poses, blended by grip radius.
public static class GripData
{
    /// <summary>
    /// Every per-bone array is sized to this, and ReadFloats reads exactly this many floats, so the
    /// binary format depends on it.
    /// </summary>
    public const int Bones = 19;

    /// <summary>
    /// One hand's bone data. Offset and Frame stay identity below format 5. PointMap is built from
    /// Frame in format 5 and replaced by a stored 3x3 matrix in format 6. BowPose stays null unless
    /// format 6 sets its flag byte.
    /// </summary>
    public sealed class Envelope
    {
        public string Side = "";
        public string[] Names = new string[Bones];
        public Quaternion[] Rest = new Quaternion[Bones];
        public Quaternion[] Grip = new Quaternion[Bones];
        public Quaternion Offset = Quaternion.identity;
        public Quaternion Frame = Quaternion.identity;
        public Matrix4x4 PointMap = Matrix4x4.identity;
        public Quaternion[] BowPose;
    }

    private sealed class Table
    {
        public Envelope Left, Right;
        public bool BodyRelative;
        public readonly Dictionary<string, GripClass> Classes = new();
        public readonly Dictionary<string, Grip> Weapons = new();
        /// <summary>
        /// Caches the Resolve results per key, including null results. A prefab with no usable
        /// class is therefore classified only once. Left-hand torch entries use the key prefab +
        /// "|left".
        /// </summary>
        public readonly Dictionary<string, Grip> Resolved = new();
    }

    /// <summary>
    /// An exception from Load here fails the type initializer, so every later access to GripData
    /// throws TypeInitializationException.
    /// </summary>
    private static readonly Table FemaleTable = Load("BodyReplacer.Resources.native-hand-grips");
    private static readonly Table MaleTable = LoadOptional("BodyReplacer.Resources.native-hand-grips.male");
    public static bool HasMale => MaleTable != null;
    private static Table current = FemaleTable;
    public static bool Male { get; private set; }
    public static bool BodyRelative => current.BodyRelative;
    public static Envelope Left => current.Left;
    public static Envelope Right => current.Right;
    private static Dictionary<string, GripClass> Classes => current.Classes;
    private static Dictionary<string, Grip> Weapons => current.Weapons;
    private static Dictionary<string, Grip> Resolved => current.Resolved;
    /// <summary>
    /// Only the exact string "male" sets Male. When there is no male table, Male is still true but
    /// the female table stays current.
    /// </summary>
    public static void Use(string target) { Male = target == "male"; current = Male && MaleTable != null ? MaleTable : FemaleTable; }
    /// <summary>
    /// Always reads the female table, whatever Use selected.
    /// </summary>
    public static Envelope Hers(bool left) => left ? FemaleTable.Left : FemaleTable.Right;
    private static Table LoadOptional(string resource)
    {
        // A resource that is absent returns null without logging. Any exception from Load, such as
        // a bad format or truncated data, is logged and also yields null.
        try { return typeof(BodyReplacerMod).Assembly.GetManifestResourceInfo(resource) != null ? Load(resource) : null; }
        catch (Exception problem) { BodyReplacerMod.Log.LogError("Male grip data ignored; his hands use hers. " + problem); return null; }
    }

    // Whether a held item is given a grip at all.
    public static bool Carry = true;
    public static bool WornFit = true;
    public static bool HandMatch = true;
    public static bool FullBlades = true;
    /// <summary>
    /// Carry switches off grips for all items; a null item never gets one.
    /// </summary>
    public static bool Carried(ItemDrop.ItemData item) => Carry && item != null;
    /// <summary>
    /// True only for items trained with the Unarmed skill, and only while WornFit is set.
    /// </summary>
    public static bool Worn(ItemDrop.ItemData item) => WornFit && Fist(item);
    public static bool Fist(ItemDrop.ItemData item) => item != null && item.m_shared.m_skillType == Skills.SkillType.Unarmed;

    // Where the left torch or the right one-handed grip sits at its class's default radius.
    public static Vector3? Seat(bool left)
    {
        string name = left ? "LeftTorch" : "OneHanded";
        return Classes.TryGetValue(name, out GripClass gripClass)
            ? FromClass(name, gripClass, "", gripClass.DefaultRadius).Position : null;
    }
    /// <summary>
    /// Open and Support are shared by reference with every Grip that FromClass builds from this
    /// class.
    /// </summary>
    private sealed class GripClass
    {
        public bool LeftHand;
        public Quaternion Rotation;
        public float DefaultRadius;
        public Vector3 DefaultTip;
        public float[] Open = new float[Bones];
        public SupportGrip Support;
        public ClassPose[] Poses = Array.Empty<ClassPose>();
    }
    /// <summary>
    /// FromClass scans these in order and treats them as sorted by ascending Radius.
    /// </summary>
    private sealed class ClassPose
    {
        public float Radius;
        public Vector3 Position;
        public float[] T = new float[Bones];
    }
    public sealed class SupportGrip
    {
        public Vector3 Axis, Origin, Position;
        public float Lo, Hi, GapLo, GapHi, Radius;
        public Quaternion Rotation = Quaternion.identity;
        public float[] T = new float[Bones];
        /// <summary>
        /// Example with Lo 0, Hi 1, GapLo 0.4, GapHi 0.6: t = 0.45 snaps to 0.4, and t = 0.5 snaps
        /// to 0.6 because ties go to GapHi. The last clamp keeps a snapped value inside Lo..Hi when
        /// the gap reaches past them.
        /// </summary>
        public float Clamp(float t)
        {
            t = Mathf.Clamp(t, Lo, Hi);
            if (t > GapLo && t < GapHi)
                t = t - GapLo < GapHi - t ? GapLo : GapHi;
            return Mathf.Clamp(t, Lo, Hi);
        }
    }
    public sealed class Grip
    {
        /// <summary>
        /// Solved is true only for per-weapon entries read by Load; grips built by FromClass leave
        /// it false.
        /// </summary>
        public bool LeftHand, Solved;
        public string Class = "", Prefab = "";
        public float Radius;
        public Vector3 Position, Tip;
        public Quaternion Rotation = Quaternion.identity;
        public float[] T = new float[Bones];
        public float[] Open = new float[Bones];
        public SupportGrip Support;
    }

    /// <summary>
    /// Harmony field references, so VisEquipment's private hash fields can be read without
    /// reflection on every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
    // Items rebuilt from an equipment hash, cached by that hash.
    private static readonly Dictionary<int, ItemDrop.ItemData> Shown = new();

    // The item actually in the hand. A body that is not its owner's may hold no item, only
    // the held item's hash on VisEquipment, so the item is rebuilt from the prefab it names.
    public static ItemDrop.ItemData Held(Humanoid owner, VisEquipment equipment, bool left)
    {
        ItemDrop.ItemData real = left ? owner.LeftItem : owner.RightItem;
        // The real item is returned when it exists, when there is no VisEquipment, or when this
        // client owns the character. In the owner case a null item is treated as truly empty.
        if (real != null || !equipment || owner.IsOwner())
            return real;
        int hash = left ? LeftHash(equipment) : RightHash(equipment);
        // A zero hash, or no ObjectDB yet, returns no item.
        if (hash == 0 || !ObjectDB.instance)
            return null;
        if (!Shown.TryGetValue(hash, out ItemDrop.ItemData shown))
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop)
            {
                shown = drop.m_itemData.Clone();
                // Resolve keys on m_dropPrefab, so the clone needs it set to be classified.
                shown.m_dropPrefab = prefab;
                Shown.Add(hash, shown);
            }
        }
        return shown;
    }

    /// <summary>
    /// Any Tool counts, whatever its animation state.
    /// </summary>
    public static bool TwoHands(ItemDrop.ItemData item)
        => item.m_shared.m_itemType
            is ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Tool;

    public static Grip Resolve(ItemDrop.ItemData item, bool leftHand)
    {
        // A torch in the left hand with the torch animation bypasses ClassOf. It gets the
        // LeftTorch class at its default radius, cached under its own key. A missing LeftTorch
        // class caches null.
        if (leftHand && item != null && item.m_dropPrefab
            && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
            && item.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.Torch)
        {
            string torchName = item.m_dropPrefab.name + "|left";
            if (!Resolved.TryGetValue(torchName, out Grip torch))
            {
                torch = Classes.TryGetValue("LeftTorch", out GripClass lt)
                    ? FromClass("LeftTorch", lt, item.m_dropPrefab.name, lt.DefaultRadius) : null;
                Resolved.Add(torchName, torch);
            }
            return torch;
        }
        Grip g = Resolve(item);
        // Any other item uses the general grip, which is returned only if its hand matches the
        // requested one.
        return g != null && g.LeftHand == leftHand ? g : null;
    }

    public static Grip Resolve(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_dropPrefab)
            return null;
        string prefab = item.m_dropPrefab.name;
        if (Resolved.TryGetValue(prefab, out Grip known))
            return known;
        Grip grip = null;
        string cls = ClassOf(item.m_shared);
        if (cls != null && Classes.TryGetValue(cls, out GripClass gripClass))
        {
            // A solved per-weapon grip is used only when its stored class equals the class ClassOf
            // derives now. Otherwise the class default is built.
            if (!Weapons.TryGetValue(prefab, out grip) || grip.Class != cls)
                grip = FromClass(cls, gripClass, prefab, gripClass.DefaultRadius);
        }
        // Null is cached too, for items with no class or a class the table lacks.
        Resolved.Add(prefab, grip);
        return grip;
    }

    /// <summary>
    /// The method picks hi as the first pose whose Radius is at least radius, or the last pose,
    /// with lo one below hi. For radii 0.02 and 0.04, radius 0.03 gives lo 0, hi 1 and t 0.5.
    /// Radius 0.01 gives lo = hi = 0, so the first pose is used. Radius 0.05 clamps t to 1, so the
    /// last pose is used. Load guarantees at least one pose.
    /// </summary>
    private static Grip FromClass(string name, GripClass c, string prefab, float radius)
    {
        var poses = c.Poses;
        int hi = 0;
        while (hi < poses.Length - 1 && poses[hi].Radius < radius) hi++;
        int lo = Mathf.Max(0, hi - 1);
        float t = lo == hi ? 0f : Mathf.Clamp01(Mathf.InverseLerp(poses[lo].Radius, poses[hi].Radius, radius));
        var g = new Grip {
            Class = name, Prefab = prefab, LeftHand = c.LeftHand, Radius = radius,
            Rotation = c.Rotation, Tip = c.DefaultTip, Open = c.Open,
            Position = Vector3.Lerp(poses[lo].Position, poses[hi].Position, t),
            Support = c.Support,
        };
        // Only the position and the per-bone T values are blended. Rotation, Tip and Open come
        // straight from the class.
        for (int i = 0; i < Bones; i++) g.T[i] = Mathf.Lerp(poses[lo].T[i], poses[hi].T[i], t);
        return g;
    }

    /// <summary>
    /// Maps item type, animation state and skill to a class name that must match a table key. It
    /// returns null when no rule matches.
    /// </summary>
    private static string ClassOf(ItemDrop.ItemData.SharedData shared)
    {
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return "Shield";
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
            && shared.m_animationState == ItemDrop.ItemData.AnimationState.Crossbow) return "Crossbow";
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
            return shared.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded ? "Tool"
                 : shared.m_animationState == ItemDrop.ItemData.AnimationState.Atgeir ? "Hoe" : null;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            return shared.m_animationState == ItemDrop.ItemData.AnimationState.Torch ? "Torch" : null;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
        {
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedClub
                && shared.m_skillType == Skills.SkillType.Pickaxes) return "Pickaxe";
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod)
                return "FishingRod";
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.Atgeir)
                return shared.m_skillType == Skills.SkillType.Polearms ? "Polearm"
                     : shared.m_skillType == Skills.SkillType.Farming ? "Hoe" : null;
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.Staves)
                return "Staff";
            // TwoHanded needs both a matching stance and a matching weapon skill; a mismatch
            // returns null.
            bool stance = shared.m_animationState
                is ItemDrop.ItemData.AnimationState.TwoHandedClub
                or ItemDrop.ItemData.AnimationState.TwoHandedAxe
                or ItemDrop.ItemData.AnimationState.Greatsword;
            bool weapon = shared.m_skillType
                is Skills.SkillType.Clubs or Skills.SkillType.Axes or Skills.SkillType.Swords;
            return stance && weapon ? "TwoHanded" : null;
        }
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return null;
        if (shared.m_animationState == ItemDrop.ItemData.AnimationState.Torch) return "Torch";
        // One-handed weapons with the Unarmed animation are accepted alongside OneHanded ones.
        if (shared.m_animationState != ItemDrop.ItemData.AnimationState.OneHanded
            && shared.m_animationState != ItemDrop.ItemData.AnimationState.Unarmed) return null;
        return shared.m_skillType switch {
            Skills.SkillType.Swords or Skills.SkillType.Knives
                or Skills.SkillType.Clubs or Skills.SkillType.Axes => "OneHanded",
            Skills.SkillType.Spears => "Spear",
            _ => null
        };
    }

    // --- data ---------------------------------------------------------------------

    private static Table Load(string resource)
    {
        // The layout is an int32 format from 4 to 6, then two envelopes, an int32 class count with
        // its classes, and an int32 weapon count with its weapons. The stream must end exactly
        // there. Strings are BinaryReader length-prefixed, and quaternions are read in x, y, z, w
        // order.
        var table = new Table();
        using Stream stream = typeof(BodyReplacerMod).Assembly.GetManifestResourceStream(resource);
        using var reader = new BinaryReader(stream ?? throw new InvalidDataException("Missing grip data"));
        int format = reader.ReadInt32();
        if (format < 4 || format > 6)
            throw new InvalidDataException("Unsupported grip data format");
        // Set for every table that loads.
        table.BodyRelative = true;
        var envelopes = new Envelope[2];
        for (int side = 0; side < 2; side++)
        {
            Envelope envelope = envelopes[side] = new Envelope { Side = reader.ReadString() };
            for (int i = 0; i < Bones; i++)
            {
                envelope.Names[i] = reader.ReadString();
                envelope.Rest[i] = ReadQuaternion(reader);
                envelope.Grip[i] = ReadQuaternion(reader);
            }
            if (format >= 5)
            {
                envelope.Offset = ReadQuaternion(reader);
                envelope.Frame = ReadQuaternion(reader);
                envelope.PointMap = Matrix4x4.Rotate(envelope.Frame);
            }
            if (format >= 6)
            {
                Matrix4x4 map = Matrix4x4.identity;
                for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 3; col++)
                        map[row, col] = reader.ReadSingle();
                envelope.PointMap = map;
                if (reader.ReadByte() > 0)
                {
                    envelope.BowPose = new Quaternion[Bones];
                    for (int i = 0; i < Bones; i++) envelope.BowPose[i] = ReadQuaternion(reader);
                }
            }
        }
        // Sides must be "l" and "r". Two envelopes with the same side leave the other one missing
        // and throw; Find takes the first match.
        table.Left = Array.Find(envelopes, e => e.Side == "l") ?? throw new InvalidDataException("Left envelope missing");
        table.Right = Array.Find(envelopes, e => e.Side == "r") ?? throw new InvalidDataException("Right envelope missing");

        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            string name = reader.ReadString();
            var gripClass = new GripClass {
                LeftHand = reader.ReadByte() == 1, Rotation = ReadQuaternion(reader),
                DefaultRadius = reader.ReadSingle(), DefaultTip = ReadVector(reader), Open = ReadFloats(reader),
            };
            gripClass.Poses = new ClassPose[reader.ReadInt32()];
            for (int i = 0; i < gripClass.Poses.Length; i++)
                gripClass.Poses[i] = new ClassPose { Radius = reader.ReadSingle(), Position = ReadVector(reader), T = ReadFloats(reader) };
            // A class without poses would make FromClass index past the end of Poses, so it is
            // rejected.
            if (gripClass.Poses.Length == 0)
                throw new InvalidDataException("Grip class without poses: " + name);
            gripClass.Support = ReadSupport(reader);
            // Dictionary.Add throws on a duplicate class name, which fails the whole load.
            table.Classes.Add(name, gripClass);
        }

        for (int count = reader.ReadInt32(); count > 0; count--)
        {
            var grip = new Grip {
                Prefab = reader.ReadString(), Class = reader.ReadString(), Solved = true,
                Radius = reader.ReadSingle(), Position = ReadVector(reader), Rotation = ReadQuaternion(reader),
                T = ReadFloats(reader), Tip = ReadVector(reader),
            };
            grip.Support = ReadSupport(reader);
            // Weapons follow the classes in the stream, so their class must already be read.
            if (!table.Classes.TryGetValue(grip.Class, out GripClass gripClass))
                throw new InvalidDataException("Unknown grip class: " + grip.Class);
            // Open and LeftHand are not stored per weapon. They are taken from the class, and Open
            // is shared by reference.
            grip.Open = gripClass.Open;
            grip.LeftHand = gripClass.LeftHand;
            table.Weapons.Add(grip.Prefab, grip);
        }

        // Trailing bytes are rejected, which also catches a count that disagrees with the data.
        if (reader.BaseStream.Position != reader.BaseStream.Length)
            throw new InvalidDataException("Unexpected grip data");
        return table;
    }

    private static SupportGrip ReadSupport(BinaryReader r)
    {
        // A zero flag byte means no support grip; any other value reads one.
        if (r.ReadByte() == 0)
            return null;
        return new SupportGrip {
            Axis = ReadVector(r), Origin = ReadVector(r),
            Lo = r.ReadSingle(), Hi = r.ReadSingle(), GapLo = r.ReadSingle(), GapHi = r.ReadSingle(),
            Radius = r.ReadSingle(), Position = ReadVector(r), Rotation = ReadQuaternion(r), T = ReadFloats(r),
        };
    }

    private static Quaternion ReadQuaternion(BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static Vector3 ReadVector(BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static float[] ReadFloats(BinaryReader r)
    {
        var values = new float[Bones];
        for (int i = 0; i < Bones; i++) values[i] = r.ReadSingle();
        return values;
    }

    public static bool PendingClasses;
}

// The Zalrotro skeleton of the placeholder bodies (rest pose, T-pose, model space: +Y up, +Z forward,
// +X the character's right) and the native Valheim bones it is bound to.
using System;
using System.Collections.Generic;

namespace MakeData;

internal sealed class Bone
{
    public string Name;
    public int Parent;
    public V3 Position;          // model space
    public Q Rotation = Q.Identity; // model space
    public string Path;          // from the prefab root, as Transform.Find takes it
    public M4 World => M4.TR(Position, Rotation);
    public M4 Bind => World.RigidInverse();
}

internal sealed class Skeleton
{
    public readonly List<Bone> Bones = new();
    public readonly string Jaw;
    public readonly bool Female;

    // The head bone's rest rotation: local X points down, local Y back, local Z to the right. It is the
    // frame src assumes for the head (CustomHairs' head binds, GripClearance's head slices).
    public static readonly Q HeadRotation = new(-0.5f, 0.5f, -0.5f, 0.5f);

    public static readonly string[] Fingers = { "thumb", "index", "middle", "ring", "pinky" };

    public Skeleton(bool female)
    {
        Female = female;
        Jaw = female ? "f_jaw" : "m_jaw";
        // The male is slightly taller; his head sits where CustomHairs.MaleHeadBind puts it.
        float s = female ? 1f : 1.0138f;
        V3 P(float x, float y, float z) => Num.R4(new V3(x * s, y * s, z * s));
        Add("root", null, V3.Zero);
        Add("pelvis", "root", P(0, 0.98f, 0));
        Add("spine_01", "pelvis", P(0, 1.04f, 0));
        Add("spine_02", "spine_01", P(0, 1.11f, 0));
        Add("spine_03", "spine_02", P(0, 1.19f, 0));
        Add("spine_04", "spine_03", P(0, 1.27f, 0));
        Add("spine_05", "spine_04", P(0, 1.36f, 0));
        Add("neck_01", "spine_05", P(0, 1.50f, 0));
        V3 head = female ? new V3(0, 1.617277f, -0.003833f) : new V3(0, 1.63964f, 0.020408f);
        Add("head", "neck_01", head, HeadRotation);
        Add(Jaw, "head", head + new V3(0, -0.035f, 0.035f), HeadRotation);
        foreach (string side in new[] { "l", "r" })
        {
            float m = side == "r" ? 1f : -1f;
            V3 Side(float x, float y, float z) => P(m * x, y, z);
            Add("clavicle_" + side, "spine_05", Side(0.03f, 1.44f, 0.02f));
            Add("upperarm_" + side, "clavicle_" + side, Side(0.17f, 1.43f, 0));
            Add("lowerarm_" + side, "upperarm_" + side, Side(0.445f, 1.43f, 0));
            Add("lowerarm_twist_01_" + side, "lowerarm_" + side, Side(0.62f, 1.43f, 0));
            Add("lowerarm_twist_02_" + side, "lowerarm_" + side, Side(0.53f, 1.43f, 0));
            Add("hand_" + side, "lowerarm_" + side, Side(0.69f, 1.43f, 0));
            Add("thumb_01_" + side, "hand_" + side, Side(0.71f, 1.415f, 0.03f));
            Add("thumb_02_" + side, "thumb_01_" + side, Side(0.74f, 1.41f, 0.05f));
            Add("thumb_03_" + side, "thumb_02_" + side, Side(0.765f, 1.405f, 0.065f));
            (string f, float mx, float z, float[] x)[] fingers =
            {
                ("index", 0.71f, 0.024f, new[] { 0.78f, 0.82f, 0.845f }),
                ("middle", 0.71f, 0.008f, new[] { 0.785f, 0.83f, 0.858f }),
                ("ring", 0.71f, -0.008f, new[] { 0.78f, 0.82f, 0.845f }),
                ("pinky", 0.705f, -0.024f, new[] { 0.765f, 0.795f, 0.815f }),
            };
            foreach (var (f, mx, z, x) in fingers)
            {
                Add(f + "_metacarpal_" + side, "hand_" + side, Side(mx, 1.43f, z));
                Add(f + "_01_" + side, f + "_metacarpal_" + side, Side(x[0], 1.43f, z));
                Add(f + "_02_" + side, f + "_01_" + side, Side(x[1], 1.43f, z));
                Add(f + "_03_" + side, f + "_02_" + side, Side(x[2], 1.43f, z));
            }
        }
        foreach (string side in new[] { "l", "r" })
        {
            float m = side == "r" ? 1f : -1f;
            Add("thigh_" + side, "pelvis", P(m * 0.09f, 0.93f, 0));
            Add("calf_" + side, "thigh_" + side, P(m * 0.09f, 0.51f, 0.01f));
            Add("foot_" + side, "calf_" + side, P(m * 0.09f, 0.08f, -0.02f));
            Add("ball_" + side, "foot_" + side, P(m * 0.09f, 0.01f, 0.10f));
        }
    }

    private void Add(string name, string parent, V3 position, Q? rotation = null)
    {
        int p = parent == null ? -1 : Index(parent);
        Bones.Add(new Bone
        {
            Name = name, Parent = p, Position = Num.R(position), Rotation = rotation ?? Q.Identity,
            Path = p < 0 ? name : Bones[p].Path + "/" + name,
        });
    }

    public int Index(string name)
    {
        int i = Bones.FindIndex(b => b.Name == name);
        if (i < 0) throw new ArgumentException("no bone " + name);
        return i;
    }

    public Bone this[string name] => Bones[Index(name)];

    public V3 LocalPosition(Bone b)
    {
        if (b.Parent < 0) return b.Position;
        Bone p = Bones[b.Parent];
        return Num.R(p.Rotation.Inverse.Rotate(b.Position - p.Position));
    }

    public Q LocalRotation(Bone b) => b.Parent < 0 ? b.Rotation : Bones[b.Parent].Rotation.Inverse * b.Rotation;

    // The native bones the rig binds, each with its Zalrotro bone (RigData's sourceName -> targetPath).
    public static List<(string native, string target)> Bindings(string jaw)
    {
        var list = new List<(string, string)>
        {
            ("Hips", "pelvis"), ("Spine", "spine_01"), ("Spine1", "spine_03"), ("Spine2", "spine_05"),
            ("Neck", "neck_01"), ("Head", "head"),
        };
        foreach (var (side, s) in new[] { ("Left", "l"), ("Right", "r") })
        {
            list.Add((side + "Shoulder", "clavicle_" + s));
            list.Add((side + "Arm", "upperarm_" + s));
            list.Add((side + "ForeArm", "lowerarm_" + s));
            list.Add((side + "Hand", "hand_" + s));
            foreach (string f in Fingers)
                for (int j = 1; j <= 3; j++)
                    list.Add((side + "Hand" + char.ToUpperInvariant(f[0]) + f.Substring(1) + j, f + "_0" + j + "_" + s));
        }
        foreach (var (side, s) in new[] { ("Left", "l"), ("Right", "r") })
        {
            list.Add((side + "UpLeg", "thigh_" + s));
            list.Add((side + "Leg", "calf_" + s));
            list.Add((side + "Foot", "foot_" + s));
            list.Add((side + "ToeBase", "ball_" + s));
        }
        return list;
    }

    // The native bones rest unrotated in model space but for Spine, which (as in the game's skeleton) is turned a
    // quarter about Y, its local Z the character's side axis (BowAimBend puts the pitch there).
    public static Q NativeRest(string native) => native == "Spine" ? Q.Axis(new V3(0, 1, 0), 90f) : Q.Identity;

    // Every bone of the native player skeleton (spec "Skeletons"), with the Zalrotro bone it maps to.
    public static List<(string native, string target)> NativeBones(string jaw)
    {
        var all = new List<(string, string)> { ("Armature", "root") };
        all.AddRange(Bindings(jaw));
        all.Add(("LeftHand_Attach", "hand_l"));
        all.Add(("RightHand_Attach", "hand_r"));
        return all;
    }
}

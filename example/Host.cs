// The host's part: BepInEx's folders and plugin start, and Valheim's side (save folder, ObjectDB items, the
// player prefab, the start scene, spawning in game), built over the stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BodyReplacer;
using GUIFramework;
using MagicaCloth2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Example
{
    /// <summary>
    /// Builds and tears down the world the example runs in, keeping the player prefab, the start
    /// screen's FejdStartup, the camera and the skeleton's bind data in static fields. Start has to
    /// run first. BuildItems skins its meshes with the bindposes and bone names that BuildPlayer
    /// fills, and BuildStartScene and Spawn hand out the camera and PlayerPrefab that Start stores.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Built once in Start. SaveCharacters, Spawn and Remote instantiate it, and FejdStartup
        /// and Game are given it.
        /// </summary>
        internal static GameObject PlayerPrefab;
        /// <summary>
        /// Set by BuildStartScene and cleared by Unload. Menu rebuilds the start scene when this is
        /// empty, and Program's Fs throws in that case.
        /// </summary>
        internal static FejdStartup Startup;
        // Kept across scene changes (as the game's and BepInEx's objects that survive loading).
        private static readonly List<GameObject> Persistent = new List<GameObject>();
        /// <summary>
        /// Passed through Keep, so it survives Unload, and each rebuilt start scene gets this same
        /// camera as m_mainCamera.
        /// </summary>
        private static GameObject camera;
        /// <summary>
        /// The world-to-local matrix of each deforming bone in its rest pose, in the same order as
        /// boneNames and the body's bones. MakeMesh gives it to every skinned mesh, so an index
        /// from BoneIndex points at the same bone in both.
        /// </summary>
        private static Matrix4x4[] bindposes;
        /// <summary>
        /// Names of the deforming bones in creation order. There are 52 of them: six along the
        /// spine and head, 19 for each arm with its fingers, and four for each leg. BoneIndex
        /// searches this list.
        /// </summary>
        private static List<string> boneNames;

        // Positions of the native bones: where the Zalrotro bones they drive rest (tools/MakeData Skeleton), unrotated
        // but Spine, turned a quarter about Y as in the game's skeleton (Skeleton.NativeRest).
        private static readonly (string Name, Vector3[] Joints)[] Fingers =
        {
            ("Thumb", new[] { new Vector3(0.71f, 1.415f, 0.03f), new Vector3(0.74f, 1.41f, 0.05f), new Vector3(0.765f, 1.405f, 0.065f) }),
            ("Index", new[] { new Vector3(0.78f, 1.43f, 0.024f), new Vector3(0.82f, 1.43f, 0.024f), new Vector3(0.845f, 1.43f, 0.024f) }),
            ("Middle", new[] { new Vector3(0.785f, 1.43f, 0.008f), new Vector3(0.83f, 1.43f, 0.008f), new Vector3(0.858f, 1.43f, 0.008f) }),
            ("Ring", new[] { new Vector3(0.78f, 1.43f, -0.008f), new Vector3(0.82f, 1.43f, -0.008f), new Vector3(0.845f, 1.43f, -0.008f) }),
            ("Pinky", new[] { new Vector3(0.765f, 1.43f, -0.024f), new Vector3(0.795f, 1.43f, -0.024f), new Vector3(0.815f, 1.43f, -0.024f) }),
        };

        /// <summary>
        /// Order matters here. The folders are set and created before the plugin is added, because
        /// its Awake runs inside AddComponent. The ObjectDB object exists before BuildItems
        /// registers items in ObjectDB.instance. BuildPlayer fills bindposes before any item mesh
        /// is skinned. SaveCharacters comes after the items because the hair and beard it sets are
        /// looked up by item name.
        /// </summary>
        internal static void Start(string dir)
        {
            Persistent.Clear(); // a fresh start after FrameLoop.Reset (tests start the host again and again)
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            Paths.CachePath = Path.Combine(dir, "BepInEx", "cache");
            SaveSystem.SaveFolder = Path.Combine(dir, "saves");
            // CreateDirectory also makes missing parent folders and does nothing when the folder
            // already exists, so starting again in the same working folder keeps what is there.
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.CachePath);
            System.Console.WriteLine("Working folder: " + dir);
            System.Console.WriteLine("Plugin: " + typeof(BodyReplacerMod).Assembly.Location);

            // Unload skips kept root objects, so the camera, the event system and the ObjectDB
            // object outlive every scene change.
            camera = Keep(new GameObject("Main Camera", typeof(Camera), typeof(GameCamera), typeof(CameraEffects)));
            Keep(new GameObject("EventSystem", typeof(EventSystem)));
            Keep(new GameObject("_Main", typeof(ObjectDB), typeof(MonoUpdaters), typeof(Console)));
            PlayerPrefab = BuildPlayer();
            BuildItems();
            SaveCharacters();

            // As BepInEx's chainloader: the plugin's component on its manager object; Awake runs as it is added.
            Keep(new GameObject("BepInEx_Manager")).AddComponent<BodyReplacerMod>();

            // The start scene is not kept: Unload destroys it and Menu builds it afresh.
            BuildStartScene();
            FrameLoop.Step(); // Start wires the start scene's buttons
            // Each frame step is paired with ZInput.EndFrame, as Program.Step also does.
            ZInput.EndFrame();
        }

        /// <summary>
        /// Only root objects need recording, since Unload looks at parentless transforms only.
        /// </summary>
        private static GameObject Keep(GameObject go)
        {
            Persistent.Add(go);
            return go;
        }

        /// <summary>
        /// Parenting with worldPositionStays false keeps the new object's local pose at zero, so it
        /// starts at its parent's origin.
        /// </summary>
        private static GameObject Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        // ---- the player prefab: root (ZNetView, Rigidbody, CapsuleCollider, VisEquipment, Player), "Visual" with
        // the Animator, the native skeleton and the body renderer, "EyePos".
        private static GameObject BuildPlayer()
        {
            // The root stays at the origin with no rotation, so the world positions given to the
            // bones below are also their positions within the prefab.
            GameObject root = new GameObject("Player");
            Object.MarkTemplate(root);
            Transform visual = Child("Visual", root.transform).transform;
            // all holds every bone by name for parent lookups. bones holds only the deforming
            // ones, and their order here is the bone index used by the body renderer, bindposes
            // and boneNames.
            var all = new Dictionary<string, Transform>();
            var bones = new List<Transform>();
            // A parent is looked up by name, so it must be made before its children, and a null
            // parent puts the bone straight under Visual. deform false keeps Armature and the
            // Hand_Attach points out of the skinned bone list.
            void Bone(string name, string parent, Vector3 at, bool deform = true)
            {
                Transform t = Child(name, parent == null ? visual : all[parent]).transform;
                // The pose is set in world space, so every bone under the turned Spine still gets
                // identity world rotation. Only Spine itself is rotated, a quarter turn about Y.
                t.SetPositionAndRotation(at, name == "Spine" ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity);
                all[name] = t;
                if (deform) bones.Add(t);
            }
            Bone("Armature", null, Vector3.zero, false);
            Bone("Hips", "Armature", new Vector3(0f, 0.98f, 0f));
            Bone("Spine", "Hips", new Vector3(0f, 1.04f, 0f));
            Bone("Spine1", "Spine", new Vector3(0f, 1.19f, 0f));
            Bone("Spine2", "Spine1", new Vector3(0f, 1.36f, 0f));
            Bone("Neck", "Spine2", new Vector3(0f, 1.50f, 0f));
            Bone("Head", "Neck", new Vector3(0f, 1.617277f, -0.003833f));
            // m mirrors x. The left side has m = -1, so S(0.17, 1.43, 0) puts LeftArm at (-0.17,
            // 1.43, 0) and RightArm at (0.17, 1.43, 0).
            foreach (var (side, m) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                Vector3 S(float x, float y, float z) => new Vector3(m * x, y, z);
                Bone(side + "Shoulder", "Spine2", S(0.03f, 1.44f, 0.02f));
                Bone(side + "Arm", side + "Shoulder", S(0.17f, 1.43f, 0f));
                Bone(side + "ForeArm", side + "Arm", S(0.445f, 1.43f, 0f));
                Bone(side + "Hand", side + "ForeArm", S(0.69f, 1.43f, 0f));
                // Sits on the hand's position and is not skinned. VisEquipment's hand slots point
                // at it.
                Bone(side + "Hand_Attach", side + "Hand", S(0.69f, 1.43f, 0f), false);
                // Each finger has three joints: joint 1 hangs from the hand and joint j+1 from
                // joint j. For j = 1 the Index finger gives LeftHandIndex2 under LeftHandIndex1.
                foreach (var (finger, joints) in Fingers)
                    for (int j = 0; j < 3; j++)
                        Bone(side + "Hand" + finger + (j + 1), j == 0 ? side + "Hand" : side + "Hand" + finger + j, S(joints[j].x, joints[j].y, joints[j].z));
            }
            // Legs come in a second loop, so every arm and finger bone comes before the leg bones
            // in the index order.
            foreach (var (side, m) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                Bone(side + "UpLeg", "Hips", new Vector3(m * 0.09f, 0.93f, 0f));
                Bone(side + "Leg", side + "UpLeg", new Vector3(m * 0.09f, 0.51f, 0.01f));
                Bone(side + "Foot", side + "Leg", new Vector3(m * 0.09f, 0.08f, -0.02f));
                Bone(side + "ToeBase", side + "Foot", new Vector3(m * 0.09f, 0.01f, 0.10f));
            }
            boneNames = bones.Select(b => b.name).ToList();
            // Read now, while every bone is still in the rest pose just set, so meshes modelled in
            // world coordinates line up with the skeleton.
            bindposes = bones.Select(b => b.worldToLocalMatrix).ToArray();
            Transform eye = Child("EyePos", root.transform).transform;
            // Local to the root: about eye height, a little forward.
            eye.localPosition = new Vector3(0f, 1.65f, 0.1f);

            // The native body: a tiny mesh on the hips, one per model (0 male, 1 female).
            Mesh Body(string name) => Box(name, new Vector3(-0.15f, 0.9f, -0.1f), new Vector3(0.15f, 1.1f, 0.1f), p => 0);
            SkinnedMeshRenderer body = Child("body", visual).AddComponent<SkinnedMeshRenderer>();
            // Body's lambda sends every vertex to bone 0, which is Hips, the first deforming bone.
            // Passing a lambda at all is what makes MakeMesh skin the box.
            body.sharedMesh = Body("body_male");
            // Same list and order as bindposes, which Body's mesh received through MakeMesh.
            body.bones = bones.ToArray();
            body.rootBone = all["Hips"];
            body.sharedMaterial = Mat("PlayerMaterial", new Color(0.8f, 0.6f, 0.5f));
            visual.gameObject.AddComponent<Animator>();

            root.AddComponent<ZNetView>();
            root.AddComponent<Rigidbody>();
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.85f;
            capsule.radius = 0.3f;
            VisEquipment ve = root.AddComponent<VisEquipment>();
            ve.m_isPlayer = true;
            ve.m_bodyModel = body;
            ve.m_leftHand = all["LeftHand_Attach"];
            ve.m_rightHand = all["RightHand_Attach"];
            ve.m_helmet = all["Head"];
            ve.m_lodGroup = root.AddComponent<LODGroup>();
            // Index 0 is male and 1 is female, the numbers SaveCharacters passes to
            // SetPlayerModel. The male entry reuses the mesh already on the body renderer.
            ve.m_models = new[]
            {
                new VisEquipment.PlayerModel { m_mesh = body.sharedMesh, m_baseMaterial = Mat("PlayerMale", new Color(0.8f, 0.6f, 0.5f)) },
                new VisEquipment.PlayerModel { m_mesh = Body("body_female"), m_baseMaterial = Mat("PlayerFemale", new Color(0.9f, 0.7f, 0.6f)) },
            };
            root.AddComponent<Player>().m_eye = eye;
            return root;
        }

        // A box of 8 vertices, 12 triangles; with bone, skinned (bone of each vertex, in the player's bind space).
        private static Mesh Box(string name, Vector3 min, Vector3 max, Func<Vector3, int> bone = null)
        {
            // Each bit of i picks one axis of a corner: bit 0 for x, bit 1 for y, bit 2 for z,
            // taking min when the bit is clear and max when set. i = 5 (binary 101) gives (max.x,
            // min.y, max.z).
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
            // 36 indices: two triangles for each of the six faces.
            int[] t = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return MakeMesh(name, v, t, bone);
        }

        /// <summary>
        /// Without a bone function the mesh has no weights and serves as a rigid piece. With one,
        /// each vertex puts its whole weight on the bone the function picks from its position, and
        /// the mesh takes the player's bindposes, so BuildPlayer must have run first.
        /// </summary>
        private static Mesh MakeMesh(string name, Vector3[] v, int[] t, Func<Vector3, int> bone)
        {
            var mesh = new Mesh { name = name, vertices = v, triangles = t };
            if (bone != null)
            {
                mesh.boneWeights = Array.ConvertAll(v, p => new BoneWeight { boneIndex0 = bone(p), weight0 = 1f });
                mesh.bindposes = bindposes;
            }
            return mesh;
        }

        /// <summary>
        /// List.IndexOf returns -1 for a name that is not in the list.
        /// </summary>
        private static int BoneIndex(string name) => boneNames.IndexOf(name);

        /// <summary>
        /// The colour goes into a 4 by 4 texture of 16 equal pixels under the given property, while
        /// _Color stays white, so the texture alone carries the tint. Armour materials pass
        /// _ChestTex or _LegsTex here.
        /// </summary>
        private static Material Mat(string name, Color color, string texture = "_MainTex")
        {
            var tex = new Texture2D(4, 4) { name = name + "_d" };
            Color32 c = color;
            tex.SetPixels32(Enumerable.Repeat(c, 16).ToArray());
            tex.Apply();
            var material = new Material((Shader)null) { name = name };
            material.SetTexture(texture, tex);
            material.SetColor("_Color", Color.white);
            return material;
        }

        // ---- the ObjectDB's items (spec "Items"): armour skinned under "attach_skin", hand items under "attach".
        private static GameObject Item(string name, ItemType type)
        {
            // Every item goes into ObjectDB.instance.m_items. Its shared name is "$item_" plus the
            // lower-cased prefab name, so SwordIron gives $item_swordiron.
            GameObject root = new GameObject(name);
            Object.MarkTemplate(root);
            ItemDrop drop = root.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            ObjectDB.instance.m_items.Add(root);
            return root;
        }

        private static SkinnedMeshRenderer Skinned(GameObject item, Mesh mesh, Color color)
        {
            // The renderer sits on a child named after the mesh, under an "attach_skin" child of
            // the item.
            SkinnedMeshRenderer smr = Child(mesh.name, Child("attach_skin", item.transform).transform).AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterial = Mat(mesh.name, color);
            return smr;
        }

        private static void Rigid(GameObject item, Mesh mesh, Color color)
        {
            // Rigid pieces go under an "attach" child with a MeshFilter and a MeshRenderer, and
            // their boxes are measured from that point.
            GameObject piece = Child(mesh.name, Child("attach", item.transform).transform);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterial = Mat(mesh.name, color);
        }

        private static void BuildItems()
        {
            Color leather = new Color(0.45f, 0.3f, 0.18f), iron = new Color(0.6f, 0.6f, 0.65f), wood = new Color(0.5f, 0.35f, 0.2f);
            GameObject chest = Item("ArmorLeatherChest", ItemType.Chest);
            // The box spans y 1.05 to 1.45, so its four lower corners ride Spine1 and its four
            // upper ones Spine2.
            Skinned(chest, Box("LeatherChest", new Vector3(-0.18f, 1.05f, -0.12f), new Vector3(0.18f, 1.45f, 0.12f),
                p => BoneIndex(p.y < 1.2f ? "Spine1" : "Spine2")), leather);
            chest.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial = Mat("LeatherChestArmor", leather, "_ChestTex");

            GameObject legs = Item("ArmorLeatherLegs", ItemType.Legs);
            // Left bones lie at negative x, so the corners at x = -0.18 go to LeftUpLeg and those
            // at 0.18 to RightUpLeg.
            Skinned(legs, Box("LeatherLegs", new Vector3(-0.18f, 0.5f, -0.1f), new Vector3(0.18f, 0.98f, 0.1f),
                p => BoneIndex(p.x < 0f ? "LeftUpLeg" : "RightUpLeg")), leather);
            legs.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial = Mat("LeatherLegsArmor", leather, "_LegsTex");

            // The cape: 4 columns by 3 rows down the back, on Spine2, with its cloth.
            GameObject cape = Item("CapeDeerHide", ItemType.Shoulder);
            // A vertex's index is row * 4 + column, with rows at y 1.42, 1.0 and 0.6 and columns
            // running across x.
            var v = new List<Vector3>();
            foreach (float y in new[] { 1.42f, 1.0f, 0.6f })
                foreach (float x in new[] { -0.2f, -0.07f, 0.07f, 0.2f }) v.Add(new Vector3(x, y, -0.15f));
            var t = new List<int>();
            // Each of the 2 by 3 cells makes two triangles from its corners a, a+1, a+5 and a+4.
            // The top-left cell (a = 0) gives (0, 1, 5) and (0, 5, 4), twelve triangles in all.
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < 3; col++)
                {
                    int a = row * 4 + col;
                    t.AddRange(new[] { a, a + 1, a + 5, a, a + 5, a + 4 });
                }
            SkinnedMeshRenderer capeSkin = Skinned(cape, MakeMesh("CapeDeerHide", v.ToArray(), t.ToArray(), p => BoneIndex("Spine2")), new Color(0.6f, 0.45f, 0.3f));
            // The cloth component lists the cape's own renderer as its source.
            capeSkin.gameObject.AddComponent<MagicaCloth>().SerializeData.sourceRenderers.Add(capeSkin);

            GameObject helmet = Item("HelmetLeather", ItemType.Helmet);
            Rigid(helmet, Box("HelmetLeather", new Vector3(-0.11f, 0.02f, -0.12f), new Vector3(0.11f, 0.2f, 0.12f)), leather);

            Rigid(Item("SwordIron", ItemType.OneHandedWeapon), Box("SwordIron", new Vector3(-0.02f, -0.05f, -0.01f), new Vector3(0.02f, 0.9f, 0.01f)), iron);
            GameObject bow = Item("Bow", ItemType.Bow);
            Rigid(bow, Box("Bow", new Vector3(-0.02f, -0.6f, -0.02f), new Vector3(0.02f, 0.6f, 0.02f)), wood);
            // The bow's shared data: a drawn attack, the bow animation state and the Bows skill.
            ItemDrop.ItemData.SharedData shared = bow.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_attack.m_bowDraw = true;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.Bow;
            shared.m_skillType = Skills.SkillType.Bows;
            Rigid(Item("ShieldWood", ItemType.Shield), Box("ShieldWood", new Vector3(-0.3f, -0.3f, -0.03f), new Vector3(0.3f, 0.3f, 0.03f)), wood);
            // A fist weapon, worn over the right forearm and hand (skinned to them, as the game's claws are).
            GameObject claw = Item("FistFenrirClaw", ItemType.OneHandedWeapon);
            // The box runs from x 0.5 to 0.8, across the right forearm bone (0.445) and hand bone
            // (0.69). Corners at 0.5 take RightForeArm and those at 0.8 take RightHand.
            Skinned(claw, Box("FistFenrirClaw", new Vector3(0.5f, 1.39f, -0.05f), new Vector3(0.8f, 1.47f, 0.05f),
                p => BoneIndex(p.x < 0.6f ? "RightForeArm" : "RightHand")), iron);
            claw.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;

            // The creator's hairs and beards (PlayerCustomizaton lists ObjectDB items named Hair*/Beard*).
            Item("HairNone", ItemType.None);
            // HairNone and BeardNone carry no mesh. Customization takes them as m_noHair and
            // m_noBeard.
            Rigid(Item("Hair1", ItemType.None), Box("Hair1", new Vector3(-0.1f, 0.05f, -0.12f), new Vector3(0.1f, 0.2f, 0.06f)), new Color(0.45f, 0.3f, 0.2f));
            Item("BeardNone", ItemType.None);
            Rigid(Item("Beard1", ItemType.None), Box("Beard1", new Vector3(-0.05f, -0.1f, 0f), new Vector3(0.05f, 0f, 0.08f)), new Color(0.45f, 0.3f, 0.2f));
        }

        // ---- the save folder: two characters made beforehand (a female and a male), as a previous session left them.
        private static void SaveCharacters()
        {
            // Any profile already in the save folder stops this, so a reused working folder keeps
            // its characters and gets no duplicates.
            if (SaveSystem.GetAllPlayerProfiles().Count > 0)
                return;
            // Model 1 is female and 0 is male, indexes into VisEquipment.m_models. Only the male
            // character gets a beard.
            foreach (var (name, model) in new[] { ("Astrid", 1), ("Bjorn", 0) })
            {
                // The flag is set only around the Instantiate and is reset in finally, even when
                // instantiation throws.
                ZNetView.m_forceDisableInit = true;
                GameObject go;
                try { go = Object.Instantiate(PlayerPrefab); }
                finally { ZNetView.m_forceDisableInit = false; }
                Player player = go.GetComponent<Player>();
                player.SetPlayerModel(model);
                player.SetHair("Hair1");
                player.SetBeard(model == 0 ? "Beard1" : "BeardNone");
                // The file name is the lower-cased name, while the shown name keeps its case.
                // Profile later matches on the shown name.
                var profile = new PlayerProfile(name.ToLowerInvariant(), FileHelpers.FileSource.Local);
                profile.SetName(name);
                // The player's look is written into the profile, the profile is saved, and the
                // temporary player is destroyed at once.
                profile.SavePlayerData(player);
                profile.Save();
                Object.DestroyImmediate(go);
            }
        }

        // ---- the start scene: the fire, the camera marker, the preview point and the menu GUI with FejdStartup.
        private static RectTransform Ui(string name, Transform parent, params Type[] types)
        {
            // RectTransform is listed first, so the object is a UI element from creation.
            // Parenting keeps its local values.
            GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static TMP_Text Text(string name, Transform parent, string text)
        {
            TMP_Text label = Ui(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        /// <summary>
        /// A button with an Image and a child label named "Text".
        /// </summary>
        private static Button Btn(string name, Transform parent, string label)
        {
            Button button = Ui(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
            Text("Text", button.transform, label);
            return button;
        }

        /// <summary>
        /// Built like Btn but for any selectable type, with its label child named "Label".
        /// </summary>
        private static T Control<T>(string name, Transform parent, string label) where T : Component
        {
            T control = Ui(name, parent, typeof(Image), typeof(T)).GetComponent<T>();
            Text("Label", control.transform, label);
            return control;
        }

        /// <summary>
        /// Not kept, so Unload destroys it, and Menu calls this again after a logout. FejdStartup
        /// is given every panel, button and point built here, and the panels are hidden last.
        /// </summary>
        internal static void BuildStartScene()
        {
            Transform scene = new GameObject("StartScene").transform;
            Child("MenuFire", scene);
            Transform marker = Child("CameraMarkerCharacter", scene).transform;
            // The camera marker stands at z = 5, turned 180 degrees to look back toward the
            // preview point at z = 2.2, tilted 10 degrees down.
            marker.SetPositionAndRotation(new Vector3(0f, 1.6f, 5f), Quaternion.Euler(10f, 180f, 0f));
            Transform point = Child("CharacterPreviewPoint", scene).transform;
            point.SetPositionAndRotation(new Vector3(0f, 0f, 2.2f), Quaternion.Euler(0f, 180f, 0f));

            RectTransform gui = Ui("GUI", scene, typeof(Canvas));
            gui.sizeDelta = new Vector2(1920f, 1080f);
            RectTransform screen = Ui("CharacterSelection", gui);

            // The world list and its row, which the game's world select uses (and the mod's character list copies).
            RectTransform worlds = Ui("SelectWorld", screen);
            ScrollRect list = Ui("WorldList", worlds, typeof(Image), typeof(ScrollRect)).GetComponent<ScrollRect>();
            list.viewport = Ui("Viewport", list.transform, typeof(Image));
            list.content = Ui("Content", list.viewport);
            worlds.gameObject.SetActive(false);
            // The row is made as a root object outside the scene's hierarchy. It is not kept
            // either, so Unload removes it as well.
            GameObject row = new GameObject("WorldElement", typeof(RectTransform));
            Object.MarkTemplate(row);
            row.AddComponent<Image>();
            row.AddComponent<Button>();
            ((RectTransform)row.transform).sizeDelta = new Vector2(400f, 28f);
            foreach (string n in new[] { "name", "seed", "modifiers" }) Text(n, row.transform, "");
            // These markers start hidden.
            foreach (string n in new[] { "selected", "source_cloud", "source_local", "source_legacy" }) Ui(n, row.transform, typeof(Image)).gameObject.SetActive(false);

            RectTransform select = Ui("SelectCharacter", screen, typeof(Image));
            Text("Topic", select, "Select character");
            TMP_Text csName = Text("CharacterName", select, "");
            TMP_Text csSource = Text("FileSource", select, "");
            Button start = Btn("Start", select, "Start"), newButton = Btn("New", select, "New"), newBig = Btn("NewBig", select, "New character"),
                remove = Btn("Remove", select, "Remove"), left = Btn("Left", select, "<"), right = Btn("Right", select, ">");
            RectTransform bottom = Ui("BottomWindow", select, typeof(Image));
            Btn("Back", bottom, "Back");
            Btn("ManageSaves", bottom, "Manage saves");

            RectTransform create = Ui("NewCharacter", screen, typeof(Image));
            Text("Topic", create, "Create character");
            GuiInputField nameField = Ui("CharacterName", create, typeof(Image), typeof(GuiInputField)).GetComponent<GuiInputField>();
            // Names are capped at 15 characters.
            nameField.characterLimit = 15;
            Button done = Btn("Done", create, "Done");
            Btn("Cancel", create, "Back");
            RectTransform error = Ui("Error", create);
            Text("Text", error, "Name taken or too short");
            RectTransform custom = Ui("Customization", create, typeof(Image));
            Toggle male = Control<Toggle>("MaleToggle", custom, "Male"), female = Control<Toggle>("FemaleToggle", custom, "Female");
            // The creator's PlayerCustomizaton sits on the Customization panel itself, with its
            // controls as children.
            PlayerCustomizaton pc = Customization(custom.gameObject, custom);
            pc.m_maleToggle = male;
            pc.m_femaleToggle = female;

            RectTransform removeDialog = Ui("RemoveCharacter", screen, typeof(Image));
            Text("Topic", removeDialog, "Remove character?");
            Btn("Yes", removeDialog, "Yes");
            Btn("No", removeDialog, "No");

            // Setting Startup marks the start scene as present for Menu and for Program.
            FejdStartup fs = Startup = Child("FejdStartup", scene).AddComponent<FejdStartup>();
            fs.m_characterSelectScreen = screen.gameObject;
            fs.m_selectCharacterPanel = select.gameObject;
            fs.m_newCharacterPanel = create.gameObject;
            fs.m_newCharacterError = error.gameObject;
            fs.m_removeCharacterDialog = removeDialog.gameObject;
            fs.m_csStartButton = start;
            fs.m_csNewButton = newButton;
            fs.m_csNewBigButton = newBig;
            fs.m_csRemoveButton = remove;
            fs.m_csLeftButton = left;
            fs.m_csRightButton = right;
            fs.m_csNewCharacterDone = done;
            fs.m_csNewCharacterName = nameField;
            fs.m_csName = csName;
            fs.m_csFileSource = csSource;
            fs.m_worldListElement = row;
            fs.m_worldListRoot = list.content;
            fs.m_mainCamera = camera;
            fs.m_cameraMarkerCharacter = marker;
            fs.m_characterPreviewPoint = point;
            fs.m_playerPrefab = PlayerPrefab;
            // The main menu: the character screen is closed until Start game.
            removeDialog.gameObject.SetActive(false);
            create.gameObject.SetActive(false);
            screen.gameObject.SetActive(false);
        }

        // The look controls of the creator and the barber: sliders, the hair and beard names with their arrows.
        private static PlayerCustomizaton Customization(GameObject on, Transform controls)
        {
            // Used for both the creator and the barber. The sliders start at skin hue 0.5, hair
            // level 1 and hair tone 0.5.
            Slider hue = Control<Slider>("SkinHue", controls, "Skin"), level = Control<Slider>("HairLevel", controls, "Hair level"),
                tone = Control<Slider>("HairTone", controls, "Hair tone");
            hue.value = 0.5f;
            level.value = 1f;
            tone.value = 0.5f;
            PlayerCustomizaton pc = on.AddComponent<PlayerCustomizaton>();
            pc.m_skinHue = hue;
            pc.m_hairLevel = level;
            pc.m_hairTone = tone;
            pc.m_selectedHair = Text("SelectedHair", controls, "");
            pc.m_selectedBeard = Text("SelectedBeard", controls, "");
            pc.m_skinColor0 = new Color(1f, 0.85f, 0.75f);
            pc.m_skinColor1 = new Color(0.45f, 0.3f, 0.22f);
            pc.m_hairColor0 = new Color(1f, 0.9f, 0.6f);
            pc.m_hairColor1 = new Color(0.35f, 0.2f, 0.1f);
            // BuildItems must already have registered HairNone and BeardNone.
            pc.m_noHair = ObjectDB.instance.GetItemPrefab("HairNone").GetComponent<ItemDrop>();
            pc.m_noBeard = ObjectDB.instance.GetItemPrefab("BeardNone").GetComponent<ItemDrop>();
            // The arrows call the component's methods directly, so they work without anything else
            // wiring them.
            Btn("HairLeft", controls, "<").onClick.AddListener(pc.OnHairLeft);
            Btn("HairRight", controls, ">").onClick.AddListener(pc.OnHairRight);
            Btn("BeardLeft", controls, "<").onClick.AddListener(pc.OnBeardLeft);
            Btn("BeardRight", controls, ">").onClick.AddListener(pc.OnBeardRight);
            return pc;
        }

        // The game's Hud in game: the pause menu and the barber's window, hidden until the barber station is used.
        private static void BuildHud()
        {
            // A null parent makes the Hud a root object. It is not kept, so the next Unload
            // removes it.
            RectTransform hud = Ui("Hud", null, typeof(Canvas), typeof(Menu));
            hud.sizeDelta = new Vector2(1920f, 1080f);
            RectTransform gui = Ui("BarberGui", hud), root = Ui("Root", gui, typeof(Image));
            // The barber's customization sits on BarberGui with its controls under Root, and Root
            // starts hidden. Program's barber command shows it.
            PlayerCustomizaton barber = Customization(gui.gameObject, root);
            barber.m_barberGui = gui.gameObject;
            barber.m_rootPanel = root.gameObject;
            barber.m_apply = Btn("Apply", root, "Apply");
            barber.m_cancel = Btn("Cancel", root, "Cancel");
            root.gameObject.SetActive(false);
        }

        // Loading another scene: every root object but the kept ones goes.
        private static void Unload()
        {
            // Only root transforms are destroyed, and their children go with them. The t check
            // skips any entry already destroyed.
            foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t && !t.parent && !Persistent.Contains(t.gameObject)) Object.DestroyImmediate(t.gameObject);
            // The FejdStartup lived in the start scene just destroyed.
            Startup = null;
        }

        // The main menu (after a logout: the start scene is loaded again), then Start game: the character select.
        internal static void Menu()
        {
            // A start scene that is still loaded is reused. Otherwise it is rebuilt and stepped
            // one frame, as in Start, before OnStartGame.
            if (!Startup)
            {
                Unload();
                BuildStartScene();
                FrameLoop.Step();
                ZInput.EndFrame();
            }
            Startup.OnStartGame();
        }

        /// <summary>
        /// Matches the shown name, not the lower-cased file name, and gives null when nothing
        /// matches.
        /// </summary>
        internal static PlayerProfile Profile(string name) => SaveSystem.GetAllPlayerProfiles().Find(p => p.GetName() == name);

        // As Game.SpawnPlayer once the world is loaded: the player from the prefab, the local player, the profile's data.
        internal static Player Spawn(PlayerProfile profile)
        {
            // The start scene goes first. The Game object and the Hud come before the player, and
            // the local player is set before its profile data is loaded.
            Unload();
            new GameObject("_GameMain").AddComponent<Game>().m_playerPrefab = PlayerPrefab;
            BuildHud();
            Player player = Object.Instantiate(PlayerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = player;
            profile.LoadPlayerData(player);
            return player;
        }

        // Another client's player coming in: its own client loads the character and its plugin writes the network
        // record (Appearance.Mirror as owner); here it is not owned and carries nothing but that record.
        internal static Player Remote(PlayerProfile profile, Vector3 at)
        {
            // Placed at the given point rather than the origin, and unlike Spawn it is not made
            // the local player.
            Player player = Object.Instantiate(PlayerPrefab, at, Quaternion.identity).GetComponent<Player>();
            profile.LoadPlayerData(player);
            player.GetComponent<ZNetView>().GetZDO().Owned = false;
            // Cleared only after LoadPlayerData, so the load cannot refill it.
            player.m_customData.Clear();
            return player;
        }
    }
}

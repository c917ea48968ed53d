/*
 * Builds a replacement body on a character and keeps it in step with that character. Refresh turns
 * the replacement on or off. On the first active call it instantiates the profile's prefab and
 * binds its bones to the native bones by name. After that it hides the native parts again on every
 * call and re-reads the shared look every 0.25 s. FollowAfterNative copies the native pose into
 * the replacement once a frame, then poses the grips and hides the head for a first-person camera.
 * Instances is a static registry that lets the static passes (toon shading, scalp drawing, helmet
 * hair clipping) reach every live visual. Materials this component copies are listed in owned and
 * destroyed in OnDestroy or Restore.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BodyReplacer
{
    // The Zalrotro body on a character: the profile's prefab under it, posed from the native skeleton's final
    // pose through the rig bindings, while the native body, hair and beard are hidden.
    internal sealed class ZalrotroVisual : MonoBehaviour
    {
        /// <summary>
        /// Added in Awake and removed in OnDestroy. The static passes still test each entry,
        /// because a destroyed Unity object can remain listed until its OnDestroy runs.
        /// </summary>
        internal static readonly List<ZalrotroVisual> Instances = new List<ZalrotroVisual>();

        /// <summary>
        /// Reads private VisEquipment fields by name. These fields hold the object instances the
        /// game made for hair, beard, held items and helmet, plus the helmet's hair rule.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> NativeHair = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_hairItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> NativeBeard = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_beardItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, ItemDrop.ItemData.HelmetHairType> HelmetHair =
            AccessTools.FieldRefAccess<VisEquipment, ItemDrop.ItemData.HelmetHairType>("m_helmetHideHair");

        private const float ReadEvery = 0.25f;  // how often a look shared by another client is checked for changes
        private const float HeadReach = 0.3f;   // a camera this near the head bone is inside the head

        // The scalp quad every visual's scalp is drawn with, and the scalp mask textures by hair asset.
        private static Mesh scalpQuad;
        /// <summary>
        /// Keyed by the hairstyle's asset and shared by all visuals. Entries are built on first use
        /// by ScalpMask and freed only by DisposeScalps.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> scalpMasks = new Dictionary<string, Texture2D>();

        /// <summary>
        /// True only while Refresh was asked for the body and a Visual exists.
        /// </summary>
        internal bool Active { get; private set; }
        internal GameObject Visual { get; private set; }
        internal BodyProfile Profile { get; private set; }
        internal string BodyTarget => Profile?.Target ?? "female";
        /// <summary>
        /// Setting either cover flag re-evaluates the underwear renderers right away.
        /// </summary>
        internal bool ChestCovered { get => chestCovered; set { chestCovered = value; ShowUnderwear(); } }
        internal bool LegsCovered { get => legsCovered; set { legsCovered = value; ShowUnderwear(); } }

        /// <summary>
        /// gripless makes the grip setup warning appear once per component. inHead records whether
        /// the head is currently hidden for a first-person camera, and DrawScalps skips the scalp
        /// while it is set.
        /// </summary>
        private bool chestCovered, legsCovered, nativeHidden, gripless, inHead;
        private VisEquipment equipment;
        private Humanoid owner;
        /// <summary>
        /// Parallel arrays, one entry per bone binding, sorted by depth from the Visual so parents
        /// come before children.
        /// </summary>
        private Transform[] targets, sources;
        private Quaternion[] offsets;
        private Transform hips, pelvis, head;
        private Dictionary<string, Transform> bones, natives;
        private SkinnedMeshRenderer bra, pants;
        private GripRig rig;
        private GripSkin skin;
        private NativeWeaponHands hands;
        private BowGripPose bowGrip;
        private BowAimPose bowAim;
        /// <summary>
        /// Index 0 is the right-hand item object and index 1 the left. They are the last objects
        /// handed to skin.Adopt, so adoption happens only when an item object changes.
        /// </summary>
        private readonly GameObject[] adopted = new GameObject[2];
        private MeshRenderer hair;
        private CustomHairs.Def hairDef;
        private Material scalp;
        private Matrix4x4 scalpPlace;
        private string seenLook;
        private float nextRead;
        /// <summary>
        /// followedFrame and localFollowed let FollowAfterNative run once a frame, plus one extra
        /// local pass.
        /// </summary>
        private int followedFrame = -1;
        private bool localFollowed;
        /// <summary>
        /// Material copies made by this component only; the bundle's materials are never listed
        /// here.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// Original shadow mode of each renderer hidden for first person, restored when the head is
        /// shown again.
        /// </summary>
        private readonly Dictionary<Renderer, ShadowCastingMode> headParts = new Dictionary<Renderer, ShadowCastingMode>();

        private void Awake() => Instances.Add(this);

        private void OnDestroy()
        {
            Instances.Remove(this);
            foreach (Material m in owned)
                if (m) Destroy(m);
        }

        internal static int CurrentModel(VisEquipment ve) => ve.GetModelIndex();

        internal static bool BearTopShown(VisEquipment ve) =>
            ZalrotroSettings.BearTopShown(ZalrotroSettings.IsMine(ve.GetComponent<ZNetView>()));

        /// <summary>
        /// The profile is picked on the first active call and then kept, Restore included. The
        /// build waits until a profile with a prefab and a native body model both exist, so Active
        /// stays false until then.
        /// </summary>
        internal void Refresh(VisEquipment ve, bool active)
        {
            equipment = ve;
            owner = ve.GetComponent<Humanoid>();
            if (active && Profile == null)
                Profile = BodyProfile.ForModel(CurrentModel(ve));
            if (active && !Visual && Profile != null && Profile.Prefab && ve.m_bodyModel)
                Build();
            bool was = Active;
            // The Visual reference converts to bool through Unity's null check, so a destroyed
            // Visual also counts as inactive.
            Active = active && Visual;
            if (Visual && Visual.activeSelf != Active)
                Visual.SetActive(Active);
            if (!Active)
            {
                // Only an active-to-inactive change gives the native look back; repeated inactive
                // calls do nothing.
                if (was) Release();
                return;
            }
            // Every time: the game makes a new hair or beard object on each change and may show the body again.
            ShowNative(false);
            ShowUnderwear();
            // The first active call always applies the look. After that, the look string is
            // compared at most every ReadEvery seconds, and only a change re-applies it.
            if (!was || Time.time >= nextRead)
            {
                nextRead = Time.time + ReadEvery;
                if (!was || LookOf(ve) != seenLook) UpdateAppearance();
            }
        }

        /// <summary>
        /// Builds the Visual in this order: native bones by name, the prefab copy, the bone
        /// bindings, per-character materials, the underwear renderers, then the grip helpers.
        /// </summary>
        private void Build()
        {
            natives = new Dictionary<string, Transform>();
            var body = equipment.m_bodyModel;
            Transform armature = body.rootBone ? body.rootBone : body.transform;
            // Climbs from the root bone up to the top of the native armature. It stops below the
            // body model's own parent, or below this component's transform, so the whole skeleton
            // is collected.
            while (armature.parent && armature.parent != body.transform.parent && armature.parent != transform)
                armature = armature.parent;
            // TryAdd keeps the first transform found for a name, so a duplicate name deeper in the
            // hierarchy is ignored.
            foreach (Transform t in armature.GetComponentsInChildren<Transform>(true))
                natives.TryAdd(t.name, t);

            RigData data = Profile.Rig;
            Visual = Instantiate(Profile.Prefab, transform);
            Visual.name = Profile.VisualName;
            Visual.transform.localPosition = data.hipOffset;
            Visual.transform.localRotation = Quaternion.identity;
            // A scale of zero or less falls back to 1.
            Visual.transform.localScale = Vector3.one * (data.scale > 0f ? data.scale : 1f);
            bones = new Dictionary<string, Transform>();
            foreach (Transform t in Visual.GetComponentsInChildren<Transform>(true))
                bones.TryAdd(t.name, t);

            // Parents first, so that a bone's world rotation is set after its parent's.
            var bound = new List<(Transform target, Transform source, Quaternion offset, int depth)>();
            foreach (RigBinding b in data.bindings)
            {
                Transform target = Visual.transform.Find(b.targetPath);
                // A binding whose target path or native source name is not found is skipped, and
                // that bone stays at its rest pose.
                if (!target || !natives.TryGetValue(b.sourceName, out Transform source)) continue;
                int depth = 0;
                // Counts the steps up to the Visual; a target at Visual/Armature/Hips gets depth
                // 2.
                for (Transform t = target; t != Visual.transform; t = t.parent) depth++;
                bound.Add((target, source, b.rotationOffset, depth));
                // The Hips pair is kept so FollowAfterNative can also move the pelvis, not only
                // turn it.
                if (b.sourceName == "Hips") { hips = source; pelvis = target; }
            }
            bound.Sort((a, b) => a.depth.CompareTo(b.depth));
            targets = bound.ConvertAll(b => b.target).ToArray();
            sources = bound.ConvertAll(b => b.source).ToArray();
            offsets = bound.ConvertAll(b => b.offset).ToArray();
            head = Visual.transform.Find(data.hairPath);

            // Each character's renderers get their own materials, for its own colours.
            bool toon = MainConfig.toonShading.Value;
            foreach (Renderer r in Visual.GetComponentsInChildren<Renderer>(true))
            {
                r.sharedMaterials = Own(r.sharedMaterials);
                ApplyToon(r, toon);
            }
            bra = Find(Profile.BraRenderer);
            pants = Find(Profile.PantsRenderer);

            try
            {
                // The grip data is set to this body's target before the grip objects are made, as
                // Hands does again on each pass. Any exception from these steps falls into the
                // catch below.
                GripData.Use(BodyTarget);
                rig = new GripRig(bones, natives);
                skin = new GripSkin(Visual, body, rig);
                hands = new NativeWeaponHands(bones, natives);
                bowGrip = new BowGripPose(Visual);
                bowAim = new BowAimPose(Visual);
            }
            catch (System.Exception e)
            {
                // A skeleton the grip data does not fit still follows the native pose, only without grips.
                if (!gripless) BodyReplacerMod.Log.LogWarning("Zalrotro hands not posed: " + e.Message);
                gripless = true;
                // With rig null, Hands returns at once, so the body still follows the native pose
                // without grip posing.
                rig = null;
            }
        }

        /// <summary>
        /// The array is cloned, then each non-null entry is replaced by a new copy that is recorded
        /// in owned. Null slots stay null.
        /// </summary>
        private Material[] Own(Material[] materials)
        {
            materials = (Material[])materials.Clone(); // the hairstyle's own array stays the bundle's
            for (int i = 0; i < materials.Length; i++)
                if (materials[i]) owned.Add(materials[i] = new Material(materials[i]));
            return materials;
        }

        /// <summary>
        /// Removes a copied material from owned before destroying it, so OnDestroy and Restore do
        /// not see it again.
        /// </summary>
        private void Drop(Material m)
        {
            owned.Remove(m);
            if (m) Destroy(m);
        }

        private SkinnedMeshRenderer Find(string name)
        {
            if (string.IsNullOrEmpty(name) || !Visual) return null;
            foreach (SkinnedMeshRenderer r in Visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == name) return r;
            return null;
        }

        /// <summary>
        /// Switches the native body's renderer, and every renderer under the current hair and beard
        /// objects.
        /// </summary>
        private void ShowNative(bool shown)
        {
            nativeHidden = !shown;
            if (!equipment) return;
            if (equipment.m_bodyModel) equipment.m_bodyModel.enabled = shown;
            foreach (GameObject item in new[] { NativeHair(equipment), NativeBeard(equipment) })
                if (item)
                    foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
                        r.enabled = shown;
        }

        private void ShowUnderwear()
        {
            if (!Active || !equipment) return;
            // Whether the character's net view belongs to this client picks which underwear
            // setting is read.
            bool wear = ZalrotroSettings.Underwear(ZalrotroSettings.IsMine(equipment.GetComponent<ZNetView>()));
            if (bra) bra.enabled = wear && !chestCovered;
            if (pants) pants.enabled = wear && !legsCovered;
        }

        // Gives the native look back without removing the visual: what the hands adopted, the head's shadows.
        private void Release()
        {
            // The native parts are shown again only if this component hid them.
            if (nativeHidden) ShowNative(true);
            skin?.Restore();
            adopted[0] = adopted[1] = null;
            HideHead(false);
        }

        /// <summary>
        /// Full teardown: the Visual, its grip helpers and every owned material are destroyed
        /// immediately. The Profile is kept, so a later Refresh rebuilds the same body.
        /// </summary>
        internal void Restore()
        {
            Release();
            Active = false;
            foreach (Material m in owned)
                if (m) DestroyImmediate(m);
            owned.Clear();
            if (Visual) DestroyImmediate(Visual);
            Visual = null;
            rig = null;
            skin = null;
            hands = null;
            bowGrip = null;
            bowAim = null;
            hair = null;
            hairDef = null;
            scalp = null;
            seenLook = null;
        }

        /// <summary>
        /// Joins the three stored appearance values and the hairstyle with '|'. A change in any of
        /// the four parts makes the next throttled check in Refresh call UpdateAppearance.
        /// </summary>
        private static string LookOf(VisEquipment ve) =>
            Appearance.Extra(ve, Appearance.Key) + "|" + Appearance.Extra(ve, Appearance.MuscleKey) + "|"
            + Appearance.Extra(ve, Appearance.HideIrisKey) + "|" + CustomHairs.Of(ve);

        internal void UpdateAppearance()
        {
            if (!Visual || !equipment || Profile == null) return;
            seenLook = LookOf(equipment);
            Appearance look = Appearance.For(equipment);
            // A character with no stored muscle value uses the profile's default.
            float muscle = Appearance.MuscleOf(equipment) ?? Profile.MuscleDefault;
            bool hideIris = Appearance.HideIrisOf(equipment);
            foreach (SkinnedMeshRenderer r in Visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r.sharedMesh) continue;
                if (Profile.Morphs) BodyMorphs.Apply(r, look);
                int m = r.sharedMesh.GetBlendShapeIndex("muscle");
                // Only meshes that have a "muscle" blend shape are changed. They get the chosen
                // value when the profile offers the slider, and the profile default when it does
                // not.
                if (m >= 0) r.SetBlendShapeWeight(m, Profile.MuscleSlider ? muscle : Profile.MuscleDefault);
            }
            SkinnedMeshRenderer eyes = Find(Profile.EyesRenderer);
            if (eyes)
                foreach (Material m in eyes.sharedMaterials)
                {
                    if (!m) continue;
                    m.SetColor("_Color", look.Eye);
                    // Emission is the eye colour scaled by glow, and the keyword is switched off
                    // when glow is 0.
                    m.SetColor("_EmissionColor", look.Eye * look.Glow);
                    if (look.Glow > 0f) m.EnableKeyword("_EMISSION"); else m.DisableKeyword("_EMISSION");
                    m.SetFloat("_IrisSize", hideIris ? 0f : look.IrisSize);
                }
            UpdateHair(look);
        }

        // The chosen hairstyle on the hair bone, in the hair colour, with its scalp drawn under it.
        private void UpdateHair(Appearance look)
        {
            // A hairstyle that fails to load counts as none. A change of hairstyle destroys the
            // old hair object together with its copied materials and scalp.
            CustomHairs.Def def = CustomHairs.Resolve(Profile, CustomHairs.Of(equipment));
            if (def != null && !CustomHairs.Load(def)) def = null;
            if (def != hairDef && hair)
            {
                foreach (Material m in hair.sharedMaterials) Drop(m);
                Drop(scalp);
                Destroy(hair.gameObject);
                hair = null;
                scalp = null;
            }
            hairDef = def;
            Transform bone = def != null && Visual ? Visual.transform.Find(Profile.Rig.hairPath) : null;
            // With no hairstyle, or no hair bone in the Visual, no hair is drawn.
            if (!bone) return;
            if (!hair)
            {
                var go = new GameObject("zalrotro_hair");
                go.layer = Visual.layer;
                go.transform.SetParent(bone, false);
                go.AddComponent<MeshFilter>().sharedMesh = def.Mesh;
                hair = go.AddComponent<MeshRenderer>();
                hair.sharedMaterials = Own(def.Materials);
                ApplyToon(hair, MainConfig.toonShading.Value);
                Texture2D mask = ScalpMask(def);
                if (mask)
                {
                    // The scalp uses a copy of the hairstyle's material, with the tattoo render
                    // queue and the mask as its main texture.
                    scalp = new Material(def.Material) { name = "zalrotro_scalp", renderQueue = ZalrotroTattoos.Queue };
                    owned.Add(scalp);
                    scalp.SetTexture("_MainTex", mask);
                    Bounds b = def.Mesh.bounds;
                    // Lays the scalp quad at the bottom centre of the hair mesh's bounds, scaled
                    // to the bounds' footprint. Bounds with centre (0, 0.1, 0) and size (0.3, 0.2,
                    // 0.25) give a 0.3 by 0.25 quad at height 0.
                    scalpPlace = Matrix4x4.TRS(new Vector3(b.center.x, b.min.y, b.center.z), Quaternion.identity, new Vector3(b.size.x, 1f, b.size.z));
                }
            }
            CustomHairs.Place(hair.transform, def);
            foreach (Material m in hair.sharedMaterials)
            {
                if (!m) continue;
                m.SetFloat("_UseCustomColor", look.CustomHair ? 1f : 0f);
                m.SetColor("_HairColor", look.Hair);
                if (scalpMasks.TryGetValue(def.Asset, out Texture2D mask)) m.SetTexture("_ScalpMask", mask);
            }
            // The scalp takes the hair colour when a custom colour is chosen, and the hairstyle's
            // own strand colour otherwise.
            if (scalp) scalp.SetColor("_Color", look.CustomHair ? look.Hair : CustomHairs.ScalpOf(def).Strand);
        }

        // A hairstyle's scalp mask as a texture: its strand colour where the hair grows, clear elsewhere.
        private static Texture2D ScalpMask(CustomHairs.Def def)
        {
            // A cached mask is reused unless it was destroyed, in which case it is rebuilt.
            if (scalpMasks.TryGetValue(def.Asset, out Texture2D known) && known) return known;
            CustomHairs.Scalp s = CustomHairs.ScalpOf(def);
            // Missing scalp data, a non-positive size, or a mask with fewer than Size squared
            // bytes gives no scalp.
            if (s == null || s.Size <= 0 || s.Mask.Length < s.Size * s.Size) return null;
            Color32 strand = s.Strand;
            var pixels = new Color32[s.Size * s.Size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(strand.r, strand.g, strand.b, s.Mask[i]);
            var texture = new Texture2D(s.Size, s.Size, TextureFormat.RGBA32, false) { name = "zalrotro_scalp " + def.Asset, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            // Uploads the texture without mipmaps and frees the CPU copy, so the pixels cannot be
            // read back afterwards.
            texture.Apply(false, true);
            return scalpMasks[def.Asset] = texture;
        }

        internal void FollowAfterNative(bool local)
        {
            if (!Active || !Visual || !equipment || targets == null) return;
            // Once a frame; the local player's own pass runs again after its bow bend has turned the native spine.
            int frame = Time.frameCount;
            // In frame 10, a non-local call runs and leaves localFollowed false. A later local
            // call in the same frame still runs and sets it true. Any call after that in frame 10
            // returns early.
            if (frame == followedFrame && (!local || localFollowed)) return;
            localFollowed = (frame == followedFrame && localFollowed) || local;
            followedFrame = frame;

            // The grip poses are rebuilt from the rest each pass, so a second pass does not add onto the first.
            rig?.Reset();
            hands?.Reset();
            bowGrip?.Reset();
            for (int i = 0; i < targets.Length; i++)
                targets[i].rotation = sources[i].rotation * offsets[i];
            if (pelvis && hips)
                pelvis.position = hips.position + transform.TransformPoint(Profile.Rig.hipOffset) - transform.position;
            Hands();
            FirstPerson();
        }

        /// <summary>
        /// Poses the hands for what the character holds. It adopts changed item objects into the
        /// skin, sets the item poses, applies the grip rig, and moves carried items. Only while a
        /// bow is drawn does it pose the bow grip and aim.
        /// </summary>
        private void Hands()
        {
            if (rig == null || !owner) return;
            GripData.Use(BodyTarget);
            ItemDrop.ItemData right = GripData.Held(owner, equipment, false);
            ItemDrop.ItemData left = GripData.Held(owner, equipment, true);
            GameObject rightItem = RightItem(equipment), leftItem = LeftItem(equipment);
            Transform rightSocket = equipment.m_rightHand, leftSocket = equipment.m_leftHand;
            if (adopted[0] != rightItem) { adopted[0] = rightItem; skin.Adopt(rightItem, GripData.Fist(right)); }
            if (adopted[1] != leftItem) { adopted[1] = leftItem; skin.Adopt(leftItem, GripData.Fist(left)); }
            skin.Worn = GripData.Worn(right) || GripData.Worn(left);
            // Items sit on their native sockets until a carry moves them onto the hand.
            foreach (GameObject item in adopted)
                if (item)
                {
                    // The item's local pose is cleared on each pass, so Carry starts from the
                    // native socket.
                    item.transform.localPosition = Vector3.zero;
                    item.transform.localRotation = Quaternion.identity;
                }

            // A bow means the left-hand item's attack uses a bow draw.
            bool bow = left != null && left.m_shared.m_attack.m_bowDraw;
            rig.Apply(right, left, bow,
                rightSocket ? rightSocket.position : Vector3.zero, rightSocket ? rightSocket.rotation : Quaternion.identity,
                leftSocket ? leftSocket.position : Vector3.zero, leftSocket ? leftSocket.rotation : Quaternion.identity,
                rightItem && rightItem.GetComponentInChildren<SkinnedMeshRenderer>(true),
                rightItem && rightSocket ? GripSkin.Box(rightItem, rightSocket) : null);
            Carry(rightItem, rightSocket, false, rig.RightCarried);
            Carry(leftItem, leftSocket, true, rig.LeftCarried);
            skin.Update();
            hands.Apply(owner, right, left,
                rig.RightGrip != null || rig.RightCarried || (rig.SupportEngaged && rig.SupportIsRight),
                rig.LeftGrip != null || rig.LeftCarried || (rig.SupportEngaged && !rig.SupportIsRight));

            // With no bow, or no draw yet, the aim state is reset and the bow posing is skipped.
            if (!bow || owner.GetAttackDrawPercentage() <= 0f)
            {
                bowAim.ResetState();
                return;
            }
            bowGrip.Apply();
            // The grip is looked up by the drop prefab's name, or by an empty name when there is
            // no prefab.
            BowGripPose.GetGrip(left.m_dropPrefab ? left.m_dropPrefab.name : "", out Vector3 position, out Quaternion rotation);
            bowAim.Align(owner, left, position, rotation);
        }

        private void Carry(GameObject item, Transform socket, bool left, bool carried)
        {
            // Moves the item onto the hand's carry pose only when the rig reports that hand as
            // carrying.
            if (!carried || !item || !socket) return;
            rig.Carried(left, socket.position, socket.rotation, out Vector3 position, out Quaternion rotation);
            item.transform.SetPositionAndRotation(position, rotation);
        }

        // For first-person camera mods: with the camera inside the local player's head, the head and what it
        // wears only cast their shadow.
        private void FirstPerson()
        {
            // Only the local player, with the first-person setting on, is checked against the main
            // camera.
            Camera camera = owner && owner == Player.m_localPlayer && MainConfig.firstPerson.Value ? Camera.main : null;
            // The reach scales with the head's height scale, so a head scaled by 2 counts a camera
            // within 0.6 as inside.
            HideHead(camera && head && Vector3.Distance(camera.transform.position, head.position) < HeadReach * head.lossyScale.y);
        }

        /// <summary>
        /// Hiding runs every frame while the camera is inside the head. Each renderer's original
        /// shadow mode is stored only the first time, so later passes do not overwrite it with
        /// ShadowsOnly.
        /// </summary>
        private void HideHead(bool hide)
        {
            inHead = hide;
            if (!hide)
            {
                foreach (var part in headParts)
                    if (part.Key)
                    {
                        part.Key.shadowCastingMode = part.Value;
                        part.Key.forceRenderingOff = false;
                    }
                headParts.Clear();
                return;
            }
            // The head parts are the head, eyes and hair renderers, the beard, the head's tattoo
            // overlays and every helmet renderer. The null entries from Find are skipped below.
            var parts = new List<Renderer> { Find(Profile.HeadRenderer), Find(Profile.EyesRenderer), hair };
            foreach (Renderer r in Visual.GetComponentsInChildren<Renderer>(true))
                if (r.name == "zalrotro_beard" || (r.sharedMaterial && ZalrotroTattoos.IsTattoo(r.sharedMaterial) && r.name.EndsWith(Profile.HeadRenderer)))
                    parts.Add(r);
            GameObject helmet = HelmetItem(equipment);
            if (helmet) parts.AddRange(helmet.GetComponentsInChildren<Renderer>(true));
            foreach (Renderer r in parts)
            {
                if (!r) continue;
                if (!headParts.ContainsKey(r)) headParts[r] = r.shadowCastingMode;
                // The tattoo overlay casts no shadow: it is switched off instead.
                if (r.sharedMaterial && ZalrotroTattoos.IsTattoo(r.sharedMaterial)) r.forceRenderingOff = true;
                else r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }

        /// <summary>
        /// Adds every renderer of the Visual to LOD 0 of the native LOD group, skipping ones
        /// already listed. The body then shows and culls with the native LOD 0.
        /// </summary>
        internal void JoinLodGroup()
        {
            LODGroup group = equipment ? equipment.m_lodGroup : null;
            if (!group || !Visual) return;
            LOD[] lods = group.GetLODs();
            if (lods.Length == 0) return;
            var renderers = new List<Renderer>(lods[0].renderers ?? System.Array.Empty<Renderer>());
            foreach (Renderer r in Visual.GetComponentsInChildren<Renderer>(true))
                if (!renderers.Contains(r)) renderers.Add(r);
            lods[0].renderers = renderers.ToArray();
            group.SetLODs(lods);
        }

        // Stepped lighting like the game's own characters, or the body's smooth lighting.
        internal static void ApplyToon(Renderer renderer, bool toon)
        {
            foreach (Material m in renderer.sharedMaterials)
            {
                // Tattoo materials are left as they are.
                if (!m || ZalrotroTattoos.IsTattoo(m)) continue;
                m.SetFloat("_Toon", toon ? 1f : 0f);
                if (toon) m.EnableKeyword("_TOON"); else m.DisableKeyword("_TOON");
            }
        }

        /// <summary>
        /// Re-applies the current toon setting to every live visual's renderers.
        /// </summary>
        internal static void ToonChanged()
        {
            bool toon = MainConfig.toonShading.Value;
            foreach (ZalrotroVisual v in Instances)
                if (v && v.Visual)
                    foreach (Renderer r in v.Visual.GetComponentsInChildren<Renderer>(true))
                        ApplyToon(r, toon);
        }

        // Each shown hairstyle's scalp, under the hair, once the poses are final.
        internal static void DrawScalps()
        {
            foreach (ZalrotroVisual v in Instances)
            {
                // The scalp is skipped for an inactive visual, for a visual with no scalp or hair,
                // when the hair is hidden, and while the camera is inside the head.
                if (!v || !v.Active || !v.scalp || !v.hair || !v.hair.enabled || v.inHead) continue;
                if (!scalpQuad) scalpQuad = Quad();
                // Graphics.DrawMesh draws for the current frame only, so this must run each frame.
                // The matrix places the quad by the hair's world transform and then by scalpPlace.
                Graphics.DrawMesh(scalpQuad, v.hair.transform.localToWorldMatrix * v.scalpPlace, v.scalp, v.Visual.layer);
            }
        }

        // A unit quad lying flat, facing up.
        private static Mesh Quad()
        {
            // Built once on first use and shared by all visuals, then freed in DisposeScalps.
            var mesh = new Mesh { name = "zalrotro_scalp" };
            mesh.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f) };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            return mesh;
        }

        /// <summary>
        /// Frees the shared quad and every cached mask texture.
        /// </summary>
        internal static void DisposeScalps()
        {
            if (scalpQuad) Destroy(scalpQuad);
            scalpQuad = null;
            foreach (Texture2D mask in scalpMasks.Values)
                if (mask) Destroy(mask);
            scalpMasks.Clear();
        }

        // The hair under a shown helmet: hidden with HideHairWithHelmet or a helmet that hides hair, otherwise
        // clipped by its scalp mask above the helmet's rim so only what hangs below shows.
        internal static void DrawHairMasks()
        {
            foreach (ZalrotroVisual v in Instances)
            {
                if (!v || !v.Active || !v.hair || v.hairDef == null) continue;
                VisEquipment ve = v.equipment;
                GameObject helmet = HelmetItem(ve);
                // A helmet counts only when its object is active, helmets are not hidden by
                // setting, and the helmet socket exists.
                bool helmeted = helmet && helmet.activeInHierarchy && !ZalrotroSettings.HelmetsHidden && ve.m_helmet;
                v.hair.enabled = !(helmeted && (MainConfig.hideHairWithHelmet.Value || HelmetHair(ve) == ItemDrop.ItemData.HelmetHairType.Hidden));
                // The rim is the helmet socket's height in the hair's local space; with no helmet,
                // the value is 0 and clipping is off.
                float rim = helmeted ? v.hair.transform.InverseTransformPoint(ve.m_helmet.position).y : 0f;
                foreach (Material m in v.hair.sharedMaterials)
                {
                    if (!m) continue;
                    m.SetFloat("_HelmetClip", helmeted ? 1f : 0f);
                    m.SetFloat("_ClipHeight", rim);
                }
            }
        }
    }
}

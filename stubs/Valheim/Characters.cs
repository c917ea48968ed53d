// Stand-in for Valheim (the game): Character, Humanoid, Player and VisEquipment, the plain minimum the mod relies on. Not the game; see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MagicaCloth2;
using UnityEngine;

/// <summary>
/// Imitates the game's character classes with only local state. Characters join a static list when
/// they wake and leave it when destroyed. Humanoid tracks equipped items by slot and, after each
/// change, passes their prefab names to VisEquipment through SetupEquipment. VisEquipment compares
/// each slot's stable name hash on every Update, rebuilds changed attachments from ObjectDB prefabs
/// and then refreshes the LOD group. Player adds model, colours and a ZPackage save and load that
/// re-equips the items marked as equipped.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public Transform m_eye;
    public float m_health = 25f; // the prefab's max health
    // State the host sets (the game derives it from physics, animation and input).
    public bool m_crouching, m_attached, m_dodging, m_blocking, m_attacking, m_teleporting, m_onGround = true;
    public Vector3 m_currentVel;

    protected ZNetView m_nview;
    protected Animator m_animator;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    /// <summary>
    /// The game keeps health on the character's network object; here both values sit in plain
    /// fields, with -1 meaning unset so the getters fall back to m_health.
    /// </summary>
    [NonSerialized] private float m_maxHealth = -1f, m_currentHealth = -1f;
    [NonSerialized] private bool m_lodVisible = true;
    [NonSerialized] private readonly List<Renderer> m_hiddenRenderers = new List<Renderer>();

    private void Awake() => OnAwake();
    private void OnDestroy() => OnRemoved();

    protected virtual void OnAwake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>(true);
        Transform visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : gameObject;
    }

    protected virtual void OnRemoved() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void CustomFixedUpdate(float fixedDeltaTime) => SetVisible(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealth() => m_currentHealth >= 0f ? m_currentHealth : GetMaxHealth();
    public void SetHealth(float health) => m_currentHealth = health;
    public float GetMaxHealth() => m_maxHealth > 0f ? m_maxHealth : m_health;
    public void SetMaxHealth(float health) => m_maxHealth = health;

    public CapsuleCollider GetCollider() => m_collider;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position;
    public Vector3 GetVelocity() => m_currentVel;
    public GameObject GetVisual() => m_visual;
    public bool InAttack() => m_attacking;
    public bool InDodge() => m_dodging;
    public bool IsAttached() => m_attached;
    public bool IsBlocking() => m_blocking;
    public bool IsCrouching() => m_crouching;
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsOnGround() => m_onGround;
    public bool IsTeleporting() => m_teleporting;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // The game shows it on the HUD; the stand-in prints it.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => System.Console.WriteLine($"[message {type}] {msg}");

    // The game moves the LOD group's reference point away; the stand-in switches rendering off.
    private void SetVisible(bool visible)
    {
        if (m_lodVisible == visible) return;
        m_lodVisible = visible;
        if (!visible)
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (!r.forceRenderingOff) { r.forceRenderingOff = true; m_hiddenRenderers.Add(r); }
        }
        else
        {
            foreach (Renderer r in m_hiddenRenderers) if (r) r.forceRenderingOff = false;
            m_hiddenRenderers.Clear();
        }
    }
}

public class Humanoid : Character
{
    public float m_attackDrawTime; // seconds the bow has been drawn (Player.Update); a full draw takes one second here
    public ItemDrop.ItemData m_weaponLoaded;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected string m_beardItem = "";
    protected string m_hairItem = "";
    [NonSerialized] protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem,
        m_shoulderItem, m_utilityItem, m_trinketItem, m_hiddenRightItem, m_hiddenLeftItem;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void OnAwake()
    {
        base.OnAwake();
        m_inventory = new Inventory();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    private void Start() => SetupEquipment();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float fixedDeltaTime) => base.CustomFixedUpdate(fixedDeltaTime);

    public Inventory GetInventory() => m_inventory;
    public string GetBeard() => m_beardItem;
    public string GetHair() => m_hairItem;
    public void SetBeard(string beard) { m_beardItem = beard; SetupEquipment(); }
    public void SetHair(string hair) { m_hairItem = hair; SetupEquipment(); }
    public Vector3 GetAimDir(Vector3 fromPoint) => m_eye ? m_eye.forward : transform.forward;
    public bool IsWeaponLoaded() => m_weaponLoaded != null;

    protected ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
            && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return null;
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack.m_bowDraw && m_attackDrawTime > 0f ? Mathf.Clamp01(m_attackDrawTime) : 0f;
    }

    private bool IsItemEquiped(ItemDrop.ItemData item) => item == m_rightItem || item == m_leftItem || item == m_chestItem
        || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem;

    private static bool Is(ItemDrop.ItemData item, params ItemDrop.ItemData.ItemType[] types)
        => item != null && Array.IndexOf(types, item.m_shared.m_itemType) >= 0;

    /// <summary>
    /// triggerEquipEffects is ignored here, so no equip effects ever play, whereas the game
    /// triggers the item's equip effects when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        const ItemDrop.ItemData.ItemType Bow = ItemDrop.ItemData.ItemType.Bow, LeftTwo = ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            Two = ItemDrop.ItemData.ItemType.TwoHandedWeapon, One = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (Is(m_rightItem, Two)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case Bow:
            case LeftTwo:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_leftItem = item; break;
            case Two:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch:
                if (Is(m_rightItem, One) && m_leftItem == null) { m_leftItem = item; break; }
                UnequipItem(m_rightItem, false);
                if (Is(m_leftItem, Bow, LeftTwo)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case One:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (Is(m_leftItem, Bow, LeftTwo)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    protected void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item, false);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return;
        ItemDrop.ItemData left = m_leftItem, right = m_rightItem;
        if (!onlyRightHand) { UnequipItem(left, false); m_hiddenLeftItem = left; }
        UnequipItem(right, false);
        m_hiddenRightItem = right;
        SetupEquipment();
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
    }

    private static string Name(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";

    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Name(m_leftItem), m_leftItem?.m_variant ?? 0);
            visEq.SetRightItem(Name(m_rightItem));
        }
        visEq.SetChestItem(Name(m_chestItem));
        visEq.SetLegItem(Name(m_legItem));
        visEq.SetHelmetItem(Name(m_helmetItem));
        visEq.SetShoulderItem(Name(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(Name(m_utilityItem));
        visEq.SetTrinketItem(Name(m_trinketItem));
        visEq.SetBeardItem(m_beardItem);
        visEq.SetHairItem(m_hairItem);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // State the host sets; m_attackHold is the attack button held down.
    public bool m_inBed, m_inEmote, m_inCutscene, m_attackHold;

    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_modelIndex;

    protected override void OnAwake() { base.OnAwake(); s_players.Add(this); }

    protected override void OnRemoved()
    {
        base.OnRemoved();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // A bow is drawn while the attack is held, the draw growing with the frame's time; letting go shoots and ends it.
    private void Update() => m_attackDrawTime = m_attackHold && IsBowEquipped() ? m_attackDrawTime + Time.deltaTime : 0f;

    private bool IsBowEquipped() => GetCurrentWeapon()?.m_shared.m_attack.m_bowDraw ?? false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }

    public bool InBed() => m_inBed;
    public bool InCutscene() => m_inCutscene;
    public bool InEmote() => m_inEmote;
    public bool IsDrawingBow() => m_attackDrawTime > 0f && IsBowEquipped();

    public int GetPlayerModel() => m_modelIndex;
    public void SetPlayerModel(int index)
    {
        if (m_modelIndex == index) return;
        m_modelIndex = index;
        if (m_visEquipment) m_visEquipment.SetModel(index);
    }
    public Vector3 GetHairColor() => m_hairColor;
    public void SetHairColor(Vector3 hairColor)
    {
        if (m_hairColor == hairColor) return;
        m_hairColor = hairColor;
        if (m_visEquipment) m_visEquipment.SetHairColor(hairColor);
    }
    public void SetSkinColor(Vector3 color)
    {
        if (m_skinColor == color) return;
        m_skinColor = color;
        if (m_visEquipment) m_visEquipment.SetSkinColor(color);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        base.SetupVisEquipment(visEq, isRagdoll);
        visEq.SetModel(m_modelIndex);
        visEq.SetSkinColor(m_skinColor);
        visEq.SetHairColor(m_hairColor);
        visEq.UpdateVisuals();
    }

    // Layout: version, max health, health, build bar (the stand-in has none: written empty, read and dropped),
    // model, hair, beard, skin and hair colour, custom data, inventory (prefab name, stack, quality, variant, equipped).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(29);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(Array.Empty<byte>());
        pkg.Write(m_modelIndex);
        pkg.Write(m_hairItem ?? "");
        pkg.Write(m_beardItem ?? "");
        pkg.Write(m_skinColor);
        pkg.Write(m_hairColor);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_equipped);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        UnequipAllItems();
        int version = pkg.ReadInt();
        if (version >= 7) SetMaxHealth(pkg.ReadSingle());
        SetHealth(pkg.ReadSingle());
        pkg.ReadByteArray();
        m_modelIndex = pkg.ReadInt();
        m_hairItem = pkg.ReadString();
        m_beardItem = pkg.ReadString();
        m_skinColor = pkg.ReadVector3();
        m_hairColor = pkg.ReadVector3();
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_inventory.GetAllItems().Clear();
        List<ItemDrop.ItemData> equipped = new List<ItemDrop.ItemData>();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt();
            bool isEquipped = pkg.ReadBool();
            ItemDrop.ItemData item = m_inventory.AddItem(name, stack, quality, variant, 0L, "");
            if (item != null && isEquipped) equipped.Add(item);
        }
        foreach (ItemDrop.ItemData item in equipped) EquipItem(item, false);
        SetupEquipment();
    }
}

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex"), s_chestBumpMap = Shader.PropertyToID("_ChestBumpMap"),
        s_chestMetal = Shader.PropertyToID("_ChestMetal"), s_legsTex = Shader.PropertyToID("_LegsTex"),
        s_legsBumpMap = Shader.PropertyToID("_LegsBumpMap"), s_legsMetal = Shader.PropertyToID("_LegsMetal"),
        s_skinColor = Shader.PropertyToID("_SkinColor");

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand, m_rightHand, m_helmet;
    public List<ColliderComponent> m_clothColliders = new List<ColliderComponent>();
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public LODGroup m_lodGroup;

    private ZNetView m_nview;
    private GameObject m_visual;
    [NonSerialized] private string m_leftItem = "", m_rightItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "",
        m_shoulderItem = "", m_utilityItem = "", m_trinketItem = "", m_beardItem = "", m_hairItem = "";
    [NonSerialized] private int m_leftItemVariant, m_shoulderItemVariant, m_modelIndex, m_currentModelIndex;
    [NonSerialized] private Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    [NonSerialized] private GameObject m_leftItemInstance, m_rightItemInstance, m_helmetItemInstance, m_hairItemInstance, m_beardItemInstance;
    [NonSerialized] private List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances,
        m_utilityItemInstances, m_trinketItemInstances;
    [NonSerialized] private int m_currentLeftItemHash, m_currentRightItemHash, m_currentChestItemHash, m_currentLegItemHash,
        m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentTrinketItemHash,
        m_currentBeardItemHash, m_currentHairItemHash, m_currentLeftItemVariant, m_currentShoulderItemVariant;
    [NonSerialized] private ItemDrop.ItemData.HelmetHairType m_helmetHideHair, m_helmetHideBeard;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Transform visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : gameObject;
        // Unity's renderer.material gives each body its own material; so does the stand-in.
        if (m_bodyModel && m_bodyModel.sharedMaterial) m_bodyModel.sharedMaterial = new Material(m_bodyModel.sharedMaterial);
    }

    private void Update() => UpdateVisuals();

    /// <summary>
    /// The game also writes these slots to the network object when it owns it, so other clients see
    /// the gear; the setters here only store the values locally for UpdateVisuals to read.
    /// </summary>
    public void SetLeftItem(string name, int variant) { m_leftItem = name ?? ""; m_leftItemVariant = variant; }
    public void SetRightItem(string name) => m_rightItem = name ?? "";
    public void SetChestItem(string name) => m_chestItem = name ?? "";
    public void SetLegItem(string name) => m_legItem = name ?? "";
    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name ?? ""; m_shoulderItemVariant = variant; }
    public void SetUtilityItem(string name) => m_utilityItem = name ?? "";
    public void SetTrinketItem(string name) => m_trinketItem = name ?? "";
    public void SetBeardItem(string name) => m_beardItem = name ?? "";
    public void SetHairItem(string name) => m_hairItem = name ?? "";
    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public int GetModelIndex() => m_modelIndex;

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        UpdateEquipmentVisuals();
        if (m_isPlayer)
        {
            UpdateBaseModel();
            UpdateColors();
        }
    }

    private void UpdateEquipmentVisuals()
    {
        int hair = Hash(m_hairItem), beard = Hash(m_beardItem);
        bool changed = SetRightHandEquipped(Hash(m_rightItem));
        changed |= SetLeftHandEquipped(Hash(m_leftItem), m_leftItemVariant);
        changed |= SetChestEquipped(Hash(m_chestItem));
        changed |= SetLegEquipped(Hash(m_legItem));
        changed |= SetHelmetEquipped(Hash(m_helmetItem));
        changed |= SetShoulderEquipped(Hash(m_shoulderItem), m_shoulderItemVariant);
        changed |= SetUtilityEquipped(Hash(m_utilityItem));
        changed |= SetTrinketEquipped(Hash(m_trinketItem));
        if (m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Hidden) hair = 0;
        if (m_helmetHideBeard == ItemDrop.ItemData.HelmetHairType.Hidden) beard = 0;
        changed |= SetBeardEquipped(beard);
        changed |= SetHairEquipped(hair);
        if (changed) UpdateLodgroup();
    }

    private void UpdateBaseModel()
    {
        if (m_models == null || m_models.Length == 0 || !m_bodyModel) return;
        int index = Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1);
        PlayerModel model = m_models[index];
        if (model == null || (m_currentModelIndex == index && m_bodyModel.sharedMesh == model.m_mesh)) return;
        m_currentModelIndex = index;
        if (model.m_mesh) m_bodyModel.sharedMesh = model.m_mesh;
        Material body = m_bodyModel.sharedMaterial, source = model.m_baseMaterial;
        if (!body || !source) return;
        foreach (string property in new[] { "_MainTex", "_SkinBumpMap" })
            if (source.HasProperty(property)) body.SetTexture(property, source.GetTexture(property));
    }

    private void UpdateColors()
    {
        Color skin = new Color(m_skinColor.x, m_skinColor.y, m_skinColor.z, 0f);
        Color hair = new Color(m_hairColor.x, m_hairColor.y, m_hairColor.z, 0f);
        if (m_bodyModel && m_bodyModel.sharedMaterial) m_bodyModel.sharedMaterial.SetColor(s_skinColor, skin);
        Tint(m_hairItemInstance, hair);
        Tint(m_beardItemInstance, hair);
    }

    private static void Tint(GameObject instance, Color color)
    {
        if (!instance) return;
        foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in r.sharedMaterials) if (m) m.SetColor(s_skinColor, color);
    }

    // Gives an instance's renderers their own materials, as Unity's renderer.material does.
    private static void OwnMaterials(GameObject instance)
    {
        if (!instance) return;
        foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterials = Array.ConvertAll(r.sharedMaterials, m => m ? new Material(m) : m);
    }

    private static void DestroyAll(List<GameObject> instances)
    {
        if (instances == null) return;
        foreach (GameObject go in instances) if (go) Destroy(go);
    }

    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        m_currentRightItemHash = hash;
        if (hash != 0) m_rightItemInstance = AttachItem(hash, 0, m_rightHand);
        return true;
    }

    private bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash && m_currentLeftItemVariant == variant) return false;
        if (m_leftItemInstance) Destroy(m_leftItemInstance);
        m_leftItemInstance = null;
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
        if (hash != 0) m_leftItemInstance = AttachItem(hash, variant, m_leftHand);
        return true;
    }

    private bool SetHelmetEquipped(int hash)
    {
        if (m_currentHelmetItemHash == hash) return false;
        if (m_helmetItemInstance) Destroy(m_helmetItemInstance);
        m_helmetItemInstance = null;
        m_currentHelmetItemHash = hash;
        m_helmetHideHair = m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
        if (hash == 0) return true;
        m_helmetItemInstance = AttachItem(hash, 0, m_helmet);
        ItemDrop drop = Prefab(hash) is GameObject prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop)
        {
            m_helmetHideHair = drop.m_itemData.m_shared.m_helmetHideHair;
            m_helmetHideBeard = drop.m_itemData.m_shared.m_helmetHideBeard;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash) return false;
        m_currentChestItemHash = hash;
        if (!m_bodyModel) return true;
        DestroyAll(m_chestItemInstances);
        m_chestItemInstances = null;
        Material body = m_bodyModel.sharedMaterial;
        if (body)
        {
            body.SetTexture(s_chestTex, null);
            body.SetTexture(s_chestBumpMap, null);
            body.SetTexture(s_chestMetal, null);
        }
        if (hash == 0) return true;
        GameObject prefab = Prefab(hash);
        if (!prefab) return true;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        Material armor = drop ? drop.m_itemData.m_shared.m_armorMaterial : null;
        if (armor && body)
        {
            body.SetTexture(s_chestTex, armor.GetTexture(s_chestTex));
            body.SetTexture(s_chestBumpMap, armor.GetTexture(s_chestBumpMap));
            body.SetTexture(s_chestMetal, armor.GetTexture(s_chestMetal));
        }
        m_chestItemInstances = AttachArmor(hash);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash) return false;
        m_currentLegItemHash = hash;
        if (!m_bodyModel) return true;
        DestroyAll(m_legItemInstances);
        m_legItemInstances = null;
        Material body = m_bodyModel.sharedMaterial;
        if (body)
        {
            body.SetTexture(s_legsTex, null);
            body.SetTexture(s_legsBumpMap, null);
            body.SetTexture(s_legsMetal, null);
        }
        if (hash == 0) return true;
        GameObject prefab = Prefab(hash);
        if (!prefab) return true;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        Material armor = drop ? drop.m_itemData.m_shared.m_armorMaterial : null;
        if (armor && body)
        {
            body.SetTexture(s_legsTex, armor.GetTexture(s_legsTex));
            body.SetTexture(s_legsBumpMap, armor.GetTexture(s_legsBumpMap));
            body.SetTexture(s_legsMetal, armor.GetTexture(s_legsMetal));
        }
        m_legItemInstances = AttachArmor(hash);
        return true;
    }

    private bool SetShoulderEquipped(int hash, int variant)
    {
        if (m_currentShoulderItemHash == hash && m_currentShoulderItemVariant == variant) return false;
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
        DestroyAll(m_shoulderItemInstances);
        m_shoulderItemInstances = hash != 0 ? AttachArmor(hash, variant) : null;
        return true;
    }

    private bool SetUtilityEquipped(int hash)
    {
        if (m_currentUtilityItemHash == hash) return false;
        m_currentUtilityItemHash = hash;
        DestroyAll(m_utilityItemInstances);
        m_utilityItemInstances = hash != 0 ? AttachArmor(hash) : null;
        return true;
    }

    private bool SetTrinketEquipped(int hash)
    {
        if (m_currentTrinketItemHash == hash) return false;
        m_currentTrinketItemHash = hash;
        DestroyAll(m_trinketItemInstances);
        m_trinketItemInstances = hash != 0 ? AttachArmor(hash) : null;
        return true;
    }

    private bool SetBeardEquipped(int hash)
    {
        if (m_currentBeardItemHash == hash) return false;
        if (m_beardItemInstance) Destroy(m_beardItemInstance);
        m_beardItemInstance = null;
        m_currentBeardItemHash = hash;
        if (hash != 0) { m_beardItemInstance = AttachItem(hash, 0, m_helmet); OwnMaterials(m_beardItemInstance); }
        return true;
    }

    private bool SetHairEquipped(int hash)
    {
        if (m_currentHairItemHash == hash) return false;
        if (m_hairItemInstance) Destroy(m_hairItemInstance);
        m_hairItemInstance = null;
        m_currentHairItemHash = hash;
        if (hash != 0) { m_hairItemInstance = AttachItem(hash, 0, m_helmet); OwnMaterials(m_hairItemInstance); }
        return true;
    }

    private static GameObject Prefab(int hash) => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;

    private void Place(GameObject instance, Transform parent)
    {
        instance.transform.SetParent(parent, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.SetActive(true);
    }

    private void Rebind(GameObject instance)
    {
        foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            smr.rootBone = m_bodyModel.rootBone;
            smr.bones = m_bodyModel.bones;
        }
    }

    // Each "attach_skin" child goes onto the body and is skinned to its bones; "attach_<joint>" goes under that joint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        GameObject prefab = Prefab(itemHash);
        if (!prefab) return null;
        List<GameObject> list = new List<GameObject>();
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (!child.name.StartsWith("attach_", StringComparison.Ordinal)) continue;
            string where = child.name.Substring(7);
            GameObject instance;
            if (where == "skin")
            {
                if (!m_bodyModel) continue;
                instance = Instantiate(child.gameObject);
                Place(instance, m_bodyModel.transform.parent);
                Rebind(instance);
                SetupCloth(instance);
            }
            else
            {
                Transform joint = Utils.FindChild(m_visual.transform, where, Utils.IterativeSearchType.BreadthFirst);
                if (!joint) continue;
                instance = Instantiate(child.gameObject);
                Place(instance, joint);
            }
            list.Add(instance);
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        GameObject prefab = Prefab(itemHash);
        if (!prefab) return null;
        Transform attach = null;
        for (int i = 0; i < prefab.transform.childCount && !attach; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (child.name == "attach" || child.name == "attach_skin") attach = child;
        }
        if (!attach) return null;
        GameObject instance = Instantiate(attach.gameObject);
        if (attach.name == "attach_skin" && m_bodyModel)
        {
            Place(instance, m_bodyModel.transform.parent);
            Rebind(instance);
        }
        else
        {
            Place(instance, joint);
        }
        return instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCloth(GameObject item)
    {
        if (m_clothColliders.Count == 0) return;
        foreach (MagicaCloth cloth in item.GetComponentsInChildren<MagicaCloth>(true))
            cloth.SerializeData.colliderCollisionConstraint.colliderList = new List<ColliderComponent>(m_clothColliders);
    }

    // The game puts every renderer under the visual into the first level of its LOD group.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLodgroup()
    {
        if (!m_lodGroup) return;
        LOD[] lods = m_lodGroup.GetLODs();
        lods[0].renderers = m_visual.GetComponentsInChildren<Renderer>();
        m_lodGroup.SetLODs(lods);
    }
}

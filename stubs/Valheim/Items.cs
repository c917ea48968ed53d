// Stand-in for Valheim (the game): items, attacks, skills, inventory and the ObjectDB. Not the game; see README.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None = 0, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Legs = 11, TwoHandedWeapon = 14,
            Torch = 15, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, TwoHandedWeaponLeft = 22, Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow,
            Knives, Staves, Greatsword
        }

        public enum HelmetHairType { Default, Hidden }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.None;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair = HelmetHairType.Default;
            public HelmetHairType m_helmetHideBeard = HelmetHairType.Default;
            public Attack m_attack = new Attack();
        }
    }
}

[Serializable]
public class Attack
{
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackRange = 1.5f;
    public string m_attackOriginJoint = "";
    public bool m_bowDraw;
    public float m_launchAngle;
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Axes = 7, Bows = 8, Unarmed = 11,
        Pickaxes = 12, Farming = 106
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    // A copy of the ObjectDB prefab's item; null when ObjectDB has no such prefab.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        // Unlike the game, crafterID, crafterName and pickedUp are ignored here. The copy is
        // appended with no slot or room check, whereas the game's inventory is a grid that places
        // each item in a slot.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_equipped = false;
        m_inventory.Add(item);
        return item;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private int m_registered = -1;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_registered != m_items.Count)
        {
            m_itemByHash.Clear();
            foreach (GameObject item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
            m_registered = m_items.Count;
        }
        return m_itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }
}

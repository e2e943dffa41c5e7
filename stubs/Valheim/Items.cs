// Stand-in for Valheim's items and pieces: ItemDrop and its data, ObjectDB, VisEquipment (worn items
// on a body), ItemStand, Interactable, Hoverable, and the Piece, PieceTable, Recipe, CraftingStation
// and WearNTear data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

/// <summary>
/// Empty in this stub; Valheim's Attack holds an attack's animation, stamina cost and hit settings,
/// so nothing here reads or describes an attack.
/// </summary>
[Serializable]
public class Attack
{
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, Helmet, Chest, Legs, Tool
        }

        public enum HelmetHairType
        {
            Default
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public bool m_useDurability;
            public float m_movementModifier;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_variant;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new();
    private ZNetView m_nview;

    /// <summary>A copy points at its registered prefab; the owner publishes the variant, others read it.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ZNetScene.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (m_nview && m_nview.IsValid())
        {
            if (m_nview.IsOwner())
            {
                Save();
            }
            else Load();
        }
    }

    private void Save()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_variant, m_itemData.m_variant);
    }

    public void Load()
    {
        if (m_nview && m_nview.IsValid()) m_itemData.m_variant = m_nview.GetZDO().GetInt(ZDOVars.s_variant, m_itemData.m_variant);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public enum VisSlot
{
    Chest, Legs, Helmet
}

/// <summary>
/// The owner writes worn item hashes and body model to the ZDO, others read them in LateUpdate. A
/// worn item shows its prefab's first child under the body.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    private static readonly int[] s_slotKeys = { ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_helmetItem };
    public PlayerModel[] m_models = new PlayerModel[0];
    public SkinnedMeshRenderer m_bodyModel;
    private ZNetView m_nview;
    private int m_modelIndex;
    private int m_currentModelIndex = -1;
    private readonly int[] m_itemHashes = new int[3];
    private readonly int[] m_currentHashes = new int[3];
    private readonly GameObject[] m_itemInstances = new GameObject[3];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateVisuals();
    }

    private void LateUpdate() => UpdateVisuals();

    [MethodImpl(NoInlining)]
    public void SetItem(VisSlot slot, int itemHash, int variant)
    {
        switch (slot)
        {
            case VisSlot.Chest:
                SetChestItem(itemHash);
                break;
            case VisSlot.Legs:
                SetLegItem(itemHash);
                break;
            case VisSlot.Helmet:
                SetHelmetItem(itemHash);
                break;
        }
    }

    [MethodImpl(NoInlining)]
    public void SetChestItem(int itemHash) => SetSlot(0, itemHash);

    [MethodImpl(NoInlining)]
    public void SetLegItem(int itemHash) => SetSlot(1, itemHash);

    [MethodImpl(NoInlining)]
    public void SetHelmetItem(int itemHash) => SetSlot(2, itemHash);

    /// <summary>0 is the male body model, 1 the female.</summary>
    public void SetModel(int index)
    {
        m_modelIndex = index;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_modelIndex, index);
        UpdateVisuals();
    }

    public int GetModelIndex()
    {
        ZDO zdo = RemoteZDO();
        return zdo != null ? zdo.GetInt(ZDOVars.s_modelIndex) : m_modelIndex;
    }

    private ZDO RemoteZDO() => m_nview && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO() : null;

    private void SetSlot(int slot, int itemHash)
    {
        m_itemHashes[slot] = itemHash;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(s_slotKeys[slot], itemHash);
        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        ZDO zdo = RemoteZDO();
        if (zdo != null)
        {
            m_modelIndex = zdo.GetInt(ZDOVars.s_modelIndex);
            for (int slot = 0; slot < s_slotKeys.Length; slot++) m_itemHashes[slot] = zdo.GetInt(s_slotKeys[slot]);
        }
        if (m_modelIndex != m_currentModelIndex && m_modelIndex >= 0 && m_modelIndex < m_models.Length && m_bodyModel)
        {
            m_currentModelIndex = m_modelIndex;
            m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
            m_bodyModel.sharedMaterial = m_models[m_modelIndex].m_baseMaterial;
        }
        for (int slot = 0; slot < s_slotKeys.Length; slot++)
        {
            if (m_itemHashes[slot] != m_currentHashes[slot])
            {
                m_currentHashes[slot] = m_itemHashes[slot];
                if (m_itemInstances[slot]) Destroy(m_itemInstances[slot]);
                m_itemInstances[slot] = AttachItem(m_itemHashes[slot]);
            }
        }
    }

    private GameObject AttachItem(int itemHash)
    {
        GameObject prefab = itemHash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab || prefab.transform.childCount == 0) return null;
        GameObject visual = Instantiate(prefab.transform.GetChild(0).gameObject, m_bodyModel ? m_bodyModel.transform : transform);
        if (m_bodyModel)
        {
            foreach (SkinnedMeshRenderer skin in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                skin.bones = m_bodyModel.bones;
                skin.rootBone = m_bodyModel.rootBone;
            }
        }
        visual.SetActive(true);
        return visual;
    }
}

public class ItemStand : MonoBehaviour
{
    private int m_visualHash;
    private int m_visualVariant;
    private int m_orientation;
    private GameObject m_visualItem;

    /// <summary>
    /// This stub accepts any item that has a drop prefab, even while the stand already shows one,
    /// and swaps the shown item at once on this process. Valheim's ItemStand first checks that the
    /// item may be attached and that the stand is empty, and goes through the stand's owner.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || !item.m_dropPrefab) return false;
        SetVisualItem(item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, m_orientation);
        return true;
    }

    /// <summary>Shows the item prefab's "attach" child on the stand.</summary>
    [MethodImpl(NoInlining)]
    private void SetVisualItem(int itemHash, int variant, int orientation)
    {
        if (itemHash == m_visualHash && variant == m_visualVariant && orientation == m_orientation) return;
        m_visualHash = itemHash;
        m_visualVariant = variant;
        m_orientation = orientation;
        if (m_visualItem) Destroy(m_visualItem);
        m_visualItem = null;
        GameObject prefab = itemHash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (attach)
        {
            m_visualItem = Instantiate(attach.gameObject, transform);
            m_visualItem.SetActive(true);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    private Dictionary<int, GameObject> m_itemByHash = new();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (drop)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
                m_itemByData[drop.m_itemData.m_shared] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect && effect.NameHash() == nameHash);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc, Crafting, Building, Furniture
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0, Hoverable = 1
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public UsageTagFlags m_usage;
    public bool m_clipEverything;
    public bool m_clipGround;
    public bool m_noClipping;
    public bool m_notOnTiltingSurface;
    public bool m_noInWater;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
    public List<Renderer> m_nonSolidRenderers = new();
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Vector3 m_comOffset;
}

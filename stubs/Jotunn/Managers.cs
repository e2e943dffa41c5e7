// Stand-in for Jotunn's managers: they clone the game's prefabs into an inactive holder and register
// custom items, pieces and status effects into ObjectDB, ZNetScene and the Hammer's piece table, and
// remove them again. The host raises OnVanillaPrefabsAvailable once the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers;

public sealed class PrefabManager
{
    public static PrefabManager Instance { get; } = new();

    public static event Action OnVanillaPrefabsAvailable;

    private GameObject holder;

    /// <summary>The main menu's item database; the stand-in game has a single one.</summary>
    public ObjectDB MenuObjectDB => ObjectDB.instance;

    /// <summary>Host-only: the game's prefabs are loaded.</summary>
    public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

    public GameObject GetPrefab(string name)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        return prefab ? prefab : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        GameObject original = GetPrefab(baseName);
        if (!original) return null;
        if (!holder)
        {
            holder = new GameObject("JotunnPrefabs");
            holder.SetActive(false);
        }
        GameObject clone = UnityEngine.Object.Instantiate(original, holder.transform);
        clone.name = name;
        return clone;
    }

    internal static void Register(GameObject prefab)
    {
        if (!ZNetScene.instance) return;
        ZNetScene.instance.m_prefabs.Add(prefab);
        Field<Dictionary<int, GameObject>>(ZNetScene.instance, "m_namedPrefabs")[prefab.name.GetStableHashCode()] = prefab;
    }

    internal static void Unregister(GameObject prefab)
    {
        if (!ZNetScene.instance) return;
        ZNetScene.instance.m_prefabs.Remove(prefab);
        var named = Field<Dictionary<int, GameObject>>(ZNetScene.instance, "m_namedPrefabs");
        if (named.TryGetValue(prefab.name.GetStableHashCode(), out GameObject found) && found == prefab)
            named.Remove(prefab.name.GetStableHashCode());
    }

    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
}

public sealed class ItemManager
{
    public static ItemManager Instance { get; } = new();

    private readonly List<CustomItem> items = new();
    private readonly HashSet<CustomStatusEffect> StatusEffects = new();

    /// <summary>
    /// Registration here happens at once and only into the ObjectDB present at the call. Jotunn
    /// instead keeps its item list and adds the items whenever ObjectDB awakes, so items added
    /// before ObjectDB exists still arrive.
    /// </summary>
    public bool AddItem(CustomItem customItem)
    {
        if (!customItem.ItemPrefab || GetItem(customItem.ItemPrefab.name) != null) return false;
        items.Add(customItem);
        if (ObjectDB.instance)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            if (customItem.Recipe != null) ObjectDB.instance.m_recipes.Add(customItem.Recipe.Recipe);
            ObjectDB.instance.UpdateRegisters();
        }
        PrefabManager.Register(customItem.ItemPrefab);
        return true;
    }

    public CustomItem GetItem(string itemName) => items.Find(item => item.ItemPrefab && item.ItemPrefab.name == itemName);

    public void RemoveItem(CustomItem customItem)
    {
        items.Remove(customItem);
        if (!customItem.ItemPrefab) return;
        if (ObjectDB.instance)
        {
            ObjectDB.instance.m_items.Remove(customItem.ItemPrefab);
            if (customItem.Recipe != null) ObjectDB.instance.m_recipes.Remove(customItem.Recipe.Recipe);
            ObjectDB.instance.UpdateRegisters();
        }
        PrefabManager.Unregister(customItem.ItemPrefab);
    }

    public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
    {
        StatusEffect effect = customStatusEffect.StatusEffect;
        if (!effect || StatusEffects.Any(added => added.StatusEffect && added.StatusEffect.name == effect.name)) return false;
        StatusEffects.Add(customStatusEffect);
        if (ObjectDB.instance) ObjectDB.instance.m_StatusEffects.Add(effect);
        return true;
    }
}

public sealed class PieceManager
{
    public static PieceManager Instance { get; } = new();

    private readonly List<CustomPiece> pieces = new();

    /// <summary>
    /// A missing piece table makes this return false and drop the piece. Jotunn accepts the piece
    /// and places it in its table later, when piece tables are registered.
    /// </summary>
    public bool AddPiece(CustomPiece customPiece)
    {
        PieceTable table = GetPieceTable(customPiece.PieceTable);
        if (!customPiece.PiecePrefab || !table || pieces.Exists(piece => piece.PiecePrefab && piece.PiecePrefab.name == customPiece.PiecePrefab.name))
            return false;
        pieces.Add(customPiece);
        table.m_pieces.Add(customPiece.PiecePrefab);
        PrefabManager.Register(customPiece.PiecePrefab);
        return true;
    }

    public void RemovePiece(CustomPiece customPiece)
    {
        pieces.Remove(customPiece);
        if (!customPiece.PiecePrefab) return;
        PieceTable table = GetPieceTable(customPiece.PieceTable);
        if (table) table.m_pieces.Remove(customPiece.PiecePrefab);
        PrefabManager.Unregister(customPiece.PiecePrefab);
    }

    public PieceTable GetPieceTable(string name)
    {
        GameObject tool = PrefabManager.Instance.GetPrefab(name);
        ItemDrop item = tool ? tool.GetComponent<ItemDrop>() : null;
        return item ? item.m_itemData.m_shared.m_buildPieces : null;
    }
}

// Stand-in for Jotunn's entities, configs and plug-in attributes: custom items, pieces and status
// effects cloned from the game's own prefabs, with the settings the mod gives them.
using System;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, whereas Jotunn's attribute keeps them as
        /// EnforceModOnClients and EnforceSameVersion.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The mod imports this namespace; the stand-in offers only what the mod calls from it: nothing.</summary>
    public static class GameObjectExtension
    {
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public RequirementConfig(string item = null, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        internal static Piece.Requirement[] ToRequirements(RequirementConfig[] configs) => Array.ConvertAll(configs ?? Array.Empty<RequirementConfig>(), config => new Piece.Requirement
        {
            m_resItem = Managers.PrefabManager.Instance.GetPrefab(config.Item)?.GetComponent<ItemDrop>()
                ?? throw new InvalidOperationException("Unknown requirement " + config.Item),
            m_amount = config.Amount,
            m_amountPerLevel = config.AmountPerLevel,
            m_recover = config.Recover
        });

        internal static CraftingStation Station(string name) => string.IsNullOrEmpty(name) ? null : Managers.PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public sealed class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }

    public sealed class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;
    using Jotunn.Managers;

    public sealed class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) { Recipe = recipe; }

        public Recipe Recipe { get; }
    }

    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_craftingStation = RequirementConfig.Station(itemConfig.CraftingStation);
            recipe.m_minStationLevel = itemConfig.MinStationLevel;
            recipe.m_resources = RequirementConfig.ToRequirements(itemConfig.Requirements);
            Recipe = new CustomRecipe(recipe);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    public sealed class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig.PieceTable;
            if (!Piece) return;
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            // Enum.Parse throws for a category name that is not in Piece.PieceCategory, whereas
            // Jotunn also accepts new category names and creates those categories.
            Piece.m_category = Enum.Parse<Piece.PieceCategory>(pieceConfig.Category);
            Piece.m_craftingStation = RequirementConfig.Station(pieceConfig.CraftingStation);
            Piece.m_resources = RequirementConfig.ToRequirements(pieceConfig.Requirements);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }

    public sealed class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here, whereas in Jotunn it asks for the effect's mock references
        /// to be resolved to the game's prefabs when the effect is registered.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }

        public StatusEffect StatusEffect { get; }
    }
}

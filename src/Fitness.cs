/*
 * Adds two features to a Valheim plugin: a per-player, per-world running-distance counter, and
 * five craftable sportswear items that share a full-set status effect. RunDistance keeps the local
 * player's metres in a weak-keyed state object, writes them into the player's custom data when the
 * player saves, and mirrors whole-metre changes into the player's network object so other clients
 * can read them. Sportswear clones vanilla armour through Jotunn, gives each clone fresh shared
 * data and per-style icons, then registers one stat effect and links it to every piece. Shutdown
 * reverses everything Register built, and Register calls it itself when any step throws.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Fitness
{
    /// <summary>
    /// The local player's distance lives in State and is saved to custom data; other players'
    /// distances are read only from the float their owner publishes on the network object.
    /// </summary>
    internal static class RunDistance
    {
        /// <summary>
        /// Holds one player's counter for the world it was last bound to; Current rebinds it when
        /// the world UID changes.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Custom-data key for the bound world; null until Current binds the state, which is
            /// how Current detects a fresh entry.
            /// </summary>
            internal string Key;
            internal long World;
            /// <summary>
            /// Metres run in the bound world, kept as a double so that many small per-frame
            /// additions are not lost to float rounding.
            /// </summary>
            internal double Metres;
            /// <summary>
            /// Set by Add and cleared by Persist, so custom data is only rewritten when the value
            /// has changed.
            /// </summary>
            internal bool Dirty;
            /// <summary>
            /// Whole metres last written to the network object; -1 matches no real value, so the
            /// first Add after binding always publishes.
            /// </summary>
            internal int PublishedMetres = -1;
        }

        /// <summary>
        /// A weak table lets the state be collected along with its Player, so no explicit cleanup
        /// is needed when player objects are destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, State> States = new ConditionalWeakTable<Player, State>();
        /// <summary>
        /// Network-object key under which the owner publishes the distance and other clients read
        /// it.
        /// </summary>
        private static readonly int DistanceKey = "FitnessTreadmillMetres".GetStableHashCode();

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        private static class Save
        {
            /// <summary>
            /// Runs before the game saves the player, so the latest dirty distance is already in
            /// m_customData when it is serialised.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                RunDistance.Persist(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class Load
        {
            private static void Prefix(Player __instance)
            {
                // Dropping the state makes the next Current call re-read the value from the
                // freshly loaded custom data instead of keeping stale metres.
                RunDistance.States.Remove(__instance);
            }
        }

        /// <summary>
        /// Returns the state bound to the current world, loading it from custom data on first use
        /// or after a world change. Callers must ensure ZNet.instance exists.
        /// </summary>
        private static State Current(Player player)
        {
            long world = ZNet.instance.GetWorldUID();
            State state = States.GetOrCreateValue(player);
            if (state.Key != null && state.World == world)
            {
                return state;
            }

            // World switches can occur while the player object is retained.
            Persist(player);
            // The Persist call above still used the previous world's key; the key is only replaced
            // once the old value has been written out.
            state.World = world;
            // The world UID becomes 16 lowercase hex digits, so each world gets its own entry in
            // the same custom-data dictionary.
            state.Key = "minetix.fitness.treadmillMetres." + world.ToString("x16", CultureInfo.InvariantCulture);
            // A missing, unparsable, NaN, infinite or negative stored value starts the counter at
            // zero rather than failing.
            state.Metres = player.m_customData.TryGetValue(state.Key, out string value)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double metres)
                && !double.IsNaN(metres) && !double.IsInfinity(metres) && metres >= 0d
                    ? metres : 0d;
            // Forces the next Add to republish, because the network object may still hold the
            // other world's figure.
            state.PublishedMetres = -1;
            return state;
        }

        /// <summary>
        /// Gives zero when either the player or the network is missing.
        /// </summary>
        internal static double Metres(Player player)
        {
            if (!player || !ZNet.instance)
            {
                return 0d;
            }

            if (player == Player.m_localPlayer)
            {
                // The local player reads its exact double rather than the whole-metre float it
                // publishes.
                return Current(player).Metres;
            }

            ZNetView view = player.GetComponent<ZNetView>();
            // Remote players fall back to zero until their owner has published a value.
            return view && view.IsValid() ? view.GetZDO().GetFloat(DistanceKey, 0f) : 0d;
        }

        /// <summary>
        /// Accumulates distance as speed times frame time. Only the local player counts, and zero
        /// or negative speed or time is ignored.
        /// </summary>
        internal static void Add(Player player, float speed, float dt)
        {
            if (player != Player.m_localPlayer || !ZNet.instance || speed <= 0f || dt <= 0f)
            {
                return;
            }

            State state = Current(player);
            // For example, a speed of 5 over a 0.02 s frame adds 0.1 m.
            state.Metres += (double)speed * dt;
            state.Dirty = true;

            // The value is truncated and clamped to int range, so the network object is written at
            // most once per whole metre: 12.7 then 12.9 both give 12 and skip the write, 13.1
            // gives 13 and publishes.
            int published = (int)Math.Min(int.MaxValue, state.Metres);
            if (published == state.PublishedMetres)
            {
                return;
            }

            ZNetView view = player.GetComponent<ZNetView>();
            // Only the owner may set the network object. If it is not the owner, PublishedMetres
            // stays unchanged and a later Add retries.
            if (view && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(DistanceKey, (float)state.Metres);
                state.PublishedMetres = published;
            }
        }

        /// <summary>
        /// Writes the counter into custom data under its world key, only when Add has changed it
        /// since the last write.
        /// </summary>
        internal static void Persist(Player player)
        {
            if (States.TryGetValue(player, out State state) && state.Dirty)
            {
                // The round-trip "R" format with invariant culture lets Current parse back exactly
                // the same double.
                player.m_customData[state.Key] = state.Metres.ToString("R", CultureInfo.InvariantCulture);
                state.Dirty = false;
            }
        }
    }

    /// <summary>
    /// Builds, registers and removes the sportswear items and their set effect. Every object it
    /// creates is tracked in the owned fields so Shutdown can undo a full or partial registration.
    /// </summary>
    internal static class Sportswear
    {
        internal const string SetName = "FitnessSportswear";
        internal const string SetEffectName = "FitnessSportswearSet";
        internal static readonly int SetEffectHash = SetEffectName.GetStableHashCode();
        /// <summary>
        /// The game grants the set effect once this many equipped items share SetName: one top, one
        /// bottoms and the sweatband.
        /// </summary>
        internal const int SetSize = 3;
        /// <summary>
        /// Appended to each item's own description, after its first line.
        /// </summary>
        private const string ClothingDescription =
            "\nLinen sportswear in selectable Neon, Sunset and Club colour styles. No movement penalty."
            + "\nFull set: any sportswear top, bottoms and sweatband, mixing collections and colours."
            + " Grants +10 effective Run levels and -10% running base stamina drain once while worn;"
            + " no permanent skills, XP or general stamina bonus.";

        /// <summary>
        /// Each entry is added before its item is fully configured, so an item that fails halfway
        /// is still torn down.
        /// </summary>
        private static readonly List<CustomItem> ownedItems = new List<CustomItem>(5);
        private static readonly List<ItemDrop.ItemData.SharedData> ownedItemData =
            new List<ItemDrop.ItemData.SharedData>(5);
        /// <summary>
        /// Every sprite created by LoadIcon, one per style per item; Shutdown destroys each sprite
        /// and its texture.
        /// </summary>
        private static readonly List<Sprite> ownedIcons = new List<Sprite>(15);
        private static SE_Stats ownedSetEffect;
        private static CustomStatusEffect ownedSetRegistration;
        /// <summary>
        /// These field references reach private collections in Jotunn, ObjectDB and ZNetScene by
        /// name, so Shutdown can remove entries that have no public removal method.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Jotunn.Managers.ItemManager, HashSet<CustomStatusEffect>>
            StatusEffects = AccessTools.FieldRefAccess<Jotunn.Managers.ItemManager, HashSet<CustomStatusEffect>>(
                "StatusEffects");
        private static HashSet<CustomStatusEffect> ownedSetRegistry;
        private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<int, GameObject>> ItemHashes =
            AccessTools.FieldRefAccess<ObjectDB, Dictionary<int, GameObject>>("m_itemByHash");
        private static readonly AccessTools.FieldRef<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>>
            ItemData = AccessTools.FieldRefAccess<ObjectDB, Dictionary<ItemDrop.ItemData.SharedData, GameObject>>(
                "m_itemByData");
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NetworkHashes =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        /// <summary>
        /// Delegate bound to the getter of PrefabManager.MenuObjectDB, used to reach the menu's
        /// item database.
        /// </summary>
        private static readonly Func<Jotunn.Managers.PrefabManager, ObjectDB> MenuDatabase =
            (Func<Jotunn.Managers.PrefabManager, ObjectDB>)Delegate.CreateDelegate(
                typeof(Func<Jotunn.Managers.PrefabManager, ObjectDB>),
                AccessTools.PropertyGetter(typeof(Jotunn.Managers.PrefabManager), nameof(Jotunn.Managers.PrefabManager.MenuObjectDB)));
        /// <summary>
        /// Menu database captured at registration, so the effect can be removed from it even after
        /// ObjectDB.instance has changed.
        /// </summary>
        private static ObjectDB ownedSetMenuDatabase;

        /// <summary>
        /// Clones and registers the five pieces, then creates the set effect. Any exception
        /// triggers a full rollback through Shutdown and is rethrown.
        /// </summary>
        internal static void Register()
        {
            // A non-empty item list means registration already ran, which makes repeated calls do
            // nothing.
            if (ownedItems.Count != 0)
            {
                return;
            }

            try
            {
                // The player prefab's VisEquipment is handed to SportswearVisual before any item
                // is configured against it.
                GameObject player = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Player");
                VisEquipment visuals = player ? player.GetComponent<VisEquipment>() : null;
                if (!visuals)
                {
                    throw new InvalidOperationException(
                        "Fitness sportswear requires the native player equipment template.");
                }
                SportswearVisual.Initialize(visuals);
                // Each call names the new item id, the vanilla item to clone, the display text,
                // the visual piece, the equip slot, the weight, the workbench recipe and the icon
                // file stem.
                Add("FitnessAerobicsTop", "ArmorRagsChest", "80s aerobics top",
                    "A linen aerobics top with body-adaptive male and female fits.\n" + ClothingDescription,
                    SportswearPiece.AerobicsTop, ItemDrop.ItemData.ItemType.Chest, 0.5f,
                    new[]
                    {
                        new Jotunn.Configs.RequirementConfig("LinenThread", 6, 0, true),
                        new Jotunn.Configs.RequirementConfig("LeatherScraps", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Blueberries", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Raspberry", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Dandelion", 1, 0, true)
                    }, "sportswear_aerobics_top");
                Add("FitnessAerobicsLegs", "ArmorRagsLegs", "80s aerobics bottoms",
                    "Linen running shorts and striped socks for male Vikings; leggings and leg warmers for"
                    + " female Vikings. Trainers included.\n" + ClothingDescription,
                    SportswearPiece.AerobicsLegs, ItemDrop.ItemData.ItemType.Legs, 0.5f,
                    new[]
                    {
                        new Jotunn.Configs.RequirementConfig("LinenThread", 6, 0, true),
                        new Jotunn.Configs.RequirementConfig("LeatherScraps", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("DeerHide", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Blueberries", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Raspberry", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Dandelion", 1, 0, true)
                    }, "sportswear_aerobics_legs");
                Add("FitnessTrackJacket", "ArmorRagsChest", "80s tracksuit jacket",
                    "A unisex linen colour-block tracksuit jacket, fitted to male and female Vikings.\n"
                    + ClothingDescription,
                    SportswearPiece.TrackJacket, ItemDrop.ItemData.ItemType.Chest, 1f,
                    new[]
                    {
                        new Jotunn.Configs.RequirementConfig("LinenThread", 8, 0, true),
                        new Jotunn.Configs.RequirementConfig("LeatherScraps", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Blueberries", 3, 0, true),
                        new Jotunn.Configs.RequirementConfig("Raspberry", 3, 0, true),
                        new Jotunn.Configs.RequirementConfig("Dandelion", 1, 0, true)
                    }, "sportswear_track_jacket");
                Add("FitnessTrackPants", "ArmorRagsLegs", "80s tracksuit pants",
                    "Unisex tapered linen tracksuit pants, fitted to male and female Vikings.\n"
                    + ClothingDescription,
                    SportswearPiece.TrackPants, ItemDrop.ItemData.ItemType.Legs, 0.75f,
                    new[]
                    {
                        new Jotunn.Configs.RequirementConfig("LinenThread", 6, 0, true),
                        new Jotunn.Configs.RequirementConfig("LeatherScraps", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("DeerHide", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Blueberries", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Raspberry", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("Dandelion", 1, 0, true)
                    }, "sportswear_track_pants");
                Add("FitnessSweatband", "HelmetLeather", "80s sweatband",
                    "A linen sweatband that fits everyone and keeps your hair and beard visible.\n"
                    + ClothingDescription,
                    SportswearPiece.Sweatband, ItemDrop.ItemData.ItemType.Helmet, 0.1f,
                    new[]
                    {
                        new Jotunn.Configs.RequirementConfig("LinenThread", 2, 0, true),
                        new Jotunn.Configs.RequirementConfig("LeatherScraps", 1, 0, true),
                        new Jotunn.Configs.RequirementConfig("Blueberries", 1, 0, true),
                        new Jotunn.Configs.RequirementConfig("Raspberry", 1, 0, true),
                        new Jotunn.Configs.RequirementConfig("Dandelion", 1, 0, true)
                    }, "sportswear_sweatband");
                // Runs after all five Add calls so the effect can be attached to every piece; it
                // uses the sweatband's first-style icon.
                RegisterSetEffect(ownedItems[ownedItems.Count - 1].ItemDrop.m_itemData.m_shared.m_icons[0]);
            }
            catch
            {
                // Rolls back whatever the try block had built before the exception propagates.
                Shutdown();
                throw;
            }
        }

        /// <summary>
        /// Clones one vanilla item, replaces its shared data, loads one icon per colour style,
        /// applies the visuals and registers the item with Jotunn.
        /// </summary>
        private static void Add(string id, string source, string name, string description,
            SportswearPiece piece, ItemDrop.ItemData.ItemType slot, float weight,
            Jotunn.Configs.RequirementConfig[] requirements, string iconStem)
        {
            var item = new CustomItem(id, source, new Jotunn.Configs.ItemConfig
            {
                Name = name,
                Description = description,
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = requirements
            });
            // Throws if cloning produced no prefab or no ItemDrop.
            if (!item.ItemPrefab || !item.ItemDrop)
            {
                throw new InvalidOperationException("Could not clone Fitness sportswear item " + id + ".");
            }

            ownedItems.Add(item);
            // One icon per style, with the stem plus the style's suffix naming the embedded file.
            Sprite[] icons = new Sprite[SportswearStyles.Count];
            for (int i = 0; i < icons.Length; i++)
            {
                icons[i] = LoadIcon(iconStem + SportswearStyles.IconSuffix(i) + ".png");
            }
            // New shared data replaces the cloned item's own, so no vanilla stats carry over. Only
            // the name and description Jotunn set from the config are kept. Durability is off,
            // movement is unpenalised, and every piece joins the same set.
            item.ItemDrop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = item.ItemDrop.m_itemData.m_shared.m_name,
                m_description = item.ItemDrop.m_itemData.m_shared.m_description,
                m_itemType = slot,
                m_attachOverride = 0,
                m_icons = icons,
                m_weight = weight,
                m_maxStackSize = 1,
                m_maxQuality = 1,
                m_variants = SportswearStyles.Count,
                m_armor = 1f,
                m_armorPerLevel = 0f,
                m_armorMaterial = null,
                m_useDurability = false,
                m_movementModifier = 0f,
                m_setName = SetName,
                m_setSize = SetSize,
                m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Default,
                m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default,
                m_attack = new Attack(),
                m_secondaryAttack = new Attack()
            };
            // Kept so RegisterSetEffect can attach the set effect here and Shutdown can detach it
            // again.
            ownedItemData.Add(item.ItemDrop.m_itemData.m_shared);
            SportswearVisual.Configure(item.ItemPrefab, piece);
            if (!Jotunn.Managers.ItemManager.Instance.AddItem(item))
            {
                throw new InvalidOperationException("Could not register Fitness sportswear item " + id + ".");
            }
        }

        /// <summary>
        /// Creates the stat effect that the game applies while the full set is worn, registers it
        /// with Jotunn and points every piece at it.
        /// </summary>
        private static void RegisterSetEffect(Sprite icon)
        {
            ownedSetEffect = ScriptableObject.CreateInstance<SE_Stats>();
            ownedSetEffect.name = SetEffectName;
            ownedSetEffect.m_name = "Sportswear full set";
            ownedSetEffect.m_icon = icon;
            ownedSetEffect.m_tooltip =
                "Wear any sportswear top, bottoms and sweatband; collections and colour styles can mix."
                + "\n+10 effective Run levels while worn, including muscle-strain scaling and immunity."
                + "\n-10% running base stamina drain, additive with other native running modifiers."
                + "\nApplies once. No permanent skill levels, XP or general stamina bonus.";
            // While the set is worn, the Run skill is treated as 10 levels higher and running
            // stamina drain is reduced by 0.1.
            ownedSetEffect.m_skillLevel = Skills.SkillType.Run;
            ownedSetEffect.m_skillLevelModifier = 10f;
            ownedSetEffect.m_runStaminaDrainModifier = -0.1f;
            CustomStatusEffect registration = new CustomStatusEffect(ownedSetEffect, fixReference: false);
            Jotunn.Managers.ItemManager items = Jotunn.Managers.ItemManager.Instance;
            // The registry and the menu database are captured before adding the effect, so
            // Shutdown can find it again in both.
            ownedSetRegistry = StatusEffects(items);
            ownedSetMenuDatabase = MenuDatabase(Jotunn.Managers.PrefabManager.Instance);
            if (!items.AddStatusEffect(registration))
            {
                throw new InvalidOperationException("Could not register FitnessSportswearSet.");
            }
            // The registration is stored only after it succeeds, so Shutdown's removal branch runs
            // only when there is something to remove.
            ownedSetRegistration = registration;
            foreach (ItemDrop.ItemData.SharedData shared in ownedItemData)
            {
                shared.m_setStatusEffect = ownedSetEffect;
            }
        }

        /// <summary>
        /// Builds a sprite from a PNG embedded under the Fitness.Assets. prefix. Throws if the
        /// resource is missing, truncated or not a valid image.
        /// </summary>
        private static Sprite LoadIcon(string file)
        {
            using (Stream stream = typeof(Sportswear).Assembly.GetManifestResourceStream(
                "Fitness.Assets." + file) ?? throw new InvalidDataException(
                    "Missing embedded Fitness sportswear icon: " + file))
            {
                // The checked cast throws for streams too long for an array. The loop keeps
                // reading because one Read may return fewer bytes than asked.
                byte[] png = new byte[checked((int)stream.Length)];
                for (int offset = 0; offset < png.Length;)
                {
                    int read = stream.Read(png, offset, png.Length - offset);
                    if (read == 0)
                    {
                        throw new EndOfStreamException("Incomplete Fitness sportswear icon: " + file);
                    }
                    offset += read;
                }

                // A 2x2 placeholder that LoadImage resizes to the PNG's dimensions. Point
                // filtering keeps pixel-art edges crisp.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Fitness " + file,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Point
                };
                try
                {
                    // The second argument makes the texture non-readable after upload, which frees
                    // its CPU-side copy.
                    if (!texture.LoadImage(png, true))
                    {
                        throw new InvalidDataException("Invalid Fitness sportswear icon: " + file);
                    }
                    // The sprite covers the whole texture with a centre pivot and 100 pixels per
                    // unit.
                    Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                    sprite.name = "Fitness " + file;
                    ownedIcons.Add(sprite);
                    return sprite;
                }
                catch
                {
                    // The texture is not yet tracked in ownedIcons, so it is destroyed here when
                    // LoadImage or sprite creation fails.
                    UnityEngine.Object.Destroy(texture);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes one item from a database's lists and lookup tables. Does nothing when the
        /// database is absent.
        /// </summary>
        private static void RemoveFromDatabase(ObjectDB database, CustomItem item)
        {
            if (!database)
            {
                return;
            }
            GameObject prefab = item.ItemPrefab;
            database.m_items.Remove(prefab);
            if (item.Recipe != null)
            {
                database.m_recipes.Remove(item.Recipe.Recipe);
            }
            int nameHash = prefab.name.GetStableHashCode();
            Dictionary<int, GameObject> hashes = ItemHashes(database);
            // The hash entry is removed only when it still points at this exact prefab, so another
            // object registered under the same name hash is left alone.
            if (hashes.TryGetValue(nameHash, out GameObject hashedPrefab) && hashedPrefab == prefab)
            {
                hashes.Remove(nameHash);
            }
            ItemData(database).Remove(item.ItemDrop.m_itemData.m_shared);
        }

        /// <summary>
        /// Undoes Register in reverse. Each step tolerates missing parts, so it also works after a
        /// partial registration.
        /// </summary>
        internal static void Shutdown()
        {
            // Detaches the set effect from every piece before the effect is destroyed.
            foreach (ItemDrop.ItemData.SharedData shared in ownedItemData)
            {
                shared.m_setStatusEffect = null;
            }
            ownedItemData.Clear();
            if (ownedSetRegistration != null)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player)
                    {
                        // The effect is removed from every player, with the quiet flag set, before
                        // it is dropped from the databases and destroyed.
                        player.GetSEMan()?.RemoveStatusEffect(SetEffectHash, true);
                    }
                }
                if (ObjectDB.instance)
                {
                    ObjectDB.instance.m_StatusEffects.Remove(ownedSetEffect);
                }
                // The menu database is handled separately only when it is a different object from
                // the live one.
                if (ownedSetMenuDatabase && ownedSetMenuDatabase != ObjectDB.instance)
                {
                    ownedSetMenuDatabase.m_StatusEffects.Remove(ownedSetEffect);
                }
                ownedSetRegistry.Remove(ownedSetRegistration);
            }
            // Destroyed even when registration failed, because RegisterSetEffect creates the
            // effect before registering it.
            if (ownedSetEffect)
            {
                UnityEngine.Object.Destroy(ownedSetEffect);
            }
            ownedSetEffect = null;
            ownedSetRegistration = null;
            ownedSetRegistry = null;
            ownedSetMenuDatabase = null;
            // Items are removed in reverse registration order.
            for (int i = ownedItems.Count - 1; i >= 0; i--)
            {
                CustomItem item = ownedItems[i];
                GameObject prefab = item.ItemPrefab;
                // Only prefabs that still exist and have a parent transform are removed from the
                // databases and destroyed.
                if (prefab && prefab.transform.parent)
                {
                    RemoveFromDatabase(ObjectDB.instance, item);
                    ObjectDB menuDatabase = MenuDatabase(Jotunn.Managers.PrefabManager.Instance);
                    // The menu database is fetched again here and skipped when it is the live
                    // ObjectDB, which was just handled.
                    if (menuDatabase != ObjectDB.instance)
                    {
                        RemoveFromDatabase(menuDatabase, item);
                    }
                    if (ZNetScene.instance)
                    {
                        ZNetScene.instance.m_prefabs.Remove(prefab);
                        Dictionary<int, GameObject> namedPrefabs = NetworkHashes(ZNetScene.instance);
                        int nameHash = prefab.name.GetStableHashCode();
                        // Same identity check as in RemoveFromDatabase, applied to the network
                        // prefab table.
                        if (namedPrefabs.TryGetValue(nameHash, out GameObject namedPrefab) && namedPrefab == prefab)
                        {
                            namedPrefabs.Remove(nameHash);
                        }
                    }
                    // Jotunn's entry is removed only when the id still resolves to this exact
                    // item.
                    if (Jotunn.Managers.ItemManager.Instance.GetItem(prefab.name) == item)
                    {
                        Jotunn.Managers.ItemManager.Instance.RemoveItem(item);
                    }
                    UnityEngine.Object.Destroy(prefab);
                }
                // The recipe is destroyed whether or not the prefab branch above ran.
                if (item.Recipe != null && item.Recipe.Recipe)
                {
                    UnityEngine.Object.Destroy(item.Recipe.Recipe);
                }
            }
            ownedItems.Clear();
            // Clears the visual setup that Register initialised before adding any item.
            SportswearVisual.Shutdown();

            // Destroys each sprite's texture as well as the sprite, because LoadIcon created both.
            foreach (Sprite sprite in ownedIcons)
            {
                if (sprite)
                {
                    UnityEngine.Object.Destroy(sprite.texture);
                    UnityEngine.Object.Destroy(sprite);
                }
            }
            ownedIcons.Clear();
        }
    }
}

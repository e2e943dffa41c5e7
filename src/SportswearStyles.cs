/*
 * Stores a style variant for five sportswear pieces on each VisEquipment, and copies it into the
 * ZDO when the local peer owns the view. Harmony postfixes on Humanoid.SetupVisEquipment and
 * VisEquipment.SetItem pass equipped items into a per-equipment EquipmentState. Postfixes on the
 * chest, leg and helmet setters drop a stored style once that slot shows a different item.
 * EquipmentState packs piece and variant into one int per slot, and Variant returns a style only
 * while the code still matches the piece and the vanilla slot hash. An ItemStand prefix/postfix
 * pair passes the variant to the stand's visual when its item, variant or orientation changes.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Fitness;

internal static class SportswearStyles
{
    /// <summary>
    /// Number of style variants per piece; a stored code packs both values as 1 + piece * Count +
    /// variant.
    /// </summary>
    internal const int Count = 3;
    internal const string ChestKey = "FitnessSportswearChestStyle";
    internal const string LegsKey = "FitnessSportswearLegsStyle";
    internal const string HelmetKey = "FitnessSportswearHelmetStyle";
    /// <summary>
    /// ZDO keys for the stored style code, indexed by slot: 0 chest, 1 legs, 2 helmet.
    /// </summary>
    private static readonly int[] keys = [
        ChestKey.GetStableHashCode(), LegsKey.GetStableHashCode(), HelmetKey.GetStableHashCode()];
    /// <summary>
    /// Vanilla ZDO keys for the item hash in each slot, in the same slot order as keys.
    /// </summary>
    private static readonly int[] nativeKeys = [
        ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_helmetItem];
    /// <summary>
    /// Prefab name hashes in SportswearPiece order, because TryPiece casts the array index to the
    /// enum.
    /// </summary>
    private static readonly int[] hashes = [
        "FitnessAerobicsTop".GetStableHashCode(),
        "FitnessAerobicsLegs".GetStableHashCode(),
        "FitnessTrackJacket".GetStableHashCode(),
        "FitnessTrackPants".GetStableHashCode(),
        "FitnessSweatband".GetStableHashCode()
    ];
    private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> View =
        AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
    /// <summary>
    /// One EquipmentState per VisEquipment, held weakly so the entry goes away along with the
    /// equipment.
    /// </summary>
    private static readonly ConditionalWeakTable<VisEquipment, EquipmentState> states = new();
    private static readonly ConditionalWeakTable<VisEquipment, EquipmentState>.CreateValueCallback
        createState = equipment => new EquipmentState(equipment);

    /// <summary>Holds the sportswear style codes of one equipment; the local copy is used
    /// when no ZDO is available.</summary>
    internal sealed class EquipmentState
    {
        private readonly ZNetView view;
        /// <summary>
        /// Per-slot codes, with 0 for none; written on every Set and read whenever there is no ZDO.
        /// </summary>
        private readonly int[] codes = new int[Count];

        internal EquipmentState(VisEquipment equipment) { view = View(equipment); }

        internal int Variant(SportswearPiece piece)
        {
            int slot = Slot(piece);
            var zdo = view ? view.GetZDO() : null;
            int code = zdo != null ? zdo.GetInt(keys[slot]) : codes[slot];
            // Rejects 0, codes above 15 (5 pieces × 3) and codes stored for another piece. For
            // example, code 8 decodes to piece (8-1)/3 = 2, TrackJacket.
            if (code < 1 || code > hashes.Length * Count || (code - 1) / Count != (int)piece) return 0;
            // The vanilla slot hash must still name the same piece, so a stale style code
            // is not applied to a different item.
            if (zdo != null && zdo.GetInt(nativeKeys[slot]) != hashes[(int)piece]) return 0;
            // Code 8 gives variant (8-1)%3 = 1, Sunset.
            return (code - 1) % Count;
        }

        internal void Set(int slot, int hash, int variant)
        {
            // The hash must be a sportswear piece that belongs in this slot; otherwise the slot is
            // cleared to 0. TrackJacket with variant 1 in slot 0 gives 1 + 2*3 + 1 = 8.
            int code = TryPiece(hash, out var piece) && Slot(piece) == slot
                ? 1 + (int)piece * Count + Normalize(variant) : 0;
            codes[slot] = code;
            var zdo = view ? view.GetZDO() : null;
            // Only the owner writes to the ZDO, and only when the value changes; other peers keep
            // just the local copy.
            if (zdo != null && view.IsOwner() && zdo.GetInt(keys[slot]) != code) zdo.Set(keys[slot], code);
        }
        internal void ClearReplacement(int slot, int hash)
        {
            // Drop a stored style once the slot holds a different item.
            var zdo = view ? view.GetZDO() : null;
            int code = zdo != null ? zdo.GetInt(keys[slot]) : codes[slot];
            // A nonzero code is cleared when it is out of range or names a piece other than the
            // new item. Negative codes fail the < 1 test.
            if (code != 0 && (code < 1 || code > hashes.Length * Count ||
                              hashes[(code - 1) / Count] != hash)) Set(slot, 0, 0);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    private static class SetupEquipmentStyles
    {
        private static void Postfix(VisEquipment visEq, ItemDrop.ItemData ___m_chestItem,
            ItemDrop.ItemData ___m_legItem, ItemDrop.ItemData ___m_helmetItem)
        {
            if (!visEq) return;
            // True when any of the three equipped items has a drop prefab that is a sportswear
            // piece.
            bool managed =
                ___m_chestItem?.m_dropPrefab is { } chestPrefab &&
                    TryPiece(chestPrefab.name.GetStableHashCode(), out _) ||
                ___m_legItem?.m_dropPrefab is { } legPrefab &&
                    TryPiece(legPrefab.name.GetStableHashCode(), out _) ||
                ___m_helmetItem?.m_dropPrefab is { } helmetPrefab &&
                    TryPiece(helmetPrefab.name.GetStableHashCode(), out _);
            // Only track equipment that wears sportswear or already holds a style.
            if (!managed && !states.TryGetValue(visEq, out _)) return;
            // All three slots are rewritten, so a slot with no item or a non-sportswear item gets
            // code 0.
            var state = State(visEq);
            SetItem(state, 0, ___m_chestItem);
            SetItem(state, 1, ___m_legItem);
            SetItem(state, 2, ___m_helmetItem);
        }
    }

    [HarmonyPatch]
    private static class ClearReplacedStyles
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(VisEquipment), "SetChestItem");
            yield return AccessTools.Method(typeof(VisEquipment), "SetLegItem");
            yield return AccessTools.Method(typeof(VisEquipment), "SetHelmetItem");
        }
        private static void Postfix(VisEquipment __instance, int itemHash,
            System.Reflection.MethodBase __originalMethod)
        {
            if (!states.TryGetValue(__instance, out var state) &&
                !TryPiece(itemHash, out _)) return;
            // Only the three methods from TargetMethods reach this point, so any name other than
            // chest or legs means the helmet.
            int slot = __originalMethod.Name == "SetChestItem" ? 0 :
                __originalMethod.Name == "SetLegItem" ? 1 : 2;
            (state ?? State(__instance)).ClearReplacement(slot, itemHash);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetItem))]
    private static class SetNativeSlotStyle
    {
        private static void Postfix(VisEquipment __instance, VisSlot slot, int itemHash, int variant)
        {
            int index = slot switch
            {
                VisSlot.Chest => 0, VisSlot.Legs => 1, VisSlot.Helmet => 2, _ => -1
            };
            // Skips slots other than chest, legs and helmet, and skips equipment that is not
            // tracked unless the new hash is sportswear.
            if (index < 0 || (!TryPiece(itemHash, out _) &&
                              !states.TryGetValue(__instance, out _))) return;
            State(__instance).Set(index, itemHash, variant);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    private static class SetStandStyle
    {
        private static void Prefix(int itemHash, int variant, int orientation,
            int ___m_visualHash, int ___m_visualVariant, int ___m_orientation, out bool __state)
        {
            // Runs before the original method and compares the new values with the stand's current
            // ones, because the original may overwrite those fields.
            __state = itemHash != ___m_visualHash || variant != ___m_visualVariant || orientation != ___m_orientation;
        }
        private static void Postfix(int itemHash, int variant, GameObject ___m_visualItem, bool __state)
        {
            // The variant is applied only after a change, and only when a visual item exists; a
            // missing SportswearVisual component is skipped by the null check.
            if (__state && TryPiece(itemHash, out _) && ___m_visualItem)
                ___m_visualItem.GetComponent<SportswearVisual>()?.SetStyle(variant);
        }
    }

    internal static EquipmentState State(VisEquipment equipment) => states.GetValue(equipment, createState);
    /// <summary>
    /// Any variant outside 0..2 becomes 0, so Name falls back to "Neon" and IconSuffix to an empty
    /// suffix.
    /// </summary>
    internal static int Normalize(int variant) => variant < 0 || variant >= Count ? 0 : variant;
    internal static string Name(int variant) => Normalize(variant) switch
    {
        1 => "Sunset",
        2 => "Club",
        _ => "Neon"
    };
    internal static string IconSuffix(int variant) => Normalize(variant) switch
    {
        1 => "_sunset",
        2 => "_club",
        _ => ""
    };
    /// <summary>
    /// Linear search over the five hashes. On a miss it returns false and sets piece to
    /// AerobicsTop, which callers must not use.
    /// </summary>
    internal static bool TryPiece(int hash, out SportswearPiece piece)
    {
        for (int i = 0; i < hashes.Length; i++)
            if (hash == hashes[i]) { piece = (SportswearPiece)i; return true; }
        piece = SportswearPiece.AerobicsTop; return false;
    }
    /// <summary>
    /// Maps a piece to its slot index: Sweatband goes to the helmet, the two leg pieces go to legs,
    /// and the tops go to chest.
    /// </summary>
    private static int Slot(SportswearPiece piece) => piece switch
    {
        SportswearPiece.Sweatband => 2,
        SportswearPiece.AerobicsLegs or SportswearPiece.TrackPants => 1,
        _ => 0
    };
    /// <summary>
    /// A missing item or drop prefab passes hash 0 and variant 0, which makes Set clear that slot.
    /// </summary>
    private static void SetItem(EquipmentState state, int slot, ItemDrop.ItemData item) => state.Set(
        slot, item?.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0, item?.m_variant ?? 0);
}

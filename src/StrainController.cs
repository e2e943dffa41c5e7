/*
 * Drives strain for the local player through Harmony patches. Sprinting in CheckRun adds load, and
 * each fixed update while not running or training removes it. After every change the one matching
 * status effect is shown. State is created lazily from the player's custom data, written back
 * before each save, and rebuilt after each load.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Fitness;

internal static class StrainController
{
    /// <summary>
    /// The weak table keys state by Player object, so an entry lasts as long as that object without
    /// keeping it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, StrainState> States = new();
    private const string SaveKey = "minetix.fitness.runStrain";
    private const string LevelSaveKey = "minetix.fitness.runStrainLevel";

    private static StrainState State(Player player)
    {
        return States.GetValue(player, CreateState);
    }

    private static StrainState CreateState(Player player)
    {
        var state = new StrainState();
        // If the load is missing or unparseable, the state starts fresh at zero.
        if (player.m_customData.TryGetValue(SaveKey, out string saved) && float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out float savedLoad))
        {
            // A missing or unparseable level stays 0, which leaves the level taken from the load.
            int savedLevel = 0;
            if (player.m_customData.TryGetValue(LevelSaveKey, out string savedLevelText))
                int.TryParse(savedLevelText, NumberStyles.Integer, CultureInfo.InvariantCulture, out savedLevel);
            state.Restore(savedLoad, savedLevel);
        }
        return state;
    }

    private static void Advance(Player player, float seconds, bool sprinting)
    {
        var state = State(player);
        state.Advance(seconds, sprinting, player.GetSkills().GetSkillLevel(Skills.SkillType.Run), Plugin.OnsetSeconds, Plugin.RecoverySeconds, Plugin.ImmuneSkill);
        Apply(player, state.Level);
    }

    private static void Apply(Player player, int level)
    {
        var seman = player.GetSEMan();
        // At most one strain effect is kept, the one for the current level. Level 0 removes all
        // three.
        for (int i = 1; i <= 3; i++)
        {
            int hash = Plugin.StrainHashes[i];
            if (i == level)
            {
                if (!seman.HaveStatusEffect(hash)) seman.AddStatusEffect(hash);
            }
            else if (seman.HaveStatusEffect(hash)) seman.RemoveStatusEffect(hash, true);
        }
    }

    internal static void Shutdown()
    {
        var player = Player.m_localPlayer;
        if (player)
        {
            Persist(player);
            Apply(player, 0);
        }
    }

    private static void Persist(Player player)
    {
        if (States.TryGetValue(player, out var state))
        {
            // The "R" format with the invariant culture round-trips the float whatever the locale.
            player.m_customData[SaveKey] = state.Load.ToString("R", CultureInfo.InvariantCulture);
            player.m_customData[LevelSaveKey] = state.Level.ToString(CultureInfo.InvariantCulture);
        }
    }

    [HarmonyPatch(typeof(Player), "CheckRun")]
    private static class SprintEffort
    {
        private static void Postfix(Player __instance, float dt, bool __result)
        {
            // Only a successful run check by the live local player counts as sprint effort.
            if (__instance == Player.m_localPlayer && __result && !__instance.IsDead())
            {
                // Only training runs scale effort. For example, dt 0.02 with multiplier 2 counts
                // as 0.04 s of sprinting.
                float seconds = Treadmill.IsTrainingRun(__instance) ? dt * Plugin.StrainMultiplier : dt;
                Advance(__instance, seconds, true);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    private static class Recover
    {
        private static void Postfix(Character __instance, float dt)
        {
            var player = Player.m_localPlayer;
            if (!player || __instance != player || player.IsDead() || player.IsTeleporting()) return;
            // Any run or training pauses recovery, and death or teleporting skips the update
            // entirely.
            if (!player.IsRunning() && !Treadmill.IsTraining(player)) Advance(player, dt, false);
            else
            {
                // Load is left alone here, but the effect is re-applied so the displayed level
                // stays in sync.
                Apply(player, State(player).Level);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    private static class Save
    {
        /// <summary>
        /// Persisting before the game saves makes the latest strain part of the saved custom data.
        /// </summary>
        private static void Prefix(Player __instance) { Persist(__instance); }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    private static class Load
    {
        /// <summary>
        /// Dropping the cached state and rebuilding it after loading reads the just-loaded custom
        /// data.
        /// </summary>
        private static void Postfix(Player __instance) { States.Remove(__instance); State(__instance); }
    }
}

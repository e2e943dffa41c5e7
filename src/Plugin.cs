/*
 * Sets up the mod. Awake binds the treadmill and strain settings, applies the assembly's Harmony
 * patches and waits for vanilla prefabs. Register then builds one stat effect per strain level and
 * hands off to the treadmill and sportswear setup. OnDestroy undoes this, ending with unpatching.
 * StrainState holds a player's strain load and displayed level: load rises with sprint time and
 * falls with rest, and on the way down the level lags behind the load.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Fitness;

[BepInPlugin(Guid, "Fitness", "0.1.1")]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "minetix.fitness";

    private static ConfigEntry<float> trainingMultiplier = null!;
    private static ConfigEntry<float> staminaMultiplier = null!;
    private static ConfigEntry<float> strainMultiplier = null!;
    private static ConfigEntry<float> onset = null!;
    private static ConfigEntry<float> recovery = null!;
    private static ConfigEntry<float> immuneSkill = null!;

    /// <summary>
    /// These read the config entry on every use, so a changed setting is picked up on the next
    /// read.
    /// </summary>
    internal static float TrainingMultiplier => trainingMultiplier.Value;
    internal static float StaminaMultiplier => staminaMultiplier.Value;
    internal static float StrainMultiplier => strainMultiplier.Value;
    internal static float OnsetSeconds => onset.Value;
    internal static float RecoverySeconds => recovery.Value;
    internal static float ImmuneSkill => immuneSkill.Value;
    // One effect per level (CustomStatusEffect requires unique names), each
    // carrying a native running stamina penalty.
    internal static readonly int[] StrainHashes = { 0, "FitnessRunStrain1".GetStableHashCode(), "FitnessRunStrain2".GetStableHashCode(), "FitnessRunStrain3".GetStableHashCode() };

    /// <summary>
    /// Register fills this list so that OnDestroy can remove and destroy exactly the effects it
    /// created.
    /// </summary>
    private static readonly List<CustomStatusEffect> strainEffects = new();

    private Harmony patches = null!;

    private void Awake()
    {
        trainingMultiplier = Config.Bind("Treadmill", "RunExperienceMultiplier", 1.5f, new ConfigDescription("Run XP multiplier while actively training; ordinary running is unchanged.", new AcceptableValueRange<float>(0.1f, 10f)));
        staminaMultiplier = Config.Bind("Treadmill", "StaminaConsumptionMultiplier", 1f, new ConfigDescription("Final native running stamina cost multiplier while actively training; ordinary running is unchanged.", new AcceptableValueRange<float>(0.1f, 5f)));
        strainMultiplier = Config.Bind("Treadmill", "StrainBuildupMultiplier", 1f, new ConfigDescription("Sprint effort multiplier for treadmill strain buildup only; ordinary running and recovery are unchanged.", new AcceptableValueRange<float>(0.1f, 5f)));
        onset = Config.Bind("Muscle strain", "SecondsPerLevel", 90f, new ConfigDescription("Cumulative sprint seconds per strain level at Run 0. Higher Run skill slows buildup.", new AcceptableValueRange<float>(10f, 3600f)));
        recovery = Config.Bind("Muscle strain", "RecoverySecondsPerLevel", 180f, new ConfigDescription("Non-sprinting, alive seconds to recover one full strain level. No offline recovery.", new AcceptableValueRange<float>(10f, 3600f)));
        immuneSkill = Config.Bind("Muscle strain", "StrainFreeRunSkill", 75f, new ConfigDescription("Run skill at which new strain stops building; susceptibility decreases linearly up to this skill.", new AcceptableValueRange<float>(1f, 100f)));
        patches = new Harmony(Guid);
        patches.PatchAll();
        // Registration waits for vanilla prefabs because it reads the Player prefab's skill list.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private void Register()
    {
        // The three strain effects share the native Run skill icon.
        var skills = PrefabManager.Instance.GetPrefab("Player").GetComponent<Skills>();
        Sprite? icon = null;
        foreach (var def in skills.m_skills)
        {
            if (def.m_skill == Skills.SkillType.Run) { icon = def.m_icon; break; }
        }
        // A Unity object that is missing tests false here, so a Run skill with no icon also stops
        // loading before any effect is added.
        if (!icon) throw new InvalidOperationException("Fitness requires the native Run skill icon");
        // Index 0 stays empty so the array index matches strain levels 1 to 3.
        string[] names = { "", "I — mild", "II — moderate", "III — severe" };
        for (int level = 1; level <= 3; level++)
        {
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            // This name must hash to the matching StrainHashes entry, because StrainController
            // adds and removes effects only by those hashes.
            effect.name = "FitnessRunStrain" + level;
            effect.m_name = "Muscle strain " + names[level];
            effect.m_icon = icon;
            effect.m_tooltip = "Overworked running muscles. Stop sprinting to recover.\nPartial fatigue persists between runs and across saves.";
            effect.m_runStaminaDrainModifier = StrainState.StaminaPenalty(level);
            var customEffect = new CustomStatusEffect(effect, fixReference: false);
            if (!ItemManager.Instance.AddStatusEffect(customEffect)) throw new InvalidOperationException("Could not register " + effect.name);
            strainEffects.Add(customEffect);
        }
        Treadmill.Register();
        Sportswear.Register();
        // Unsubscribing only after a full pass stops a later prefab event from adding duplicates.
        // If any step above throws, the handler stays subscribed.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Logger.LogInfo("Fitness registered: treadmill training and three running muscle-strain levels.");
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Treadmill.Shutdown();
        Sportswear.Shutdown();
        // StrainController shuts down before the effects are destroyed, so the local player's
        // strain is saved and the active effect removed while the objects still exist.
        StrainController.Shutdown();
        // The strain effects leave the item database and Jotunn's registry, so a later load can add them again.
        foreach (var customEffect in strainEffects)
        {
            if (ObjectDB.instance) ObjectDB.instance.m_StatusEffects.Remove(customEffect.StatusEffect);
            Sportswear.StatusEffects(ItemManager.Instance).Remove(customEffect);
            Destroy(customEffect.StatusEffect);
        }
        strainEffects.Clear();
        // The null check covers the case where Awake stopped before the Harmony instance was
        // created.
        patches?.UnpatchAll(patches.Id);
    }
}

/// <summary>
/// Tracks fractional strain load in [0, 3.999] together with a level from 0 to 3. Level rises as
/// soon as the load reaches an integer. It falls only after the load drops a whole level below it.
/// </summary>
public sealed class StrainState
{
    private double load;
    public float Load => (float)load;
    public int Level { get; private set; }

    public void Advance(float seconds, bool sprinting, float runSkill, float onsetSeconds, float recoverySeconds, float immuneSkill)
    {
        // A zero, negative or non-finite time step leaves both load and level unchanged.
        if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        if (sprinting)
        {
            // Susceptibility falls linearly with skill. For example, Run 30 with
            // StrainFreeRunSkill 75 gives 1 - 30/75 = 0.6. At 90 s per level, reaching level 1
            // then takes 150 s of sprinting. At or above the immune skill nothing builds, and
            // nothing recovers either.
            float susceptibility = Math.Max(0f, 1f - Math.Max(0f, runSkill) / immuneSkill);
            // Capping below 4 keeps the integer part of the load at 3 or less.
            load = Math.Min(3.999d, load + (double)seconds * susceptibility / onsetSeconds);
            // While sprinting the level can only rise. The small epsilon stops float drift just
            // below an integer from delaying it.
            Level = Math.Max(Level, Math.Min(3, (int)(load + 1e-6)));
        }
        else
        {
            // This is hysteresis. At level 2, recovering from load 1.5 keeps level 2 until the
            // load reaches 1.0, then drops to level 1. At 180 s per level, one full level of load
            // takes 180 s of rest.
            load = Math.Max(0d, load - (double)seconds / recoverySeconds);
            while (Level > 0 && load <= Level - 1 + 1e-6) Level--;
        }
    }

    public void Restore(float load)
    {
        // A non-finite saved value restores as zero load, and the restored level is the integer
        // part of the clamped load.
        this.load = float.IsNaN(load) || float.IsInfinity(load) ? 0 : Math.Max(0d, Math.Min(3.999d, load));
        Level = Math.Min(3, (int)this.load);
    }

    /// <summary>
    /// The saved level can raise the level only up to the load rounded up. For example, load 1.2
    /// with saved level 3 restores level 2, while a negative saved level keeps the level taken from
    /// the load.
    /// </summary>
    public void Restore(float load, int level)
    {
        Restore(load);
        // The persisted level is authoritative for hysteresis, so reloading at
        // the same load and skill cannot silently reset or downgrade the player.
        Level = Math.Max(Level, Math.Min(Math.Min(3, (int)Math.Ceiling(this.load)), level));
    }

    /// <summary>
    /// Levels above 3 get the level-3 penalty, and levels 0 and below get none.
    /// </summary>
    public static float StaminaPenalty(int level) => level <= 0 ? 0f : level == 1 ? .15f : level == 2 ? .30f : .50f;
}

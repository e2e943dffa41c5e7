/*
 * Checks the plugin's whole lifecycle in a VanillaGame world. A GameSession built from config text
 * loads the mod, and the tests count everything registered under the Fitness name prefix.
 * Unloading must bring that count back to zero and remove the Harmony patches. The second test
 * takes away the HelmetLeather prefab the sportswear needs and expects registration to throw and
 * leave nothing behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Fitness.Tests;

public sealed class PluginTests
{
    /// <summary>
    /// An item registered in both ObjectDB and ZNetScene counts twice here, and the expected totals
    /// rely on that.
    /// </summary>
    private static int Registered() =>
        ObjectDB.instance.m_items.Count(item => item.name.StartsWith("Fitness"))
        + ObjectDB.instance.m_StatusEffects.Count(effect => effect.name.StartsWith("Fitness"))
        + ZNetScene.instance.m_prefabs.Count(prefab => prefab.name.StartsWith("Fitness"))
        + PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Count(piece => piece.name.StartsWith("Fitness"));

    [Fact]
    public void LoadReadsSettingsRegistersEverythingAndOnDestroyUndoesIt()
    {
        // The config text sets RunExperienceMultiplier to 50 and StaminaConsumptionMultiplier to
        // 3. The test expects TrainingMultiplier 10, so that setting does not pass through
        // unchanged, StaminaMultiplier 3 as given, and OnsetSeconds 90 with no onset key in the
        // text.
        using var game = new GameSession("[Treadmill]\nRunExperienceMultiplier = 50\nStaminaConsumptionMultiplier = 3\n");
        Assert.Equal(10f, Plugin.TrainingMultiplier);
        Assert.Equal(3f, Plugin.StaminaMultiplier);
        Assert.Equal(90f, Plugin.OnsetSeconds);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "CheckRun")).Owners);
        // Three strain effects and the set effect, five items in ObjectDB and ZNetScene, the treadmill in ZNetScene and the Hammer.
        Assert.Equal(4 + 5 + 5 + 2, Registered());
        // The three strain levels are expected in registration order, with run stamina drain
        // modifiers of 15, 30 and 50 percent.
        Assert.Equal(new[] { .15f, .30f, .50f }, ObjectDB.instance.m_StatusEffects.OfType<SE_Stats>()
            .Where(effect => effect.name.StartsWith("FitnessRunStrain")).Select(effect => effect.m_runStaminaDrainModifier));

        // Unload must reverse everything: the item manager's entry and every patch owned by
        // Plugin.Guid, not only the CheckRun one.
        game.Unload();

        Assert.Equal(0, Registered());
        Assert.Null(ItemManager.Instance.GetItem("FitnessSweatband"));
        Assert.DoesNotContain(Plugin.Guid, Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
    }

    [Fact]
    public void SportswearRegisterUndoesAPartialRegistrationAndRethrows()
    {
        using var game = new GameSession();
        // Unloading first leaves only the base game. HelmetLeather is then removed from
        // ZNetScene's list, from ObjectDB with its lookup rebuilt, and from the private name-hash
        // dictionary, so no lookup can still find it.
        game.Unload();
        GameObject helmet = ZNetScene.instance.GetPrefab("HelmetLeather");
        ZNetScene.instance.m_prefabs.Remove(helmet);
        ObjectDB.instance.m_items.Remove(helmet);
        ObjectDB.instance.UpdateRegisters();
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(ZNetScene.instance).Remove("HelmetLeather".GetStableHashCode());

        // The sweatband is expected to fail for want of the helmet, and the error must name it.
        // The asserts below expect every piece registered before the failure, the aerobics top
        // included, to be rolled back.
        var error = Assert.Throws<InvalidOperationException>(Sportswear.Register);

        Assert.Contains("FitnessSweatband", error.Message);
        Assert.Equal(0, Registered());
        Assert.Null(ItemManager.Instance.GetItem("FitnessAerobicsTop"));
    }
}

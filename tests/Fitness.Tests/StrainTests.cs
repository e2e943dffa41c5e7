/*
 * Tests run strain in two ways. In a live VanillaGame session, sprinting or a treadmill builds
 * strain into levelled status effects. Directly on StrainState, Advance and Restore are driven
 * with fixed seconds and numbers. StaminaPerSecond measures the drain over one simulated second
 * from a full pool, with whatever controls are already set still in force.
 */
using UnityEngine;
using Xunit;

namespace Fitness.Tests;

public sealed class StrainTests
{
    private static float StaminaPerSecond(Player player)
    {
        player.m_stamina = 1000f;
        GameSession.Run(1f);
        return 1000f - player.m_stamina;
    }

    [Fact]
    public void SprintingBuildsALevelWhoseEffectCostsStaminaAndSurvivesSaveAndLoad()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        player.m_stamina = 1000f;
        player.SetControls(Vector3.forward, true, false);

        // With the default 90 s onset, the level 1 effect appears only once the 90th second
        // passes. Sprinting under it costs 11.5 stamina a second, which is the unstrained sprint's
        // 10 × 1.15 from level one's 15% drain modifier.
        GameSession.Run(89f);
        Assert.False(player.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
        GameSession.Run(1f);
        Assert.True(player.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
        Assert.Equal(11.5f, StaminaPerSecond(player), 2);

        player.SetControls(Vector3.zero, false, false);
        // The effect survives Save and Load into a new player. After unload the effect is gone,
        // but the level remains in m_customData under the mod's key, stored as the string "1".
        var save = new ZPackage();
        player.Save(save);
        Object.DestroyImmediate(player.gameObject);
        Player reloaded = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        reloaded.Load(new ZPackage(save.GetArray()));
        Frame.Step(0.02f);
        Assert.True(reloaded.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
        game.Unload();
        Assert.False(reloaded.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
        Assert.Equal("1", reloaded.m_customData["minetix.fitness.runStrainLevel"]);
    }

    [Fact]
    public void TreadmillBuildupIsScaledButIdleRecoveryIsNotAndPausesWhileTeleporting()
    {
        using var game = new GameSession("[Treadmill]\nStrainBuildupMultiplier = 2\n");
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        player.m_stamina = 1000f;
        // StrainBuildupMultiplier 2 halves the 90 s onset to 45 s on the treadmill. Interacting
        // with the attach point's parent then leaves it.
        player.Interact(GameSession.PlaceTreadmill(), false, false);
        GameSession.Run(45f);
        Assert.True(player.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));

        player.Interact(player.GetAttachPoint().parent.gameObject, false, false);
        // Teleporting pauses idle recovery for the 180 s shown here. Afterwards the level falls
        // only at the 180th idle second, so the buildup multiplier does not speed recovery.
        player.m_teleporting = true;
        GameSession.Run(180f);
        Assert.True(player.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
        player.m_teleporting = false;
        GameSession.Run(179f);
        Assert.True(player.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
        GameSession.Run(1f);
        Assert.False(player.GetSEMan().HaveStatusEffect(Plugin.StrainHashes[1]));
    }

    [Fact]
    public void RunSkillSlowsBuildupAndTheFreeSkillStopsIt()
    {
        var state = new StrainState();
        // At skill 30 the onset stretches from 90 s to 150 s, consistent with a rate of 1 − 30/75
        // = 0.6. At 75 the load holds at 1. At 0 a long run tops out just under 4, at level 3.
        state.Advance(149f, true, 30f, 90f, 180f, 75f);
        Assert.Equal(0, state.Level);
        state.Advance(1f, true, 30f, 90f, 180f, 75f);
        Assert.Equal(1, state.Level);
        state.Advance(1000f, true, 75f, 90f, 180f, 75f);
        Assert.Equal(1f, state.Load, 3);
        state.Advance(10000f, true, 0f, 90f, 180f, 75f);
        Assert.Equal(3.999f, state.Load, 3);
        Assert.Equal(3, state.Level);
    }

    [Fact]
    public void TheLevelFallsOnlyAfterAFullLevelOfRecovery()
    {
        var state = new StrainState();
        // 180 s of running at skill 0 gives load 2 and level 2. 179 idle seconds keep level 2, and
        // the 180th drops it to 1.
        state.Advance(180f, true, 0f, 90f, 180f, 75f);
        Assert.Equal(2, state.Level);
        state.Advance(179f, false, 0f, 90f, 180f, 75f);
        Assert.Equal(2, state.Level);
        state.Advance(1f, false, 0f, 90f, 180f, 75f);
        Assert.Equal(1, state.Level);
    }

    [Fact]
    public void RestoreKeepsTheSavedLevelWithinWhatTheLoadAllows()
    {
        var state = new StrainState();
        // Load 1.5 with saved level 3 gives 2, and load 2.5 with level 0 gives 2. Load 1.2 with
        // level 2 keeps 2. This is consistent with clamping the saved level between the load's
        // floor and ceiling.
        state.Restore(1.5f, 3);
        Assert.Equal(2, state.Level);
        state.Restore(2.5f, 0);
        Assert.Equal(2, state.Level);
        state.Restore(1.2f, 2);
        Assert.Equal(2, state.Level);
    }

    [Fact]
    public void NonFiniteInputsLeaveOrResetTheState()
    {
        var state = new StrainState();
        // After 90 s of running the load is 1. NaN and infinite seconds are expected to change
        // nothing, and a NaN load in Restore resets both load and level to 0.
        state.Advance(90f, true, 0f, 90f, 180f, 75f);
        state.Advance(float.NaN, true, 0f, 90f, 180f, 75f);
        state.Advance(float.PositiveInfinity, false, 0f, 90f, 180f, 75f);
        Assert.Equal(1f, state.Load, 5);
        state.Restore(float.NaN, 3);
        Assert.Equal(0f, state.Load);
        Assert.Equal(0, state.Level);
    }
}

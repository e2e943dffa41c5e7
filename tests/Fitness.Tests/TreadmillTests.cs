/*
 * Runs a treadmill inside a GameSession whose simulated time GameSession.Run advances. The tests
 * check running in place with the configured multipliers, distance kept per world, each way a run
 * ends, and the lease that lets one peer use a treadmill at a time. Each test opens its
 * GameSession in a using declaration so the session ends with the test. The lease tests set
 * ZDOMan.s_sessionID to act as another peer when invoking the treadmill's RPCs, then set it back
 * to 1 to act locally.
 */
using System;
using UnityEngine;
using Xunit;

namespace Fitness.Tests;

public sealed class TreadmillTests
{
    /// <summary>
    /// ZDO key of the lease value that the tests read and compare.
    /// </summary>
    private static readonly int LeaseKey = "FitnessTreadmillLease".GetStableHashCode();

    /// <summary>
    /// Refills stamina to 1000 so the run never runs dry, then returns the stamina spent and the
    /// Run skill experience gained over the given seconds.
    /// </summary>
    private static (float Stamina, float Xp) Measure(Player player, float seconds)
    {
        Skills.Skill run = player.GetSkills().GetSkill(Skills.SkillType.Run);
        player.m_stamina = 1000f;
        float xp = run.m_accumulator;
        GameSession.Run(seconds);
        return (1000f - player.m_stamina, run.m_accumulator - xp);
    }

    [Fact]
    public void TrainingRunsInPlaceWithTheConfiguredStaminaAndExperienceMultipliers()
    {
        using var game = new GameSession("[Treadmill]\nRunExperienceMultiplier = 1.5\nStaminaConsumptionMultiplier = 2\n");
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        GameObject treadmill = GameSession.PlaceTreadmill();
        Transform slat = treadmill.transform.Find("FitnessTreadmillVisual/BeltSlat0");
        // The slat's starting Z shows below whether the belt moved.
        float slatZ = slat.localPosition.z;

        Assert.True(player.Interact(treadmill, false, false));
        var training = Measure(player, 2f);

        Assert.Equal("FitnessRunPoint", player.GetAttachPoint().name);
        Assert.True(player.IsRunning());
        Assert.NotEqual(slatZ, slat.localPosition.z);
        // A second interaction detaches the player, who then runs forward off the treadmill for
        // the same 2 seconds as a baseline.
        player.Interact(treadmill, false, false);
        Assert.Null(player.GetAttachPoint());
        player.SetControls(Vector3.forward, true, false);
        var running = Measure(player, 2f);
        // With the configured multipliers, training costs 2 times the stamina and earns 1.5 times
        // the experience of the baseline, to two decimals.
        Assert.Equal(2f * running.Stamina, training.Stamina, 2);
        Assert.Equal(1.5f * running.Xp, training.Xp, 2);
    }

    [Fact]
    public void DistanceAddsUpIsSavedPerWorldAndShownOnHover()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        GameObject treadmill = GameSession.PlaceTreadmill();
        player.Interact(treadmill, false, false);
        GameSession.Run(2f);

        // 7 m/s for 2 s, and the step that attached counts too.
        Assert.Equal(14d, RunDistance.Metres(player), 0);
        // The hover text ends with the distance in whole metres.
        Assert.EndsWith("Treadmill distance: 14 m", treadmill.GetComponent<Hoverable>().GetHoverText());
        var save = new ZPackage();
        player.Save(save);
        UnityEngine.Object.DestroyImmediate(player.gameObject);
        Player reloaded = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        reloaded.Load(new ZPackage(save.GetArray()));
        // Saving and then loading into a new player keeps the 14 m.
        Assert.Equal(14d, RunDistance.Metres(reloaded), 0);
        ZNet.instance.m_worldUID = 2;
        // A different world UID reads as zero, so distance is stored per world.
        Assert.Equal(0d, RunDistance.Metres(reloaded));
    }

    [Fact]
    public void EachWayOfStoppingDetachesTheRunner()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        GameObject treadmill = GameSession.PlaceTreadmill();
        foreach (Action stop in new Action[]
        {
            () => player.Interact(treadmill, false, false),
            () => player.SetControls(Vector3.forward, false, false),
            () => player.Damage(new HitData { m_damage = 1f }),
            () => player.m_stamina = 0f,
            () => player.Damage(new HitData { m_damage = 1000f }),
        })
        {
            // Each pass resets controls, position and stamina so the previous stop cannot carry
            // over.
            player.SetControls(Vector3.zero, false, false);
            player.transform.position = Vector3.zero;
            player.m_stamina = 100f;
            Assert.True(player.Interact(treadmill, false, false));
            // A zero-damage hit must not detach the runner, as the next check shows.
            player.Damage(new HitData { m_damage = 0f });
            GameSession.Run(0.1f);
            Assert.NotNull(player.GetAttachPoint());
            stop();
            GameSession.Run(0.1f);
            // After each stop and 0.1 s, the player is off the treadmill and no longer running.
            Assert.Null(player.GetAttachPoint());
            Assert.False(player.IsRunning());
        }
    }

    [Fact]
    public void AnotherPeersLeaseRefusesUseRenewsOnlyWhenAllMatchAndExpires()
    {
        using var game = new GameSession();
        Player local = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        GameObject treadmill = GameSession.PlaceTreadmill();
        ZNetView view = treadmill.GetComponent<ZNetView>();
        ZDOMan.s_sessionID = 2;
        Player remote = VanillaGame.SpawnPlayer(new Vector3(0f, 0f, 0.5f), female: true, local: false);
        // Acting as peer 2, the remote player asks with token 7 and gets the lease.
        view.InvokeRPC("FitnessRequestTreadmill", remote.GetZDOID(), 7);
        ZDOMan.s_sessionID = 1;
        long lease = view.GetZDO().GetLong(LeaseKey);

        // Locally, the treadmill is refused with a message and shows as in use.
        Assert.False(local.Interact(treadmill, false, false));
        Assert.Contains("This treadmill is in use.", MessageHud.instance.m_messages);
        Assert.Equal("Wooden treadmill\nIn use\nTreadmill distance: 0 m", treadmill.GetComponent<Hoverable>().GetHoverText());

        GameSession.Run(1f);
        // A heartbeat with the wrong peer, wrong user or wrong token leaves the lease unchanged;
        // only peer 2, the remote player and token 7 together extend it.
        foreach (var (peer, user, token) in new[] { (1L, remote.GetZDOID(), 7), (2L, local.GetZDOID(), 7), (2L, remote.GetZDOID(), 8) })
        {
            ZDOMan.s_sessionID = peer;
            view.InvokeRPC("FitnessTreadmillHeartbeat", user, token);
            Assert.Equal(lease, view.GetZDO().GetLong(LeaseKey));
        }
        ZDOMan.s_sessionID = 2;
        view.InvokeRPC("FitnessTreadmillHeartbeat", remote.GetZDOID(), 7);
        ZDOMan.s_sessionID = 1;
        Assert.True(view.GetZDO().GetLong(LeaseKey) > lease);

        // 5.1 s without another heartbeat lets the lease lapse, clearing the user so the local
        // player can attach.
        GameSession.Run(5.1f);
        Assert.Equal(ZDOID.None, view.GetZDO().GetZDOID(ZDO.GetHashZDOID("FitnessTreadmillUser")));
        Assert.True(local.Interact(treadmill, false, false));
        Assert.NotNull(local.GetAttachPoint());
    }

    [Fact]
    public void AStaleLeaseReplyIsReleasedNotTaken()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        GameObject treadmill = GameSession.PlaceTreadmill();
        ZNetView view = treadmill.GetComponent<ZNetView>();

        // A request this client no longer waits for: the owner grants it and the reply is handed back.
        view.InvokeRPC("FitnessRequestTreadmill", player.GetZDOID(), 41);

        // The late reply is released rather than attaching: there is no attach point, the lease
        // value is 0, and a fresh interaction succeeds.
        Assert.Null(player.GetAttachPoint());
        Assert.Equal(0L, view.GetZDO().GetLong(LeaseKey));
        Assert.True(player.Interact(treadmill, false, false));
    }
}

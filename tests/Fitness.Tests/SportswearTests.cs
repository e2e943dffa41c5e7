/*
 * Exercises the sportswear visuals, style storage and set bonus on players spawned into a
 * VanillaGame world. Styles travel through the player's ZDO, so a player spawned under another
 * session ID is drawn here only from synced data. Frame.Step lets the visuals update before mesh
 * and material names are checked. Run stamina is measured by sprinting one simulated second from a
 * full 1000 pool. The last test patches Texture2D.Apply to capture each painted texture's pixels
 * and checks which texels a garment colours.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Fitness.Tests;

public sealed class SportswearTests
{
    /// <summary>
    /// Single throws if the body model holds no garment renderer or more than one, so a doubled
    /// attachment also fails the test.
    /// </summary>
    private static SkinnedMeshRenderer Worn(Player player) => player.GetComponent<VisEquipment>().m_bodyModel
        .GetComponentsInChildren<SkinnedMeshRenderer>().Single(skin => skin.GetComponent<SportswearVisual>());

    /// <summary>
    /// Stamina is topped up to 1000 so a second of sprinting cannot run dry. Controls are released
    /// afterwards so later steps don't keep draining. The drop over Run(1f) is the cost per second.
    /// </summary>
    private static float RunStaminaPerSecond(Player player)
    {
        player.m_stamina = 1000f;
        player.SetControls(Vector3.forward, true, false);
        GameSession.Run(1f);
        player.SetControls(Vector3.zero, false, false);
        return 1000f - player.m_stamina;
    }

    [Fact]
    public void AnEquippedTopShowsTheWearersModelAndStyleToEveryPeerUntilUnloaded()
    {
        using var game = new GameSession();
        Player male = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        male.EquipItem(GameSession.Item("FitnessAerobicsTop", 1));
        // Peer 2's player is seen here through its ZDO alone.
        ZDOMan.s_sessionID = 2;
        Player female = VanillaGame.SpawnPlayer(Vector3.one, female: true, local: false);
        female.EquipItem(GameSession.Item("FitnessAerobicsTop", 1));
        // The frame below runs as peer 1, so the female player's ZDO, created under session 2,
        // belongs to another peer.
        ZDOMan.s_sessionID = 1;
        Frame.Step(0.02f);

        // Mesh names carry the wearer's model, and material names carry the painted style. Both
        // tops were made with variant 1, which shows as Sunset.
        Assert.Equal("Fitness AerobicsTop male", Worn(male).sharedMesh.name);
        Assert.Equal("Fitness_Painted_AerobicsTop_Male_Sunset", Worn(male).sharedMaterials[0].name);
        Assert.Equal("Fitness AerobicsTop female", Worn(female).sharedMesh.name);
        Assert.Equal("Fitness_Painted_AerobicsTop_Female_Sunset", Worn(female).sharedMaterials[0].name);
        // The shared caches are read by reflection. Every model-by-piece mesh must have vertices
        // and 32-bit indices, the Unity format that allows more than 65535 vertices, and every
        // cloth texture must exist.
        var meshes = (Mesh[,])AccessTools.Field(typeof(SportswearVisual), "meshes").GetValue(null);
        Assert.All(meshes.Cast<Mesh>(), mesh => Assert.True(mesh.vertexCount > 0 && mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt32));
        Assert.All((Texture2D[])AccessTools.Field(typeof(SportswearVisual), "clothTextures").GetValue(null), Assert.NotNull);

        // The renderer is kept before unloading so the same object can be checked after it, when
        // it must hold no mesh and no materials.
        SkinnedMeshRenderer worn = Worn(female);
        game.Unload();
        Assert.Null(worn.sharedMesh);
        Assert.Empty(worn.sharedMaterials);
    }

    [Fact]
    public void ReplacingTheTopClearsItsStoredStyle()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: true);
        // The top is made with variant 2, which the ZDO-backed state reports. Equipping the rags
        // chest in the same slot must zero both the ZDO's chest key and the state's variant.
        ItemDrop.ItemData top = GameSession.Item("FitnessAerobicsTop", 2);
        player.EquipItem(top);
        SportswearStyles.EquipmentState state = SportswearStyles.State(player.GetComponent<VisEquipment>());
        Assert.Equal(2, state.Variant(SportswearPiece.AerobicsTop));

        player.EquipItem(GameSession.Item("ArmorRagsChest"));

        Assert.Equal(0, player.GetComponent<ZNetView>().GetZDO().GetInt(SportswearStyles.ChestKey.GetStableHashCode()));
        Assert.Equal(0, state.Variant(SportswearPiece.AerobicsTop));
    }

    [Fact]
    public void StyleCodesRefuseTheWrongSlotAndACodeForAnotherPiece()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: true);
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        SportswearStyles.EquipmentState state = SportswearStyles.State(player.GetComponent<VisEquipment>());

        // Slot 0 is the chest. A legs item's code written there is refused, so the chest key stays
        // 0.
        state.Set(0, "FitnessAerobicsLegs".GetStableHashCode(), 1);
        Assert.Equal(0, zdo.GetInt(SportswearStyles.ChestKey.GetStableHashCode()));

        // The chest slot still names the aerobics top, so a jacket's style code there is stale.
        zdo.Set(ZDOVars.s_chestItem, "FitnessAerobicsTop".GetStableHashCode());
        // The jacket's code is stored but hidden while the slot names the top, so both lookups
        // read 0. Once the chest item becomes the jacket, the stored 2 appears without being set
        // again.
        state.Set(0, "FitnessTrackJacket".GetStableHashCode(), 2);
        Assert.Equal(0, state.Variant(SportswearPiece.TrackJacket));
        Assert.Equal(0, state.Variant(SportswearPiece.AerobicsTop));
        zdo.Set(ZDOVars.s_chestItem, "FitnessTrackJacket".GetStableHashCode());
        Assert.Equal(2, state.Variant(SportswearPiece.TrackJacket));
    }

    [Fact]
    public void AnyTopBottomsAndSweatbandGrantTheSetEffectUntilOneComesOff()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        ItemDrop.ItemData sweatband = GameSession.Item("FitnessSweatband", 2);
        player.EquipItem(GameSession.Item("FitnessTrackJacket", 1));
        player.EquipItem(GameSession.Item("FitnessAerobicsLegs"));
        // With the jacket and aerobics legs but no sweatband, the set is incomplete and a sprint
        // costs 10 stamina a second.
        Assert.Equal(10f, RunStaminaPerSecond(player), 2);

        // The sweatband completes the set. This grants the set effect, raises the Run skill to
        // level 10 and cuts the cost to 9 a second. Taking it off removes both, and the skill
        // falls back to 0.
        player.EquipItem(sweatband);
        Assert.True(player.GetSEMan().HaveStatusEffect(Sportswear.SetEffectHash));
        Assert.Equal(10f, player.GetSkills().GetSkillLevel(Skills.SkillType.Run));
        Assert.Equal(9f, RunStaminaPerSecond(player), 2);

        player.UnequipItem(sweatband);
        Assert.False(player.GetSEMan().HaveStatusEffect(Sportswear.SetEffectHash));
        Assert.Equal(0f, player.GetSkills().GetSkillLevel(Skills.SkillType.Run));
    }

    [Fact]
    public void AnItemStandAndADroppedItemShowTheirStyle()
    {
        using var game = new GameSession();
        Player player = VanillaGame.SpawnPlayer(Vector3.zero, female: false);
        ItemStand stand = new GameObject("stand").AddComponent<ItemStand>();
        // The stand takes the sweatband at variant 2, drawn as Club. The dropped jacket, made
        // without a variant, starts as Neon.
        stand.UseItem(player, GameSession.Item("FitnessSweatband", 2));
        ItemDrop drop = ItemDrop.DropItem(GameSession.Item("FitnessTrackJacket"), 1, Vector3.one, Quaternion.identity);
        Frame.Step(0.02f);
        MeshRenderer dropped = drop.GetComponentsInChildren<MeshRenderer>().Single(renderer => renderer.GetComponent<SportswearVisual>());
        Assert.Equal("Fitness_Painted_TrackJacket_Male_Neon", dropped.sharedMaterials[0].name);

        // Changing s_variant in the drop's ZDO repaints it to Sunset on the next frame, so a
        // dropped item follows its ZDO after spawning.
        drop.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_variant, 1);
        Frame.Step(0.02f);

        Assert.Equal("Fitness_Painted_Sweatband_Male_Club", stand.GetComponentInChildren<MeshRenderer>().sharedMaterials[0].name);
        Assert.Equal("Fitness_Painted_TrackJacket_Male_Sunset", dropped.sharedMaterials[0].name);
    }

    /// <summary>
    /// Collects the pixels of every texture at the moment Apply is called. It is cleared before
    /// each patching.
    /// </summary>
    private static readonly List<Color32[]> painted = new();

    [HarmonyPatch(typeof(Texture2D), nameof(Texture2D.Apply))]
    private static class KeepPixels
    {
        private static void Prefix(Texture2D __instance) => painted.Add(__instance.GetPixels32());
    }

    [Fact]
    public void TheTexturePaintsTexelsTheGarmentCoversAndPadsTwoTexelsAroundThem()
    {
        // One quad in the cuff band of the track pants (z 0.16 in body units) over texels 64-127,
        // and one on the chest, which the pants don't cover, over texels 192-223.
        var body = new Mesh
        {
            vertices = new[] { new Vector3(0f, 0f, .0016f), new Vector3(0f, 0f, .0016f), new Vector3(0f, 0f, .0016f), new Vector3(0f, 0f, .0016f),
                new Vector3(0f, 0f, .015f), new Vector3(0f, 0f, .015f), new Vector3(0f, 0f, .015f) },
            normals = Enumerable.Repeat(Vector3.back, 7).ToArray(),
            uv = new[] { new Vector2(.25f, .25f), new Vector2(.5f, .25f), new Vector2(.5f, .5f), new Vector2(.25f, .5f),
                new Vector2(.75f, .75f), new Vector2(.875f, .75f), new Vector2(.75f, .875f) },
            triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }
        };
        // The try/finally unpatches even if Create throws, so later tests don't keep recording.
        var patches = new Harmony("fitness.tests.texture");
        painted.Clear();
        patches.CreateClassProcessor(typeof(KeepPixels)).Patch();
        try
        {
            new SportswearTexture(body).Create(SportswearPiece.TrackPants, false);
        }
        finally
        {
            patches.UnpatchAll(patches.Id);
        }

        // The first applied texture is read at 256 texels a row. The cuff quad covers texels 64 to
        // 127, so 62 and 129, inside the two-texel pad, take the cuff colour. Texel 61 and the
        // chest at 200, which the pants don't cover, keep the fill. Create is expected to apply
        // three textures in all.
        Color32[] neon = painted[0];
        Color32 Texel(int x, int y) => neon[y * 256 + x];
        Color32 fill = Texel(0, 0), cuff = Texel(100, 100);
        Assert.NotEqual(fill, cuff);
        Assert.Equal(cuff, Texel(62, 100));
        Assert.Equal(cuff, Texel(129, 129));
        Assert.Equal(fill, Texel(61, 100));
        Assert.Equal(fill, Texel(200, 200));
        Assert.Equal(3, painted.Count);
    }
}

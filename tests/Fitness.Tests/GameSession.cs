using System;
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Fitness.Tests;

/// <summary>
/// Plays the game and BepInEx for one test: a stand-in world whose plug-in is loaded from a config
/// file, as the host starts it. Disposing unloads the plug-in and ends the world.
/// </summary>
internal sealed class GameSession : IDisposable
{
    private readonly GameObject loader;

    internal GameSession(string config = "")
    {
        Frame.Reset();
        Paths.ConfigPath = Directory.CreateTempSubdirectory("fitness-tests").FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), config);
        VanillaGame.Start(1);
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    internal static void Run(float seconds)
    {
        for (int step = (int)Math.Round(seconds / 0.02f); step > 0; step--) Frame.Step(0.02f);
    }

    internal static GameObject PlaceTreadmill()
    {
        GameObject treadmill = Object.Instantiate(ZNetScene.instance.GetPrefab("FitnessTreadmill"), new Vector3(0f, 0f, 1f), Quaternion.identity);
        Frame.Step(0.02f);
        return treadmill;
    }

    internal static ItemDrop.ItemData Item(string name, int variant = 0)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_variant = variant;
        return item;
    }

    internal void Unload() => Object.DestroyImmediate(loader);

    public void Dispose()
    {
        if (loader) Unload();
        VanillaGame.Stop();
        Frame.Reset();
    }
}

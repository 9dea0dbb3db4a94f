/*
 * Runs the plugin end to end against the stubs. The constructor resets the shared state, Load
 * writes a .cfg and loads the plugin, and StartStage builds a stage whose PopulateScene call the
 * patch prefixes. Stations are counted through the onSpawnInteractableServer listener, and the log
 * is read from the captured console. Dispose undoes the console swap and the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DroneCombinerSpawn;
using DroneCombinerSpawn.Patches;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;

// One class: the catalogue, NetworkServer.active, the patch's cached card and the console are shared by the process.
public sealed class PluginTests : IDisposable
{
    private const string CardAddress = "RoR2/DLC3/DroneCombinerStation/iscDroneCombinerStation.asset";
    private static readonly string CfgPath = Path.Combine("BepInEx", "config", DroneCombinerSpawnPlugin.PluginGUID + ".cfg");

    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly List<GameObject> _spawned = new List<GameObject>();
    private readonly Action<SceneDirector, GameObject, DirectorCard> _listener;

    public PluginTests()
    {
        InstallCard();
        NetworkServer.active = true;
        // Resets the patch's static cache by reflection, so that a card or failure flag left by an
        // earlier test does not carry over: _card becomes null and the other three fields become
        // false.
        foreach (var field in new[] { "_card", "_loadStarted", "_loadFailed", "_loggedMissing" })
            AccessTools.Field(typeof(SceneDirectorPatch), field).SetValue(null, field == "_card" ? null : false);
        _listener = (director, spawned, card) => _spawned.Add(spawned);
        SceneDirector.onSpawnInteractableServer += _listener;
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        SceneDirector.onSpawnInteractableServer -= _listener;
    }

    // Writes the .cfg (removes it when no chance is given) and loads the plugin as the start does.
    private static void Load(string chance = null, int minCredits = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
        // File.Delete does nothing when the file is absent, so each Load starts with no .cfg. When
        // no chance is given, Bind then appends the defaults.
        File.Delete(CfgPath);
        if (chance != null) File.WriteAllText(CfgPath, $"[General]\nSpawnChance = {chance}\nMinCredits = {minCredits}\n");
        // AddComponent builds the plugin and runs any Awake at once, so the tests expect the .cfg
        // and the patch to be in place when Load returns.
        new GameObject("BepInEx_Manager").AddComponent<DroneCombinerSpawnPlugin>();
    }

    private static SceneDirector StartStage(int credit, int spots = 3)
    {
        var stage = new GameObject("SceneDirector");
        // Its Awake sets DirectorCore.instance to this stage's core, and that must happen before
        // StartStage runs PopulateScene.
        var core = stage.AddComponent<DirectorCore>();
        for (int i = 0; i < spots; i++) core.freeSpots.Add("spot " + i);
        var director = stage.AddComponent<SceneDirector>();
        director.interactableCredit = credit;
        // The seed is fixed, so the spot that TrySpawnObject draws is the same on every run.
        director.StartStage(7);
        return director;
    }

    private static void InstallCard() =>
        Addressables.Catalogue[CardAddress] = new InteractableSpawnCard { name = "iscDroneCombinerStation" };

    [Fact]
    public void Load_WritesDefaultsPatchesPopulateSceneAndLogs()
    {
        Load();
        var cfg = File.ReadAllText(CfgPath);
        Assert.Contains("SpawnChance = 0.5", cfg);
        Assert.Contains("MinCredits = 1", cfg);
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(SceneDirector), nameof(SceneDirector.PopulateScene)));
        Assert.Contains(patches.Prefixes, p => p.PatchMethod.DeclaringType == typeof(SceneDirectorPatch));
        Assert.Contains("[Info: DroneCombinerSpawn] DroneCombinerSpawn v1.0.0", _log.ToString());
    }

    // The edited chance is used, clamped to 0..1.
    [Theory]
    [InlineData("1", 1)]
    [InlineData("0", 0)]
    [InlineData("2", 1)]
    [InlineData("-1", 0)]
    public void Settings_EditedSpawnChanceIsUsed(string chance, int stations)
    {
        Load(chance);
        StartStage(100);
        // A chance of 1 always spawns and 0 never does. The values 2 and -1 are expected to clamp
        // to those, which keeps the counts exact rather than random.
        Assert.Equal(stations, _spawned.Count);
    }

    [Fact]
    public void FreeStation_OneFromDirectorCoreAndPopulateSceneStillRuns()
    {
        Load("1");
        var director = StartStage(100);
        // Three spots with one taken, because TrySpawnObject removes the spot it uses.
        Assert.Equal(2, DirectorCore.instance.freeSpots.Count);
        Assert.StartsWith("iscDroneCombinerStation at spot", Assert.Single(_spawned).name);
        // A credit below 100 shows that the original PopulateScene still ran after the prefix.
        Assert.True(director.interactableCredit < 100);
    }

    [Fact]
    public void Client_GetsNoStation()
    {
        Load("1");
        // Set after Load but before the stage starts, so only the spawn sees a client.
        NetworkServer.active = false;
        StartStage(100);
        Assert.Empty(_spawned);
    }

    // Below MinCredits no marker is set, so a later call spawns; after that the marker stops a second station.
    [Fact]
    public void Marker_BelowMinCreditsRetriesThenOneStationPerStage()
    {
        // MinCredits of 200 is above the stage's 100 credit.
        Load("1", 200);
        var director = StartStage(100);
        Assert.Empty(_spawned);
        Assert.Null(director.GetComponent<CombinerSpawnedMarker>());
        for (int i = 0; i < 2; i++)
        {
            // With 300 credits, the first pass spawns and sets the marker. On the second pass the
            // marker blocks another spawn, so the count stays at one.
            director.interactableCredit = 300;
            director.PopulateScene();
            Assert.Single(_spawned);
        }
        Assert.Equal(2, DirectorCore.instance.freeSpots.Count);
    }

    [Fact]
    public void NoFreeSpot_WarnsAndPopulateSceneStillRuns()
    {
        Load("1");
        var director = StartStage(100, spots: 0);
        Assert.Empty(_spawned);
        Assert.Contains("[Warning: DroneCombinerSpawn] DroneCombinerSpawn: 无人机组合站生成失败", _log.ToString());
        Assert.True(director.interactableCredit < 100);
    }

    [Fact]
    public void ThrowingListener_IsLoggedAndPopulateSceneStillRuns()
    {
        Load("1");
        // It is subscribed alongside _listener. Its exception is expected to be logged as an Error
        // and not to escape StartStage.
        Action<SceneDirector, GameObject, DirectorCard> thrower = (d, s, c) => throw new InvalidOperationException("listener broke");
        SceneDirector.onSpawnInteractableServer += thrower;
        try
        {
            var director = StartStage(100);
            Assert.Matches(@"\[Error: DroneCombinerSpawn\] .*listener broke", _log.ToString());
            Assert.True(director.interactableCredit < 100);
        }
        finally
        {
            // The event is static, so a failed assert must not leave this listener for later
            // tests.
            SceneDirector.onSpawnInteractableServer -= thrower;
        }
    }

    [Fact]
    public void MissingCard_WarnsAndIsNotLoadedAgain()
    {
        Addressables.Catalogue.Remove(CardAddress);
        Load("1");
        var director = StartStage(100);
        Assert.Contains($"[Warning: DroneCombinerSpawn] DroneCombinerSpawn: 资产 {CardAddress} 加载失败", _log.ToString());
        Assert.True(director.interactableCredit < 100);
        // The test expects the failed load to be remembered, so a card added afterwards is not
        // loaded and the next stage spawns nothing.
        InstallCard();
        StartStage(100);
        Assert.Empty(_spawned);
    }
}

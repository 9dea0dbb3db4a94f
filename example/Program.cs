// The host's part: installs the station's content, loads the plugin as BepInEx's chainloader does and starts one stage per credit given.
using System;
using DroneCombinerSpawn;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

// Registers the station's spawn card, marks the server active and attaches the plugin before any
// stage exists, then runs one stage per command-line credit, printing each spawn and the credit
// left.
Addressables.Catalogue["RoR2/DLC3/DroneCombinerStation/iscDroneCombinerStation.asset"] =
    new InteractableSpawnCard { name = "iscDroneCombinerStation" };
NetworkServer.active = true;
new GameObject("BepInEx_Manager").AddComponent<DroneCombinerSpawnPlugin>();
SceneDirector.onSpawnInteractableServer += (director, spawned, card) => Console.WriteLine($"  spawned {spawned.name}");

// One run generator with seed 1 supplies every stage's seed, so a stage's seed depends on its
// position.
var runRng = new Xoroshiro128Plus(1);
for (int i = 0; i < args.Length; i++)
{
    int credit = int.Parse(args[i]);
    Console.WriteLine($"stage {i + 1}: credit {credit}");
    var stage = new GameObject("SceneDirector");
    // Each placement takes one spot, so each stage fits at most three spawns.
    stage.AddComponent<DirectorCore>().freeSpots.AddRange(new[] { "spot 1", "spot 2", "spot 3" });
    var director = stage.AddComponent<SceneDirector>();
    director.interactableCredit = credit;
    director.StartStage(runRng.nextUlong);
    Console.WriteLine($"  credit left {director.interactableCredit}");
}

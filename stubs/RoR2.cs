// Stand-in for the game's types, not the game: only the members the plugin and the host call.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class SceneDirector : MonoBehaviour
    {
        private const int InteractableCost = 15;

        public static Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;

        public int interactableCredit;
        private Xoroshiro128Plus rng;

        // Starts the stage: seeds its generator and populates it.
        public void StartStage(ulong seed)
        {
            rng = new Xoroshiro128Plus(seed);
            PopulateScene();
        }

        // Spends the stage's credit on interactables, as the game does. Never inlined, so the patch reaches every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateScene()
        {
            while (interactableCredit >= InteractableCost) interactableCredit -= InteractableCost;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;

        // The stage's free placement spots.
        public readonly List<string> freeSpots = new List<string>();

        private void Awake() { instance = this; }

        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            if (freeSpots.Count == 0) return null;
            int i = request.rng.RangeInt(0, freeSpots.Count);
            string spot = freeSpots[i];
            freeSpots.RemoveAt(i);
            return new GameObject($"{request.spawnCard.name} at {spot}");
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Random }

        public PlacementMode placementMode;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
    }

    public class SpawnCard
    {
        public string name;
    }

    public class InteractableSpawnCard : SpawnCard { }

    // xoroshiro128+, its state seeded by splitmix64.
    public class Xoroshiro128Plus
    {
        private ulong _s0, _s1;

        public Xoroshiro128Plus(ulong seed)
        {
            _s0 = SplitMix(ref seed);
            _s1 = SplitMix(ref seed);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = _s0, s1 = _s1, result = s0 + s1;
                s1 ^= s0;
                _s0 = BitOperations.RotateLeft(s0, 24) ^ s1 ^ (s1 << 16);
                _s1 = BitOperations.RotateLeft(s1, 37);
                return result;
            }
        }

        // The top 24 bits, in [0, 1).
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1 << 24));

        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}

namespace RoR2.ConVar
{
    // Empty: only so that the patch's "using RoR2.ConVar;" compiles.
    public static class ConVarNamespace { }
}

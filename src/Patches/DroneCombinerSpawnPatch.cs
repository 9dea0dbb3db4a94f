/*
 * Adds one extra drone combiner station to each populated scene on the host, on top of what the
 * scene director places itself. The prefix always lets the original method run and turns any
 * exception into a log entry. TrySpawnFreeCombiner checks in turn the server state, the config, a
 * marker component on the director and the credit threshold. It then rolls the director's own rng,
 * gets the spawn card through GetCard, asks DirectorCore to place the card at random, and raises
 * the director's spawn event by reflection. GetCard caches the card and a failure flag in static
 * fields, so the asset load is started at most once.
 */
using System;
using HarmonyLib;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using DroneCombinerSpawn;

namespace DroneCombinerSpawn.Patches
{
    [HarmonyPatch(typeof(SceneDirector), nameof(SceneDirector.PopulateScene))]
    public static class SceneDirectorPatch
    {
        private const string CombinerCardAddress =
            "RoR2/DLC3/DroneCombinerStation/iscDroneCombinerStation.asset";

        private static InteractableSpawnCard _card;
        private static AsyncOperationHandle<InteractableSpawnCard> _handle;
        private static bool _loadStarted;
        /// <summary>
        /// Once this is true, GetCard returns null at once for the rest of the session and never
        /// retries.
        /// </summary>
        private static bool _loadFailed;
        private static bool _loggedMissing;

        // 原方法照常执行：我们只是额外"免费"再生成一个组合站
        public static bool Prefix(SceneDirector __instance)
        {
            try
            {
                TrySpawnFreeCombiner(__instance);
            }
            catch (Exception ex)
            {
                DroneCombinerSpawnPlugin.Log?.LogError($"DroneCombinerSpawn: 免费生成无人机组合站时出错：{ex}");
            }

            return true; // 照常执行原 PopulateScene
        }

        private static void TrySpawnFreeCombiner(SceneDirector director)
        {
            if (director == null) return;
            
            // 保证只在主机上的权威实例里生成；没联机时 NetworkServer.active 也是 true
            if (!NetworkServer.active) return;

            var cfg = DroneCombinerSpawnPlugin.ModSettings;
            if (cfg == null) return;

            // 每个场景只生成一次
            if (director.GetComponent<CombinerSpawnedMarker>() != null) return;

            // The credit is read as it stands when the prefix runs, before the original method
            // executes.
            if (director.interactableCredit < cfg.MinCredits.Value) return;
            

            // 标记放在后续逻辑之前，保证即便此后抛异常也不会重复生成
            director.gameObject.AddComponent<CombinerSpawnedMarker>();

            // ---- 几率判定（复用关卡自己的 rng，保证结果确定性）----
            float chance = Mathf.Clamp01(cfg.SpawnChance.Value);
            // Returning here after the marker is added means a chance of 0 also blocks any later
            // attempt on this director.
            if (chance <= 0f) return;

            // rng is a private field, so it is read by reflection; if the field is absent or its
            // value is null, the spawn is skipped.
            var rngField = AccessTools.Field(typeof(SceneDirector), "rng");
            var rng = rngField?.GetValue(director) as Xoroshiro128Plus;
            if (rng == null) return;

            // The roll passes only when the draw is below the chance: with a chance of 0.5, a draw
            // of 0.3 spawns and 0.7 returns.
            if (rng.nextNormalizedFloat >= chance) return;
            

            // ---- 找卡（SpawnCard）----
            InteractableSpawnCard card = GetCard();
            if (card == null) return;

            var core = DirectorCore.instance;
            if (core == null) return;

            // 生成位置：自由放置（走 navmesh 等合法区域）
            var placementRule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Random
            };

            // Placement is given the same rng as the chance roll.
            var request = new DirectorSpawnRequest(card, placementRule, rng);

            // TrySpawnObject 返回生成出来的交互物体（无人机组合站）
            GameObject spawned = core.TrySpawnObject(request);

            // A null result means no spot was found; the marker is already set, so this director
            // will not try again.
            if (spawned == null)
            {
                DroneCombinerSpawnPlugin.Log?.LogWarning("DroneCombinerSpawn: 无人机组合站生成失败（找不到可用位置？）。");
                return;
            }

            // 手动触发 onSpawnInteractableServer 事件
            var onSpawnField = AccessTools.Field(typeof(SceneDirector), "onSpawnInteractableServer");
            // GetValue(null) reads the field as static; if the field is missing or its value is
            // not this delegate type, nothing is raised. The bare DirectorCard exists only to fill
            // the handler's third argument.
            var onSpawn = onSpawnField?.GetValue(null)
                          as System.Action<SceneDirector, GameObject, DirectorCard>;
            onSpawn?.Invoke(director, spawned, new DirectorCard { spawnCard = card });

            DroneCombinerSpawnPlugin.Log?.LogInfo("DroneCombinerSpawn: 已免费生成一个无人机组合站。");
        }

        private static InteractableSpawnCard GetCard()
        {
            if (_card != null) return _card;
            // The order matters: the cached card wins first, and a recorded failure short-circuits
            // before any new load is attempted.
            if (_loadFailed) return null;

            // The load is started only on the first call that gets this far; _loadStarted keeps
            // later calls from queuing a second load.
            if (!_loadStarted)
            {
                _loadStarted = true;
                try
                {
                    _handle = Addressables.LoadAssetAsync<InteractableSpawnCard>(CombinerCardAddress);
                }
                catch (System.Exception ex)
                {
                    _loadFailed = true;
                    DroneCombinerSpawnPlugin.Log?.LogWarning(
                        "DroneCombinerSpawn: 无法加载 " + CombinerCardAddress + "（未安装 Seekers of the Storm DLC？）：" + ex.Message);
                    return null;
                }
            }

            try
            {
                // This blocks the calling thread until the Addressables load finishes, so the
                // first spawn waits for the asset.
                _handle.WaitForCompletion();
            }
            catch (System.Exception ex)
            {
                _loadFailed = true;
                DroneCombinerSpawnPlugin.Log?.LogWarning("DroneCombinerSpawn: 等待资产加载失败：" + ex.Message);
                return null;
            }
            

            if (_handle.Status != AsyncOperationStatus.Succeeded)
            {
                _loadFailed = true;
                // _loggedMissing lets this warning print only once.
                if (!_loggedMissing)
                {
                    _loggedMissing = true;
                    DroneCombinerSpawnPlugin.Log?.LogWarning(
                        $"DroneCombinerSpawn: 资产 {CombinerCardAddress} 加载失败（未安装 Seekers of the Storm DLC？）：{_handle.OperationException}");
                }
                return null;
            }
            _card = _handle.Result;
            // A successful load can still yield a null result; this is recorded as a failure, so
            // later calls return null straight away.
            if (_card == null)
            {
                _loadFailed = true;
                DroneCombinerSpawnPlugin.Log?.LogWarning("DroneCombinerSpawn: 资产 " + CombinerCardAddress + " 结果为空。");
            }
            return _card;
        }
    }

    // 给 SceneDirector 贴的标记组建，防止重复生成
    public sealed class CombinerSpawnedMarker : MonoBehaviour { }
}

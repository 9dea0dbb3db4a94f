/*
 * Plugin entry point: on load it stores itself as the static instance, binds the config entries,
 * and then hooks a prefix onto the scene director's PopulateScene by hand. The patch reads the
 * static Log and ModSettings properties, so Awake must set them before any scene is populated. If
 * the target method cannot be found, Awake logs an error and returns without patching.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using DroneCombinerSpawn.Patches;

namespace DroneCombinerSpawn
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    
    public sealed class DroneCombinerSpawnPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.ror2.DroneCombinerSpawn";
        public const string PluginName = "DroneCombinerSpawn";
        public const string PluginVersion = "1.0.0";

        internal static DroneCombinerSpawnPlugin Instance { get; private set; }
        /// <summary>
        /// Because of the null-conditional, callers get null instead of an exception before Awake
        /// has set Instance; the patch guards its own calls with Log?.
        /// </summary>
        internal static ManualLogSource Log => Instance?.Logger;
        internal static ModConfig ModSettings { get; private set; }
        

        private void Awake()
        {
            Instance = this;
            ModSettings = new ModConfig(this);

            var harmony = new Harmony(PluginGUID);

            // The method is resolved by reflection first, so that when it is missing this is
            // logged and patching is skipped.
            var target = AccessTools.Method(typeof(SceneDirector), nameof(SceneDirector.PopulateScene));
            if (target == null)
            {
                Log.LogError("DroneCombinerSpawn: 找不到 RoR2.SceneDirector.PopulateScene，补丁未挂载。");
                return;
            }

            // 这里类的去向，传入的必须与他一模一样，否则安装失败
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(SceneDirectorPatch), nameof(SceneDirectorPatch.Prefix)));

            Log.LogInfo($"{PluginName} v{PluginVersion} 已加载（仅主机生效，客机无需安装）。" +
                        $"几率={ModSettings.SpawnChance.Value:P0}，最低资源点={ModSettings.MinCredits.Value}");
        }
    }

    // ---------------------------------------------------------------- 配置项

    internal sealed class ModConfig
    {
        public ConfigEntry<float> SpawnChance { get; }
        public ConfigEntry<int> MinCredits { get; }

        public ModConfig(BaseUnityPlugin plugin)
        {
            // This is read as a raw float; the patch clamps it to 0..1, so 1.5 behaves as 1 and
            // -0.2 as 0.
            SpawnChance = plugin.Config.Bind("General", "SpawnChance", 0.5f,
                "无人机组合站的免费生成几率（0~1）。");

            // This is compared against the director's interactableCredit; with the default of 1, a
            // stage holding 0 credit gets no extra station.
            MinCredits = plugin.Config.Bind("General", "MinCredits", 1,
                "关卡至少要有多少资源点才会触发生成。设为 0 表示总是尝试。");
        }
    }
}

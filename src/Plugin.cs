/*
 * Entry point. Awake applies every Harmony patch in the assembly and registers the prototypes,
 * each in its own try so a failure in one does not block the other. Update runs the teleport tick
 * every frame and, throttled to every 30th frame, retries prototype preloading and checks the tech
 * unlock state. OnDestroy removes this plugin's patches.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using xiaoye97;

namespace StationTeleport
{
    [BepInPlugin("com.lanravo.stationteleport", "物流站传送按钮", "1.5.0")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency(nameof(ProtoRegistry))]
    public class Plugin : BaseUnityPlugin
    {
        public static ManualLogSource Log;
        public static Plugin Instance;
        private Harmony _harmony;

        private void Awake()
        {
            // Static so other classes can log. They check Log for null, since it stays null until
            // Awake runs.
            Instance = this;
            Log = Logger;
            Log.LogInfo("物流站传送按钮 v1.5.0 启动中…");
            try
            {
                _harmony = new Harmony("com.lanravo.stationteleport");
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo("已注入物流列表条目 / 机甲动作 / 星图传送补丁");
            }
            catch (Exception e) { Log.LogError("Harmony 补丁失败: " + e); }
            // 在 Awake 里注册 proto
            try { Protos.Register(); } catch (Exception e) { Log.LogError("注册曲率聚焦透镜 proto 失败: " + e); }
        }

        private void Update()
        {
            StationTeleport.Tick();

            // 1) 补预加载：加载阶段没有完成预加载时，每 30 帧重试一次
            if (!Protos.Preloaded && GameMain.data != null)
            {
                // Preloading is retried only after LDBTool's post-add callback has fired, or when
                // no callback is registered at all, so it never runs ahead of that callback.
                if (Protos.PostAddFired || LDBTool.PostAddDataAction == null)
                {
                    // A failed attempt is only logged, and the next try comes 30 frames later
                    // until Preloaded becomes true.
                    if (UnityEngine.Time.frameCount % 30 == 0)
                    {
                        try { Protos.PreloadAll(); }
                        catch (Exception e) { Log.LogWarning("proto 延迟预加载失败: " + e.Message); }
                    }
                }
            }

            // 2) 兜底修正科技解锁状态：每 30 帧幂等自检一次。
            if (Protos.Preloaded && UnityEngine.Time.frameCount % 30 == 0)
            {
                // Runs only after preloading has succeeded. It runs repeatedly, so it has to give
                // the same result every time it is called.
                try { Protos.EnsureTechState(); }
                catch (Exception e) { Log.LogWarning("科技状态兜底失败: " + e.Message); }
            }
        }

        private void OnDestroy() { try { if (_harmony != null) _harmony.UnpatchAll(_harmony.Id); } catch { } }
    }
}

/*
 * Finds out, on first use, whether one of two known fast-travel add-ons is loaded, and binds two
 * public static methods from it by reflection; each takes a bool and its result is cast to bool.
 * The starmap button check and the starmap travel payment then call those methods, passing the
 * sandbox-tools flag, instead of using the default behaviour. The result is kept in static fields.
 * Once _detected is set it never changes for the session, and every property read before that runs
 * detection again. Reflection failures fall back to the default behaviour, and only the first five
 * warnings are logged.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace StationTeleport
{
    // 与同框架 MOD「创世之书（ProjectGenesis）」/「星环（ProjectOrbitalRing）」的快速移动互操作。
    // 通过反射调用它们的 IsFastTravelTechUnlocked / IsFastTravelEnabled。
    internal static class Compat
    {
        internal enum CompatTravelMod
        {
            None,          // 没有兼容 MOD
            GenesisBook,   // 创世之书
            OrbitalRing,   // 星环
        }

        public const string GenesisGuid = "org.LoShin.GenesisBook";
        public const string OrbitalRingGuid = "org.ProfessorCat305.OrbitalRing";

        private const string GenesisAsm = "ProjectGenesis";
        private const string GenesisType = "ProjectGenesis.Patches.FastTravelPatches";
        private const string OrbitalRingAsm = "ProjectOrbitalRing";
        private const string OrbitalRingType = "ProjectOrbitalRing.Patches.Logic.FastTravelPatches";

        /// <summary>
        /// Set only once the result is final; a pending add-on assembly or missing game data leaves
        /// it false, so the next call retries.
        /// </summary>
        private static bool _detected;
        private static CompatTravelMod _mod = CompatTravelMod.None;
        /// <summary>
        /// Both are assigned together and only when both were found, so they are non-null whenever
        /// _mod is not None.
        /// </summary>
        private static MethodInfo _isFastTravelTechUnlocked;
        private static MethodInfo _isFastTravelEnabled;
        private static string _modLabel = "";
        private static int _warnCount;

        public static bool HasCompatMod { get { Detect(); return _mod != CompatTravelMod.None; } }
        public static string CompatModName { get { Detect(); return _modLabel; } }

        // 星图面板要不要显示「传送到XX恒星系统」按钮（交给兼容 MOD 的科技检查）
        public static bool StarmapButtonVisible()
        {
            // With no compatible add-on the button always shows; a failed invoke also shows it.
            if (!HasCompatMod) return true;
            try { return (bool)_isFastTravelTechUnlocked.Invoke(null, new object[] { GameMain.sandboxToolsEnabled }); }
            catch (Exception e) { Warn($"调用 {_modLabel} 星图快速移动科技检查失败（按可用来处理）: {e.Message}"); return true; }
        }

        // 扣除星图传送资源；兼容 MOD 存在时改走它们的 IsFastTravelEnabled（返回 bool 表示是否成功）
        public static bool TryPayCompatTravel()
        {
            // Returns true with no add-on so the caller goes ahead. Here, unlike the visibility
            // check, an exception returns false and cancels the trip.
            if (!HasCompatMod) return true;
            try
            {
                bool ok = (bool)_isFastTravelEnabled.Invoke(null, new object[] { GameMain.sandboxToolsEnabled });
                if (Plugin.Log != null) Plugin.Log.LogInfo($"星图传送消耗（{_modLabel} 快速移动逻辑）: {(ok ? "已扣除" : "条件不满足，已取消")}");
                return ok;
            }
            catch (Exception e) { Warn($"调用 {_modLabel} 星图快速移动消耗失败（已取消本次传送）: {e.Message}"); return false; }
        }

        private static void Detect()
        {
            if (_detected) return;
            // Any exception marks detection finished with _mod left as it was, so later calls stop
            // retrying.
            try
            {
                bool pending;
                // The first add-on is tried first and wins if both are installed. If it is
                // installed but still pending, the second one is not tried on this call.
                if (TryBind(GenesisGuid, GenesisAsm, GenesisType, out pending))
                {
                    _mod = CompatTravelMod.GenesisBook; _modLabel = "创世之书"; _detected = true;
                    Log($"检测到{_modLabel}（ProjectGenesis）已加载：星图快速移动改走其科技门槛与消耗（量子折跃 + 能量 + 负熵奇点）");
                }
                else if (!pending && TryBind(OrbitalRingGuid, OrbitalRingAsm, OrbitalRingType, out pending))
                {
                    _mod = CompatTravelMod.OrbitalRing; _modLabel = "星环"; _detected = true;
                    Log($"检测到{_modLabel}（ProjectOrbitalRing）已加载：星图快速移动改走其科技门槛与消耗（坐标引擎 + 机甲核心能量）");
                }
                else if (!pending)
                {
                    // 既没有创世之书也没有星环：等游戏数据已加载后才确认
                    if (GameMain.data != null) { _detected = true; _mod = CompatTravelMod.None; _modLabel = ""; }
                    // 没装任何兼容 MOD → 保持原版行为，无需每次调用都找一遍
                }
                // pending = 有兼容 MOD 的 GUID 但汇编还没加载 → 暂不定论（不标记 _detected）
            }
            catch (Exception e) { Warn("兼容检测异常: " + e.Message); _detected = true; }
        }

        // 返回 true=已绑定；false=没装该 MOD 或绑定失败（出错时会写日志）；
        // pending=true 表示装了但汇编还没加载
        private static bool TryBind(string guid, string asmName, string typeName, out bool pending)
        {
            pending = false;
            try
            {
                PluginInfo info;
                // Not registered with the plugin loader: returns false with pending left false.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info == null) return false;   // 没装
                // Uses the plugin instance's assembly when it exists. Otherwise it searches the
                // loaded assemblies by simple name, and a miss there counts as pending.
                Assembly asm = info.Instance != null ? info.Instance.GetType().Assembly : FindLoadedAssembly(asmName);
                if (asm == null) { pending = true; return false; }                                         // 已装但汇编未加载
                Type t = asm.GetType(typeName, false);
                if (t == null) return false;
                // Only a public static overload with a single bool parameter matches. The return
                // type is not checked here; the cast happens at invoke time.
                MethodInfo techUnlocked = t.GetMethod("IsFastTravelTechUnlocked", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(bool) }, null);
                MethodInfo travelEnabled = t.GetMethod("IsFastTravelEnabled", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(bool) }, null);
                // A type without both methods returns false with pending false, so Detect moves on
                // as if the add-on were absent.
                if (techUnlocked == null || travelEnabled == null) { Warn($"兼容：找到 {typeName} 但缺少 IsFastTravelTechUnlocked / IsFastTravelEnabled（MOD 版本不匹配？），回退为默认透镜消耗"); return false; }
                _isFastTravelTechUnlocked = techUnlocked; _isFastTravelEnabled = travelEnabled;
                return true;
            }
            catch (Exception e) { Warn($"兼容：绑定 {typeName} 失败: {e.Message}"); return false; }
        }

        private static Assembly FindLoadedAssembly(string name)
        {
            try
            {
                // Matches the simple assembly name case-insensitively and returns the first match.
                // Any exception gives null, which TryBind treats as pending.
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < all.Length; i++)
                    if (string.Equals(all[i].GetName().Name, name, StringComparison.OrdinalIgnoreCase)) return all[i];
            }
            catch { }
            return null;
        }

        private static void Log(string msg) { if (Plugin.Log != null) Plugin.Log.LogInfo("兼容：" + msg); }
        /// <summary>
        /// The counter is never reset, so after five warnings in a session later ones are dropped
        /// silently.
        /// </summary>
        private static void Warn(string msg) { if (Plugin.Log != null && _warnCount < 5) { _warnCount++; Plugin.Log.LogWarning(msg); } }
    }
}

/*
 * Runs a teleport as a small state machine held in static fields and advanced by Tick once per
 * frame. A click in the station list either moves the player at once on the current planet or
 * starts Preload directly. A click on the star map first closes the map and waits in WaitView
 * until the view has left it. Preload loads the target planet, or the whole star when it is
 * another system, keeping that star's planets hidden through HiddenStarIds while a progress
 * display runs. Complete performs the warp after a short hold. Failure, timeout or Escape returns
 * to Idle and queues a preloaded foreign star for unloading by TickAbandon.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace StationTeleport
{
    internal static class StationTeleport
    {
        /// <summary>
        /// Idle means no teleport; WaitView waits for the star map to close; Preload loads data and
        /// shows progress; Complete holds briefly before the warp runs.
        /// </summary>
        private enum Phase { Idle, WaitView, Preload, Complete }

        private static Phase _phase = Phase.Idle;
        private static int _astroId;
        /// <summary>
        /// Entity id of the target station in the planet's entityPool; 0 or less means landing on
        /// the planet without a station.
        /// </summary>
        private static int _objId;
        /// <summary>
        /// Realtime when the current phase began. StartPortal resets it, so the 0.95 s minimum and
        /// the 120 s limit in Preload are measured from preload start, while WaitView's 2.5 s limit
        /// is measured from the click.
        /// </summary>
        private static float _startRealtime;
        private static float _completeAt;
        /// <summary>
        /// Escape is honoured only while this is true and the phase is Preload.
        /// </summary>
        private static bool _cancellable;
        /// <summary>
        /// When false, ExecuteWarp takes no lens because Compat has already charged; TickComplete
        /// sets it back to true after every warp attempt.
        /// </summary>
        private static bool _consumeLens = true;
        /// <summary>
        /// Stars waiting here to be unloaded by TickAbandon, the first one first.
        /// </summary>
        private static readonly List<StarData> AbandonStars = new List<StarData>();

        /// <summary>
        /// Ids of foreign stars being preloaded; their planet objects are kept inactive until the
        /// player arrives or the star is abandoned.
        /// </summary>
        private static readonly HashSet<int> HiddenStarIds = new HashSet<int>();

        /// <summary>
        /// Non-public static fields read by reflection for progress estimates; if either lookup
        /// yields null, the progress functions fall back to fixed values.
        /// </summary>
        private static readonly FieldInfo ModelingPlanetField =
            typeof(PlanetModelingManager).GetField("currentModelingPlanet", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo ModelingStageField =
            typeof(PlanetModelingManager).GetField("currentModelingStage", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Preload and Complete count as channeling, while IsPortalBusy covers every phase except
        /// Idle, including WaitView.
        /// </summary>
        internal static bool IsLaserChanneling => _phase == Phase.Preload || _phase == Phase.Complete;
        internal static bool IsPortalBusy => _phase != Phase.Idle;

        // ===== 控制面板内点击传送 =====
        public static void OnTeleportClicked(UIControlPanelStationEntry entry)
        {
            try
            {
                if (entry == null || !entry.isTargetDataValid)
                {
                    return;
                }
                ControlPanelTarget target = entry.target;
                PlanetData planet = GameMain.galaxy.PlanetById(target.astroId);
                if (planet == null)
                {
                    Tip("找不到目标星球", true);
                    return;
                }

                // Both checks run before anything changes: no teleport already active, then at
                // least one lens in the package. The lens is only counted here and is taken later,
                // once a landing point has been found.
                if (!CanStartTeleport())
                {
                    return;
                }
                if (!RequireLens())
                {
                    return;
                }
                _consumeLens = true;

                // On the same planet there is no loading or visual phase: the player moves
                // immediately, and the lens is taken only if the move succeeded.
                if (planet == GameMain.localPlanet)
                {
                    if (TeleportOnPlanet(planet, target.objId))
                    {
                        TakeLens();
                        Tip("已传送至 " + planet.displayName + " 的物流站", true);
                    }
                    else
                    {
                        Tip("传送失败：目标物流站不存在", true);
                    }
                    return;
                }

                // Another planet goes straight to Preload, without the WaitView step that the star
                // map path uses.
                StartPortal(planet, target.objId);
            }
            catch (Exception e)
            {
                FailWarp("传送失败", null);
                Plugin.Log.LogWarning("传送失败: " + e);
            }
        }

        // ===== 星图界面点击星球传送 =====
        public static void OnPlanetTeleportClicked(PlanetData planet)
        {
            try
            {
                if (planet == null)
                {
                    return;
                }
                if (!CanStartTeleport())
                {
                    return;
                }

                if (planet == GameMain.localPlanet)
                {
                    Tip("已在当前星球", true);
                    return;
                }

                bool usedCompat = false;
                // When Compat is present, its payment replaces the lens check; otherwise a lens
                // must be in the package.
                if (Compat.HasCompatMod)
                {
                    // 与兼容快速移动共用消耗，避免双收费
                    if (!Compat.TryPayCompatTravel())
                    {
                        return;
                    }
                    usedCompat = true;
                }
                else if (!RequireLens())
                {
                    return;
                }

                // Finds a station in the target's factory; 0 means the player lands on the bare
                // surface.
                int groundStation = FindStationEntityId(planet);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("星图传送目标: " + planet.star.displayName + " · " + planet.displayName
                        + (groundStation > 0 ? " 物流站 entityId=" + groundStation : " 无物流站，落星球表面")
                        + (usedCompat ? "（消耗由 " + Compat.CompatModName + " 快速移动逻辑扣除）" : "（消耗 1 个曲率聚焦透镜）"));
                }

                _consumeLens = !usedCompat;   // 兼容模式已扣费，传送时别重复扣
                _astroId = planet.id;
                _objId = groundStation;
                _startRealtime = Time.realtimeSinceStartup;
                _completeAt = 0f;
                _cancellable = false;
                // The portal does not start here. Tick calls TickWaitView each frame until the
                // view has left the star map, and that then calls StartPortal.
                _phase = Phase.WaitView;
                CloseStarmapAndReturnToMecha();
            }
            catch (Exception e)
            {
                FailWarp("传送失败", planet);
                Plugin.Log.LogWarning("星图星球传送失败: " + e);
            }
        }

        /// <summary>关闭星图界面，并把视角拉回机甲，给"从星图出发"一个干净的起点。</summary>
        private static void CloseStarmapAndReturnToMecha()
        {
            try
            {
                UIRoot ui = UIRoot.instance;
                UIGame uiGame = ui != null ? ui.uiGame : null;
                if (uiGame != null && uiGame.starmap != null && uiGame.starmap.active)
                {
                    uiGame.ShutStarmapImmediately();
                }
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("星图传送：已关闭星图界面，等待视角返回机甲…");
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("关闭星图界面失败: " + e.Message);
                }
            }
        }

        /// <summary>等视角回到机甲（星图关闭 → 视角切回），满足即启动加载。超时兜底防止卡死。</summary>
        private static void TickWaitView(PlanetData planet, float now)
        {
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            bool starmapOpen = uiGame != null && uiGame.starmap != null && uiGame.starmap.active;
            bool viewIsStarmap = UIGame.viewMode == EViewMode.Starmap;

            float elapsed = now - _startRealtime;
            bool timedOut = elapsed > 2.5f;   // 视角切换超时兜底
            // Ready requires the star map to be closed, the view mode to no longer be Starmap, and
            // at least 0.06 s since the click; after 2.5 s it proceeds regardless. For example, a
            // map closed after 0.02 s still waits until 0.06 s.
            bool ready = !starmapOpen && !viewIsStarmap && elapsed >= 0.06f;
            if (!ready && !timedOut)
            {
                return;
            }

            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo("已返回机甲视角（等待 " + elapsed.ToString("0.000") + "s" + (timedOut ? "，超时强制继续" : "") + "），开始生成空间通道");
            }
            // StartPortal resets _startRealtime and switches to Preload.
            StartPortal(planet, _objId);
        }

        // ===== 公共前置检查 =====
        private static bool CanStartTeleport()
        {
            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                return false;
            }
            if (!player.isAlive)
            {
                Tip("机甲已损毁，无法传送", true);
                return false;
            }
            // Also rejects a second click while any phase is active or while the game's own warp
            // or fast travel is running.
            if (_phase != Phase.Idle || player.fastTravelling || player.warping)
            {
                Tip("正在传送中…", true);
                return false;
            }
            return true;
        }

        private static bool RequireLens()
        {
            Player player = GameMain.mainPlayer;
            // Only checks the count; nothing is removed here.
            if (player != null && player.package != null && player.package.GetItemCount(8250) > 0)
            {
                return true;
            }
            Tip("缺少曲率聚焦透镜（每次传送消耗 1 个）", true);
            return false;
        }

        private static bool TakeLens()
        {
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.package == null)
                {
                    return false;
                }
                int lost;
                // Returns true only when at least one item was actually taken from the package.
                if (player.package.TakeItem(8250, 1, out lost) > 0)
                {
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo("传送消耗曲率聚焦透镜 ×1（剩余 " + player.package.GetItemCount(8250) + "）");
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("扣除曲率聚焦透镜失败: " + e.Message);
                }
            }
            return false;
        }

        private static void StartPortal(PlanetData planet, int objId)
        {
            StarData star = planet.star;
            bool remoteStar = star != GameMain.localStar;

            // A pending cleanup for this same star is cancelled, so TickAbandon does not unload a
            // star that is being targeted again.
            AbandonStars.Remove(star);

            _astroId = planet.id;
            _objId = objId;
            _startRealtime = Time.realtimeSinceStartup;
            _completeAt = 0f;
            _cancellable = true;
            _phase = Phase.Preload;

            // A star other than the current one is marked hidden before its load request, so
            // planet simulators created during loading are deactivated by
            // OnPlanetSimulatorCreated.
            if (remoteStar)
            {
                HiddenStarIds.Add(star.id);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("开始跨星系预加载: " + star.displayName + " 行星数=" + star.planetCount);
                }
                try
                {
                    PlanetModelingManager.RequestLoadStar(star);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("请求加载目标星系失败: " + e.Message);
                }
            }
            else if (!planet.loaded && !planet.loading)
            {
                try
                {
                    // On the current star only the target planet is loaded, and only when it is
                    // neither loaded nor already loading.
                    planet.Load();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("请求加载目标星球失败: " + e.Message);
                }
            }
            PortalVfx.Show(star.displayName + " · " + planet.displayName, false);
        }

        private static int FindStationEntityId(PlanetData planet)
        {
            try
            {
                PlanetFactory factory = planet != null ? planet.factory : null;
                if (factory == null || factory.entityPool == null)
                {
                    return 0;
                }
                // Scans from index 1 upward and returns the first entity that has a station and a
                // position away from the origin, so with several stations the lowest id wins; 0 is
                // the result for none.
                for (int i = 1; i < factory.entityPool.Length; i++)
                {
                    EntityData entity = factory.entityPool[i];
                    if (entity.stationId > 0 && entity.pos.sqrMagnitude > 0.01f)
                    {
                        return i;
                    }
                }
            }
            catch { }
            return 0;
        }

        // ===== 预加载星系隐藏控制 =====
        /// <summary>PlanetSimulator.OnCreated 后由补丁调用，隐藏预加载中的外部星系。</summary>
        internal static void OnPlanetSimulatorCreated(PlanetSimulator sim, PlanetData planet)
        {
            try
            {
                if (sim == null || planet == null || sim.gameObject == null)
                {
                    return;
                }
                if (!HiddenStarIds.Contains(planet.star.id))
                {
                    return;
                }
                // A star that has already become local is never hidden, even if its id is still in
                // the set.
                if (GameMain.localStar == planet.star)
                {
                    return;
                }
                if (sim.gameObject.activeSelf)
                {
                    sim.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        public static void Tick()
        {
            // Visuals and any pending cleanup update every frame, even while Idle.
            PortalVfx.UpdateVisual();
            TickAbandon();

            if (_phase == Phase.Idle)
            {
                return;
            }

            try
            {
                float now = Time.realtimeSinceStartup;
                // Frame time is clamped to between 0 and 0.1 s before it is passed to the progress
                // display.
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);

                // Hard limit of 120 s measured from _startRealtime, applied in every phase.
                if (now - _startRealtime > 120f)
                {
                    PlanetData t = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(_astroId) : null;
                    FailWarp("传送失败：加载超时", t);
                    return;
                }

                Player player = GameMain.mainPlayer;
                // If the player dies or the game data disappears, the teleport stops without a
                // tip, and a foreign star still being preloaded is queued for unloading.
                if (player == null || !player.isAlive || GameMain.data == null || GameMain.galaxy == null)
                {
                    PlanetData t = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(_astroId) : null;
                    CancelQuietly();
                    if (t != null && t.star != GameMain.localStar && HiddenStarIds.Contains(t.star.id))
                    {
                        AbandonStar(t.star);
                    }
                    return;
                }

                PlanetData planet = GameMain.galaxy.PlanetById(_astroId);
                if (planet == null)
                {
                    FailWarp("传送失败：目标星球不存在", null);
                    return;
                }

                // Escape cancels only during Preload; WaitView and the short Complete hold cannot
                // be cancelled.
                if (_cancellable && _phase == Phase.Preload && Input.GetKeyDown(KeyCode.Escape))
                {
                    bool wasRemote = planet.star != GameMain.localStar;
                    CancelQuietly();
                    if (wasRemote)
                    {
                        AbandonStar(planet.star);
                    }
                    Tip("已取消传送", true);
                    return;
                }

                switch (_phase)
                {
                    case Phase.WaitView:
                        TickWaitView(planet, now);
                        break;
                    case Phase.Preload:
                        TickPreload(planet, now, dt);
                        break;
                    case Phase.Complete:
                        TickComplete(planet, now);
                        break;
                }
            }
            catch (Exception e)
            {
                PlanetData t = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(_astroId) : null;
                FailWarp("传送失败", t);
                Plugin.Log.LogWarning("传送轮询异常: " + e);
            }
        }

        private static void TickPreload(PlanetData planet, float now, float dt)
        {
            StarData star = planet.star;
            bool remoteStar = star != GameMain.localStar;

            if (remoteStar)
            {
                // Re-adding the id and re-hiding every frame catches planets that finished loading
                // since the last check.
                HiddenStarIds.Add(star.id);
                HideLoadedStarPlanets(star);
            }

            // Issues the load request again if the planet is neither loaded nor loading.
            if (!planet.loaded && !planet.loading)
            {
                if (remoteStar)
                {
                    if (!star.loaded)
                    {
                        PlanetModelingManager.RequestLoadStar(star);
                    }
                }
                else
                {
                    planet.Load();
                }
            }

            // Ready requires the planet to be loaded and, for a foreign star, the whole star too.
            // Even when ready at once, completion waits until 0.95 s after StartPortal.
            bool ready = planet.loaded && (!remoteStar || star.loaded);
            if (ready && now - _startRealtime >= 0.95f)
            {
                BeginComplete(now);
                return;
            }

            float ratio = remoteStar ? StarModelProgress(star) : ModelingProgress(planet);
            // Maps a ratio of 0 to 1 onto 0.05 to 0.95; for example, a ratio of 0.5 gives 0.5 and
            // 0 gives 0.05. UpdateCharging further caps the value at 0.97.
            float progress = 0.05f + 0.90f * ratio;
            UpdateCharging(ready ? "机甲激光注入能量中…" : "正在加载星球数据与影像…", progress, now, dt);
        }

        private static void BeginComplete(float now)
        {
            _phase = Phase.Complete;
            _completeAt = now;
            PortalVfx.Complete();
        }

        private static void TickComplete(PlanetData planet, float now)
        {
            // Holds 0.10 s after BeginComplete before the warp runs.
            if (now - _completeAt < 0.10f)
            {
                return;
            }
            // The phase returns to Idle before the warp, so the state is already reset whether
            // ExecuteWarp succeeds, fails or throws.
            _phase = Phase.Idle;

            if (ExecuteWarp(planet, _objId))
            {
                Tip("已传送至 " + planet.star.displayName + " · " + planet.displayName + (_objId > 0 ? " 的物流站" : ""), true);
                if (Plugin.Log != null)
                {
                    Player p = GameMain.mainPlayer;
                    Plugin.Log.LogInfo("传送完成: " + planet.star.displayName + " · " + planet.displayName + " objId=" + _objId + " localPos=" + (p != null ? p.transform.localPosition.ToString() : "-") + " localStar=" + (GameMain.localStar != null ? GameMain.localStar.displayName : "-") + " factoryLoading=" + planet.factoryLoading + " factoryLoaded=" + planet.factoryLoaded);
                }
            }
            else
            {
                // RequireLens shows its own tip when the lens was missing.
                if (!_consumeLens || RequireLens())
                {
                    Tip("传送失败：目标物流站不存在", true);
                }
                AbandonStar(planet.star);
            }

            PortalVfx.FadeOut(0.45f);
            // Restores the default, so the next teleport charges a lens unless a Compat payment
            // clears it again.
            _consumeLens = true;
        }

        // ===== 进度条 =====
        private static void UpdateCharging(string status, float targetProgress, float now, float dt)
        {
            PortalVfx.SetStatus(status);
            PortalVfx.SetHint(_cancellable ? "按 ESC 取消传送" : "");
            // The progress passed on never exceeds 0.97.
            PortalVfx.SetProgress(Mathf.Clamp(targetProgress, 0f, 0.97f), dt);
        }

        private static void FailWarp(string message, PlanetData planet)
        {
            _phase = Phase.Idle;
            PortalVfx.Hide();
            Tip(message, true);
            // Only a star still in HiddenStarIds and not local is queued for unloading; the
            // current star is never unloaded from here.
            if (planet != null && planet.star != null && HiddenStarIds.Contains(planet.star.id) && planet.star != GameMain.localStar)
            {
                AbandonStar(planet.star);
            }
        }

        /// <summary>
        /// Unlike FailWarp, this shows no tip and queues no cleanup; callers queue the star
        /// themselves where needed.
        /// </summary>
        private static void CancelQuietly()
        {
            _phase = Phase.Idle;
            PortalVfx.Hide();
        }

        // ===== 预加载的外部星系隐藏 =====
        private static void HideLoadedStarPlanets(StarData star)
        {
            if (star == null || GameMain.localStar == star)
            {
                return;
            }
            // Deactivates only planets that are already loaded and have a game object; the rest
            // are caught on later ticks or by OnPlanetSimulatorCreated.
            for (int i = 0; i < star.planetCount; i++)
            {
                PlanetData p = star.planets[i];
                if (p == null || !p.loaded || p.gameObject == null)
                {
                    continue;
                }
                if (p.gameObject.activeSelf)
                {
                    p.gameObject.SetActive(false);
                }
            }
        }

        private static void AbandonStar(StarData star)
        {
            // Stars not in HiddenStarIds are ignored, so a star that ExecuteWarp removed from the
            // set on arrival is never queued.
            if (star == null || !HiddenStarIds.Contains(star.id))
            {
                return;
            }
            if (!AbandonStars.Contains(star))
            {
                AbandonStars.Add(star);
            }
        }

        private static void TickAbandon()
        {
            StarData star = AbandonStars.Count > 0 ? AbandonStars[0] : null;
            if (star == null)
            {
                return;
            }
            try
            {
                // If the player has reached this star in the meantime, its planets are kept.
                if (GameMain.localStar == star)
                {
                    AbandonStars.Remove(star);
                    return;
                }
                // Unloading waits while any planet or factory of the star is still loading; the
                // check repeats on the next frame.
                for (int i = 0; i < star.planetCount; i++)
                {
                    PlanetData p = star.planets[i];
                    if (p != null && (p.loading || p.factoryLoading))
                    {
                        return;
                    }
                }

                // The id leaves the set before unloading, so the star is no longer hidden if it is
                // loaded again later.
                HiddenStarIds.Remove(star.id);
                AbandonStars.Remove(star);

                for (int i = 0; i < star.planetCount; i++)
                {
                    PlanetData p = star.planets[i];
                    if (p != null && (p.loaded || p.factoryLoaded))
                    {
                        p.Unload();
                    }
                }
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("已清理放弃的预加载星系: " + star.displayName);
                }
            }
            catch (Exception e)
            {
                // On an exception the pending cleanup is dropped and not retried.
                AbandonStars.Remove(star);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("清理预加载星系异常: " + e.Message);
                }
            }
        }

        // ===== 实际瞬移 =====
        private static bool ExecuteWarp(PlanetData planet, int entityId)
        {
            Vector3 target;
            EMovementState state;
            // The landing point is resolved before the lens is taken, so a missing station costs
            // nothing.
            if (!ResolveLanding(planet, entityId, out target, out state))
            {
                return false;
            }

            // The warp stops if the lens can no longer be taken, for example when it left the
            // package during preload.
            if (_consumeLens && !TakeLens())
            {
                return false;
            }

            GameData data = GameMain.data;
            StarData star = planet.star;

            // 若是从非本地星系预加载过来，必须显式 ArriveStar 才会把 localStar 切到这颗星。
            if (data.localStar != star)
            {
                HiddenStarIds.Remove(star.id);
                data.ArriveStar(star);
            }

            UniverseSimulator sim = GameMain.universeSimulator;
            // SetLocalStar runs when the simulator array is missing or its length differs from
            // this star's planet count.
            if (sim != null && (sim.planetSimulators == null || sim.planetSimulators.Length != star.planetCount))
            {
                sim.SetLocalStar(star);
            }

            // 外星系预加载时隐藏，落地前恢复所有已加载行星的可见性，避免残留隐藏造成视觉空白。
            if (sim != null && sim.planetSimulators != null)
            {
                for (int i = 0; i < star.planetCount; i++)
                {
                    PlanetData p = star.planets[i];
                    if (p == null || !p.loaded || p.gameObject == null)
                    {
                        continue;
                    }
                    PlanetSimulator simulator = p.gameObject.GetComponent<PlanetSimulator>();
                    if (simulator == null)
                    {
                        continue;
                    }
                    // A simulator created while hidden is placed into its slot by planet index,
                    // but only if that slot is empty.
                    if (p.index >= 0 && p.index < sim.planetSimulators.Length
                        && sim.planetSimulators[p.index] == null)
                    {
                        sim.planetSimulators[p.index] = simulator;
                    }
                    if (!p.gameObject.activeSelf)
                    {
                        p.gameObject.SetActive(true);
                    }
                    if (p.bodyObject != null && !p.bodyObject.activeSelf)
                    {
                        p.bodyObject.SetActive(true);
                    }
                }
            }

            // ArrivePlanet runs after the star switch and after visibility has been restored.
            if (data.localPlanet != planet)
            {
                data.ArrivePlanet(planet);
            }

            // RefreshSimulators reads the player's new positions, so it has to follow
            // ApplyTeleport.
            ApplyTeleport(planet, target, state);
            RefreshSimulators(star);
            AlignCamera();
            return true;
        }

        private static void RefreshSimulators(StarData star)
        {
            try
            {
                if (star == null)
                {
                    return;
                }
                // Runs only when the star is now local; planets still loading, or whose factories
                // are loading, are skipped.
                if (star != GameMain.localStar)
                {
                    return;
                }
                if (GameMain.universeSimulator == null)
                {
                    return;
                }

                Player player = GameMain.mainPlayer;
                // Falls back to zero positions when there is no player.
                VectorLF3 mineUniversalPosition = player != null ? player.uPosition : VectorLF3.zero;
                Vector3 mineLocalPosition = player != null ? player.transform.localPosition : Vector3.zero;

                for (int i = 0; i < star.planetCount; i++)
                {
                    PlanetData p = star.planets[i];
                    if (p == null || !p.loaded || p.gameObject == null || p.loading || p.factoryLoading)
                    {
                        continue;
                    }
                    PlanetSimulator simulator = p.gameObject.GetComponent<PlanetSimulator>();
                    if (simulator == null)
                    {
                        continue;
                    }
                    simulator.UpdateUniversalPosition(mineUniversalPosition, mineLocalPosition);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("刷新星球模拟器异常: " + e.Message);
                }
            }
        }

        private static void AlignCamera()
        {
            try
            {
                GameCamera gameCamera = GameCamera.instance;
                if (gameCamera == null)
                {
                    return;
                }
                // Third-person poses are reset, blending is set to three immediate frames, and
                // each poser is then snapped to its wanted pose.
                gameCamera.ResetAll3rdPersonCameraPoses();
                if (gameCamera.sailPoser != null)
                {
                    gameCamera.sailPoser.ResetVars();
                }
                gameCamera.gameBlender.immediateBlendFrames = 3;
                gameCamera.rtsPoser.ToWanted();
                gameCamera.buildPoser.ToWanted();
                gameCamera.planetPoser.ToWanted();
                gameCamera.sailPoser.ToWanted();
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("对齐镜头异常: " + e.Message);
                }
            }
        }

        private static bool ResolveLanding(PlanetData planet, int entityId, out Vector3 target, out EMovementState state)
        {
            target = Vector3.zero;
            // These defaults are what the caller receives on every false return.
            state = EMovementState.Walk;
            if (planet == null)
            {
                return false;
            }

            if (entityId <= 0)
            {
                // 只点了星球没选物流站：落在星球表面（地面）或气态星外表面靠近处
                Vector3 up = Vector3.up;
                if (planet.type == EPlanetType.Gas)
                {
                    // A gas giant puts the player 25 above the real radius (at least 1), flying;
                    // for example, realRadius 80 gives height 105 above the north pole.
                    target = up * (Mathf.Max(planet.realRadius, 1f) + 25.0f);
                    state = EMovementState.Fly;
                    return true;
                }
                // A solid planet lands at the north pole, 1.5 above the terrain but never below
                // 90% of realRadius; without terrain data it uses realRadius plus 10. For example,
                // realRadius 200 and terrain 203 give 204.5.
                float radius = planet.data != null
                    ? Mathf.Max(planet.data.QueryModifiedHeight(up) + 1.5f, planet.realRadius * 0.9f)
                    : planet.realRadius + 10.0f;
                target = up * radius;
                state = EMovementState.Walk;
                return radius > 0.01f;
            }

            PlanetFactory factory = planet.factory;
            // Rejects ids past the end of the pool, entities without a station, and stations at
            // the origin.
            if (factory == null || entityId >= factory.entityPool.Length)
            {
                return false;
            }
            EntityData entity = factory.entityPool[entityId];
            if (entity.stationId <= 0)
            {
                return false;
            }
            Vector3 sp = entity.pos;
            if (sp.sqrMagnitude < 0.01f)
            {
                return false;
            }

            if (planet.type == EPlanetType.Gas)
            {
                // Places the player 25 beyond the larger of the station's distance and the radius,
                // along the station's direction.
                float r = Mathf.Max(sp.magnitude, planet.realRadius) + 25.0f;
                target = sp.normalized * r;
                state = EMovementState.Fly;
            }
            else
            {
                target = FindLandingPos(planet, sp);
                state = EMovementState.Walk;
            }
            return true;
        }

        private static bool TeleportOnPlanet(PlanetData planet, int entityId)
        {
            Vector3 target;
            EMovementState state;
            if (!ResolveLanding(planet, entityId, out target, out state))
            {
                return false;
            }
            ApplyTeleport(planet, target, state);
            return true;
        }

        private static Vector3 FindLandingPos(PlanetData planet, Vector3 stationPos)
        {
            Vector3 dir = stationPos.normalized;
            float radius = Mathf.Max(planet.realRadius, 1.0f);
            // 采样一圈地形，取最高点，避免落点插进地里
            float sampleAngle = Mathf.Clamp(40.0f / radius, 0.02f, 0.6f);
            Vector3 tangent = Vector3.Cross(dir, Vector3.up);
            // When the direction is almost parallel to up, the cross product vanishes, so right is
            // used instead.
            if (tangent.sqrMagnitude < 0.0001f)
            {
                tangent = Vector3.Cross(dir, Vector3.right);
            }
            tangent.Normalize();
            Vector3 bitangent = Vector3.Cross(dir, tangent).normalized;

            float cos = Mathf.Cos(sampleAngle);
            float sin = Mathf.Sin(sampleAngle);
            Vector3 bestDir = dir;
            float maxRadius = float.NegativeInfinity;
            bool found = false;
            // Samples twelve directions 30 degrees apart on the ring. The station direction itself
            // is not sampled, so the result is always the highest ring point.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2.0f / 12;
                Vector3 offsetDir = (tangent * Mathf.Cos(a) + bitangent * Mathf.Sin(a)).normalized;
                Vector3 sampleDir = (dir * cos + offsetDir * sin).normalized;
                // Without terrain data every sample gets the same height, so the first sample is
                // kept.
                float h = planet.data != null ? planet.data.QueryModifiedHeight(sampleDir) : radius;
                if (!found || h > maxRadius)
                {
                    found = true;
                    maxRadius = h;
                    bestDir = sampleDir;
                }
            }
            if (!found)
            {
                maxRadius = radius;
            }

            // Lands one unit above the higher of the best height and 90% of the radius; for
            // example, radius 200 and best height 198 give 199.
            float finalRadius = Mathf.Max(maxRadius, radius * 0.9f) + 1.0f;
            return bestDir * finalRadius;
        }

        private static void ApplyTeleport(PlanetData planet, Vector3 localPos, EMovementState state)
        {
            Player player = GameMain.mainPlayer;
            PlayerController controller = player.controller;

            // All motion and pending commands are cleared before moving, so no velocity carries
            // across the jump.
            controller.velocity = Vector3.zero;
            if (controller.rigid != null)
            {
                controller.rigid.velocity = Vector3.zero;
            }
            controller.ClearForce();
            player.uVelocity = VectorLF3.zero;
            player.warpCommand = false;
            try
            {
                controller.actionInspect.InspectNothing();
                player.ClearOrders();
            }
            catch { }

            // Local position and rotation are set relative to the planet. The universe position is
            // then the planet's universe position plus the local point rotated by the planet's
            // runtime rotation.
            Quaternion surfaceRot = Maths.SphericalRotation(localPos, 0.0f);
            player.transform.localPosition = localPos;
            player.transform.localRotation = surfaceRot;
            player.transform.localScale = Vector3.one;
            player.uPosition = planet.uPosition + (VectorLF3)(planet.runtimeRotation * localPos);
            player.uRotation = planet.runtimeRotation * surfaceRot;

            if (player.cameraTarget != null)
            {
                player.cameraTarget.localPosition = Vector3.zero;
                player.cameraTarget.localRotation = Quaternion.identity;
            }

            // The movement state is set on both the controller and the player.
            controller.movementStateInFrame = state;
            player.movementState = state;

            try
            {
                if (GameMain.data != null)
                {
                    GameMain.data.DetermineRelative();
                }
            }
            catch { }
            try
            {
                controller.actionSail.ResetSailState();
            }
            catch { }
        }

        // ===== 加载进度估算 =====
        private static float ModelingProgress(PlanetData planet)
        {
            if (planet != null && planet.loaded)
            {
                return 1f;
            }
            try
            {
                // When this planet is the one being modelled, stage s gives (s + 0.25) / 5; for
                // example, stage 2 gives 0.45, and stage 5 or above is clamped to 1.
                if (ModelingPlanetField != null && ModelingStageField != null
                    && ReferenceEquals(ModelingPlanetField.GetValue(null), planet))
                {
                    object stage = ModelingStageField.GetValue(null);
                    return Mathf.Clamp01((Convert.ToInt32(stage) + 0.25f) / 5f);
                }
            }
            catch { }
            // Otherwise fixed estimates are used: 0.60 once terrain data exists, 0.12 while
            // loading, and 0.02 before loading starts.
            if (planet != null && planet.data != null)
            {
                return 0.60f;   // 已经有数据，下一步生成模型
            }
            return planet != null && planet.loading ? 0.12f : 0.02f;
        }

        private static float StarModelProgress(StarData star)
        {
            // A star without planets counts as fully loaded.
            if (star == null || star.planetCount <= 0)
            {
                return 1f;
            }
            if (star.loaded)
            {
                return 1f;
            }
            int readyCount = 0;
            float modeling = 0f;
            try
            {
                PlanetData modelingPlanet = ModelingPlanetField != null ? ModelingPlanetField.GetValue(null) as PlanetData : null;
                for (int i = 0; i < star.planetCount; i++)
                {
                    PlanetData p = star.planets[i];
                    if (p == null)
                    {
                        readyCount++;   // planets 数组中间可能有空洞
                        continue;
                    }
                    if (p.loaded)
                    {
                        readyCount++;
                    }
                    else if (modelingPlanet != null && ReferenceEquals(modelingPlanet, p)
                             && ModelingStageField != null)
                    {
                        object stage = ModelingStageField.GetValue(null);
                        modeling = Mathf.Clamp01((Convert.ToInt32(stage) + 0.25f) / 5f);
                    }
                }
            }
            catch { }
            // Each loaded planet or null slot counts as 1, plus the partial stage of the planet
            // being modelled. For example, 4 planets with 2 loaded and one at stage 1 give (2 +
            // 0.25) / 4 = 0.5625.
            float ratio = (readyCount + modeling) / star.planetCount;
            return Mathf.Clamp01(ratio);
        }

        private static void Tip(string text, bool sound = true)
        {
            try
            {
                UIRealtimeTip.Popup(text, sound, 0);
            }
            catch { }
        }
    }
}

/*
 * Turns the star map's fast-travel button into a planet-teleport button through Harmony patches on
 * UIStarmap. After each cursor-view update, the postfix decides whether the button should be
 * shown. The first time it sees a given star map instance, it also relabels the button. A prefix
 * on the button's click handler passes the focused planet to
 * StationTeleport.OnPlanetTeleportClicked and stops the game's own fast travel from running. When
 * no planet is focused, the original handler runs unchanged.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace StationTeleport
{
    // 星图界面上隐藏"快速移动"按钮，改为复用它的位置显示"星球传送"按钮：
    // 选中某颗星球后点击按钮，传送到该星球的物流站（或落在星球表面）。
    [HarmonyPatch(typeof(UIStarmap))]
    internal static class StarmapTeleportPatch
    {
        /// <summary>
        /// Star map instance whose button was last relabelled, so the label is rewritten once per
        /// instance rather than on every refresh.
        /// </summary>
        private static UIStarmap _labelInstance;

        // 星图界面刷新时同步按钮状态
        [HarmonyPatch(nameof(UIStarmap.UpdateCursorView))]
        [HarmonyPostfix]
        private static void Postfix_UpdateCursorView(UIStarmap __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                UIButton btn = __instance.fastTravelButton;
                if (btn == null || btn.gameObject == null)
                {
                    return;
                }

                Player player = GameMain.mainPlayer;
                PlanetData focus = __instance.focusPlanet != null ? __instance.focusPlanet.planet : null;
                // The button shows only when every condition holds: a focused planet,
                // routeSelectMode 0, a living player who is neither warping nor fast-travelling,
                // no teleport in any phase, a target other than the current planet, and the Compat
                // check passing.
                bool available = focus != null
                    && __instance.routeSelectMode == 0
                    && player != null && player.isAlive
                    && focus != GameMain.localPlanet   // 同星球走区内传送，不需要星图按钮
                    && !player.warping && !player.fastTravelling
                    && !StationTeleport.IsPortalBusy
                    && Compat.StarmapButtonVisible();  // 与兼容快速移动二选一，避免重复

                // Comparing activeSelf first means SetActive is called only when the visibility
                // actually changes, not on every refresh.
                if (btn.gameObject.activeSelf != available)
                {
                    btn.gameObject.SetActive(available);
                }

                if (available)
                {
                    if (btn.button != null)
                    {
                        btn.button.interactable = !StationTeleport.IsPortalBusy;
                    }
                    if (_labelInstance != __instance)
                    {
                        _labelInstance = __instance;
                        TryRenameLabel(btn);
                    }
                }
            }
            catch (Exception e)
            {
                // The warning is written only on frames whose count is a multiple of 600, and
                // other exceptions are dropped silently, so an error that recurs each refresh does
                // not flood the log.
                if (Time.frameCount % 600 == 0 && Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("星图传送按钮刷新异常: " + e.Message);
                }
            }
        }

        // 点击"星球传送"（拦截原有的快速移动）
        [HarmonyPatch("OnFastTravelButtonClick")]
        [HarmonyPrefix]
        private static bool Prefix_OnFastTravelButtonClick(UIStarmap __instance, int obj)
        {
            try
            {
                PlanetData focus = __instance != null && __instance.focusPlanet != null
                    ? __instance.focusPlanet.planet
                    : null;
                if (focus == null)
                {
                    return true;  // 无目标，交给原逻辑
                }
                StationTeleport.OnPlanetTeleportClicked(focus);
                // Returning false skips the original OnFastTravelButtonClick, so the game's own
                // fast travel never runs once a target planet exists.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("星图传送点击异常: " + e);
                // Even on an exception the original handler is skipped.
                return false;
            }
        }

        // 把按钮下的文本改成"星球传送"
        // 若游戏文本表里没有这个键（Translate 会回传键名本身），就保持原文。
        private static void TryRenameLabel(UIButton btn)
        {
            if (btn == null)
            {
                return;
            }
            string newName = Localization.Translate("StationTeleport.UI.PlanetTeleport");
            if (string.IsNullOrEmpty(newName) || newName == "StationTeleport.UI.PlanetTeleport")
            {
                return;
            }
            // The true argument includes inactive children, so labels under hidden parts of the
            // button are renamed as well.
            Text[] texts = btn.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                Text label = texts[i];
                if (label == null)
                {
                    continue;
                }
                string cur = label.text ?? "";
                // Only labels whose text contains one of these fast-travel captions are replaced,
                // so other texts under the button keep their content; a label already renamed no
                // longer matches on later calls.
                if (cur.IndexOf("快速移动", StringComparison.Ordinal) >= 0
                    || cur.IndexOf("快速传送", StringComparison.Ordinal) >= 0
                    || cur.IndexOf("Quick", StringComparison.OrdinalIgnoreCase) >= 0
                    || cur.IndexOf("Fast Travel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    label.text = newName;
                }
            }
        }
    }
}

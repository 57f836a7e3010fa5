/*
 * While the teleport laser is channelling, this runs after the game computes the player animator's
 * skill weights and eases the main player's mining weight toward 1, so the mech shows its
 * mining-laser pose.
 */
using HarmonyLib;
using UnityEngine;

namespace StationTeleport
{
    // 让机甲看起来正在蓄力激光
    // 没有任何逻辑处理，仅做动画
    [HarmonyPatch(typeof(PlayerAnimator), "CalculateSkillWeights")]
    internal static class MechaActionPatch
    {
        private static void Postfix(PlayerAnimator __instance)
        {
            if (__instance == null || __instance.player == null || __instance.player != GameMain.mainPlayer) return;
            if (!StationTeleport.IsLaserChanneling) return;
            float step = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);                    // 限制单帧步长，掉帧/读条末帧突跳也不卡顿
            // With the 0.05 s cap, each frame moves the weight by up to about 0.42, so it goes
            // from 0 to 1 in about 0.12 s of frame time.
            __instance.miningWeight = Mathf.MoveTowards(__instance.miningWeight, 1f, step / 0.12f);
        }
    }
}

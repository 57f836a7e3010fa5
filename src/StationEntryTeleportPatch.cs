/*
 * Puts a teleport button on each station entry of the logistics control-panel list through a
 * Harmony postfix on UIControlPanelStationEntry.SetTarget. The button is added the first time an
 * entry is set up and kept when the pooled entry is bound to another station; its click hands the
 * entry to StationTeleport.OnTeleportClicked, which reads the entry's target at that moment.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace StationTeleport
{
    // 物流控制面板里每个物流站条目右侧加一个"传送"按钮
    [HarmonyPatch(typeof(UIControlPanelStationEntry))]
    internal static class StationEntryTeleportPatch
    {
        private const string ButtonName = "station-teleport-button";

        [HarmonyPatch(nameof(UIControlPanelStationEntry.SetTarget))]
        [HarmonyPostfix]
        private static void Postfix_SetTarget(UIControlPanelStationEntry __instance)
        {
            try
            {
                if (__instance == null || __instance.gameObject == null)
                {
                    return;
                }
                // 条目是池化复用的：按钮已在就不再加
                Button[] buttons = __instance.GetComponentsInChildren<Button>(true);
                for (int i = 0; i < buttons.Length; i++)
                {
                    if (buttons[i] != null && buttons[i].gameObject.name == ButtonName)
                    {
                        return;
                    }
                }

                var go = new GameObject(ButtonName, typeof(RectTransform));
                go.layer = __instance.gameObject.layer;
                var rt = (RectTransform)go.transform;
                rt.SetParent(__instance.transform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
                rt.pivot = new Vector2(1f, 0.5f);
                rt.anchoredPosition = new Vector2(-8f, 0f);
                rt.sizeDelta = new Vector2(48f, 22f);
                Image bg = go.AddComponent<Image>();
                bg.color = new Color(0.24f, 0.6f, 0.9f, 0.8f);
                Button button = go.AddComponent<Button>();
                button.onClick.AddListener(() => StationTeleport.OnTeleportClicked(__instance));
                Text label = UiKit.CreateText(rt, "label", 12, Color.white, TextAnchor.MiddleCenter, FontStyle.Normal);
                label.text = "传送";
            }
            catch (Exception e)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("物流列表传送按钮注入异常: " + e.Message);
                }
            }
        }
    }
}

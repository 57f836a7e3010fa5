/*
 * Small UI helpers shared by the plug-in's overlays: a centred label under a parent, and the font
 * the game's own UI already uses, borrowed from the first labelled text under UIRoot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StationTeleport
{
    internal static class UiKit
    {
        internal static Text CreateText(Transform parent, string name, int size, Color color, TextAnchor anchor, FontStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            Text t = go.AddComponent<Text>();
            t.font = GameFont();
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.fontStyle = style;
            t.raycastTarget = false;
            return t;
        }

        // 借用游戏 UI 已在用的字体；UI 还没建好时返回 null
        internal static Font GameFont()
        {
            UIRoot ui = UIRoot.instance;
            if (ui == null) return null;
            Text[] texts = ui.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i].font != null) return texts[i].font;
            }
            return null;
        }
    }
}

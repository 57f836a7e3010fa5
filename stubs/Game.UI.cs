// Stand-in for the game's UI: UIRoot with its overlay canvases, UIGame with the star map and view
// mode, UIStarmap and its fast-travel UIButton, the control-panel station entry with its target,
// and UIRealtimeTip (keeps the tips it shows). Objects hold plain state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum EViewMode { Normal, Build, Starmap }

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas;
    public Canvas overlayCanvasTop;
}

public class UIGame : MonoBehaviour
{
    public static EViewMode viewMode = EViewMode.Normal;
    public UIStarmap starmap;

    public void OpenStarmap() { starmap.active = true; viewMode = EViewMode.Starmap; }
    public void ShutStarmapImmediately() { starmap.active = false; viewMode = EViewMode.Normal; }
}

public class UIStarmapPlanet
{
    public PlanetData planet;
}

public class UIStarmap : MonoBehaviour
{
    public bool active;
    public UIButton fastTravelButton;
    public UIStarmapPlanet focusPlanet;
    public int routeSelectMode;
    /// <summary>How many times the game's own fast travel ran.</summary>
    public int fastTravelCount;

    public void _OnCreate() { fastTravelButton.onClick += OnFastTravelButtonClick; }

    /// <summary>The game's refresh of the cursor panel; the plug-in's postfix decides the button.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursorView() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnFastTravelButtonClick(int obj) { fastTravelCount++; }
}

public class UIButton : MonoBehaviour
{
    public Button button;
    public int data;
    public event Action<int> onClick;

    /// <summary>A pointer click: raises onClick when the button can be used.</summary>
    public void OnPointerClick()
    {
        if (gameObject.activeSelf && (button == null || button.interactable) && onClick != null) onClick(data);
    }
}

public struct ControlPanelTarget
{
    public int astroId, objId;
    public ControlPanelTarget(int astroId, int objId) { this.astroId = astroId; this.objId = objId; }
}

public class UIControlPanelStationEntry : MonoBehaviour
{
    public ControlPanelTarget target;
    public bool isTargetDataValid;

    /// <summary>The list binds a pooled entry to a station whenever it shows that entry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(ControlPanelTarget _target)
    {
        target = _target;
        isTargetDataValid = GameMain.galaxy != null && GameMain.galaxy.PlanetById(_target.astroId) != null;
    }
}

public static class UIRealtimeTip
{
    public static readonly List<string> shown = new List<string>();
    public static void Popup(string text, bool sound = true, int delay = 0) { shown.Add(text); }
}

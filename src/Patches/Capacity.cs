using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CrackLargerLobbies.Config;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// Host-side counter override: the network manager's maxConnections is forced to the
/// configured cap as soon as it wakes, instead of assuming the game's default.
/// </summary>
[HarmonyPatch(typeof(MyNetworkManager), "Awake")]
internal static class P_Cap_Awake
{
    /// <summary>
    /// A postfix, so it overrides whatever the manager's own Awake left in maxConnections.
    /// </summary>
    static void Postfix(MyNetworkManager __instance)
    {
        try
        {
            int was = __instance.maxConnections;
            __instance.maxConnections = ModConfig.CapValue;
            Plugin.Log.LogInfo("[LL] cap: maxConnections " + was + " -> " + __instance.maxConnections);
        }
        catch (Exception e) { Plugin.Fault("Cap.Awake", e); }
    }
}

/// <summary>
/// HostLobby starts the lobby, so the counter is pinned again right here rather than
/// trusting Awake to have run first.
/// </summary>
[HarmonyPatch(typeof(SteamLobby), "HostLobby")]
internal static class P_Cap_HostLobby
{
    /// <summary>
    /// A prefix, so the cap is in place before HostLobby's body runs.
    /// </summary>
    static void Prefix() => Apply.Cap("HostLobby");
}

public static class Apply
{
    /// <summary>
    /// Pins NetworkManager.maxConnections to the configured cap. A quiet call logs the
    /// change at Info; otherwise finding the counter wrong is logged as a Warning.
    /// </summary>
    public static void Cap(string where, bool quiet = false)
    {
        try
        {
            var nm = NetworkManager.singleton;
            // No manager yet means nothing to pin; a later call site sets it.
            if (nm == null) return;
            int cap = ModConfig.CapValue;
            // Already at the cap: returns without logging, so repeated calls stay quiet.
            if (nm.maxConnections == cap) return;
            if (quiet)
                Plugin.Log.LogInfo("[LL] cap: maxConnections " + nm.maxConnections + " -> " + cap + " (" + where + ")");
            else
                Plugin.Log.LogWarning("[LL] cap: maxConnections was " + nm.maxConnections + " at " + where + ", forcing " + cap);
            // Written after the log line so the message still shows the old value.
            nm.maxConnections = cap;
        }
        catch (Exception e) { Plugin.Fault("Cap." + where, e); }
    }
}

/// <summary>
/// After Mirror's StartHost, NetworkServer.maxConnections and the transport server's own
/// maxConnections are pinned back to the configured cap, so whatever ran before, the
/// number connections are accepted against is the configured one.
/// </summary>
[HarmonyPatch(typeof(NetworkManager), "StartHost")]
[HarmonyPriority(Priority.High)]
internal static class P_Cap_StartHost
{
    /// <summary>
    /// High priority makes this postfix run ahead of default-priority postfixes on StartHost.
    /// </summary>
    static void Postfix()
    {
        try
        {
            int cap = ModConfig.CapValue;
            if (NetworkServer.maxConnections != cap)
            {
                Plugin.Log.LogWarning("[LL] cap: NetworkServer.maxConnections was "
                                      + NetworkServer.maxConnections + ", forcing " + cap);
                NetworkServer.maxConnections = cap;
            }

            var transport = Transport.active;
            if (transport == null) return;
            // The transport's server is reached by field name; a transport without a "server" or
            // "maxConnections" field is left alone.
            var server = Traverse.Create(transport).Field("server").GetValue();
            if (server == null) return; // transport with no server reference: nothing of its own to pin
            var f = Traverse.Create(server).Field("maxConnections");
            if (!f.FieldExists()) return;
            // A maxConnections field that is not an int throws at this cast and is reported as a
            // fault.
            int was = (int)f.GetValue();
            if (was != cap)
            {
                Plugin.Log.LogWarning("[LL] cap: transport server maxConnections was " + was + ", forcing " + cap);
                f.SetValue(cap);
            }
        }
        catch (Exception e) { Plugin.Fault("Cap.StartHost", e); }
    }
}

/// <summary>
/// The cap itself: hand the lowest free index below it to whoever asks.
///
/// Prefix that skips the original; if it throws, the base method runs instead.
/// </summary>
[HarmonyPatch(typeof(GameManager), "GetAvailablePlayerIndex")]
internal static class P_Cap_Index
{
    /// <summary>
    /// One set reused across calls; cleared first so it holds only the current players.
    /// </summary>
    static readonly HashSet<int> Used = new HashSet<int>();

    static bool Prefix(GameManager __instance, ref int __result)
    {
        try
        {
            Used.Clear();
            var players = __instance.players;
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null) Used.Add(players[i].index);
            __result = RoomMath.LowestFreeIndex(Used, ModConfig.CapValue);
            // Skips the base method entirely; __result is the lowest index not in Used, below the
            // cap.
            return false;
        }
        catch (Exception e)
        {
            // Falling through to vanilla on a failure is better than no index at all.
            Plugin.Fault("Cap.Index", e);
            return true;
        }
    }
}

/// <summary>
/// The host's max-players row: a label cloned from the chill-mode row plus a slider
/// cloned from the Settings panel, both bound to the configured cap.
/// </summary>
public static class HostPanelUi
{
    public const string LabelName = "LL_MaxPlayersLabel";
    public const string SliderName = "LL_MaxPlayersSlider";
    public const int SliderMin = 4;

    // Layout of the host panel's toggle rows: the new row sits at RowY, the existing
    // rows start at OldTopY and pitch OldPitch apart before they are restacked.
    const float RowY = -427f;
    const float OldTopY = -320.93f, OldPitch = 83.07f;
    const float NewTopY = -311f, NewPitch = 58f;

    /// <summary>
    /// The template hierarchy is logged once per process, not on every panel open.
    /// </summary>
    static bool _hierarchyLogged;

    public static string Label(int cap) => "MAX PLAYERS: " + cap;

    public static GameObject Ensure(HostPanelController panel)
    {
        if (panel == null) return null;
        var toggle = ChillToggle(panel);
        // Without the chill-mode toggle there is no template, so no row; the self-check then fails
        // on the missing label.
        if (toggle == null) { Plugin.Log.LogWarning("[LL] hostpanel: no _chillModeToggle to clone"); return null; }
        var row = FindRow(toggle.transform, HolidayRow(panel));
        if (row == null) { Plugin.Log.LogWarning("[LL] hostpanel: could not identify the chill-mode row"); return null; }
        var container = row.parent;

        var existing = container.Find(LabelName);
        // OnEnable runs on every open; an existing label means the rows were already restacked,
        // and restacking them again would compress them a second time.
        if (existing != null)
        {
            // Present, so make sure a slider joined it and refresh both in case the
            // config moved on.
            if (container.Find(SliderName) == null)
                AddSlider(container, existing.gameObject, ((RectTransform)existing).anchoredPosition.x);
            Refresh(container);
            return existing.gameObject;
        }

        if (!_hierarchyLogged)
        {
            _hierarchyLogged = true;
            Plugin.Log.LogInfo("[LL] hostpanel template: " + UiKit.Describe(row, depth: 2));
        }

        // The new row lines up with the leftmost existing toggle row.
        float left = float.MaxValue;
        foreach (RectTransform other in LabelRows(container))
        {
            float x = other.anchoredPosition.x;
            if (x < left) left = x;
        }
        // No toggle row to align with: fall back to the measured left edge.
        if (left == float.MaxValue) left = -308f;

        var clone = UiKit.CloneDetached(row.gameObject, container, LabelName);

        // One toggle per row: the label clone must not carry its own copy.
        var stray = clone.GetComponentInChildren<Toggle>(true);
        if (stray != null) UnityEngine.Object.DestroyImmediate(stray.gameObject);

        UiKit.Rect(clone).anchoredPosition = new Vector2(left, RowY);
        var text = UiKit.FirstText(clone);
        if (text != null) text.raycastTarget = false; // label only; the slider takes the clicks
        UiKit.SetText(clone, Label(ModConfig.CapValue));
        clone.SetActive(true);

        // The toggle rows move with it so the menu stays an evenly spaced stack
        // rather than the new row overlapping them.
        float scale = NewPitch / OldPitch;
        // LabelRows skips this mod's own row, so the clone stays at RowY.
        foreach (RectTransform other in LabelRows(container))
        {
            float y = NewTopY + (other.anchoredPosition.y - OldTopY) * scale;
            other.anchoredPosition = new Vector2(other.anchoredPosition.x, y);
        }

        // A missing slider still leaves the label, which is returned either way.
        bool hasSlider = AddSlider(container, clone, left);
        Plugin.Log.LogInfo("[LL] hostpanel: max-players row added (slider="
                           + hasSlider + ", container=" + container.name + ")");
        return clone;
    }

    /// <summary>
    /// Clones the Settings panel's slider next to the label and binds it to the cap.
    /// </summary>
    static bool AddSlider(Transform container, GameObject label, float leftX)
    {
        var source = FindMenuSlider();
        if (source == null)
        {
            Plugin.Log.LogWarning("[LL] hostpanel: no Settings slider to clone yet; "
                                  + "cap stays config-only until the panel is reopened");
            return false;
        }

        var clone = UiKit.CloneDetached(source.gameObject, container, SliderName);
        var ct = UiKit.Rect(clone);
        UiKit.Place(ct, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(leftX + 181f + 40f + 290f, RowY),
                    new Vector2(580f, ct.sizeDelta.y > 0 ? ct.sizeDelta.y : 46f));

        UiKit.BindSlider(clone, SliderMin, 16f, wholeNumbers: true, ModConfig.CapValue,
                         tag: "HostPanel.Slider", onChanged: v =>
        {
            // Rounded and clamped to 4..16; config is written only on an actual change, then the
            // label and NetworkManager follow the config.
            int cap = Mathf.Clamp(Mathf.RoundToInt(v), SliderMin, 16);
            if (ModConfig.Cap != null && ModConfig.Cap.Value != cap) ModConfig.Cap.Value = cap;
            UiKit.SetText(label, Label(ModConfig.CapValue));
            Apply.Cap("HostPanel", quiet: true);
        });
        clone.SetActive(true);
        return true;
    }

    /// <summary>
    /// Reflects the live cap into both controls.
    /// </summary>
    public static void Refresh(Transform container)
    {
        var t = container.Find(LabelName);
        if (t != null) UiKit.SetText(t.gameObject, Label(ModConfig.CapValue));
        var s = container.Find(SliderName);
        var sl = s != null ? s.GetComponentInChildren<Slider>(true) : null;
        // Without notify, so refreshing does not fire onChanged and write the config back.
        if (sl != null) sl.SetValueWithoutNotify(ModConfig.CapValue);
    }

    public static Slider FindSlider(GameObject label)
    {
        var c = label != null && label.transform.parent != null ? label.transform.parent.Find(SliderName) : null;
        return c != null ? c.GetComponentInChildren<Slider>(true) : null;
    }

    public static string CurrentLabel(GameObject label) => UiKit.GetText(label);

    /// <summary>
    /// Toggle rows in the host panel's content container: found by their components
    /// rather than by name, skipping this mod's own row.
    /// </summary>
    static IEnumerable<Transform> LabelRows(Transform container)
    {
        for (int i = 0; i < container.childCount; i++)
        {
            var t = container.GetChild(i);
            // This mod's own row and slider are skipped so alignment and restacking only see the
            // original rows.
            if (t.name == LabelName || t.name == SliderName) continue;
            // A row needs a TMP_Text on its root and a Toggle somewhere beneath it.
            if (t.GetComponent<TMP_Text>() == null) continue;
            if (t.GetComponentInChildren<Toggle>(true) == null) continue;
            yield return t;
        }
    }

    static readonly AccessTools.FieldRef<HostPanelController, Toggle> ChillToggle =
        AccessTools.FieldRefAccess<HostPanelController, Toggle>("_chillModeToggle");
    static readonly AccessTools.FieldRef<HostPanelController, GameObject> HolidayRow =
        AccessTools.FieldRefAccess<HostPanelController, GameObject>("_holidayThemeRow");

    /// <summary>
    /// The toggle's own row: the ancestor of the toggle that is a direct child of the
    /// container holding the holiday row. Failing that, the toggle's parent when it
    /// holds exactly one toggle.
    /// </summary>
    static Transform FindRow(Transform toggle, GameObject holidayRow)
    {
        if (holidayRow != null && holidayRow.transform.parent != null)
        {
            var holder = holidayRow.transform.parent;
            // Walks up from the toggle until the next parent is the container holding the holiday
            // row.
            for (var t = toggle; t != null && t.parent != null; t = t.parent)
                if (t.parent == holder) return t;
        }
        var parent = toggle.parent;
        // Fallback: the parent must have a parent of its own to act as container, and hold exactly
        // one toggle so it is a single row, not a whole list.
        if (parent != null && parent.parent != null
            && parent.GetComponentsInChildren<Toggle>(true).Length == 1)
            return parent;
        return null;
    }

    /// <summary>
    /// A live slider borrowed from the Settings panel, located the same way the Settings
    /// card does.
    /// </summary>
    static Slider FindMenuSlider()
    {
        var panel = UnityEngine.Object.FindFirstObjectByType<SettingsPanel>(FindObjectsInactive.Include);
        if (panel != null && SettingsUi.Locate(panel, out _, out _, out var slider))
            return slider;
        return null;
    }
}

[HarmonyPatch(typeof(HostPanelController), "OnEnable")]
internal static class P_HostPanel_OnEnable
{
    static void Postfix(HostPanelController __instance)
    {
        try { HostPanelUi.Ensure(__instance); }
        catch (Exception e) { Plugin.Fault("HostPanel.OnEnable", e); }
    }
}

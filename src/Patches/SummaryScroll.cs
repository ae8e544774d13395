using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// The shift summary card holds a fixed number of rows; past that the crew rows are put in a
/// scroll view, so none is cut off at the card's foot.
/// </summary>
public static class SummaryScroll
{
    public const string ViewportName = "LL_SummaryViewport";

    static readonly AccessTools.FieldRef<ShiftCompleteUI, RectTransform> RowsRef =
        AccessTools.FieldRefAccess<ShiftCompleteUI, RectTransform>("_rows");

    /// <summary>
    /// Moves the card to a normalized position (1 the top, 0 the foot) and returns where it is;
    /// a card that does not scroll stays at the top.
    /// </summary>
    public static float ScrollTo(ShiftCompleteUI ui, float normalized)
    {
        var sr = ui.GetComponentInChildren<ScrollRect>(true);
        if (sr == null) return 1f;
        sr.verticalNormalizedPosition = normalized;
        return sr.verticalNormalizedPosition;
    }

    public static string Describe(ShiftCompleteUI ui)
    {
        var rows = RowsRef(ui);
        int n = 0;
        for (int i = 0; rows != null && i < rows.childCount; i++)
            if (rows.GetChild(i).gameObject.activeSelf) n++;
        var sr = ui.GetComponentInChildren<ScrollRect>(true);
        return "rows=" + n + " scroll=" + (sr != null && sr.vertical)
               + " at=" + (sr != null ? sr.verticalNormalizedPosition.ToString("F2") : "-")
               + " shown=" + ui.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Puts the rows container in a clipped viewport with a vertical ScrollRect (once), sizes the
    /// content to its rows, and starts at the top.
    /// </summary>
    public static void Wrap(ShiftCompleteUI ui)
    {
        var rows = RowsRef(ui);
        if (rows == null || rows.parent == null) return;
        var sr = rows.parent.GetComponent<ScrollRect>();
        if (rows.parent.name != ViewportName)
        {
            var viewport = new GameObject(ViewportName, typeof(RectTransform));
            var vr = UiKit.Rect(viewport);
            vr.SetParent(rows.parent);
            vr.SetSiblingIndex(rows.GetSiblingIndex());
            UiKit.Place(vr, rows.anchorMin, rows.anchorMax, rows.pivot, rows.anchoredPosition, rows.sizeDelta);
            viewport.AddComponent<RectMask2D>();
            rows.SetParent(vr);
            UiKit.Place(rows, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero);
            sr = viewport.AddComponent<ScrollRect>();
            sr.viewport = vr;
            sr.content = rows;
            sr.horizontal = false;
            sr.vertical = true;
        }

        // The content's height is what its layout group stacks: padding, rows and the spacing between.
        var vlg = rows.GetComponent<VerticalLayoutGroup>();
        float height = vlg != null ? vlg.padding.top + vlg.padding.bottom : 0f;
        int shown = 0;
        for (int i = 0; i < rows.childCount; i++)
        {
            var row = rows.GetChild(i);
            if (!row.gameObject.activeSelf) continue;
            var le = row.GetComponent<LayoutElement>();
            height += le != null && le.preferredHeight >= 0f ? le.preferredHeight : ((RectTransform)row).sizeDelta.y;
            shown++;
        }
        if (vlg != null && shown > 1) height += vlg.spacing * (shown - 1);
        rows.sizeDelta = new Vector2(rows.sizeDelta.x, height);
        sr.verticalNormalizedPosition = 1f;
    }
}

[HarmonyPatch(typeof(ShiftCompleteUI), nameof(ShiftCompleteUI.ShowSummary))]
internal static class P_Summary_Scroll
{
    static void Postfix(ShiftCompleteUI __instance)
    {
        try { SummaryScroll.Wrap(__instance); }
        catch (Exception e) { Plugin.Fault("Summary.Scroll", e); }
    }
}

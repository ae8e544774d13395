/*
 * Adds a "LARGER LOBBIES" card to the game's settings panel by cloning the General card and one of
 * its plain toggle rows. Each row is bound to a bool config entry. The OnEnable postfix calls
 * Ensure, which finds the General card through the FoV slider's ancestors. If a card with this
 * name already exists, Ensure refreshes it; otherwise it clones the General card and lets Build
 * restyle it and add the rows. Tweaks() is the single list that Build, Refresh and Verify all
 * walk, and the "LL_Row_" + Key object names tie their rows together. Verify reports mismatches as
 * strings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CrackLargerLobbies.Config;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrackLargerLobbies.Patches;

public static class SettingsUi
{
    /// <summary>
    /// Ensure looks this name up under the General card's parent, so repeated panel enables reuse
    /// one card instead of stacking copies.
    /// </summary>
    public const string CardName = "LL_LobbiesCard";

    /// <summary>
    /// Key names the row object and its log lines, Label is the shown text that Verify compares,
    /// and Entry may be null when the config is not bound.
    /// </summary>
    public struct Tweak
    {
        public string Key;
        public string Label;
        public ConfigEntry<bool> Entry;
    }

    /// <summary>
    /// Builds a new array on each call, so it picks up whatever ModConfig entries exist at that
    /// moment.
    /// </summary>
    public static Tweak[] Tweaks()
    {
        return new[] {
            new Tweak { Key = "ShareAllRooms", Label = "SHARE ALL ROOMS", Entry = ModConfig.ShareAllRooms },
            new Tweak { Key = "ScaleEvents", Label = "SCALE EVENTS TO CREW", Entry = ModConfig.ScaleEvents },
            new Tweak { Key = "ExtendColors", Label = "EXTRA PLAYER COLOURS", Entry = ModConfig.ExtendColors }
        };
    }

    /// <summary>
    /// Private FoV slider of the panel, used as the anchor for finding the General card.
    /// </summary>
    static readonly AccessTools.FieldRef<SettingsPanel, Slider> FovSlider =
        AccessTools.FieldRefAccess<SettingsPanel, Slider>("fieldOfViewSlider");

    /// <summary>Find the General card. Anchor = the card holding the FoV slider.</summary>
    public static bool Locate(SettingsPanel panel, out Transform generalCard,
                              out Transform generalContent, out Slider fov)
    {
        // All outputs start as null. Each failed step then returns false, leaving the outputs that
        // were not yet reached still null.
        generalCard = null; generalContent = null; fov = null;
        if (panel == null) return false;
        fov = FovSlider(panel);
        if (fov == null) return false;
        // Expects the chain slider → row → content → card. The card must also have a parent,
        // because the new card is placed as its sibling.
        Transform row = fov.transform.parent;
        generalContent = row != null ? row.parent : null;
        generalCard = generalContent != null ? generalContent.parent : null;
        return generalCard != null && generalCard.parent != null;
    }

    /// <summary>Clone → strip → reparent → wire. Returns the card, or null when it cannot be placed.</summary>
    public static GameObject Ensure(SettingsPanel panel)
    {
        if (!Locate(panel, out Transform generalCard, out Transform generalContent, out Slider fov))
        { Plugin.Log.LogWarning("[LL] settings: could not locate the General card"); return null; }

        Transform parent = generalCard.parent;
        // An existing card only gets its toggles synced to the current config and is returned
        // without being rebuilt.
        Transform existing = parent.Find(CardName);
        if (existing != null) { Refresh(existing.gameObject); return existing.gameObject; }

        Transform toggleTemplate = null;
        // Takes the first content row that holds a Toggle but no dropdown or slider, with inactive
        // children included in the search.
        for (int i = 0; i < generalContent.childCount; i++)
        {
            Transform ch = generalContent.GetChild(i);
            if (ch.GetComponentInChildren<Toggle>(true) != null
                && ch.GetComponentInChildren<TMP_Dropdown>(true) == null
                && ch.GetComponentInChildren<Slider>(true) == null)
            { toggleTemplate = ch; break; }
        }
        if (toggleTemplate == null) { Plugin.Log.LogWarning("[LL] settings: no toggle row to clone"); return null; }

        // If Build throws, the half-built clone is destroyed immediately and the exception is
        // rethrown for the caller's Fault handler.
        GameObject card = UiKit.CloneDetached(generalCard.gameObject, parent, CardName);
        try { Build(card, generalCard, toggleTemplate); }
        catch (Exception) { UnityEngine.Object.DestroyImmediate(card); throw; }

        card.SetActive(true);
        // Counts only the rows Build added, since the cloned rows were destroyed immediately
        // rather than at the end of the frame.
        Plugin.Log.LogInfo($"[LL] settings: LARGER LOBBIES card added with {card.transform.Find("Content").childCount} rows");
        return card;
    }

    static void Build(GameObject card, Transform generalCard, Transform toggleTemplate)
    {
        // Places the new card directly after the General card among its siblings.
        card.transform.SetSiblingIndex(generalCard.GetSiblingIndex() + 1);

        RectTransform rt = UiKit.Rect(card);
        RectTransform g = generalCard as RectTransform;
        rt.anchorMin = new Vector2(0, 0);
        // The horizontal extent matches the General card. Vertically, the card runs from 155 above
        // the parent's bottom to 12 below the General card's bottom edge.
        rt.anchorMax = new Vector2(g.anchorMax.x, g.anchorMin.y);
        rt.offsetMin = new Vector2(g.offsetMin.x, 155);
        rt.offsetMax = new Vector2(g.offsetMax.x, g.offsetMin.y - 12);

        Transform content = card.transform.Find("Content");
        if (content == null) throw new InvalidOperationException("cloned card has no Content");

        // Walks backwards because DestroyImmediate removes each child at once, which shifts the
        // indices of those after it.
        for (int i = content.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(content.GetChild(i).gameObject);

        (content as RectTransform).anchoredPosition = new Vector2(0, -14);
        (content as RectTransform).sizeDelta = new Vector2((content as RectTransform).sizeDelta.x, -60);

        // The layout tweaks apply only when the cloned content actually has a VerticalLayoutGroup.
        VerticalLayoutGroup vlg = content.GetComponent<VerticalLayoutGroup>();
        if (vlg != null)
        {
            vlg.spacing = 2;
            vlg.padding = new RectOffset(vlg.padding.left, vlg.padding.right, 0, 0);
            vlg.childForceExpandHeight = false;
            vlg.childAlignment = TextAnchor.UpperCenter;
        }

        // Treats the first direct child that has text as the title and stops after renaming it.
        for (int i = 0; i < card.transform.childCount; i++)
        {
            TMP_Text t = card.transform.GetChild(i).GetComponent<TMP_Text>();
            if (t == null) continue;
            t.text = "LARGER LOBBIES";
            t.fontSize *= 0.8f;
            RectTransform tr = t.rectTransform;
            tr.anchoredPosition = new Vector2(tr.anchoredPosition.x, -26);
            break;
        }

        Tweak[] tweaks = Tweaks();
        for (int r = 0; r < tweaks.Length; r++)
        {
            Tweak tw = tweaks[r];
            ConfigEntry<bool> entry = tw.Entry;
            // Refresh and Verify find this row by its "LL_Row_" + Key name under Content.
            GameObject row = UiKit.CloneDetached(toggleTemplate.gameObject, content, "LL_Row_" + tw.Key);
            UiKit.SetText(row, tw.Label);
            TMP_Text rowText = UiKit.FirstText(row);
            if (rowText != null) rowText.fontSize *= 0.8f;

            RectTransform rr = UiKit.Rect(row);
            rr.sizeDelta = new Vector2(rr.sizeDelta.x, 42);
            LayoutElement le = row.GetComponent<LayoutElement>();
            if (le == null) le = row.AddComponent<LayoutElement>();
            // Setting the height on both the rect and the LayoutElement keeps the layout group
            // from stretching or shrinking the row.
            le.preferredHeight = le.minHeight = 42;

            Toggle tog = row.GetComponentInChildren<Toggle>(true);
            if (tog != null) tog.transform.localScale = Vector3.one * 0.8f;

            // Starts unticked when the entry is null. The callback writes the entry that was
            // captured for this row and logs the new value.
            UiKit.BindToggle(row, entry != null && entry.Value, "Settings." + tw.Key, v =>
            {
                if (entry != null) entry.Value = v;
                Plugin.Log.LogInfo("[LL] settings: " + tw.Key + "=" + v);
            });

            row.SetActive(true);
        }
    }

    /// <summary>
    /// Uses SetIsOnWithoutNotify so that syncing the toggles does not fire the bind callback, write
    /// back to config or log.
    /// </summary>
    public static void Refresh(GameObject card)
    {
        foreach (Tweak tw in Tweaks())
        {
            Transform row = card.transform.Find("Content/LL_Row_" + tw.Key);
            Toggle tog = row != null ? row.GetComponentInChildren<Toggle>(true) : null;
            if (tog != null && tw.Entry != null) tog.SetIsOnWithoutNotify(tw.Entry.Value);
        }
    }

    /// <summary>
    /// An empty list means every row passed. Each row reports only its first failing check, in the
    /// order listed.
    /// </summary>
    public static List<string> Verify(GameObject card)
    {
        List<string> bad = new List<string>();
        if (card == null) { bad.Add("no card"); return bad; }
        foreach (Tweak tw in Tweaks())
        {
            Transform row = card.transform.Find("Content/LL_Row_" + tw.Key);
            Toggle tog = row != null ? row.GetComponentInChildren<Toggle>(true) : null;
            if (row == null) bad.Add(tw.Key + ": no row");
            else if (tog == null) bad.Add(tw.Key + ": no toggle");
            else if (row.GetComponentInChildren<TMP_Dropdown>(true) != null) bad.Add(tw.Key + ": cloned a dropdown row");
            else if (tw.Entry != null && tog.isOn != tw.Entry.Value) bad.Add(tw.Key + ": toggle != config");
            else if (UiKit.GetText(row.gameObject) != tw.Label) bad.Add(tw.Key + ": label");
        }
        return bad;
    }
}

/// <summary>
/// Adds the settings card (or refreshes it if already present) each time the
/// settings panel is enabled.
/// </summary>
[HarmonyPatch(typeof(SettingsPanel), "OnEnable")]
internal static class P_Settings_OnEnable
{
    /// <summary>
    /// Runs after every enable of the panel. Failures go to Fault, so the panel still opens
    /// normally.
    /// </summary>
    static void Postfix(SettingsPanel __instance)
    {
        try { SettingsUi.Ensure(__instance); }
        catch (Exception ex) { Plugin.Fault("Settings.OnEnable", ex); }
    }
}

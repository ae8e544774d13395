using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// Helpers for building the mod's controls out of the game's own UI objects.
/// </summary>
public static class UiKit
{
    /// <summary>
    /// A readable outline for a log line: name[components]{children}, down to depth levels of children.
    /// </summary>
    public static string Describe(Transform t, int depth)
    {
        if (t == null) return "null";
        var kinds = new List<string>();
        foreach (var c in t.GetComponents<Component>())
            if (!(c is Transform)) kinds.Add(c.GetType().Name);
        string s = t.name + "[" + string.Join(",", kinds) + "]";
        if (depth <= 0 || t.childCount == 0) return s;
        var children = new List<string>();
        for (int i = 0; i < t.childCount; i++) children.Add(Describe(t.GetChild(i), depth - 1));
        return s + "{" + string.Join(", ", children) + "}";
    }

    /// <summary>
    /// A copy of source under parent, named as asked, keeping none of the original's listeners.
    /// </summary>
    public static GameObject CloneDetached(GameObject source, Transform parent, string name)
    {
        var clone = UnityEngine.Object.Instantiate(source, parent);
        clone.name = name;
        foreach (var b in clone.GetComponentsInChildren<Button>(true)) b.onClick = new Button.ButtonClickedEvent();
        foreach (var t in clone.GetComponentsInChildren<Toggle>(true)) t.onValueChanged = new Toggle.ToggleEvent();
        foreach (var s in clone.GetComponentsInChildren<Slider>(true)) s.onValueChanged = new Slider.SliderEvent();
        return clone;
    }

    public static RectTransform Rect(GameObject go) => go.transform as RectTransform;

    public static TMP_Text FirstText(GameObject go) => go != null ? go.GetComponentInChildren<TMP_Text>(true) : null;

    public static void SetText(GameObject go, string text)
    {
        var t = FirstText(go);
        if (t != null) t.text = text;
    }

    public static string GetText(GameObject go)
    {
        var t = FirstText(go);
        return t != null ? t.text : null;
    }

    public static void Place(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
                             Vector2 anchoredPosition, Vector2 sizeDelta)
    {
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.anchoredPosition = anchoredPosition;
        rt.sizeDelta = sizeDelta;
    }

    /// <summary>
    /// Sets the slider without firing it, then calls onChanged on each change; a throw there is
    /// recorded under tag.
    /// </summary>
    public static void BindSlider(GameObject go, float min, float max, bool wholeNumbers, float value,
                                  string tag, Action<float> onChanged)
    {
        var slider = go.GetComponentInChildren<Slider>(true);
        if (slider == null) return;
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = wholeNumbers;
        slider.SetValueWithoutNotify(value);
        slider.onValueChanged.AddListener(Guarded(tag, onChanged));
    }

    /// <summary>
    /// Sets the toggle without firing it, then calls onChanged on each change; a throw there is
    /// recorded under tag.
    /// </summary>
    public static void BindToggle(GameObject go, bool value, string tag, Action<bool> onChanged)
    {
        var toggle = go.GetComponentInChildren<Toggle>(true);
        if (toggle == null) return;
        toggle.SetIsOnWithoutNotify(value);
        toggle.onValueChanged.AddListener(Guarded(tag, onChanged));
    }

    /// <summary>A listener that records a throw in onChanged under tag instead of passing it on.</summary>
    static UnityAction<T> Guarded<T>(string tag, Action<T> onChanged) => v =>
    {
        try { onChanged(v); }
        catch (Exception e) { Plugin.Fault(tag, e); }
    };
}

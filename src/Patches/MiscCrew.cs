/*
 * Harmony patches that, while the ScaleEvents setting is on, stretch crew-sized amounts beyond
 * what the game provides. Work-order targets and candy counts are extrapolated from private
 * per-crew arrays through RoomMath.Extrapolate. Lantern and pill maxima and display row limits are
 * raised to ModConfig.CapValue before the original method runs. Scaling.On is read on every call,
 * so flipping the setting takes effect at once. Each patch sends exceptions to Plugin.Fault and
 * leaves the game's own value in place.
 */
using System;
using CrackLargerLobbies.Config;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// Crew-count scaling, switched by the ScaleEvents setting.
/// </summary>
internal static class Scaling
{
    /// <summary>
    /// False while the config entry is unbound (null), so every patch here does nothing until the
    /// config is loaded.
    /// </summary>
    public static bool On
        => ModConfig.ScaleEvents != null && ModConfig.ScaleEvents.Value;
}

/// <summary>
/// For crews larger than a step's per-crew table, extrapolates the target
/// amount from that table (at least 1).
/// </summary>
[HarmonyPatch(typeof(DailyTaskManager), nameof(DailyTaskManager.TargetFor))]
internal static class P_Scale_WorkOrder
{
    /// <summary>
    /// Reads the private amountByCrew array directly instead of going through the step's own
    /// lookup.
    /// </summary>
    static readonly AccessTools.FieldRef<WorkOrderStep, int[]> Table =
        AccessTools.FieldRefAccess<WorkOrderStep, int[]>("amountByCrew");

    static void Postfix(WorkOrderStep step, ref int __result)
    {
        try
        {
            // Steps without per-crew amounts keep the game's target unchanged.
            if (!Scaling.On || step == null || !step.HasCrewAmounts) return;
            int[] t = Table(step);
            int crew = GameManager.PlayerCount;
            // Extrapolates only for crews longer than the table. With a 4-entry table, a crew of 6
            // is extrapolated, while a crew of 4 keeps the game's result.
            if (t == null || crew <= t.Length) return;
            // The floor of 1 means a work-order target never comes out as zero or negative.
            __result = Math.Max(1, RoomMath.Extrapolate(t, crew));
        }
        catch (Exception ex) { Plugin.Fault("Scale.WorkOrder", ex); }
    }
}

/// <summary>
/// Uses the same extrapolation for candy counts, but takes the crew size from the method argument
/// rather than GameManager.
/// </summary>
[HarmonyPatch(typeof(CandyDropEvent), "CountForCrew")]
internal static class P_Scale_Candy
{
    static readonly AccessTools.FieldRef<CandyDropEvent, int[]> Table =
        AccessTools.FieldRefAccess<CandyDropEvent, int[]>("countByCrew");

    static void Postfix(CandyDropEvent __instance, int crew, ref int __result)
    {
        try
        {
            if (!Scaling.On) return;
            int[] t = Table(__instance);
            if (t == null || crew <= t.Length) return;
            // The floor here is 0, so unlike a work-order target, a candy count may come out as
            // zero.
            __result = Math.Max(0, RoomMath.Extrapolate(t, crew));
        }
        catch (Exception ex) { Plugin.Fault("Scale.Candy", ex); }
    }
}

/// <summary>
/// Raises maxLanterns to the configured cap before the original dispenses lanterns.
/// </summary>
[HarmonyPatch(typeof(PowerCutEvent), nameof(PowerCutEvent.ServerDispenseLanterns))]
internal static class P_Scale_Lanterns
{
    static readonly AccessTools.FieldRef<PowerCutEvent, int> Max =
        AccessTools.FieldRefAccess<PowerCutEvent, int>("maxLanterns");

    /// <summary>
    /// Runs as a prefix so the raised maximum is already in place when the original dispenses. A
    /// larger existing value is never lowered.
    /// </summary>
    static void Prefix(PowerCutEvent __instance)
    {
        try
        {
            if (!Scaling.On) return;
            if (Max(__instance) < ModConfig.CapValue)
                Max(__instance) = ModConfig.CapValue;
        }
        catch (Exception ex) { Plugin.Fault("Scale.Lanterns", ex); }
    }
}

/// <summary>
/// Raises maxPills to the cap times the pills per player.
/// </summary>
[HarmonyPatch(typeof(HappyHourEvent), nameof(HappyHourEvent.ServerPillCount))]
internal static class P_Scale_Pills
{
    static readonly AccessTools.FieldRef<HappyHourEvent, int> Max =
        AccessTools.FieldRefAccess<HappyHourEvent, int>("maxPills");
    static readonly AccessTools.FieldRef<HappyHourEvent, int> PerPlayer =
        AccessTools.FieldRefAccess<HappyHourEvent, int>("pillsPerPlayer");

    static void Prefix(HappyHourEvent __instance)
    {
        try
        {
            if (!Scaling.On) return;
            // With a cap of 12 and pillsPerPlayer of 2, top is 24. A per-player value of 0 or less
            // counts as 1, so top is never below CapValue.
            int top = ModConfig.CapValue * Math.Max(1, PerPlayer(__instance));
            if (Max(__instance) < top) Max(__instance) = top;
        }
        catch (Exception ex) { Plugin.Fault("Scale.Pills", ex); }
    }
}

/// <summary>
/// Raises a display app's positive maxRows to the configured cap before it rebuilds.
/// </summary>
[HarmonyPatch(typeof(BalanceDisplayApp), "ServerRebuild")]
internal static class P_Scale_BalanceRows
{
    static readonly AccessTools.FieldRef<BalanceDisplayApp, int> Rows =
        AccessTools.FieldRefAccess<BalanceDisplayApp, int>("maxRows");

    static void Prefix(BalanceDisplayApp __instance)
    {
        try
        {
            // A maxRows of 0 or below is left alone, so only an already positive limit gets
            // raised.
            if (Scaling.On && Rows(__instance) > 0 && Rows(__instance) < ModConfig.CapValue)
                Rows(__instance) = ModConfig.CapValue;
        }
        catch (Exception ex) { Plugin.Fault("Scale.BalanceRows", ex); }
    }
}

/// <summary>
/// Raises the row limit of the efficiency display in the same way as the balance display.
/// </summary>
[HarmonyPatch(typeof(EfficiencyDisplayApp), "ServerRebuild")]
internal static class P_Scale_EfficiencyRows
{
    static readonly AccessTools.FieldRef<EfficiencyDisplayApp, int> Rows =
        AccessTools.FieldRefAccess<EfficiencyDisplayApp, int>("maxRows");

    static void Prefix(EfficiencyDisplayApp __instance)
    {
        try
        {
            if (Scaling.On && Rows(__instance) > 0 && Rows(__instance) < ModConfig.CapValue)
                Rows(__instance) = ModConfig.CapValue;
        }
        catch (Exception ex) { Plugin.Fault("Scale.EfficiencyRows", ex); }
    }
}

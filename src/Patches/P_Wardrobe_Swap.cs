using System;
using CrackLargerLobbies.Config;
using HarmonyLib;
using Mirror;

namespace CrackLargerLobbies.Patches;

internal static class WardrobeFields
{
    /// <summary>
    /// Marks "nothing to restore". Restore leaves _playerIndex untouched when it sees this value.
    /// </summary>
    public const int NoSwap = int.MinValue;
    public static readonly AccessTools.FieldRef<Wardrobe, int> PlayerIndex = AccessTools.FieldRefAccess<Wardrobe, int>("_playerIndex");

    /// <summary>Returns the value to restore, or NoSwap if no swap was done.</summary>
    public static int SwapFor(Wardrobe w, PlayerController pc)
    {
        if (pc == null) return NoSwap;
        int assigned = PlayerIndex(w);
        // Only a sharer gets the swap. The wardrobe's own owner and unrelated players leave the
        // field as it is.
        if (!Owner.Shares(pc.index, assigned)) return NoSwap;
        PlayerIndex(w) = pc.index;
        // Returns the old index so the finalizer can put it back after the original has run.
        return assigned;
    }

    public static void Restore(Wardrobe w, int state)
    {
        try { if (state != NoSwap) PlayerIndex(w) = state; }
        catch (Exception ex) { Plugin.Fault("Wardrobe.Restore", ex); }
    }
}

/// <summary>
/// For a player who shares the wardrobe's room, _playerIndex is set to that
/// player's own index while ServerCycle or CmdEquip runs, and put back afterwards.
/// </summary>
[HarmonyPatch(typeof(Wardrobe), nameof(Wardrobe.ServerCycle))]
internal static class P_Wardrobe_ServerCycle
{
    static void Prefix(Wardrobe __instance, Player presser, ref int __state)
    {
        // Set before SwapFor runs, so a throw inside it leaves the finalizer nothing to restore.
        __state = WardrobeFields.NoSwap;
        try { __state = WardrobeFields.SwapFor(__instance, presser != null ? presser.playerController : null); }
        catch (Exception ex) { Plugin.Fault("Wardrobe.ServerCycle", ex); }
    }

    /// <summary>
    /// A finalizer runs even when the original throws, so the borrowed index is always put back.
    /// </summary>
    static void Finalizer(Wardrobe __instance, int __state)
        => WardrobeFields.Restore(__instance, __state);
}

[HarmonyPatch(typeof(Wardrobe), "UserCode_CmdEquip__NetworkConnectionToClient")]
internal static class P_Wardrobe_CmdEquip
{
    static void Prefix(Wardrobe __instance, NetworkConnectionToClient sender, ref int __state)
    {
        __state = WardrobeFields.NoSwap;
        try
        {
            // A connection without an identity gives a null controller, and SwapFor then does
            // nothing.
            PlayerController pc = sender != null && sender.identity != null
                ? sender.identity.GetComponent<PlayerController>() : null;
            __state = WardrobeFields.SwapFor(__instance, pc);
        }
        catch (Exception ex) { Plugin.Fault("Wardrobe.CmdEquip", ex); }
    }

    static void Finalizer(Wardrobe __instance, int __state)
        => WardrobeFields.Restore(__instance, __state);
}

/// <summary>
/// Also reports the wardrobe as assigned to a player who shares its room.
/// </summary>
[HarmonyPatch(typeof(Wardrobe), nameof(Wardrobe.IsAssignedPlayer))]
internal static class P_Wardrobe_IsAssigned
{
    static void Postfix(Wardrobe __instance, PlayerItemHolder holder, ref bool __result)
    {
        try
        {
            if (__result || holder == null) return;
            Player p = holder.Player;
            if (p == null || p.playerController == null) return;
            if (Owner.Shares(p.playerController.index, WardrobeFields.PlayerIndex(__instance)))
                __result = true;
        }
        catch (Exception ex) { Plugin.Fault("Wardrobe.IsAssigned", ex); }
    }
}

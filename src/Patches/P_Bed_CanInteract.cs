using CrackLargerLobbies.Config;
using HarmonyLib;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// During the sleep phase, lets a player who shares a bed's room use that bed
/// when the game itself refused.
/// </summary>
[HarmonyPatch(typeof(Bed), nameof(Bed.CanInteract))]
internal static class P_Bed_CanInteract
{
    static void Postfix(Bed __instance, PlayerItemHolder holder, ref bool __result)
    {
        try
        {
            // Only turns a refusal into consent. A bed the game already allows is left alone, and
            // a null holder has no player to check.
            if (__result || holder == null) return;
            int bedIdx = BedFields.PlayerIndex(__instance);
            if (bedIdx < 0) return;
            if (BreakManager.instance == null || !BreakManager.instance.IsSleepPhase) return;
            Player p = holder.Player;
            // A player already lying in a bed is not offered another one.
            if (p == null || p.playerController == null || p.IsSleepingInBed) return;
            if (Owner.Shares(p.playerController.index, bedIdx))
                __result = true;
        }
        catch (System.Exception ex) { Plugin.Fault("Bed.CanInteract", ex); }
    }
}

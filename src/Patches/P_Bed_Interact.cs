using CrackLargerLobbies.Config;
using HarmonyLib;
using UnityEngine;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// Sends a sharer of a bed (slot 1 and up) to a position offset from the bed's
/// SleepPoint instead of the game's own handling. Slot 0 and below runs the
/// original unchanged.
/// </summary>
[HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
internal static class P_Bed_Interact
{
    static bool Prefix(Bed __instance, PlayerItemHolder holder)
    {
        try
        {
            if (holder == null || __instance.SleepPoint == null) return true;
            Player p = holder.Player;
            if (p == null || p.playerController == null) return true;
            int slot = Owner.BedSlot(p.playerController.index, BedFields.PlayerIndex(__instance));
            // Slot 0 is the bed's own occupant and keeps the game's handling. A negative slot also
            // falls through to the original.
            if (slot <= 0) return true;
            Vector3 pos = Rooms.OffsetPosition(__instance.SleepPoint, slot);
            p.RequestSleepInBed(pos);
            // Returning false skips the original Interact, so the sharer lies down at the offset
            // point and not on the bed's own SleepPoint.
            return false;
        }
        catch (System.Exception ex) { Plugin.Fault("Bed.Interact", ex); return true; }
    }
}

using CrackLargerLobbies.Config;
using HarmonyLib;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// When no bed is found for a player index that needs mapping, returns the bed
/// of the room that index is mapped to.
/// </summary>
[HarmonyPatch(typeof(Bed), nameof(Bed.GetForPlayer))]
internal static class P_Bed_GetForPlayer
{
    static void Postfix(int playerIndex, ref Bed __result)
    {
        try
        {
            if (__result != null) return;
            int count = Rooms.Count;
            if (!RoomMath.NeedsMapping(playerIndex, count)) return;
            // Repeats the lookup with the mapped room's index. This postfix runs again on that
            // inner call.
            __result = Bed.GetForPlayer(RoomMath.RoomIndex(playerIndex, count));
        }
        catch (System.Exception ex) { Plugin.Fault("Bed.GetForPlayer", ex); }
    }
}

using System;
using CrackLargerLobbies.Config;
using HarmonyLib;
using UnityEngine;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// For a player index without its own room, spawns the player at an offset
/// from the spawn point of the room it is mapped to.
/// </summary>
[HarmonyPatch(typeof(GameManager), nameof(GameManager.GetSpawnPoint))]
internal static class P_Spawn_Point
{
    static bool Prefix(int playerIndex, ref (Vector3 position, Quaternion rotation) __result)
    {
        try
        {
            int count = Rooms.Count;
            // Indices that need no mapping keep the game's spawn point.
            if (!RoomMath.NeedsMapping(playerIndex, count)) return true;
            // A room registered for this index keeps the game's own spawn point.
            if (QuartersRoom.Get(playerIndex) != null) return true;
            int mapped = RoomMath.RoomIndex(playerIndex, count);
            QuartersRoom room = QuartersRoom.Get(mapped);
            // Falls back to the original when the mapped room or its spawn point is missing.
            if (room == null || room.SpawnPoint == null) return true;
            Transform anchor = room.SpawnPoint;
            // The occupant number picks a distinct offset, so players sharing a room do not spawn
            // on top of each other.
            Vector3 pos = Rooms.OffsetPosition(anchor, RoomMath.Occupant(playerIndex, count));
            __result = (pos, anchor.rotation);
            Plugin.Log.LogInfo($"[LL] spawn: idx={playerIndex} shares room {room.PlayerIndex} at {pos}");
            // Returning false skips the original so this __result is kept.
            return false;
        }
        catch (Exception ex) { Plugin.Fault("Spawn.Point", ex); return true; }
    }
}

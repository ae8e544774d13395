using System.Collections.Generic;
using CrackLargerLobbies.Config;
using HarmonyLib;
using UnityEngine;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// Room count, cached per frame, and the offset positions for room sharers.
/// </summary>
public static class Rooms
{
    static readonly AccessTools.FieldRef<List<QuartersRoom>> AllRef =
        AccessTools.StaticFieldRefAccess<List<QuartersRoom>>(
            AccessTools.Field(typeof(QuartersRoom), "_all"));

    /// <summary>
    /// Count is read by several patches in one frame. The _all list is rescanned at most once per
    /// frame, or sooner after Invalidate.
    /// </summary>
    static int _cachedFrame = -1, _cachedCount;

    public static int Count
    {
        get
        {
            if (_cachedFrame == Time.frameCount) return _cachedCount;
            _cachedFrame = Time.frameCount;
            _cachedCount = Compute();
            return _cachedCount;
        }
    }

    public static bool ShareAll => ModConfig.ShareAllRooms != null && ModConfig.ShareAllRooms.Value;

    public static void Invalidate() { _cachedFrame = -1; }

    static int Compute()
    {
        List<QuartersRoom> all = AllRef();
        // With no rooms registered, Count is 0.
        if (all == null || all.Count == 0) return 0;
        int max = -1;
        for (int i = 0; i < all.Count; i++)
        {
            QuartersRoom r = all[i];
            if (r != null && r.PlayerIndex > max) max = r.PlayerIndex;
        }
        // This is the highest PlayerIndex plus one, not the number of rooms. For example, rooms
        // with indices 0, 1 and 3 give 4.
        return max + 1;
    }

    /// <summary>
    /// The offset position for an occupant relative to a shared anchor, using the
    /// configured spacing (0.7 when no config is loaded).
    /// </summary>
    public static Vector3 OffsetPosition(Transform anchor, int occupant)
    {
        // Falls back to 0.7 when the config entry is not bound yet.
        float step = ModConfig.SpawnOffsetMeters != null
            ? ModConfig.SpawnOffsetMeters.Value : 0.7f;
        RoomMath.Offset(occupant, step, out float side, out float ahead);
        return anchor.position + anchor.right * side + anchor.forward * ahead;
    }
}

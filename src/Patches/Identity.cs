using System;
using HarmonyLib;
using UnityEngine;

namespace CrackLargerLobbies.Patches;

/// <summary>
/// The ownership bridge. The base resolves a door's owner by its assigned player index,
/// and a miss is a silent reject — so a player mapped into a shared room is locked out
/// of it until this answers in their place. Postfixes rather than rewrites, so the base's
/// own checks still decide first; this only converts a rejection into an acceptance,
/// never the reverse.
///
/// <para>With <c>ShareAllRooms</c> disabled, <see cref="Owner.Shares">Shares</see>
/// grants only the room a player is mapped into.</para>
/// </summary>
[HarmonyPatch(typeof(QuartersDoor), "ReaderHoldsAssignedPlayer")]
internal static class P_Door_Holds
{
    static void Postfix(QuartersDoor __instance, BadgeReader reader, ref bool __result)
    {
        try
        {
            // Already accepted by the base; never turned into a rejection.
            if (__result) return;
            var pc = Owner.ControllerOf(reader);
            // Only an accepting Shares answer flips a rejection; a missing controller leaves the
            // base result.
            if (pc != null && Owner.Shares(pc.index, Assigned(__instance))) __result = true;
        }
        catch (Exception e) { Plugin.Fault("Door.Holds", e); }
    }

    static readonly AccessTools.FieldRef<QuartersDoor, int> Assigned =
        AccessTools.FieldRefAccess<QuartersDoor, int>("_assignedPlayerIndex");
}

[HarmonyPatch(typeof(QuartersDoor), "HasUnauthorizedBadge")]
internal static class P_Door_Unauthorized
{
    static void Postfix(QuartersDoor __instance, BadgeReader reader, ref bool __result)
    {
        try
        {
            // Only a badge the base flagged as unauthorized is reconsidered here.
            if (!__result) return;
            var pc = Owner.ControllerOf(reader);
            if (pc != null && Owner.Shares(pc.index, Assigned(__instance))) __result = false;
        }
        catch (Exception e) { Plugin.Fault("Door.Unauthorized", e); }
    }

    static readonly AccessTools.FieldRef<QuartersDoor, int> Assigned =
        AccessTools.FieldRefAccess<QuartersDoor, int>("_assignedPlayerIndex");
}

internal static class Owner
{
    /// <summary>
    /// Whether a player is the room's sharer, and therefore allowed through its door and
    /// to its bed and drawer. Decided from the indices alone.
    /// </summary>
    public static bool Shares(int playerIndex, int roomIndex)
    {
        // A negative index means unassigned and is never shared.
        if (roomIndex < 0 || playerIndex < 0) return false;
        // Share-all mode: any badge opens every door.
        if (Rooms.ShareAll) return true;
        int count = Rooms.Count;
        // A player with their own room gets false here; their own door is already accepted by the
        // base check.
        return RoomMath.NeedsMapping(playerIndex, count) && RoomMath.RoomIndex(playerIndex, count) == roomIndex;
    }

    /// <summary>
    /// Which of a room's beds a player sleeps in: in share-all mode as RoomMath decides
    /// for that bed, otherwise 0 for a player with their own room and their occupant
    /// slot when mapped into a shared one.
    /// </summary>
    public static int BedSlot(int playerIndex, int bedIndex)
    {
        if (Rooms.ShareAll) return RoomMath.BedSlot(playerIndex, bedIndex);
        int count = Rooms.Count;
        if (!RoomMath.NeedsMapping(playerIndex, count)) return 0;
        return RoomMath.Occupant(playerIndex, count);
    }

    public static PlayerController ControllerOf(BadgeReader reader)
    {
        // Only an authoritative badge is trusted to name a player; otherwise no controller is
        // returned.
        if (reader == null || !reader.HasBadgeAuthoritative) return null;
        var player = reader.SignedInPlayer;
        return player != null ? player.playerController : null;
    }
}

/// <summary>
/// Access to a bed's assigned player index.
/// </summary>
internal static class BedFields
{
    public static readonly AccessTools.FieldRef<Bed, int> PlayerIndex =
        AccessTools.FieldRefAccess<Bed, int>("_playerIndex");
}

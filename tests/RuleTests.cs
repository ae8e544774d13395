/*
 * Checks the pure RoomMath helpers against fixed edge cases, then checks the fault path of a
 * Harmony patch. For the fault path, a transport is swapped in whose server the cap patch cannot
 * handle, and the game hosts twice. The patch failure must be logged once, while hosting still
 * succeeds. The finally block restores the loopback transport and empties Plugin's private fault
 * set, because that state is static and would otherwise leak into later tests.
 */
using System.Collections.Generic;
using CrackLargerLobbies;
using HarmonyLib;
using Mirror;
using Xunit;

namespace Tests;

public class RuleTests
{
    [Fact]
    public void RoomMath_MappingEdges()
    {
        // These cases cover a zero count, a negative index, a wrap (8 with 6 expects 2), a
        // negative occupant, and the lowest free index: 1 for {0,2,2}, and -1 when nothing is free
        // or the list is empty.
        Assert.False(RoomMath.NeedsMapping(5, 0));
        Assert.True(RoomMath.NeedsMapping(4, 4));
        Assert.Equal(-1, RoomMath.RoomIndex(-1, 4));
        Assert.Equal(5, RoomMath.RoomIndex(5, 0));
        Assert.Equal(2, RoomMath.RoomIndex(8, 6));
        Assert.Equal(0, RoomMath.Occupant(-3, 4));
        Assert.Equal(2, RoomMath.Occupant(14, 6));
        Assert.Equal(1, RoomMath.LowestFreeIndex(new List<int> { 0, 2, 2 }, 4));
        Assert.Equal(-1, RoomMath.LowestFreeIndex(new List<int> { 0, 1 }, 2));
        Assert.Equal(-1, RoomMath.LowestFreeIndex(new List<int>(), 0));
    }

    [Fact]
    public void RoomMath_ExtrapolateTables()
    {
        // These cases cover a null table, the first entry, a single-entry table, and a descending
        // table.
        Assert.Equal(0, RoomMath.Extrapolate(null, 5));
        Assert.Equal(2, RoomMath.Extrapolate(new[] { 2, 4, 7 }, 0));
        Assert.Equal(13, RoomMath.Extrapolate(new[] { 2, 4, 7 }, 5));
        Assert.Equal(18, RoomMath.Extrapolate(new[] { 6 }, 3));
        Assert.Equal(3, RoomMath.Extrapolate(new[] { 5, 3 }, 6));
    }

    /// <summary>
    /// Wraps the out parameters into a tuple, so that each case fits in one Assert.Equal.
    /// </summary>
    static (float, float) Offset(int occupant, float step)
    {
        RoomMath.Offset(occupant, step, out float right, out float forward);
        return (right, forward);
    }

    [Fact]
    public void RoomMath_OffsetRingsAndBedSlots()
    {
        // Occupant 0 and a zero step stay at the origin. Occupants 4 and 8 expect unit offsets,
        // and 9 expects twice the step.
        Assert.Equal((0f, 0f), Offset(0, 1f));
        Assert.Equal((0f, 0f), Offset(3, 0f));
        Assert.Equal((0f, -1f), Offset(4, 1f));
        Assert.Equal((-1f, -1f), Offset(8, 1f));
        Assert.Equal((2f, 0f), Offset(9, 1f));
        Assert.Equal(0, RoomMath.BedSlot(3, 3));
        Assert.Equal(0, RoomMath.BedSlot(-1, 0));
        Assert.Equal(5, RoomMath.BedSlot(5, 3));
        Assert.Equal(3, RoomMath.BedSlot(2, 3));
        Assert.Equal(3, RoomMath.BedSlot(2, -1));
    }

    /// <summary>A transport whose server keeps its limit in a long, which the cap patch cannot pin.</summary>
    class LongTransport : Transport
    {
        /// <summary>
        /// The limit is a long held behind an object field, so no int field is there to set.
        /// </summary>
        class Server { public long maxConnections = 8; }
        object server;
        public override void ServerStart() => server = new Server();
        public override void ServerDisconnect(int connectionId) { }
        public override void ServerStop() => server = null;
    }

    [Fact]
    public void Fault_IsLoggedOnceWhileTheGameStillHosts()
    {
        Host.Menu();
        var nm = NetworkManager.singleton;
        var loopback = nm.transport;
        nm.transport = Transport.active = nm.gameObject.AddComponent<LongTransport>();
        try
        {
            // The second pass confirms that a patch already marked faulted is not reported again
            // and does not stop the game from hosting.
            for (int i = 0; i < 2; i++)
            {
                Host.Menu();
                nm.StartHost();
                Host.Frames(0.1f);
                Assert.True(NetworkServer.active);
                Assert.Equal(1, GameManager.PlayerCount);
            }
            // The exact count of one spans both passes.
            Assert.Equal(1, Host.Count("[LL] patch 'Cap.StartHost' failed (vanilla behaviour from now on)"));
            Assert.Equal(1, Plugin.FaultCount);
        }
        finally
        {
            Host.Menu();
            // The added component is destroyed immediately, so it is not left on the manager's
            // GameObject for the next test.
            UnityEngine.Object.DestroyImmediate(nm.transport);
            // The loopback transport is restored on both the manager and the static
            // Transport.active, because each one holds its own reference.
            nm.transport = Transport.active = loopback;
            ((HashSet<string>)AccessTools.Field(typeof(Plugin), "_faulted").GetValue(null)).Clear();
        }
    }
}

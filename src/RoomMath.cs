using System;
using System.Collections.Generic;

namespace CrackLargerLobbies
{
    /// <summary>
    /// Pure index/overflow math. Kept free of engine types so that the slot logic
    /// that decides where rooms, beds, and wardrobe spots land is testable without
    /// a Unity runtime. Keep every branch total: no throws, no implicit null.
    /// </summary>
    public static class RoomMath
    {
        /// <summary>
        /// True when the player's own index has no per-player room of its own,
        /// i.e. the index is at or beyond the number of authored rooms.
        /// </summary>
        public static bool NeedsMapping(int playerIndex, int roomCount)
        {
            // With no authored rooms, no index ever needs mapping.
            return roomCount > 0 && playerIndex >= roomCount;
        }

        /// <summary>The authored room a player shares, round-robin beyond roomCount.</summary>
        public static int RoomIndex(int playerIndex, int roomCount)
        {
            if (roomCount <= 0 || playerIndex < 0)
            {
                // Invalid input passes the index through unchanged rather than throwing.
                return playerIndex;
            }

            // For example, with 6 rooms, player 8 shares room 2.
            return playerIndex % roomCount;
        }

        /// <summary>
        /// How many earlier players already occupy this player's shared room (0 for
        /// the first arrival).
        /// </summary>
        public static int Occupant(int playerIndex, int roomCount)
        {
            if (roomCount <= 0 || playerIndex < 0)
            {
                return 0;
            }

            // With 6 rooms, player 8 is occupant 1 and player 14 is occupant 2.
            return playerIndex / roomCount;
        }

        /// <summary>
        /// World-space XZ offset for an occupant beyond the first, spread outward
        /// from the room origin on a square ring per occupant: occupants 1-8 step
        /// one unit out on each of the 8 neighbouring cells (+-Right, +-Forward,
        /// and the diagonals), 9-16 two units out, and so on.
        /// </summary>
        public static void Offset(int occupant, float step, out float right, out float forward)
        {
            right = 0f;
            forward = 0f;
            if (occupant <= 0 || step <= 0f)
            {
                return;
            }

            // Occupant 9 gives ring 2 and dir 0, so right = 2 × step. Occupant 8 gives ring 1 and
            // dir 7, which is the -right, -forward diagonal.
            int ring = (occupant - 1) / 8 + 1;
            int dir = (occupant - 1) % 8;
            float d = step * ring;
            switch (dir)
            {
                case 0: right = d; break;
                case 1: right = -d; break;
                case 2: forward = d; break;
                case 3: forward = -d; break;
                case 4: right = d; forward = d; break;
                case 5: right = -d; forward = d; break;
                case 6: right = d; forward = -d; break;
                default: right = -d; forward = -d; break;
            }
        }

        /// <summary>
        /// The bed slot value for a player: 0 when the index is negative or equals
        /// the player's own bed index; otherwise the player index, plus one when the
        /// player has no bed index at or below its own.
        /// </summary>
        public static int BedSlot(int playerIndex, int bedIndex)
        {
            if (playerIndex < 0 || playerIndex == bedIndex)
            {
                return 0;
            }

            // With bed index 3, player 5 gives 5 and player 2 gives 3. With bed index -1, player 2
            // gives 3.
            return bedIndex >= 0 && playerIndex >= bedIndex ? playerIndex : playerIndex + 1;
        }

        /// <summary>
        /// Lowest slot index in [0, cap) not present in used; -1 when all are taken.
        /// It scans from 0 and reuses gaps, so a freed slot (a player who left) is
        /// handed to the next arrival instead of growing the roster past cap.
        /// </summary>
        public static int LowestFreeIndex(ICollection<int> used, int cap)
        {
            // A cap of 0 or less returns -1 straight away. Duplicates in used make no difference.
            for (int i = 0; i < cap; i++)
            {
                if (!used.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Extends a progression table toward larger crews. Crews within the table
        /// read their entry directly; beyond the table, the last difference (or, for
        /// a single-entry table, the entry divided by the table size) repeats per
        /// extra crew member. Null or empty input gives zero.
        /// </summary>
        public static int Extrapolate(int[] table, int crew)
        {
            if (table == null || table.Length == 0)
            {
                return 0;
            }

            int n = table.Length;
            if (crew <= n)
            {
                // A crew of 0 or less reads the first entry.
                return table[Math.Max(0, crew - 1)];
            }

            int last = table[n - 1];
            // Table {2,4,7} at crew 5: diff is 3, so the result is 7 + 3 × 2 = 13. A single-entry
            // table {6} steps by 6 per member. A falling tail is clamped to a diff of 0, so the
            // result never decreases.
            int diff = n >= 2 ? Math.Max(0, last - table[n - 2]) : Math.Max(0, last / Math.Max(1, n));
            return last + diff * (crew - n);
        }

        /// <summary>
        /// Hue for an extended player-color slot: successive multiples of the
        /// golden-ratio fraction from a 0.08 start, wrapped into [0, 1).
        /// </summary>
        public static float ExtraHue(int k)
        {
            double v = 0.08 + 0.6180339887 * k;
            // k = 0 gives 0.08, k = 1 gives about 0.698, and k = 2 gives 1.316, which wraps to
            // about 0.316.
            return (float)(v - Math.Floor(v));
        }
    }
}

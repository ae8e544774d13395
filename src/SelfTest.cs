/*
 * Runs one pass of live checks and logs each as PASS or FAIL, then a pass/fail tally. Run resets
 * the two static counters, then wraps each check in Guarded, so an exception inside one check is
 * logged as that check's FAIL and the remaining checks still run. Patch binding, the connection
 * caps, free-index assignment and room count are checked first. Spawn, bed, door and wardrobe
 * checks run only when the scene has rooms. Candy scaling, colours and the three UI panels follow,
 * and any check whose scene object is absent passes as skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CrackLargerLobbies.Config;
using CrackLargerLobbies.Patches;

namespace CrackLargerLobbies;

/// <summary>
/// Live invariants, checked once per run and logged pass or fail.
///
/// What these check beyond the crew-generic methods (candy, colours, spawn, room assignment)
/// is that the ownership bridge is complete: a door or drawer that fails its Owner.Shares
/// check silently REJECTS the player, so a forgotten call site shows up as a player locked
/// out of their own room, not as an exception. This reports each invariant once, pass
/// or fail, without spamming a line per call.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Shared tallies for every Check call in a run; Run zeroes them at its start, so the summary
    /// line covers only the current run.
    /// </summary>
    static int _pass, _fail;

    /// <summary>
    /// Each call counts exactly one result; failures go out at Error level so they stand out from
    /// the Info passes.
    /// </summary>
    static void Check(string name, bool ok, string detail)
    {
        if (ok) { _pass++; Plugin.Log.LogInfo("[LL][SELFTEST] " + name + ": PASS " + detail); }
        else { _fail++; Plugin.Log.LogError("[LL][SELFTEST] " + name + ": FAIL " + detail); }
    }

    /// <summary>
    /// Turns a throw into a FAIL under the check's own name, so one broken lookup cannot abort the
    /// checks after it.
    /// </summary>
    static void Guarded(string name, Action a)
    {
        try { a(); }
        catch (Exception e) { Check(name, false, "threw " + e.GetType().Name + ": " + e.Message); }
    }

    public static void Run(Harmony harmony)
    {
        _pass = _fail = 0;
        int cap = ModConfig.CapValue;
        int r = Rooms.Count;
        Plugin.Log.LogInfo("[LL][SELFTEST] begin cap=" + cap + " rooms=" + r
                          + " server=" + NetworkServer.active
                          + " scene=" + SceneManager.GetActiveScene().name);

        Guarded("patches", () =>
        {
            int wanted = 0, bound = 0;
            var unbound = new List<string>();
            // Scans every type in this assembly, and counts once per HarmonyPatch attribute rather
            // than once per class.
            foreach (var t in typeof(SelfTest).Assembly.GetTypes())
            {
                foreach (var a in t.GetCustomAttributes<HarmonyPatch>(true))
                {
                    // Attributes that do not name both a target type and a method name cannot be
                    // resolved here, so they are not counted.
                    if (a.info.declaringType == null || a.info.methodName == null) continue;
                    wanted++;
                    var m = AccessTools.Method(a.info.declaringType, a.info.methodName);
                    var info = m != null ? Harmony.GetPatchInfo(m) : null;
                    // A target counts as bound only if its patch info lists this mod's Harmony id
                    // among the owners; a patch from another mod on the same method does not
                    // count.
                    if (info != null && info.Owners.Contains("Zenretro.CrackLargerLobbies")) bound++;
                    else unbound.Add(a.info.declaringType.Name + "." + a.info.methodName);
                }
            }
            Check("patches", unbound.Count == 0,
                  bound + "/" + wanted + " patch classes bound"
                  + (unbound.Count > 0 ? " missing: " + string.Join(",", unbound) : ""));
        });

        Guarded("cap.networkManager", () =>
        {
            var nm = NetworkManager.singleton;
            Check("cap.networkManager",
                  nm != null && nm.maxConnections == cap,
                  "maxConnections=" + (nm == null ? (int?)null : nm.maxConnections));
        });
        // Passes outright while no server is running, since the server-side cap is only expected
        // after StartHost.
        Guarded("cap.networkServer", () => Check(
            "cap.networkServer",
            !NetworkServer.active || NetworkServer.maxConnections == cap,
            "NetworkServer.maxConnections=" + NetworkServer.maxConnections + " active=" + NetworkServer.active));

        Guarded("index.free", () =>
        {
            var gm = GameManager.instance;
            // The -2 and -1 sentinels mark a missing GameManager in the detail line. The call goes
            // through the GetAvailablePlayerIndex prefix, so the result must fall in 0..cap-1.
            int next = gm != null ? gm.GetAvailablePlayerIndex() : -2;
            int n = gm != null ? gm.players.Count : -1;
            Check("index.free", gm != null && next >= 0 && next < cap,
                  "players=" + n + " nextFree=" + next);
        });

        // A room for every player the base says it has no room for. Skipped when there are
        // no rooms at all.
        Guarded("rooms.count", () => Check("rooms.count", r > 0,
            "R=" + r + " (0 means the play scene is not loaded or _all is empty)"));

        if (r > 0)
        {
            var gm = GameManager.instance;
            // Walks the player indices from the room count up to the cap, the ones without a room
            // of their own; with r=4 and cap=8 that is p=4..7.
            for (int p = r; p < cap; p++)
            {
                // Gives each lambda its own copy of the loop index.
                int local = p;
                Guarded("spawn[" + local + "]", () =>
                {
                    var (pos, _) = gm.GetSpawnPoint(local);
                    var room = QuartersRoom.Get(RoomMath.RoomIndex(local, r));
                    bool nonzero = pos != Vector3.zero;
                    float d = -1f;
                    if (room != null && room.SpawnPoint != null)
                        d = Vector3.Distance(pos, Rooms.OffsetPosition(room.SpawnPoint, RoomMath.Occupant(local, r)));
                    bool right = d >= 0f && d < 0.05f;
                    Check("spawn[" + local + "]", nonzero && right,
                          "pos=" + pos + " room=" + (room?.PlayerIndex) + " distToExpected=" + d.ToString("F3"));
                });

                Guarded("bed[" + local + "]", () =>
                {
                    var mine = Bed.GetForPlayer(local);
                    // Passes only when the player's bed is the very same object as the bed of the
                    // room index the player maps to.
                    var shared = Bed.GetForPlayer(RoomMath.RoomIndex(local, r));
                    Check("bed[" + local + "]", mine != null && mine == shared,
                          "bed=" + (mine != null ? mine.name : "null")
                          + " sharedWith=" + (shared != null ? shared.name : "null"));
                });
            }

            Guarded("doors", () =>
            {
                var doors = UnityEngine.Object.FindObjectsByType<QuartersDoor>(FindObjectsSortMode.None);
                var assignedOf = AccessTools.FieldRefAccess<QuartersDoor, int>("_assignedPlayerIndex");
                int ok = 0, through = 0;
                foreach (var d in doors)
                {
                    int assigned = assignedOf(d);
                    // Doors with a negative index have no owner and are left out of the count.
                    if (assigned < 0) continue; // door with no assigned player
                    through++;
                    // The sharer tested is the index one room count above the owner's.
                    bool ownersRoom = Owner.Shares(assigned + r, assigned);
                    // The second player tested is the next index up, or wraps below the room count
                    // at the cap. With r=4 and cap=8, door 2 tests 6 then 7, and door 3 tests 7
                    // then (3+1)%4=0.
                    int next = assigned + r + 1 < cap ? assigned + r + 1 : (assigned + 1) % r;
                    // Under ShareAllRooms the second player must also be let in. Otherwise they
                    // must be refused, and a single room waives that refusal requirement.
                    bool others = Rooms.ShareAll ? Owner.Shares(next, assigned) : !Owner.Shares(next, assigned) || r == 1;
                    if (ownersRoom && others) ok++;
                }
                // A scene where no door has an assigned player fails rather than passing
                // vacuously.
                Check("doors", through > 0 && ok == through,
                      ok + "/" + through + " doors accept their sharer and "
                      + (Rooms.ShareAll ? "everyone else (ShareAllRooms)" : "reject others"));
            });

            Guarded("wardrobe.restore", () =>
            {
                var wards = UnityEngine.Object.FindObjectsByType<Wardrobe>(FindObjectsSortMode.None);
                int same = 0;
                foreach (var w in wards)
                {
                    int before = WardrobeFields.PlayerIndex(w);
                    // A null swap must come back as NoSwap, and restoring that value must
                    // leave the wardrobe's index where it was.
                    int returned = WardrobeFields.SwapFor(w, null);          // never swaps
                    // Restoring the value a null swap returned is the round trip under test: it
                    // must be NoSwap and leave the index untouched.
                    WardrobeFields.Restore(w, returned);
                    if (returned == WardrobeFields.NoSwap && WardrobeFields.PlayerIndex(w) == before) same++;
                }
                Check("wardrobe.restore", wards.Length > 0 && same == wards.Length,
                      same + "/" + wards.Length + " wardrobes unchanged by a no-op swap");
            });
        }

        Guarded("scale.candy", () =>
        {
            var c = UnityEngine.Object.FindFirstObjectByType<CandyDropEvent>(FindObjectsInactive.Include);
            if (c == null) { Check("scale.candy", true, "no CandyDropEvent in scene (skipped)"); return; }
            var mi = AccessTools.Method(typeof(CandyDropEvent), "CountForCrew");
            // CountForCrew is private, so it is called by reflection. The count for the configured
            // crew must be at least the count for four, unless the cap is four or less.
            int four = (int)mi.Invoke(c, new object[] { 4 });
            int n = (int)mi.Invoke(c, new object[] { cap });
            Check("scale.candy", cap <= 4 || n >= four, "crew4=" + four + " crew" + cap + "=" + n);
        });
        Guarded("colors.blips", () =>
        {
            var b = UnityEngine.Object.FindFirstObjectByType<PlayerBlips>(FindObjectsInactive.Include);
            if (b == null) { Check("colors.blips", true, "no PlayerBlips in scene (skipped)"); return; }
            var mi = AccessTools.Method(typeof(PlayerBlips), "ColorForIndex");
            var c0 = (Color)mi.Invoke(b, new object[] { 0 });
            var c4 = (Color)mi.Invoke(b, new object[] { 4 });
            // Index 4 is the first player past a four-player lobby; with a cap above four, that
            // player's colour must differ from player 0's.
            Check("colors.blips", cap <= 4 || c0 != c4, "c0=" + c0 + " c4=" + c4);
        });
        Guarded("colors.palette", () =>
        {
            // Extending a four-colour base to the cap must give max(4, cap) colours, all distinct;
            // cap=8 must yield 8 colours with 8 distinct.
            var pal = Palette.Extend(new[] { Color.red, Color.blue, Color.green, Color.yellow }, cap);
            var distinct = new HashSet<Color>(pal);
            Check("colors.palette", pal.Length == Math.Max(4, cap) && distinct.Count == pal.Length,
                  pal.Length + " colours, " + distinct.Count + " distinct");
        });
        Guarded("hostpanel.row", () =>
        {
            var panel = UnityEngine.Object.FindFirstObjectByType<HostPanelController>(FindObjectsInactive.Include);
            if (panel == null) { Check("hostpanel.row", true, "no HostPanelController in this scene (skipped)"); return; }
            // Ensure builds the row if it is not there yet, so this check can add the label and
            // slider to the panel as it runs.
            var label = HostPanelUi.Ensure(panel);
            string text = label != null ? HostPanelUi.CurrentLabel(label) : null;
            var slider = label != null ? HostPanelUi.FindSlider(label) : null;
            var settingsUp = UnityEngine.Object.FindFirstObjectByType<SettingsPanel>(FindObjectsInactive.Include) != null;
            // With a Settings panel present, the slider must exist and mirror the cap with range
            // SliderMin..16 in whole steps. Without one there is nothing to clone, so the slider
            // must be absent.
            bool sliderOk = settingsUp
                ? slider != null && (int)slider.value == cap && slider.minValue == HostPanelUi.SliderMin
                           && slider.maxValue == 16f && slider.wholeNumbers
                : slider == null; // nothing to clone from: label only, degraded but not broken
            bool textOk = label != null && text == HostPanelUi.Label(cap);
            Check("hostpanel.row", textOk && sliderOk,
                  "label=\"" + text + "\" slider=" + (slider != null
                      ? slider.value + " [" + slider.minValue + "-" + slider.maxValue + "] whole=" + slider.wholeNumbers
                      : "null"));
        });

        Guarded("settings.card", () =>
        {
            var panel = UnityEngine.Object.FindFirstObjectByType<SettingsPanel>(FindObjectsInactive.Include);
            if (panel == null) { Check("settings.card", true, "no SettingsPanel in this scene (skipped)"); return; }
            // Verify returns one message per mismatch, so an empty list is a pass.
            var verify = SettingsUi.Verify(SettingsUi.Ensure(panel));
            Check("settings.card", verify.Count == 0,
                  verify.Count == 0 ? "3 tweak toggles match config" : string.Join("; ", verify));
        });

        Guarded("summary.scroll", () =>
        {
            var ui = UnityEngine.Object.FindFirstObjectByType<ShiftCompleteUI>(FindObjectsInactive.Include);
            if (ui == null) { Check("summary.scroll", true, "no ShiftCompleteUI in this scene (skipped)"); return; }
            string verify = SummaryScroll.Describe(ui);
            // The trailing space keeps a cap of 1 from matching "rows=16".
            bool rows = verify.Contains("rows=" + cap + " ");
            bool scroll = verify.Contains("scroll=True");
            Check("summary.scroll", rows && scroll, verify);
        });

        // Counted directly, outside Guarded: it reports every patch fault recorded up to this
        // point.
        Check("patchFaults", Plugin.FaultCount == 0,
              Plugin.FaultCount + " patch sites faulted (see [LL] patch '...' failed lines)");
        Plugin.Log.LogInfo("[LL][SELFTEST] summary: " + _pass + " passed, " + _fail + " failed");
    }
}

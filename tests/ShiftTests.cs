/*
 * Drives the hosted game through scenario tests. One renders the shift summary with a simulated
 * crew and checks its scrolling. Others check the diagnostic inventory, peer and StartWork log
 * lines, run the built-in self test to its summary line, and check auto-hosting into empty save
 * slots. Config toggles are reset in finally blocks, because ModConfig values persist across
 * tests.
 */
using System.IO;
using System.Linq;
using CrackLargerLobbies;
using CrackLargerLobbies.Config;
using CrackLargerLobbies.Patches;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

namespace Tests;

public class ShiftTests
{
    static ShiftCompleteUI Simulate(int crew)
    {
        var names = Enumerable.Range(1, crew).Select(i => "TESTER " + i).ToArray();
        // The private static name list is replaced by reflection, so the simulated summary gets
        // exactly crew rows.
        AccessTools.Field(typeof(ShiftSummaryManager), "SimNamesLong").SetValue(null, names);
        ShiftSummaryManager.instance.ServerSimulate("busy");
        return UnityEngine.Object.FindFirstObjectByType<ShiftCompleteUI>();
    }

    [Fact]
    public void Summary_TwelveRowsScrollToTheFoot_ThreeRowsShow()
    {
        Host.Game(0);
        var ui = Simulate(12);
        var text = SummaryScroll.Describe(ui);
        Assert.Contains("rows=12 ", text);
        Assert.Contains("scroll=True", text);
        var rows = Host.Field<RectTransform>(ui, "_rows");
        // With twelve rows, the list starts at the top. ScrollTo with 0 is then expected to return
        // 0 and push the rows more than 200 units up.
        Assert.Equal(0f, rows.anchoredPosition.y);
        Assert.Equal(0f, SummaryScroll.ScrollTo(ui, 0f));
        Assert.True(rows.anchoredPosition.y > 200f);
        Assert.Contains("rows=3 ", SummaryScroll.Describe(Simulate(3)));
    }

    [Fact]
    public void Diagnostics_LogTheSceneInventoryAndPeerLines()
    {
        // Peer lines logged before this point are counted first, so the later check proves that
        // new ones were written.
        int peers = Host.Count("[LL] peer server=True");
        Host.Game(3);
        Assert.Contains("[LL] inventory rooms=4 beds=4 wardrobes=4 doors=4", Host.Log);
        Host.Frames(30f);
        // Only the last ten log lines are searched, so the match must come from recent output.
        // After Game(3), four players with indexes 0 to 3 are expected.
        Assert.Contains(Host.Log.Skip(Host.Log.Count - 10), l => l.Contains("[LL] peer server=True client=True players=4 idx=[0,1,2,3] NS.max=8 conns=4"));
        Assert.True(Host.Count("[LL] peer server=True") > peers);
        BreakManager.instance.StartWork();
        // The StartWork line names the calling test method.
        Assert.Contains("[LL] StartWork from ShiftTests.Diagnostics_LogTheSceneInventoryAndPeerLines", Host.Log);
    }

    [Fact]
    public void SelfTest_EndsWithNoneFailed()
    {
        Host.Menu();
        // The toggle is cleared in finally, so later tests never start the self test.
        ModConfig.SelfTest.Value = true;
        try
        {
            Host.Game(5); // with a free index left, as index.free expects
            Host.Frames(45f);
        }
        finally { ModConfig.SelfTest.Value = false; }
        Assert.Contains(Host.Log, l => l.StartsWith("[LL][SELFTEST] summary: 22 passed, 0 failed"));
        Assert.DoesNotContain(Host.Log, l => l.Contains(": FAIL "));
    }

    [Fact]
    public void AutoHost_TakesTheFirstEmptySlot_DeclinesWhenAllThreeAreTaken()
    {
        Host.Menu();
        ModConfig.AutoHostOffline.Value = true;
        try
        {
            // The save folder is emptied, then slot 0 is filled, so the first empty slot is 1.
            Directory.CreateDirectory(SaveSlots.Folder);
            foreach (var f in Directory.GetFiles(SaveSlots.Folder)) File.Delete(f);
            SaveSlots.PrepareSlot(0);
            Host.Menu();
            Host.Frames(12f);
            Assert.True(NetworkServer.active);
            Assert.True(SaveSlots.SelectedSlot == 1 && SaveSlots.StartNewGame && SaveSlots.SlotExists(1));
            Assert.Equal(GameModeKind.LAN, GameMode.Current);

            // Slot 1 now exists from the first run, so filling slot 2 takes all three slots.
            SaveSlots.PrepareSlot(2);
            // The private flag is reset, so the menu attempts auto-hosting again.
            Traverse.Create(Plugin.Instance).Field("_autoHosted").SetValue(false);
            Host.Menu();
            Host.Frames(12f);
            Assert.False(NetworkServer.active);
            Assert.Contains("[LL] autoHost: no empty save slot; not hosting (will not touch existing saves)", Host.Log);
        }
        finally { ModConfig.AutoHostOffline.Value = false; }
    }
}

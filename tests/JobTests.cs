using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CrackLargerLobbies;
using CrackLargerLobbies.Config;
using CrackLargerLobbies.Patches;
using HarmonyLib;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class JobTests
{
    /// <summary>
    /// Allows a millimetre of error, looser than Vector3's == (1e-5), because the expected spots
    /// are sums of rotated offsets that pick up float rounding.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.001f;

    /// <summary>
    /// Restores the old value in finally even when an assertion in body throws, so one test's
    /// setting never leaks into the next.
    /// </summary>
    static void With(ConfigEntry<bool> entry, bool value, Action body)
    {
        bool was = entry.Value;
        entry.Value = value;
        try { body(); }
        finally { entry.Value = was; }
    }

    [Fact]
    public void Load_WritesDefaultConfigAndAppliesPatches()
    {
        // The trailing newline makes each check match a whole value, so "Cap = 8" cannot pass on a
        // line such as "Cap = 80".
        foreach (var line in new[] { "Cap = 8", "ShareAllRooms = false", "SpawnOffsetMeters = 0.7", "ScaleEvents = true",
                                     "ExtendColors = true", "DiagnosticsEnabled = true", "PeerIntervalSeconds = 30",
                                     "SelfTest = false", "SelfTestQuitSeconds = 0", "AutoHostOffline = false" })
            Assert.Contains(line + "\n", Host.BootConfig);
        // Checks that the patch on GetAvailablePlayerIndex is registered under the plug-in's
        // Harmony id.
        var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameManager), "GetAvailablePlayerIndex"));
        Assert.Contains("Zenretro.CrackLargerLobbies", info.Owners);
    }

    [Fact]
    public void Cap_AllFourLimitsFollowTheCapAndRefuseTheNextClient()
    {
        Host.Menu();
        // Starts from 4 so that the assertions below show that hosting raised all four limits to
        // the cap of 8.
        NetworkManager.singleton.maxConnections = 4; // as the game leaves it
        SteamLobby.instance.HostLobby();
        Host.Frames(0.1f);
        var lobby = Host.Field<CSteamID>(SteamLobby.instance, "currentLobbyID");
        Assert.Equal(8, NetworkManager.singleton.maxConnections);
        Assert.Equal(8, NetworkServer.maxConnections);
        Assert.Equal(8, Host.Field<int>(Host.Field<object>(Host.Transport, "server"), "maxConnections"));
        Assert.Equal(8, SteamMatchmaking.GetLobbyMemberLimit(lobby));
        // The host is already one of the 8 players, so seven clients fit, the eighth connect
        // returns null and PlayerCount stops at 8.
        for (int i = 0; i < 7; i++) Assert.NotNull(Host.Transport.ClientConnect());
        Assert.Null(Host.Transport.ClientConnect());
        Assert.Equal(8, GameManager.PlayerCount);
    }

    [Fact]
    public void PlayerIndex_LowestFreeBelowTheCap_ReusedAfterALeave_MinusOneWhenFull()
    {
        var gm = Host.Game(5);
        Assert.Equal(6, gm.GetAvailablePlayerIndex());
        Host.PlayerOf(2).GetComponent<NetworkIdentity>().connectionToClient.Disconnect();
        // Index 2 is the lowest free one after its player leaves, so it is handed out before 6.
        Assert.Equal(2, gm.GetAvailablePlayerIndex());
        Host.Transport.ClientConnect();
        Host.Transport.ClientConnect();
        Host.Transport.ClientConnect();
        // The three joins take 2, 6 and 7 in that order, lowest free first, which fills 0..7 at
        // the cap of 8; no index is then free and -1 comes back.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, gm.players.Select(p => p.index).OrderBy(i => i));
        Assert.Equal(-1, gm.GetAvailablePlayerIndex());
    }

    [Fact]
    public void Spawn_SharerStandsAtItsOffsetInTheMappedRoom()
    {
        Host.Game();
        var anchor = QuartersRoom.Get(1).SpawnPoint; // player 5 shares room 1 as its second occupant
        // 0.7 is the default SpawnOffsetMeters, applied along the anchor's right so the sharer
        // stands beside the room's owner.
        var expected = anchor.position + anchor.right * 0.7f;
        var sharer = Host.PlayerOf(5);
        Assert.True(Near(expected, sharer.transform.position));
        // Drops the sharer far out of the level so that recovery has to put it back on the same
        // offset spot, not on the room's plain anchor.
        sharer.transform.position = new Vector3(0, -100, 0);
        UnityEngine.Object.FindFirstObjectByType<KillBox>().RecoverPlayer(sharer);
        Assert.True(Near(expected, sharer.transform.position));
    }

    [Fact]
    public void Beds_SharerGetsTheMappedBedOnlyInTheSleepPhaseAndLiesAtItsOffset()
    {
        Host.Game();
        var bed = Bed.GetForPlayer(5);
        // Player 5 is mapped onto room 1, so both lookups return the same bed object.
        Assert.Same(Bed.GetForPlayer(1), bed);
        var holder = Host.PlayerOf(5).GetComponent<PlayerItemHolder>();
        Assert.False(bed.CanInteract(holder));
        BreakManager.instance.StartSleepPhase();
        Assert.True(bed.CanInteract(holder));
        // Player 6 is not mapped to room 1, so even during the sleep phase it is refused.
        Assert.False(bed.CanInteract(Host.PlayerOf(6).GetComponent<PlayerItemHolder>()));
        bed.Interact(holder);
        Assert.True(holder.Player.IsSleepingInBed);
        Assert.True(Near(bed.SleepPoint.position + bed.SleepPoint.right * 0.7f, holder.Player.transform.position));
        // Once the sharer lies in the bed, the bed offers no further interaction.
        Assert.False(bed.CanInteract(holder));
    }

    [Fact]
    public void Doors_OpenForTheSharerOnly_OrForAllWithShareAllRooms()
    {
        Host.Game();
        var reader = QuartersRoom.Get(1).GetComponentInChildren<BadgeReader>();
        var door = reader.GetComponent<QuartersDoor>();
        reader.Swipe(Host.PlayerOf(5));
        Assert.True(door.IsOpen);
        // A swipe by player 6, who does not share room 1, leaves the door reported closed; with
        // ShareAllRooms on, the same swipe opens it.
        reader.Swipe(Host.PlayerOf(6));
        Assert.False(door.IsOpen);
        With(ModConfig.ShareAllRooms, true, () =>
        {
            reader.Swipe(Host.PlayerOf(6));
            Assert.True(door.IsOpen);
        });
    }

    [Fact]
    public void Wardrobes_SharerChangesOutfitAndTheWardrobeKeepsItsIndex()
    {
        Host.Game();
        var wardrobe = QuartersRoom.Get(1).GetComponentInChildren<Wardrobe>();
        var sharer = Host.PlayerOf(5);
        wardrobe.ServerCycle(sharer);
        wardrobe.CmdEquip(sharer.GetComponent<NetworkIdentity>().connectionToClient);
        Assert.Equal(1, sharer.Outfit);
        Assert.Equal(1, sharer.EquippedOutfit);
        Assert.True(wardrobe.IsAssignedPlayer(sharer.GetComponent<PlayerItemHolder>()));
        // The sharer takes the outfit, but the wardrobe's own index stays 1, the room's, and is
        // not switched to 5.
        Assert.Equal(1, Host.Field<int>(wardrobe, "_playerIndex"));
        var other = Host.PlayerOf(6);
        wardrobe.ServerCycle(other);
        // Player 6 is not assigned to this wardrobe, so cycling leaves its outfit at 0.
        Assert.Equal(0, other.Outfit);
    }

    static int[] EventResults()
    {
        var dtm = UnityEngine.Object.FindFirstObjectByType<DailyTaskManager>();
        var candy = UnityEngine.Object.FindFirstObjectByType<CandyDropEvent>();
        var lanterns = UnityEngine.Object.FindFirstObjectByType<PowerCutEvent>();
        var balance = UnityEngine.Object.FindFirstObjectByType<BalanceDisplayApp>();
        var efficiency = UnityEngine.Object.FindFirstObjectByType<EfficiencyDisplayApp>();
        candy.ServerDrop();
        lanterns.ServerDispenseLanterns();
        balance.ServerRebuild();
        efficiency.ServerRebuild();
        // Order of results: first task target, candies dropped, lanterns handed out, happy-hour
        // pills, balance rows and efficiency rows; the expected arrays below follow this order.
        return new[] { dtm.TargetFor(dtm.steps[0]), candy.Dropped, lanterns.LanternsHandedOut,
                       UnityEngine.Object.FindFirstObjectByType<HappyHourEvent>().ServerPillCount(),
                       balance.RowsShown, efficiency.RowsShown };
    }

    [Fact]
    public void Events_ScaleToACrewPastTheTablesOnlyWhenOn()
    {
        Host.Game();
        // With scaling off the game's own table values come back; with it on, each grows (6 to 10,
        // 10 to 18, 4 to 8, 8 to 16, 4 to 8, 4 to 8).
        With(ModConfig.ScaleEvents, false, () => Assert.Equal(new[] { 6, 10, 4, 8, 4, 4 }, EventResults()));
        Assert.Equal(new[] { 10, 18, 8, 16, 8, 8 }, EventResults());
    }

    [Fact]
    public void Colors_EightDistinctWithExtendColors_GameColoursRepeatWithout()
    {
        Host.Game(0);
        var blips = UnityEngine.Object.FindFirstObjectByType<PlayerBlips>();
        var colors = Enumerable.Range(0, 8).Select(blips.ColorForIndex).ToArray();
        Assert.Equal(8, colors.Distinct().Count());
        // The first four keep the game's own colours; only indices 4 to 7 are new.
        Assert.Equal(new[] { Color.red, Color.blue, Color.green, Color.yellow }, colors.Take(4));
        // Without ExtendColors index 4 wraps round to index 0's colour.
        With(ModConfig.ExtendColors, false, () => Assert.Equal(blips.ColorForIndex(0), blips.ColorForIndex(4)));
    }

    [Fact]
    public void HostPanel_OneMaxPlayersRowWhoseSliderSetsTheCap()
    {
        Host.Menu();
        var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
        menu.ShowHost();
        var panel = UnityEngine.Object.FindFirstObjectByType<HostPanelController>();
        // Hiding and showing the panel again runs its setup a second time; Assert.Single then
        // shows the row was not added twice.
        panel.gameObject.SetActive(false);
        menu.ShowHost();
        var container = panel.transform.Find("Content");
        Assert.Single(Enumerable.Range(0, container.childCount), i => container.GetChild(i).name == HostPanelUi.LabelName);
        var label = container.Find(HostPanelUi.LabelName).gameObject;
        Assert.Equal("MAX PLAYERS: 8", HostPanelUi.CurrentLabel(label));
        // The rows below the new one are pushed down to make room for it.
        Assert.Equal(new[] { -311f, -369f }, new[] { "CHILL MODE Row", "HOLIDAY THEME Row" }
            .Select(n => (float)Math.Round(((RectTransform)container.Find(n)).anchoredPosition.y)));
        var slider = HostPanelUi.FindSlider(label);
        Assert.True(slider.minValue == 4f && slider.maxValue == 16f && slider.wholeNumbers && slider.value == 8f);
        try
        {
            slider.value = 12f;
            Assert.Equal(12, ModConfig.Cap.Value);
            Assert.Equal("MAX PLAYERS: 12", HostPanelUi.CurrentLabel(label));
            Assert.Equal(12, NetworkManager.singleton.maxConnections);
        }
        finally { slider.value = 8f; }
    }

    [Fact]
    public void Settings_LargerLobbiesCardMatchesTheConfigAndWritesIt()
    {
        Host.Menu();
        UnityEngine.Object.FindFirstObjectByType<MainMenuController>().ShowSettings();
        var panel = UnityEngine.Object.FindFirstObjectByType<SettingsPanel>();
        // Deactivating and reactivating rebuilds the panel, and the card list must still hold the
        // plug-in's card exactly once.
        panel.gameObject.SetActive(false);
        panel.gameObject.SetActive(true);
        var cards = panel.transform.Find("Cards");
        Assert.Equal(new[] { "General", SettingsUi.CardName }, Enumerable.Range(0, cards.childCount).Select(i => cards.GetChild(i).name));
        var card = cards.Find(SettingsUi.CardName);
        Assert.Equal(3, card.Find("Content").childCount);
        Assert.Empty(SettingsUi.Verify(card.gameObject));
        var toggle = card.Find("Content/LL_Row_ShareAllRooms").GetComponentInChildren<Toggle>();
        try
        {
            toggle.isOn = true;
            Assert.True(ModConfig.ShareAllRooms.Value);
            // Changing the toggle also writes the setting to the config file on disk, not just to
            // the entry in memory.
            Assert.Contains("ShareAllRooms = true", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Zenretro.CrackLargerLobbies.cfg")));
        }
        finally { toggle.isOn = false; }
    }
}

/*
 * Binds the mod's config, applies every Harmony patch in its assembly and then drives per-scene
 * and per-frame work from Unity callbacks. Each scene load invalidates Patches.Rooms and reapplies
 * the cap, optionally dumps scene state, and records the time whenever the scene loads with no
 * network session; that timestamp gates both the menu self-test and the offline auto-host in
 * Update. On the host, an optional self-test waits for players to spawn, feeds the shift summary a
 * cap-sized roster, runs SelfTest.Run and can quit the game afterwards. Fault and Diagnostics.Safe
 * keep failures to one log line per site instead of letting exceptions escape Unity callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Steamworks;
using CrackLargerLobbies.Config;

namespace CrackLargerLobbies
{
    /// <summary>
    /// Entry point. Orchestrates Harmony patches, config, diagnostics, the self-test
    /// and the optional offline auto-host.
    /// </summary>
    [BepInPlugin("Zenretro.CrackLargerLobbies", "CrackLargerLobbies", "0.6.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake and handed to SelfTest.Run by the self-test coroutine.
        /// </summary>
        private Harmony _harmony = null!;
        /// <summary>
        /// Unscaled time at which the next peer dump is due; starting at zero makes the first dump
        /// due at once.
        /// </summary>
        private float _nextPeerLog;
        /// <summary>
        /// Unscaled time of the last scene load with no network session; -1 until such a scene has
        /// loaded.
        /// </summary>
        private float _menuSeenAt = -1f;
        /// <summary>
        /// One-shot flags: each of these stays true once its action has run, for the rest of the
        /// process.
        /// </summary>
        private bool _autoHosted;
        private bool _selfTested;
        private bool _menuProbed;

        public static Plugin? Instance { get; private set; }
        public static ManualLogSource Log { get; private set; } = null!;

        /// <summary>
        /// Separate from the probe set in Diagnostics, so FaultCount counts only failures reported
        /// through Fault.
        /// </summary>
        private static readonly HashSet<string> _faulted = new HashSet<string>();

        /// <summary>How many one-shot faults have been recorded. Zero is the healthy value.</summary>
        public static int FaultCount => _faulted.Count;

        /// <summary>Record a one-shot fault. Logs the first occurrence of each named site, with
        /// its name, and drops every later one silently.</summary>
        public static void Fault(string site, Exception e)
        {
            // Only the first fault per site is logged, with the full exception text including its
            // stack trace.
            if (_faulted.Add(site))
            {
                Log.LogError($"[LL] patch '{site}' failed (vanilla behaviour from now on): {e}");
            }
        }

        private void Awake()
        {
            // Instance and Log are assigned before config binding and patching, so anything those
            // steps log or trigger can already use Plugin.Log.
            Instance = this;
            Log = this.Logger;
            try
            {
                // A binding failure is logged and startup carries on, so patching still runs.
                ModConfig.Bind(Config);
            }
            catch (Exception e)
            {
                Log.LogError($"Config binding failed; defaults in effect: {e}");
            }

            try
            {
                _harmony = new Harmony("Zenretro.CrackLargerLobbies");
                _harmony.PatchAll(typeof(Plugin).Assembly);

                // GetPatchedMethods returns a lazy sequence, so it is counted by enumeration for
                // the startup line.
                var patched = 0;
                foreach (var _ in _harmony.GetPatchedMethods())
                    patched++;
                Log.LogInfo($"CrackLargerLobbies 0.6.2: {patched} game methods patched.");
            }
            catch (Exception e)
            {
                Log.LogError($"Harmony patching failed; the mod stays idle: {e}");
            }

            // The null-conditional reads keep this line from throwing when binding failed and left
            // the config entries null.
            Log.LogInfo($"[LL] cap={ModConfig.CapValue} shareAllRooms={ModConfig.ShareAllRooms?.Value} scaleEvents={ModConfig.ScaleEvents?.Value} extendColors={ModConfig.ExtendColors?.Value} unity={Application.unityVersion} appVersion={Application.version}");
            // OnDestroy removes this handler, so it does not keep firing after the plugin object
            // is destroyed.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // Runs on every scene load, menu scenes included, with the scene name in the tag
                // passed to Cap; a throw here is reported once under sceneLoaded and the rest of
                // the handler still runs.
                Patches.Rooms.Invalidate();
                Patches.Apply.Cap("sceneLoaded:" + scene.name, false);
            }
            catch (Exception e)
            {
                Fault("sceneLoaded", e);
            }

            if (ModConfig.DiagnosticsEnabled != null && ModConfig.DiagnosticsEnabled.Value)
            {
                Diagnostics.Safe("sceneLoaded", () => Diagnostics.LogScene(scene));
            }

            // Any scene that loads while neither server nor client is active counts as the menu;
            // Update waits 3 s after this time before the menu probe and 10 s before auto-hosting.
            if (!NetworkServer.active && !NetworkClient.active)
            {
                _menuSeenAt = Time.unscaledTime;
            }

            // The self-test starts at most once per process, and only when a scene loads while
            // this instance is hosting, so a connected client never runs it.
            if (ModConfig.SelfTest != null && ModConfig.SelfTest.Value && !_selfTested
                && NetworkServer.active)
            {
                _selfTested = true;
                StartCoroutine(SelfTestAfterSettle());
            }
        }

        /// <summary>
        /// Settled means a GameManager exists, its roster is non-empty and Patches.Rooms has found
        /// rooms.
        /// </summary>
        private static bool SceneSettled()
        {
            try
            {
                return GameManager.instance != null
                    && GameManager.instance.players.Count > 0
                    && Patches.Rooms.Count > 0;
            }
            catch (Exception e)
            {
                Fault("selfTest.settle", e);
                // A throw counts as settled, so the self-test moves on instead of polling until
                // the 60 s deadline.
                return true;
            }
        }

        private IEnumerator SelfTestAfterSettle()
        {
            // Wait for the scene to actually settle (players spawned) rather than a
            // fixed delay, giving up after 60 s.
            var deadline = Time.unscaledTime + 60f;
            // Polls once per real second; unscaled time keeps a paused or slowed game from
            // stretching the wait. If players spawn after 4 s, the test proceeds at about 4 s plus
            // the 3 s pause below.
            while (Time.unscaledTime < deadline && !SceneSettled())
            {
                yield return new WaitForSecondsRealtime(1f);
            }

            yield return new WaitForSecondsRealtime(3f);
            // Yielding the nested coroutine makes SelfTest.Run wait until the whole summary probe
            // has finished, about 21 s when the summary was fed.
            yield return StartCoroutine(SummaryProbe());

            Diagnostics.Safe("selfTest", () => SelfTest.Run(_harmony));

            // Leave no artifact: clear the probe summary.
            Diagnostics.Safe("summaryProbe.clear", () =>
            {
                if (ShiftSummaryManager.instance != null)
                {
                    ShiftSummaryManager.instance.ServerClearSummary();
                }
            });

            // Zero, or a missing config entry, leaves the game running after the self-test.
            var quitAfter = ModConfig.SelfTestQuitSeconds != null ? ModConfig.SelfTestQuitSeconds.Value : 0f;
            if (quitAfter > 0f)
            {
                yield return new WaitForSecondsRealtime(quitAfter);
                Log.LogInfo("[LL][SELFTEST] quitting");
                Application.Quit();
            }
        }

        // Feeds the real ServerSimulate path a roster of cap size, so the scrollable
        // summary card can be judged on the actual machinery: first the panel at rest,
        // then scrolled to the foot.
        private IEnumerator SummaryProbe()
        {
            // Set only once ServerSimulate has been called, so the display waits below are skipped
            // when there is no summary to look at.
            var fed = false;
            try
            {
                var ssm = ShiftSummaryManager.instance;
                if (ssm == null)
                {
                    Log.LogWarning("[LL][SELFTEST] shiftsummary: no ShiftSummaryManager");
                }
                else
                {
                // One generated name per cap slot: with a cap of 16 the names run from TESTER 1 to
                // TESTER 16.
                var count = ModConfig.CapValue;
                var names = new string[count];
                for (var i = 0; i < count; i++)
                {
                    names[i] = "TESTER " + (i + 1);
                }

                // The static field is set through reflection with a null target, replacing the
                // names ServerSimulate uses for its roster.
                AccessTools.Field(typeof(ShiftSummaryManager), "SimNamesLong").SetValue(null, names);
                ssm.ServerSimulate("busy");
                fed = true;
                }
            }
            catch (Exception e)
            {
                Fault("summaryProbe", e);
            }

            if (!fed)
            {
                // no summary to probe; the rest of the self-test still runs
                yield break;
            }

            // Each 7 s wait gives the summary card time to appear and stay visible before the next
            // step.
            yield return new WaitForSecondsRealtime(7f);
            try
            {
                var ui = UnityEngine.Object.FindFirstObjectByType<ShiftCompleteUI>(FindObjectsInactive.Include);
                if (ui != null)
                {
                    Patches.SummaryScroll.ScrollTo(ui, 1f); // at rest: the top of the card
                }

                Log.LogInfo("[LL][SELFTEST] shiftsummary " + (ui != null ? Patches.SummaryScroll.Describe(ui) : "no ShiftCompleteUI") + " (top; shown for 7 s)");
            }
            catch (Exception e)
            {
                Fault("summaryProbe.describe", e);
            }

            yield return new WaitForSecondsRealtime(7f);
            try
            {
                var ui2 = UnityEngine.Object.FindFirstObjectByType<ShiftCompleteUI>(FindObjectsInactive.Include);
                // Zero scrolls the card to its foot; -1 in the log means no ShiftCompleteUI was
                // found.
                var at = ui2 != null ? Patches.SummaryScroll.ScrollTo(ui2, 0f) : -1f;
                Log.LogInfo($"[LL][SELFTEST] shiftsummary-scrolled normalized={at:F2} (shown for 7 s)");
            }
            catch (Exception e)
            {
                Fault("summaryProbe.scroll", e);
            }

            yield return new WaitForSecondsRealtime(7f);
        }

        /// <summary>
        /// Runs once in the menu when the self-test is enabled, opening the host panel and then
        /// Settings and logging whether the mod's extra rows are in place.
        /// </summary>
        private IEnumerator MenuProbe()
        {
            // Open the HOST panel, then the Settings screen.
            var opened = "none";
            try
            {
                var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                if (menu != null)
                {
                    menu.ShowHost();
                    opened = "ShowHost";
                }
                else
                {
                    // Without a MainMenuController, the first button whose text contains HOST in
                    // any letter case is clicked; which one is first depends on the unsorted
                    // search order.
                    foreach (var b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                    {
                        var t = b.GetComponentInChildren<TMP_Text>(true);
                        if (t != null && t.text != null && t.text.IndexOf("HOST", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            b.onClick.Invoke();
                            opened = b.name;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Fault("menuProbe.open", e);
            }

            yield return new WaitForSecondsRealtime(1f);
            // Inactive objects are included, so the panel is found even when opening it did not
            // activate it.
            var pc = UnityEngine.Object.FindFirstObjectByType<HostPanelController>(FindObjectsInactive.Include);
            if (pc == null)
            {
                Log.LogWarning("[LL][SELFTEST] hostpanel: no HostPanelController in the menu scene");
                yield break;
            }

            GameObject? row = null;
            try
            {
                // A failure leaves row null; the label and slider lookups below still run with it,
                // and the log line reports the row as missing.
                row = Patches.HostPanelUi.Ensure(pc);
            }
            catch (Exception e)
            {
                Fault("menuProbe", e);
            }

            var label = row != null ? Patches.HostPanelUi.CurrentLabel(row) : null;
            var slider = Patches.HostPanelUi.FindSlider(row);
            Log.LogInfo($"[LL][SELFTEST] hostpanel row={(row != null ? "ok" : "missing")} label=\"{label}\" slider={(slider != null ? slider.value.ToString() : "none")} opened={opened} panelActive={pc.gameObject.activeInHierarchy} (shown for 4 s)");
            yield return new WaitForSecondsRealtime(4f);

            // Now the Settings screen too.
            try
            {
                var mc = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                if (mc != null)
                {
                    mc.ShowSettings();
                }
            }
            catch (Exception e)
            {
                Fault("menuProbe.settings", e);
            }

            yield return new WaitForSecondsRealtime(1f);
            try
            {
                var sp = UnityEngine.Object.FindFirstObjectByType<SettingsPanel>(FindObjectsInactive.Include);
                // Verify runs even when no settings card was found, so the problems list covers
                // that case too.
                var card = sp != null ? Patches.SettingsUi.Ensure(sp) : null;
                var problems = Patches.SettingsUi.Verify(card);
                Log.LogInfo("[LL][SELFTEST] settings card=" + (card != null ? "ok" : "missing") + " problems=[" + string.Join("; ", problems) + "] (panel shown for 4 s)");
            }
            catch (Exception e)
            {
                Fault("menuProbe.settingsCard", e);
            }

            yield return new WaitForSecondsRealtime(4f);
        }

        private void Update()
        {
            // The menu probe needs the self-test enabled, the menu seen more than 3 s ago and
            // still no network session, and runs only once.
            if (ModConfig.SelfTest != null && ModConfig.SelfTest.Value && !_menuProbed
                && _menuSeenAt >= 0f && Time.unscaledTime - _menuSeenAt > 3f
                && !NetworkServer.active && !NetworkClient.active)
            {
                _menuProbed = true;
                StartCoroutine(MenuProbe());
            }

            // Auto-host waits until 12 s after startup and, once a menu scene has loaded, until 10
            // s after it; with _menuSeenAt still -1 only the 12 s rule applies.
            if (ModConfig.AutoHostOffline != null && ModConfig.AutoHostOffline.Value && !_autoHosted
                && Time.unscaledTime > 12f && (_menuSeenAt < 0f || Time.unscaledTime - _menuSeenAt > 10f)
                && !NetworkServer.active && !NetworkClient.active)
            {
                // While AutoHostOffline returns false the attempt is repeated each frame; a throw
                // returns true through SafeBool, so it is not retried.
                _autoHosted = Diagnostics.SafeBool("autoHost", AutoHostOffline);
            }

            // Everything after this point is peer logging, done only with diagnostics enabled.
            if (ModConfig.DiagnosticsEnabled == null || !ModConfig.DiagnosticsEnabled.Value)
            {
                return;
            }

            // An interval of zero or less turns the peer dump off; with 5 s it runs at most once
            // every 5 s, measured from the frame it last ran.
            if (ModConfig.PeerIntervalSeconds != null
                && ModConfig.PeerIntervalSeconds.Value > 0f
                && Time.unscaledTime >= _nextPeerLog)
            {
                _nextPeerLog = Time.unscaledTime + ModConfig.PeerIntervalSeconds.Value;
                Diagnostics.Safe("peer", Diagnostics.LogPeer);
            }
        }

        /// <summary>
        /// Starts an offline LAN host session as a new game in the first empty save slot.
        /// Returns false (try again later) when there is no Steam lobby or network manager
        /// yet; with every slot occupied it declines without touching existing saves.
        /// </summary>
        private static bool AutoHostOffline()
        {
            // False tells Update to retry on a later frame, once the lobby and network manager
            // exist.
            if (SteamLobby.instance == null || NetworkManager.singleton == null)
            {
                return false;
            }

            var slot = -1;
            // Only slots 0 to 2 are checked, and the first one with no save is taken.
            for (var i = 0; i < 3; i++)
            {
                if (!SaveSlots.SlotExists(i))
                {
                    slot = i;
                    break;
                }
            }

            if (slot < 0)
            {
                Log.LogWarning("[LL] autoHost: no empty save slot; not hosting (will not touch existing saves)");
                // True here stops Update from retrying, so no existing save is overwritten on any
                // later frame.
                return true;
            }

            // The game mode and save-slot statics are all set first, and HostOffline is called
            // last, once they are in place.
            GameMode.Set(GameModeKind.LAN);
            SaveSlots.SelectedSlot = slot;
            SaveSlots.StartNewGame = SaveSlots.PrepareSlot(slot);
            SaveSlots.HandoffDone = true;
            Log.LogInfo($"[LL] autoHost: offline session in empty slot {slot}");
            SteamLobby.instance.HostOffline();
            return true;
        }
    }
}

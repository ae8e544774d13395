/*
 * Logs read-only observations of the game's networking, lobby, spawn and scene state, and wraps
 * each observation so that an exception is caught and reported at most once per probe name. Safe
 * and SafeBool share one set of failed names for the whole process, so a name that has failed once
 * never logs again, even when a later failure differs. LogScene and LogPeer build state dumps from
 * scene objects and Mirror globals, and read private fields by name through Harmony's Traverse.
 * The Harmony patch classes below hook game methods with void prefixes or postfixes that only log,
 * each inside Safe, so a failed read cannot throw out of the patched method.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;

#pragma warning disable IDE0060, IDE1006, CA1822, CA1050, IDE0220, CA2201
namespace CrackLargerLobbies
{
    /// <summary>
    /// Failure isolation for everything that only observes the game (diagnostics probes,
    /// self-test, host UI). A broken probe logs once per name and then goes silent.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>
        /// Names of probes that have already thrown. It is never cleared, and Safe and SafeBool
        /// both add to it, so one name used with both methods produces a single warning in total.
        /// </summary>
        private static readonly HashSet<string> _failed = new HashSet<string>();

        /// <summary>Run a read-only probe and log its failure once. Use for observation only,
        /// never around anything that must take effect.</summary>
        public static void Safe(string what, Action a)
        {
            // Every exception from the probe is caught here, so a probe failure never reaches the
            // patched game method or Unity callback that called Safe.
            try { a(); }
            catch (Exception e)
            {
                // HashSet.Add returns false for a name already present, which is what limits the
                // warning to the first failure of each probe.
                if (_failed.Add(what))
                {
                    Plugin.Log.LogWarning($"[LL] probe '{what}' failed (logged once): {e.GetType().Name}: {e.Message}");
                }
            }
        }

        /// <summary>Read-only probe that returns a value, with the same once-per-probe logging.
        /// A failing probe yields true.</summary>
        public static bool SafeBool(string what, Func<bool> a)
        {
            // The probe's own result is passed straight through when it does not throw.
            try { return a(); }
            catch (Exception e)
            {
                if (_failed.Add(what))
                {
                    Plugin.Log.LogWarning($"[LL] probe '{what}' failed (logged once): {e.GetType().Name}: {e.Message}");
                }

                // Returning true on a throw lets a caller that stores the result as a done flag
                // stop retrying; Plugin.Update stores the auto-host result this way, so a throwing
                // attempt is not repeated each frame.
                return true;
            }
        }

        /// <summary>
        /// Reads an instance field by name whether it is private or not, so the dumps can show game
        /// state that has no public accessor.
        /// </summary>
        private static object FieldValue(object o, string field) => Traverse.Create(o).Field(field).GetValue();

        // ---- per-scene + per-peer state dumps ----
        public static void LogScene(Scene scene)
        {
            Plugin.Log.LogInfo($"[LL] scene '{scene.name}' loaded. IsModded={ModDetection.IsModded} Blocked={ModDetection.Blocked}");
            // FindObjectsSortMode.None skips sorting, so the order of the per-object lines below
            // follows whatever order Unity returns and can differ between runs.
            var rooms = UnityEngine.Object.FindObjectsByType<QuartersRoom>(FindObjectsSortMode.None);
            var beds = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None);
            var wardrobes = UnityEngine.Object.FindObjectsByType<Wardrobe>(FindObjectsSortMode.None);
            var doors = UnityEngine.Object.FindObjectsByType<QuartersDoor>(FindObjectsSortMode.None);
            // Counts come first, so a missing object kind shows as zero before any per-object
            // lines.
            Plugin.Log.LogInfo(
                $"[LL] inventory rooms={rooms.Length} beds={beds.Length} wardrobes={wardrobes.Length} doors={doors.Length}");
            foreach (var r in rooms)
            {
                // door prints whether the room's private _door field is set; spawn prints the
                // spawn point's world position, or the text null when none is assigned.
                Plugin.Log.LogInfo(
                    $"[LL] room '{r.name}' idx={r.PlayerIndex} door={FieldValue(r, "_door") != null} spawn={(r.SpawnPoint != null ? r.SpawnPoint.position.ToString() : "null")}");
            }

            foreach (var b in beds)
            {
                // Beds, wardrobes and doors keep their player index in private fields, each read
                // under its own field name, next to the scene id of their network identity.
                Plugin.Log.LogInfo(
                    $"[LL] bed '{b.name}' idx={FieldValue(b, "_playerIndex")} sceneId={SceneId(b)}");
            }

            foreach (var w in wardrobes)
            {
                Plugin.Log.LogInfo(
                    $"[LL] wardrobe '{w.name}' idx={FieldValue(w, "_playerIndex")} sceneId={SceneId(w)}");
            }

            foreach (var d in doors)
            {
                Plugin.Log.LogInfo(
                    $"[LL] door '{d.name}' idx={FieldValue(d, "_assignedPlayerIndex")} sceneId={SceneId(d)}");
            }
        }

        /// <summary>
        /// Looks for a NetworkIdentity on the component's own object first, then up its parents,
        /// and prints that identity's sceneId as hexadecimal; with neither, it prints none.
        /// </summary>
        private static string SceneId(Component c)
        {
            var id = c.GetComponent<NetworkIdentity>() ?? c.GetComponentInParent<NetworkIdentity>();
            return id != null ? id.sceneId.ToString("X") : "none";
        }

        public static void LogPeer()
        {
            // Outside a network session there is no peer state to report, so nothing is logged.
            if (!NetworkClient.active && !NetworkServer.active)
            {
                return;
            }

            var gm = GameManager.instance;
            if (gm == null)
            {
                return;
            }

            // One entry per element of gm.players, in list order, with null for empty elements; a
            // four-element roster with a gap logs, for example, idx=[0,1,null,3].
            var byIndex = new List<string>();
            foreach (var pc in gm.players)
            {
                byIndex.Add(pc != null ? pc.index.ToString() : "null");
            }

            // NS.max is Mirror's server connection cap and conns the number of open connections,
            // so the two can be compared in one line.
            Plugin.Log.LogInfo(
                $"[LL] peer server={NetworkServer.active} client={NetworkClient.active} players={gm.players.Count} idx=[{string.Join(",", byIndex)}] " +
                $"NS.max={NetworkServer.maxConnections} conns={NetworkServer.connections.Count}");
            // The voice-chat player count is logged only when a DissonanceComms object exists in
            // the loaded scenes.
            var comms = UnityEngine.Object.FindFirstObjectByType<Dissonance.DissonanceComms>();
            if (comms != null)
            {
                Plugin.Log.LogInfo($"[LL] dissonance players={comms.Players.Count}");
            }
        }
    }

    // ---- Passive observers. Read/log only; they return void and never alter flow. ----
    [HarmonyPatch(typeof(MyNetworkManager), "Awake")]
    internal static class P_NM_Awake
    {
        /// <summary>
        /// Runs after the network manager's Awake and logs its connection cap and the runtime type
        /// names of its authenticator and transport, which are left blank when either is unset.
        /// </summary>
        private static void Postfix(MyNetworkManager __instance)
        {
            Diagnostics.Safe("NM.Awake", () => Plugin.Log.LogInfo(
                    $"[LL] NM.maxConnections={__instance.maxConnections} auth={__instance.authenticator?.GetType().Name} transport={__instance.transport?.GetType().Name}"));
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "StartHost")]
    internal static class P_NM_StartHost
    {
        private static void Postfix()
        {
            Diagnostics.Safe("StartHost", () =>
            {
                // Transport fields are read by name from whichever transport is active, and the
                // nested server object's maxConnections only when that server field is non-null.
                var nextGen = Transport.active != null ? Traverse.Create(Transport.active).Field("UseNextGenSteamNetworking").GetValue() : null;
                object fizzyMax = null;
                if (Transport.active != null)
                {
                    var server = Traverse.Create(Transport.active).Field("server").GetValue();
                    if (server != null)
                    {
                        fizzyMax = Traverse.Create(server).Field("maxConnections").GetValue();
                    }
                }

                Plugin.Log.LogInfo(
                    $"[LL] StartHost NS.max={NetworkServer.maxConnections} nextGen={nextGen} fizzyMax={fizzyMax} aoi={(NetworkServer.aoi != null)} transport={Transport.active?.GetType().FullName}");
            });
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "OnServerSceneChanged")]
    internal static class P_NM_SceneChanged
    {
        private static void Postfix(string sceneName)
        {
            // Logged after every server scene change, so the connection cap can be checked per
            // scene.
            Diagnostics.Safe("OnServerSceneChanged", () => Plugin.Log.LogInfo(
                    $"[LL] sceneChanged '{sceneName}' NS.max={NetworkServer.maxConnections}"));
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "SpawnPlayerAndSync")]
    internal static class P_NM_SpawnGate
    {
        /// <summary>
        /// A prefix, so the line shows the state that SpawnPlayerAndSync sees before it runs:
        /// connection id, roster size, pending spawns, the next free player index and the cap.
        /// </summary>
        private static void Prefix(MyNetworkManager __instance, NetworkConnectionToClient conn)
        {
            Diagnostics.Safe("SpawnGate", () =>
            {
                // The as cast leaves pending null when the private _spawnPending field is not an
                // ICollection<int>, and the log then shows an empty pending value.
                var pending = Traverse.Create(__instance).Field("_spawnPending").GetValue() as ICollection<int>;
                var gm = GameManager.instance;
                Plugin.Log.LogInfo(
                    $"[LL] gate conn={conn?.connectionId} players={gm?.players.Count} pending={pending?.Count} freeIdx={gm?.GetAvailablePlayerIndex()} max={__instance.maxConnections}");
            });
        }
    }

    [HarmonyPatch(typeof(SteamLobby), "UpdateLobbyMemberLimit")]
    internal static class P_Lobby_Limit
    {
        /// <summary>
        /// Last member limit printed; starting at int.MinValue makes the first valid read always
        /// log, and later calls log only when the limit changes.
        /// </summary>
        private static int _lastLogged = int.MinValue;

        private static void Postfix(SteamLobby __instance)
        {
            Diagnostics.Safe("LobbyLimit", () =>
            {
                // Only the host side reports the lobby limit.
                if (!NetworkServer.active)
                {
                    return;
                }

                // The cast unboxes the private lobby id; a null or differently typed field makes
                // it throw, and Safe records the LobbyLimit failure once.
                var lobby = (Steamworks.CSteamID)Traverse.Create(__instance).Field("currentLobbyID").GetValue();
                // An invalid id means no lobby is open yet, so there is no limit to read.
                if (!lobby.IsValid())
                {
                    return;
                }

                var limit = Steamworks.SteamMatchmaking.GetLobbyMemberLimit(lobby);
                if (limit == _lastLogged)
                {
                    return;
                }

                _lastLogged = limit;
                Plugin.Log.LogInfo(
                    $"[LL] lobbyLimit={limit} members={Steamworks.SteamMatchmaking.GetNumLobbyMembers(lobby)} conns={NetworkServer.connections.Count}");
            });
        }
    }

    [HarmonyPatch(typeof(SteamLobby), "Awake")]
    internal static class P_Lobby_Awake
    {
        private static void Postfix(SteamLobby __instance)
        {
            // Logs the lobby's two private timing fields once, when the lobby object wakes.
            Diagnostics.Safe("LobbyAwake", () => Plugin.Log.LogInfo(
                    $"[LL] lobby grace={Traverse.Create(__instance).Field("_connectingGrace").GetValue()} roomCheck={Traverse.Create(__instance).Field("_roomCheckInterval").GetValue()}"));
        }
    }

    [HarmonyPatch(typeof(VersionAuthenticator), "OnStartServer")]
    internal static class P_Auth_Start
    {
        private static void Postfix(VersionAuthenticator __instance)
        {
            // Logged at each server start of the authenticator, together with the current IsModded
            // flag.
            Diagnostics.Safe("AuthStart", () => Plugin.Log.LogInfo(
                    $"[LL] auth rejectDelay={Traverse.Create(__instance).Field("_rejectDelay").GetValue()} IsModded={ModDetection.IsModded}"));
        }
    }

    [HarmonyPatch(typeof(GameManager), "GetSpawnPoint")]
    internal static class P_GM_Spawn
    {
        private static void Postfix(int playerIndex, (Vector3 pos, Quaternion quat) __result)
        {
            Diagnostics.Safe("GetSpawnPoint", () =>
            {
                // A spawn position exactly at the world origin is logged as a warning with the
                // time it happened, every other position as an info line.
                if (__result.pos == Vector3.zero)
                {
                    Plugin.Log.LogWarning($"[LL] origin spawn idx={playerIndex} t={Time.time}");
                }
                else
                {
                    Plugin.Log.LogInfo($"[LL] spawn idx={playerIndex} pos={__result.pos}");
                }
            });
        }
    }

    [HarmonyPatch(typeof(GameManager), "AddPlayer")]
    internal static class P_GM_AddPlayer
    {
        private static void Postfix(GameManager __instance, PlayerController playerController)
        {
            // Logs after each AddPlayer with the new player's index and the roster size that
            // results.
            Diagnostics.Safe("AddPlayer", () => Plugin.Log.LogInfo(
                    $"[LL] addPlayer idx={playerController?.index} count={__instance.players.Count} server={NetworkServer.active}"));
        }
    }

    [HarmonyPatch(typeof(KillBox), "RecoverPlayer")]
    internal static class P_KillBox
    {
        private static void Prefix(Player player)
        {
            // A prefix, so the index is logged before the kill box recovers the player; the
            // null-conditional chain prints a blank index when the player or its controller is
            // missing.
            Diagnostics.Safe("RecoverPlayer", () => Plugin.Log.LogInfo(
                    $"[LL] killbox recover idx={player?.playerController?.index} t={Time.time}"));
        }
    }

    [HarmonyPatch(typeof(ShiftSummaryManager), "ServerBuildSummary")]
    internal static class P_Summary
    {
        private static void Postfix(ShiftSummaryManager __instance)
        {
            Diagnostics.Safe("Summary", () =>
        {
            // A missing or non-string summary field counts as an empty string, giving bytes=0.
            var json = Traverse.Create(__instance).Field("_summaryJson").GetValue() as string ?? "";
            // The UTF-8 byte count, not the character count, is printed next to the limit written
            // in the message, because non-ASCII names take more than one byte each.
            Plugin.Log.LogInfo(
                $"[LL] summaryJson bytes={Encoding.UTF8.GetByteCount(json)} crew={GameManager.PlayerCount} (Mirror string limit 65534)");
        });
        }
    }

    [HarmonyPatch(typeof(BreakManager), "CalculateSleepLocationFees")]
    internal static class P_SleepFees
    {
        private static void Postfix(BreakManager __instance, object __result)
        {
            Diagnostics.Safe("SleepFees", () =>
            {
                // The result is read as a non-generic ICollection; a null result or any other type
                // logs count=-1.
                var c = __result as System.Collections.ICollection;
                Plugin.Log.LogInfo(
                $"[LL] sleepFees count={(c != null ? c.Count : -1)} allAsleep={__instance.AllPlayersAsleep} crew={GameManager.PlayerCount}");
            });
        }
    }

    [HarmonyPatch(typeof(BreakManager), "StartWork")]
    internal static class P_StartWork
    {
        private static void Prefix()
        {
            Diagnostics.Safe("StartWork", () =>
        {
            // Log which caller started work: frames 0-3 are this lambda, Safe, Prefix and the
            // patched StartWork itself.
            var caller = new System.Diagnostics.StackTrace().GetFrame(4)?.GetMethod();
            // The null-conditionals leave the type and method names blank when no method can be
            // read from that frame.
            Plugin.Log.LogInfo($"[LL] StartWork from {caller?.DeclaringType?.Name}.{caller?.Name}");
        });
        }
    }
}

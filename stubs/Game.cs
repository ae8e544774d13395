// Stand-in for the game's own classes, which cannot be had here. Plain: the vanilla rules of a crew of
// four that the plug-in patches and reads, with the names, fields and parameters it binds to. The two
// scenes are built in GameScenes.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

public enum GameModeKind { Online, LAN }

public static class GameMode
{
    public static GameModeKind Current { get; private set; }
    public static void Set(GameModeKind kind) => Current = kind;
}

/// <summary>The game's own flags.</summary>
public static class ModDetection
{
    public static bool IsModded;
    public static bool Blocked;
}

/// <summary>Save slots 0-2, one file each.</summary>
public static class SaveSlots
{
    public static string Folder = "saves";
    public static int SelectedSlot = -1;
    public static bool StartNewGame, HandoffDone;

    static string PathOf(int slot) => Path.Combine(Folder, "slot" + slot + ".json");
    public static bool SlotExists(int slot) => File.Exists(PathOf(slot));

    /// <summary>Makes the slot's file; true when it was new.</summary>
    public static bool PrepareSlot(int slot)
    {
        if (SlotExists(slot)) return false;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathOf(slot), "{}");
        return true;
    }
}

public class MyNetworkManager : NetworkManager
{
    readonly HashSet<int> _spawnPending = new HashSet<int>();

    public override void Awake()
    {
        base.Awake();
        maxConnections = 4;
    }

    public override void OnServerSceneChanged(string sceneName) => base.OnServerSceneChanged(sceneName);

    public override void OnServerAddPlayer(NetworkConnectionToClient conn) => SpawnPlayerAndSync(conn);

    void SpawnPlayerAndSync(NetworkConnectionToClient conn)
    {
        _spawnPending.Add(conn.connectionId);
        var gm = GameManager.instance;
        int index = gm.GetAvailablePlayerIndex();
        if (index < 0)
        {
            _spawnPending.Remove(conn.connectionId);
            Debug.LogWarning("No free player index; dropping connection " + conn.connectionId);
            conn.Disconnect();
            return;
        }
        var go = new GameObject("Player " + index);
        go.AddComponent<NetworkIdentity>();
        var pc = go.AddComponent<PlayerController>();
        pc.index = index;
        go.AddComponent<Player>();
        go.AddComponent<PlayerItemHolder>();
        var (position, rotation) = gm.GetSpawnPoint(index);
        go.transform.position = position;
        go.transform.rotation = rotation;
        NetworkServer.AddPlayerForConnection(conn, go);
        gm.AddPlayer(pc);
        _spawnPending.Remove(conn.connectionId);
        if (SteamLobby.instance != null) SteamLobby.instance.UpdateLobbyMemberLimit();
    }
}

public class VersionAuthenticator : NetworkAuthenticator
{
    float _rejectDelay = 1f;
    public override void OnStartServer() => base.OnStartServer();
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby instance;
    CSteamID currentLobbyID;
    float _connectingGrace = 10f;
    float _roomCheckInterval = 2f;

    void Awake() => instance = this;

    public void HostLobby()
    {
        currentLobbyID = SteamMatchmaking.CreateLobby(NetworkManager.singleton.maxConnections);
        NetworkManager.singleton.StartHost();
    }

    public void HostOffline()
    {
        currentLobbyID = CSteamID.Nil;
        NetworkManager.singleton.StartHost();
    }

    public void UpdateLobbyMemberLimit()
    {
        if (currentLobbyID.IsValid())
            SteamMatchmaking.SetLobbyMemberLimit(currentLobbyID, NetworkManager.singleton.maxConnections);
    }
}

public class MainMenuController : MonoBehaviour
{
    internal GameObject hostPanel, settingsPanel;
    public void ShowHost() => hostPanel.SetActive(true);
    public void ShowSettings() => settingsPanel.SetActive(true);
}

public class HostPanelController : MonoBehaviour
{
    internal Toggle _chillModeToggle;
    internal GameObject _holidayThemeRow;
    public static bool ChillMode;

    void OnEnable() => _chillModeToggle.SetIsOnWithoutNotify(ChillMode);
}

public class SettingsPanel : MonoBehaviour
{
    internal Slider fieldOfViewSlider;
    public static float FieldOfView = 90f;

    void OnEnable() => fieldOfViewSlider.SetValueWithoutNotify(FieldOfView);
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public readonly List<PlayerController> players = new List<PlayerController>();
    public static int PlayerCount => instance != null ? instance.players.Count : 0;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The lowest free index below 4, else -1.</summary>
    public int GetAvailablePlayerIndex()
    {
        for (int i = 0; i < 4; i++)
            if (!players.Exists(p => p != null && p.index == i)) return i;
        return -1;
    }

    public (Vector3, Quaternion) GetSpawnPoint(int playerIndex)
    {
        var room = QuartersRoom.Get(playerIndex);
        return room != null && room.SpawnPoint != null
            ? (room.SpawnPoint.position, room.SpawnPoint.rotation)
            : (Vector3.zero, Quaternion.identity);
    }

    public void AddPlayer(PlayerController playerController) => players.Add(playerController);
}

public class PlayerController : MonoBehaviour
{
    public int index;
    void OnDestroy() { if (GameManager.instance != null) GameManager.instance.players.Remove(this); }
}

public class Player : MonoBehaviour
{
    public bool IsSleepingInBed;
    public int Outfit, EquippedOutfit;
    public PlayerController playerController => GetComponent<PlayerController>();

    public void RequestSleepInBed(Vector3 position)
    {
        IsSleepingInBed = true;
        transform.position = position;
    }
}

public class PlayerItemHolder : MonoBehaviour
{
    public Player Player => GetComponent<Player>();
}

public class QuartersRoom : MonoBehaviour
{
    static List<QuartersRoom> _all = new List<QuartersRoom>();
    public int PlayerIndex;
    public Transform SpawnPoint;
    internal QuartersDoor _door;

    void Awake() => _all.Add(this);
    void OnDestroy() => _all.Remove(this);

    public static QuartersRoom Get(int playerIndex) => _all.Find(r => r.PlayerIndex == playerIndex);
}

public class Bed : MonoBehaviour
{
    internal int _playerIndex;
    public Transform SleepPoint;

    public static Bed GetForPlayer(int playerIndex)
        => Array.Find(FindObjectsByType<Bed>(FindObjectsSortMode.None), b => b._playerIndex == playerIndex);

    public bool CanInteract(PlayerItemHolder holder)
    {
        var p = holder != null ? holder.Player : null;
        return BreakManager.instance != null && BreakManager.instance.IsSleepPhase && p != null
            && p.playerController.index == _playerIndex && !p.IsSleepingInBed;
    }

    public void Interact(PlayerItemHolder holder) => holder.Player.RequestSleepInBed(SleepPoint.position);
}

public class BadgeReader : MonoBehaviour
{
    public Player SignedInPlayer;
    public bool HasBadgeAuthoritative;

    /// <summary>A player holds a badge to the reader; its door decides.</summary>
    public void Swipe(Player player)
    {
        SignedInPlayer = player;
        HasBadgeAuthoritative = true;
        GetComponentInParent<QuartersDoor>().ServerEvaluate(this);
    }
}

public class QuartersDoor : MonoBehaviour
{
    internal int _assignedPlayerIndex;
    public bool IsOpen;

    static int Badge(BadgeReader reader)
        => reader != null && reader.HasBadgeAuthoritative && reader.SignedInPlayer != null ? reader.SignedInPlayer.playerController.index : -1;

    bool ReaderHoldsAssignedPlayer(BadgeReader reader) => Badge(reader) >= 0 && Badge(reader) == _assignedPlayerIndex;
    bool HasUnauthorizedBadge(BadgeReader reader) => Badge(reader) >= 0 && Badge(reader) != _assignedPlayerIndex;

    public void ServerEvaluate(BadgeReader reader) => IsOpen = ReaderHoldsAssignedPlayer(reader) && !HasUnauthorizedBadge(reader);
}

public class Wardrobe : MonoBehaviour
{
    internal int _playerIndex;

    /// <summary>Next outfit, for the room's own player only.</summary>
    public void ServerCycle(Player presser)
    {
        if (presser == null || presser.playerController.index != _playerIndex) return;
        presser.Outfit = (presser.Outfit + 1) % 4;
    }

    public void CmdEquip(NetworkConnectionToClient sender) => UserCode_CmdEquip__NetworkConnectionToClient(sender);

    protected void UserCode_CmdEquip__NetworkConnectionToClient(NetworkConnectionToClient sender)
    {
        var pc = sender != null && sender.identity != null ? sender.identity.GetComponent<PlayerController>() : null;
        if (pc == null || pc.index != _playerIndex) return;
        var p = pc.GetComponent<Player>();
        p.EquippedOutfit = p.Outfit;
    }

    public bool IsAssignedPlayer(PlayerItemHolder holder)
        => holder != null && holder.Player != null && holder.Player.playerController.index == _playerIndex;
}

public class BreakManager : MonoBehaviour
{
    public static BreakManager instance;
    public bool IsSleepPhase;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    static IEnumerable<Player> Crew()
    {
        foreach (var pc in GameManager.instance.players) yield return pc.GetComponent<Player>();
    }

    public bool AllPlayersAsleep
    {
        get
        {
            foreach (var p in Crew()) if (!p.IsSleepingInBed) return false;
            return true;
        }
    }

    public void StartSleepPhase() => IsSleepPhase = true;

    /// <summary>One fee a player: nothing in a bed, 50 elsewhere.</summary>
    public List<int> CalculateSleepLocationFees()
    {
        var fees = new List<int>();
        foreach (var p in Crew()) fees.Add(p.IsSleepingInBed ? 0 : 50);
        return fees;
    }

    public void StartWork()
    {
        CalculateSleepLocationFees();
        IsSleepPhase = false;
        foreach (var p in Crew()) p.IsSleepingInBed = false;
    }
}

public class KillBox : MonoBehaviour
{
    public void RecoverPlayer(Player player)
    {
        var (position, rotation) = GameManager.instance.GetSpawnPoint(player.playerController.index);
        player.transform.position = position;
        player.transform.rotation = rotation;
    }
}

public class WorkOrderStep
{
    readonly int[] amountByCrew;
    public WorkOrderStep(params int[] amountByCrew) { this.amountByCrew = amountByCrew; }
    public bool HasCrewAmounts => amountByCrew != null && amountByCrew.Length > 0;
    internal int AmountFor(int crew) => amountByCrew[Math.Clamp(crew, 1, amountByCrew.Length) - 1];
}

public class DailyTaskManager : MonoBehaviour
{
    public readonly List<WorkOrderStep> steps = new List<WorkOrderStep>();

    public int TargetFor(WorkOrderStep step) => step.HasCrewAmounts ? step.AmountFor(GameManager.PlayerCount) : 1;
}

public class CandyDropEvent : MonoBehaviour
{
    internal int[] countByCrew;
    public int Dropped;

    public int CountForCrew(int crew) => countByCrew[Math.Clamp(crew, 1, countByCrew.Length) - 1];
    public void ServerDrop() => Dropped = CountForCrew(GameManager.PlayerCount);
}

public class PowerCutEvent : MonoBehaviour
{
    internal int maxLanterns;
    public int LanternsHandedOut;

    public void ServerDispenseLanterns() => LanternsHandedOut = Math.Min(GameManager.PlayerCount, maxLanterns);
}

public class HappyHourEvent : MonoBehaviour
{
    internal int maxPills, pillsPerPlayer;

    public int ServerPillCount() => Math.Min(GameManager.PlayerCount * pillsPerPlayer, maxPills);
}

public class BalanceDisplayApp : MonoBehaviour
{
    internal int maxRows;
    public int RowsShown;

    public void ServerRebuild() => RowsShown = Math.Min(GameManager.PlayerCount, maxRows);
}

public class EfficiencyDisplayApp : MonoBehaviour
{
    internal int maxRows;
    public int RowsShown;

    public void ServerRebuild() => RowsShown = Math.Min(GameManager.PlayerCount, maxRows);
}

public class PlayerBlips : MonoBehaviour
{
    internal Color[] colors = { Color.red, Color.blue, Color.green, Color.yellow };

    public Color ColorForIndex(int index) => colors[index % colors.Length];
}

public class ShiftSummaryManager : MonoBehaviour
{
    public static ShiftSummaryManager instance;
    static string[] SimNamesLong = { "ALEX", "BRYN", "CASEY", "DEVON" };
    string _summaryJson;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A shift summary for the names in SimNamesLong, shown on the card.</summary>
    public void ServerSimulate(string scenario)
    {
        var names = SimNamesLong;
        ServerBuildSummary(scenario, names);
        var ui = FindFirstObjectByType<ShiftCompleteUI>(FindObjectsInactive.Include);
        if (ui != null) ui.ShowSummary(names);
    }

    void ServerBuildSummary(string scenario, string[] names)
        => _summaryJson = JsonSerializer.Serialize(new { scenario, crew = names });

    public void ServerClearSummary()
    {
        _summaryJson = null;
        var ui = FindFirstObjectByType<ShiftCompleteUI>(FindObjectsInactive.Include);
        if (ui != null) ui.Hide();
    }
}

/// <summary>The card: a fixed height, with one row a crew member in its rows container.</summary>
public class ShiftCompleteUI : MonoBehaviour
{
    internal RectTransform _rows;
    internal GameObject _rowTemplate;

    public void ShowSummary(string[] names)
    {
        Hide();
        foreach (var n in names)
        {
            var row = Instantiate(_rowTemplate, _rows);
            row.name = "Row " + n;
            row.GetComponent<TMPro.TMP_Text>().text = n;
            row.SetActive(true);
        }
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        for (int i = _rows.childCount - 1; i >= 0; i--) DestroyImmediate(_rows.GetChild(i).gameObject);
        gameObject.SetActive(false);
    }
}

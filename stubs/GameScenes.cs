// Stand-in for the game's two scenes, "MainMenu" and "Game", built in code in place of the game's scene
// files. Register() makes them loadable with SceneManager.LoadScene.
using Dissonance;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameScenes
{
    public static void Register()
    {
        SceneManager.Register("MainMenu", BuildMainMenu);
        SceneManager.Register("Game", BuildGame);
    }

    static GameObject Ui(string name, Transform parent, float y = 0f, float height = 60f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent);
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = new Vector2(parent != null ? -308f : 0f, y);
        rt.sizeDelta = new Vector2(600f, height);
        return go;
    }

    /// <summary>A row: its label on the row itself, its control on a child.</summary>
    static T Row<T>(string label, Transform parent, float y) where T : Component
    {
        var row = Ui(label + " Row", parent, y);
        row.AddComponent<TextMeshProUGUI>().text = label;
        return Ui("Control", row.transform).AddComponent<T>();
    }

    static GameObject Child(GameObject parent, string name, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.position = position;
        go.transform.rotation = rotation;
        return go;
    }

    static void BuildMainMenu()
    {
        if (NetworkManager.singleton == null)
        {
            var net = new GameObject("NetworkManager");
            var manager = net.AddComponent<MyNetworkManager>();
            manager.transport = net.AddComponent<LoopbackTransport>();
            manager.authenticator = net.AddComponent<VersionAuthenticator>();
            net.AddComponent<SteamLobby>();
        }

        var canvas = Ui("Canvas", null);
        var menu = canvas.AddComponent<MainMenuController>();

        menu.hostPanel = Ui("HostPanel", canvas.transform);
        var host = menu.hostPanel.AddComponent<HostPanelController>();
        var rows = Ui("Content", menu.hostPanel.transform).transform;
        host._chillModeToggle = Row<Toggle>("CHILL MODE", rows, -320.93f);
        host._holidayThemeRow = Row<Toggle>("HOLIDAY THEME", rows, -404f).transform.parent.gameObject;
        menu.hostPanel.SetActive(false);

        menu.settingsPanel = Ui("SettingsPanel", canvas.transform);
        var settings = menu.settingsPanel.AddComponent<SettingsPanel>();
        var general = Ui("General", Ui("Cards", menu.settingsPanel.transform).transform, 0f, 400f);
        Ui("Title", general.transform).AddComponent<TextMeshProUGUI>().text = "GENERAL";
        var content = Ui("Content", general.transform, -60f, 320f);
        content.AddComponent<VerticalLayoutGroup>();
        settings.fieldOfViewSlider = Row<Slider>("FIELD OF VIEW", content.transform, 0f);
        settings.fieldOfViewSlider.minValue = 60f;
        settings.fieldOfViewSlider.maxValue = 110f;
        settings.fieldOfViewSlider.wholeNumbers = true;
        Row<Toggle>("VSYNC", content.transform, 0f);
        Row<TMP_Dropdown>("QUALITY", content.transform, 0f);
        menu.settingsPanel.SetActive(false);
    }

    static void BuildGame()
    {
        var managers = new GameObject("GameManager");
        managers.AddComponent<GameManager>();
        managers.AddComponent<BreakManager>();
        managers.AddComponent<DailyTaskManager>().steps.Add(new WorkOrderStep(2, 3, 5, 6));
        new GameObject("KillBox").AddComponent<KillBox>();

        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("Quarters " + i);
            var room = go.AddComponent<QuartersRoom>();
            var origin = new Vector3(12f * i, 0f, 20f);
            var facing = Quaternion.Euler(0f, 90f * i, 0f);
            room.PlayerIndex = i;
            room.SpawnPoint = Child(go, "SpawnPoint", origin, facing).transform;
            var bed = Child(go, "Bed", origin + new Vector3(3f, 0f, 3f), facing).AddComponent<Bed>();
            bed._playerIndex = i;
            bed.SleepPoint = Child(bed.gameObject, "SleepPoint", origin + new Vector3(3f, 0.5f, 3f), facing).transform;
            var wardrobe = Child(go, "Wardrobe", origin + new Vector3(-3f, 0f, 3f), facing);
            wardrobe.AddComponent<NetworkIdentity>().sceneId = 0x2000UL + (ulong)i;
            wardrobe.AddComponent<Wardrobe>()._playerIndex = i;
            var door = Child(go, "Door", origin + new Vector3(0f, 0f, -3f), facing);
            door.AddComponent<NetworkIdentity>().sceneId = 0x3000UL + (ulong)i;
            room._door = door.AddComponent<QuartersDoor>();
            room._door._assignedPlayerIndex = i;
            door.AddComponent<BadgeReader>();
        }

        var events = new GameObject("Events");
        events.AddComponent<CandyDropEvent>().countByCrew = new[] { 4, 6, 8, 10 };
        events.AddComponent<PowerCutEvent>().maxLanterns = 4;
        var happyHour = events.AddComponent<HappyHourEvent>();
        happyHour.maxPills = 8;
        happyHour.pillsPerPlayer = 2;
        events.AddComponent<BalanceDisplayApp>().maxRows = 4;
        events.AddComponent<EfficiencyDisplayApp>().maxRows = 4;
        events.AddComponent<PlayerBlips>();
        events.AddComponent<ShiftSummaryManager>();
        new GameObject("Voice").AddComponent<DissonanceComms>();

        var card = Ui("ShiftComplete", Ui("HUD", null).transform, 0f, 420f);
        var summary = card.AddComponent<ShiftCompleteUI>();
        Ui("Title", card.transform).AddComponent<TextMeshProUGUI>().text = "SHIFT COMPLETE";
        var rows = Ui("Rows", card.transform, -40f, 300f);
        rows.AddComponent<VerticalLayoutGroup>().spacing = 4f;
        summary._rows = (RectTransform)rows.transform;
        summary._rowTemplate = Ui("Row", card.transform, 0f, 40f);
        summary._rowTemplate.AddComponent<TextMeshProUGUI>();
        summary._rowTemplate.AddComponent<LayoutElement>().preferredHeight = 40f;
        summary._rowTemplate.SetActive(false);
        card.SetActive(false);
    }
}

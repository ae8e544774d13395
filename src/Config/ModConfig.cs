using BepInEx.Configuration;

namespace CrackLargerLobbies.Config;

/// <summary>
/// The plug-in's settings, bound to its BepInEx .cfg file. Every entry is null until Bind
/// has run; CapValue still gives a cap then.
/// </summary>
public static class ModConfig
{
    public static ConfigEntry<int> Cap;
    public static ConfigEntry<bool> ShareAllRooms, ScaleEvents, ExtendColors, DiagnosticsEnabled, SelfTest, AutoHostOffline;
    public static ConfigEntry<float> PeerIntervalSeconds, SelfTestQuitSeconds, SpawnOffsetMeters;

    /// <summary>The cap in force: the configured one, or 8 before the config is bound.</summary>
    public static int CapValue => Cap != null ? Cap.Value : 8;

    public static void Bind(ConfigFile config)
    {
        Cap = config.Bind("Lobby", "Cap", 8, "Maximum players in a lobby (4-16; the game's own is 4).");
        ShareAllRooms = config.Bind("Rooms", "ShareAllRooms", false, "Let every player use every room's door, bed and wardrobe.");
        SpawnOffsetMeters = config.Bind("Rooms", "SpawnOffsetMeters", 0.7f, "Spacing between players who share a room, in metres.");
        ScaleEvents = config.Bind("Events", "ScaleEvents", true, "Scale work orders, candy, lanterns, pills and display rows to the crew.");
        ExtendColors = config.Bind("Cosmetics", "ExtendColors", true, "Give players past the fourth colours of their own.");
        DiagnosticsEnabled = config.Bind("Diagnostics", "DiagnosticsEnabled", true, "Log scene inventories and peer state.");
        PeerIntervalSeconds = config.Bind("Diagnostics", "PeerIntervalSeconds", 30f, "Seconds between peer state lines; 0 turns them off.");
        SelfTest = config.Bind("Diagnostics", "SelfTest", false, "Probe the menu, then check the plug-in's invariants once hosting.");
        SelfTestQuitSeconds = config.Bind("Diagnostics", "SelfTestQuitSeconds", 0f, "Quit this many seconds after the self-test; 0 stays.");
        AutoHostOffline = config.Bind("Diagnostics", "AutoHostOffline", false, "Host an offline game in the first empty save slot from the menu.");
    }
}

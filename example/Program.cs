// The start: does the host's part for the plug-in with the game stand-in. It loads the plug-in as the
// BepInEx loader does, runs the game's frames, hosts from the menu if nothing else has by 15 s, and
// connects [clients] remote players (default 7) through the stand-in transport.
using System;
using System.IO;
using CrackLargerLobbies;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

int clients = args.Length > 0 ? int.Parse(args[0]) : 7;
const float Step = 0.1f, Limit = 75f;

SaveSlots.Folder = Path.Combine(Directory.GetCurrentDirectory(), "saves");
GameScenes.Register();
SceneManager.LoadScene("MainMenu");

var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();

bool hosted = false, joined = false;
while (!Application.QuitRequested && Time.unscaledTime < Limit)
{
    EngineLoop.Frame(Step);
    if (!hosted && !NetworkServer.active && Time.unscaledTime >= 15f)
    {
        hosted = true;
        Console.WriteLine("[example] hosting from the menu");
        SteamLobby.instance.HostLobby();
    }
    if (!joined && NetworkServer.active && GameManager.PlayerCount > 0)
    {
        joined = true;
        for (int i = 1; i <= clients; i++)
            Console.WriteLine("[example] client " + i + (((LoopbackTransport)Transport.active).ClientConnect() != null ? " joined" : " refused"));
    }
}
Console.WriteLine("[example] stopped at " + Time.unscaledTime.ToString("F1") + " s" + (Application.QuitRequested ? " (quit)" : ""));

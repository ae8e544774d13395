using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using CrackLargerLobbies;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in and Harmony are process-wide: one plug-in, one game, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads the plug-in once as the start does and drives the game as its players would.</summary>
public static class Host
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "ll-tests-" + Environment.ProcessId);
    public static readonly List<string> Log = new List<string>();
    public static readonly string BootConfig;

    static Host()
    {
        Paths.ConfigPath = Path.Combine(Dir, "config");
        SaveSlots.Folder = Path.Combine(Dir, "saves");
        GameScenes.Register();
        SceneManager.LoadScene("MainMenu");
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
        Plugin.Log.LogEvent += (_, e) => Log.Add(e.Data.ToString());
        Frames(0.1f);
        BootConfig = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Zenretro.CrackLargerLobbies.cfg"));
    }

    public static void Frames(float seconds)
    {
        for (float t = 0; t < seconds - 0.01f; t += 0.1f) EngineLoop.Frame(0.1f);
    }

    public static LoopbackTransport Transport => (LoopbackTransport)Mirror.Transport.active;

    /// <summary>Back to a fresh main menu.</summary>
    public static void Menu()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopHost();
        else SceneManager.LoadScene("MainMenu");
        Frames(0.1f);
    }

    /// <summary>A fresh host from the menu's HOST button, joined by remote clients.</summary>
    public static GameManager Game(int clients = 7)
    {
        Menu();
        SteamLobby.instance.HostLobby();
        Frames(0.1f);
        for (int i = 0; i < clients; i++) Assert.NotNull(Transport.ClientConnect());
        return GameManager.instance;
    }

    public static Player PlayerOf(int index)
        => GameManager.instance.players.Find(p => p.index == index).GetComponent<Player>();

    public static T Field<T>(object o, string name) => (T)Traverse.Create(o).Field(name).GetValue();

    public static int Count(string text) => Log.FindAll(l => l.Contains(text)).Count;
}

using System;
using System.IO;
using System.Linq;
using BepInEx;
using DeadPossession;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeadPossession.Tests;

/// <summary>The host, as the tests play it: the plugin is loaded once per
/// process (its patches are applied once), with G as its possession key in
/// its config file; each test loads a fresh level.</summary>
internal static class Game
{
    /// <summary>
    /// Run(1f) is about 20 frames of 0.05 s; Run(0.2f) is about 4.
    /// </summary>
    public const float FrameSeconds = 0.05f;
    /// <summary>
    /// The process ID in the path keeps separate test runs from sharing one config file.
    /// </summary>
    public static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), $"deadpossession-tests-{Environment.ProcessId}", "DeadPossession.cfg");
    public static readonly StringWriter Log = new StringWriter();

    static Game()
    {
        // Runs once per process. The path and the file must exist before the plugin is added, so
        // it reads G as its key.
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[Controls]\nPossessionKey = G\n");
        // Console output lands in Log, which Count searches.
        Console.SetOut(Log);
        var manager = new GameObject("BepInEx_Manager");
        // Keeps the plugin alive through the scene unloads that each Load does.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
    }

    /// <summary>Leaves the level (ending any possession), waits out the
    /// cooldown, loads a fresh level, and runs until a warm spare is ready.</summary>
    public static void Load(bool dead = true)
    {
        LeaveLevel();
        GameScene.Load(dead);
        // Level time for the plugin to get its warm spare ready before the test starts.
        Run(5.2f);
        // Cleared after the load, so a test sees only its own events and log lines.
        PhotonNetwork.SentEvents.Clear();
        Log.GetStringBuilder().Clear();
    }

    public static void LeaveLevel()
    {
        if (RunManager.instance != null) RunManager.instance.runStarted = false;
        ConfigSettings.DebugPossessWhileAlive.Value = false;
        ConfigSettings.DebugKillOnLevelStart.Value = false;
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.IsMasterClient = false;
        // Back to single player with no room; -1 is no real actor.
        PhotonNetwork.LocalPlayer = new Player(-1);
        // Runs long enough for a released possession's cooldown to pass.
        Run(3.1f);
    }

    public static void JoinRoom(int actor, bool master)
    {
        PhotonNetwork.CurrentRoom = new Room(2);
        PhotonNetwork.LocalPlayer = new Player(actor);
        PhotonNetwork.IsMasterClient = master;
    }

    public static void Frame(Vector2 mouse, params KeyCode[] keys) => EngineLoop.Frame(FrameSeconds, mouse, keys);

    public static void Run(float seconds, params KeyCode[] keys)
    {
        for (float t = 0f; t < seconds; t += FrameSeconds) Frame(default, keys);
    }

    /// <summary>One frame with the key down, then one with it up.</summary>
    public static void Press(KeyCode key)
    {
        Frame(default, key);
        // The key-up frame lets a later Press count as a fresh key down.
        Frame(default);
    }

    public static void PressPossessionKey() => Press(ConfigSettings.PossessionKey.Value);

    public static EnemyGnome Possess()
    {
        PressPossessionKey();
        Assert.True(PossessionController.IsPossessing);
        return PossessionBehavior.PossessedGnome;
    }

    /// <summary>Possesses, and waits for the gnome to land.</summary>
    public static Transform PossessAndLand()
    {
        Transform body = Body(Possess());
        Run(1f);
        return body;
    }

    public static Transform Body(EnemyGnome gnome) => gnome.GetComponent<Rigidbody>().transform;

    /// <summary>
    /// FindObjectsOfType skips inactive objects, so the prefab under its inactive holder is not
    /// counted. Single throws unless exactly one gnome is active.
    /// </summary>
    public static EnemyGnome Spare() => UnityEngine.Object.FindObjectsOfType<EnemyGnome>().Single();

    /// <summary>
    /// The one enemy without a gnome: the duck that GameScene builds.
    /// </summary>
    public static Enemy OtherEnemy() =>
        UnityEngine.Object.FindObjectsOfType<Enemy>().Single(e => e.GetComponent<EnemyGnome>() == null);

    public static string Drawn => string.Join(" | ", GUI.Drawn);

    public static PlayerHealth OtherPlayer(Vector3 at, int actor)
    {
        var go = new GameObject("Other Player");
        go.transform.position = at;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = go.AddComponent<PhotonView>();
        // The actor number is how a possessed hit finds this player.
        avatar.photonView.Owner = new Player(actor);
        return avatar.playerHealth = go.AddComponent<PlayerHealth>();
    }

    /// <summary>The look direction on the ground.</summary>
    public static Vector3 Ahead()
    {
        Vector3 f = Camera.main.transform.forward;
        // The result is zero if the camera looks straight up or down.
        return new Vector3(f.x, 0f, f.z).normalized;
    }

    /// <summary>
    /// Counts matching lines, so a line that holds the text twice counts once.
    /// </summary>
    public static int Count(string logLine) => Log.ToString().Split('\n').Count(l => l.Contains(logLine));
}

using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DeadPossession;

/// <summary>
/// The mod's entry point, loaded by BepInEx: binds the config, applies the
/// Harmony patches, sets up the networking, and creates the persistent
/// GameObject that carries PossessionBehavior.
/// </summary>
[BepInPlugin(Guid, "DeadPossession", "1.0.0")]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "DeadPossession";
    private static ManualLogSource logger;

    public static void Log(string message) => logger.LogInfo(message);

    void Awake()
    {
        logger = Logger;
        ConfigSettings.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        PossessionNetworking.Setup();
        var go = new GameObject("DeadPossession");
        DontDestroyOnLoad(go);
        go.AddComponent<PossessionBehavior>();
        Log("DeadPossession loaded");
    }
}

/*
 * Holds the plugin's settings as config entries, each bound to a section, key, default and
 * description in the plugin's config file, and the rest of the mod reads the current values
 * through each entry's Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DeadPossession;

/// <summary>The entries of the plugin's config file.</summary>
public static class ConfigSettings
{
    public static ConfigEntry<KeyCode> PossessionKey;
    public static ConfigEntry<float> GnomeMoveSpeed;
    public static ConfigEntry<float> GnomeEyeHeight;
    public static ConfigEntry<float> MouseSensitivity;
    public static ConfigEntry<float> PossessionFov;
    public static ConfigEntry<bool> DebugKillOnLevelStart;
    public static ConfigEntry<bool> DebugPossessWhileAlive;
    public static ConfigEntry<float> SenseBlurIntensity;

    /// <summary>
    /// This must run before any entry is read, because every field stays null until then;
    /// Plugin.Awake calls it right after taking the logger and before patching or networking setup.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // A value is found by both its section and its key, so moving an entry to another section
        // drops the value a user had saved under the old one.
        PossessionKey = config.Bind("Controls", "PossessionKey", KeyCode.F,
            "Possesses a nearby gnome, and releases it.");
        MouseSensitivity = config.Bind("Controls", "MouseSensitivity", 0.1f,
            "Degrees turned per unit of mouse movement.");
        GnomeMoveSpeed = config.Bind("Gnome", "GnomeMoveSpeed", 3f,
            "Walking speed of the possessed gnome, in m/s.");
        GnomeEyeHeight = config.Bind("Gnome", "GnomeEyeHeight", 0.8f,
            "Eye height above the gnome's feet at full size, in m.");
        PossessionFov = config.Bind("Gnome", "PossessionFov", 85f,
            "Camera field of view while possessing.");
        // Values outside 0 to 1 are accepted here; HostConfig clamps them when they are read, so
        // 1.5 acts as 1 and -0.2 acts as 0.
        SenseBlurIntensity = config.Bind("Host", "SenseBlurIntensity", 0.3f,
            "How much the possessed gnome's senses blur the view (0 to 1). The host's value applies.");
        DebugKillOnLevelStart = config.Bind("Debug", "DebugKillOnLevelStart", false,
            "Starts a single-player run from the main menu and kills the local player 3 s into each level.");
        DebugPossessWhileAlive = config.Bind("Debug", "DebugPossessWhileAlive", false,
            "Lets a living player possess.");
    }
}

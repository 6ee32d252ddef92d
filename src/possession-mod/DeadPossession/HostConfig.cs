using UnityEngine;

namespace DeadPossession;

/// <summary>
/// The host's settings. Only the host, or a single player, can ever
/// possess (a non-host client is refused a spawn), so the host's own config
/// value is the one that applies and nothing needs syncing.
/// </summary>
public static class HostConfig
{
    public static float SenseBlurIntensity => Mathf.Clamp(ConfigSettings.SenseBlurIntensity.Value, 0f, 1f);
}

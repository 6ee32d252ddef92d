using UnityEngine;

namespace DeadPossession;

/// <summary>The possession state, with a cooldown after each release.</summary>
public static class PossessionController
{
    private const float CooldownSeconds = 3f;
    private static float cooldown;

    public static bool IsPossessing { get; private set; }

    public static void StartPossession() => IsPossessing = true;

    public static void EndPossession()
    {
        IsPossessing = false;
        cooldown = CooldownSeconds;
    }

    public static bool IsEligible() => !IsPossessing && cooldown <= 0f;

    /// <summary>Runs once a frame.</summary>
    public static void Tick()
    {
        if (cooldown > 0f) cooldown -= Time.deltaTime;
    }
}

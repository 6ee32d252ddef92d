using HarmonyLib;

namespace DeadPossession;

/// <summary>While the local player possesses, damage to their avatar goes
/// to the possessed gnome, and their own HP is left alone.</summary>
[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
internal static class PlayerHealthHurtPatch
{
    static bool Prefix(PlayerHealth __instance, int damage)
    {
        if (!PossessionBehavior.IsPossessingForDamage(__instance)) return true;
        PossessionBehavior.TranslatePossessedGnomeDamage(damage);
        return false;
    }
}

/// <summary>Vanilla spectating does not run while the mod drives the camera.</summary>
[HarmonyPatch(typeof(SpectateCamera), "LateUpdate")]
internal static class SpectateCameraLateUpdatePatch
{
    static bool Prefix() => !PossessionBehavior.SpectateOwnedByMod;
}

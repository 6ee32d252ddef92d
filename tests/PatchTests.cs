/*
 * Checks both Harmony patches. Damage to a possessing player goes to the gnome instead, and the
 * vanilla spectate camera is held back until the plugin hands it back.
 */
using UnityEngine;
using Xunit;

namespace DeadPossession.Tests;

/// <summary>The Harmony patches: damage to a possessing player, and the
/// vanilla spectate camera.</summary>
public class PatchTests
{
    [Fact]
    public void Damage_ToAPossessingPlayerKillsTheGnomeInsteadAndEndsThePossession()
    {
        Game.Load();
        PlayerHealth health = PlayerAvatar.instance.playerHealth;
        Transform root = Game.Possess().transform.root;

        // The 10 damage never reaches the player, which stays at 100, while the gnome is destroyed
        // and the possession ends.
        health.Hurt(10, false);
        Assert.Equal(100, health.health);
        Assert.True(root == null);
        Assert.False(PossessionController.IsPossessing);
    }

    [Fact]
    public void Damage_WithoutAPossessionHurtsThePlayer()
    {
        Game.Load(dead: false);
        PlayerHealth health = PlayerAvatar.instance.playerHealth;
        health.Hurt(10, false);
        Assert.Equal(90, health.health);
    }

    [Fact]
    public void SpectateCamera_IsHeldBackWhileTheModOwnsSpectatingAndRunsAfterTheRetake()
    {
        Game.Load();
        Game.Possess();
        Game.PressPossessionKey();
        SpectateCamera spectate = SpectateCamera.instance;
        var away = new Vector3(9f, 9f, 9f);
        // Right after a release, moving the spectate camera does not move the main camera. After
        // about 0.4 s and a return to Normal state, it does.
        spectate.transform.position = away;
        Game.Frame(default);
        Assert.NotEqual(away, Camera.main.transform.position);

        Game.Run(0.4f);
        spectate.UpdateState(SpectateCamera.State.Normal);
        spectate.transform.position = away;
        Game.Frame(default);
        Assert.Equal(away, Camera.main.transform.position);
    }
}

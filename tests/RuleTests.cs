/*
 * Checks the limits that the jobs rely on: cooldowns, who may possess, what ends a possession,
 * attack reach and how spares are made and replaced.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DeadPossession.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void PossessionKey_DoesNothingDuringTheCooldownAndWorksAfterIt()
    {
        Game.Load();
        Game.Possess();
        Game.PressPossessionKey();
        // After a release, a press about 2.1 s later is ignored, and one about a second after that
        // possesses again. So the cooldown ends between those two presses.
        Game.Run(2f);
        Game.PressPossessionKey();
        Assert.False(PossessionController.IsPossessing);

        Game.Run(1f);
        Game.Possess();
    }

    [Fact]
    public void LivingPlayer_PossessesOnlyWithDebugPossessWhileAliveAndIsReleasedWhenItGoes()
    {
        Game.Load(dead: false);
        PlayerAvatar avatar = PlayerAvatar.instance;
        Game.PressPossessionKey();
        Assert.False(PossessionController.IsPossessing);

        // With the flag on, a living player sees the hint after one frame and can possess. Turning
        // the flag off releases on the next frame and leaves the player alive and visible.
        ConfigSettings.DebugPossessWhileAlive.Value = true;
        Game.Frame(default);
        Assert.Equal("[F] Possess a nearby gnome", Game.Drawn);
        Game.Possess();
        Assert.Equal(1, Game.Count("(debug alive)"));
        Assert.False(avatar.flashlightController.active);

        ConfigSettings.DebugPossessWhileAlive.Value = false;
        Game.Frame(default);
        Assert.False(PossessionController.IsPossessing);
        Assert.True(avatar.flashlightController.active);
        Assert.True(avatar.playerAvatarVisuals.gameObject.activeSelf);
        Assert.False(avatar.deadSet);
    }

    [Fact]
    public void LeavingTheLevel_ReleasesTheGnome()
    {
        Game.Load();
        Transform root = Game.Possess().transform.root;
        // A current level named Shop releases the gnome on the next frame and destroys it.
        RunManager.instance.levelCurrent = new Level { name = "Shop" };
        Game.Frame(default);
        Assert.False(PossessionController.IsPossessing);
        Assert.True(root == null);
    }

    [Fact]
    public void Drive_StopsWhileAnotherPlayerHoldsTheGnome()
    {
        Game.Load();
        Transform body = Game.PossessAndLand();
        Vector3 start = body.position;
        // Any grabber in playerGrabbing stops the drive and shows a warning.
        body.GetComponent<PhysGrabObject>().playerGrabbing.Add(new GameObject().AddComponent<PhysGrabber>());

        Game.Run(1f, KeyCode.W);
        Assert.Equal(start, body.position);
        Assert.Contains("¡TE TIENEN AGARRADO!", Game.Drawn);
    }

    [Fact]
    public void Attack_WithinItsCooldownDoesNothing()
    {
        Game.Load();
        Transform body = Game.PossessAndLand();
        Enemy other = Game.OtherEnemy();
        other.transform.position = body.position + Game.Ahead() * 1.5f;

        // The second press, about 0.4 s after the first, does nothing. The third, about 0.5 s
        // later, hits.
        Game.Press(KeyCode.E);
        Game.Run(0.3f);
        Game.Press(KeyCode.E);
        Assert.Equal(19, other.Health.healthCurrent);
        Game.Run(0.4f);
        Game.Press(KeyCode.E);
        Assert.Equal(18, other.Health.healthCurrent);
    }

    [Fact]
    public void Attack_MissesEnemiesBeyondTwoMetresOrFiftyDegreesOff()
    {
        Game.Load();
        Transform body = Game.PossessAndLand();
        Enemy other = Game.OtherEnemy();
        Vector3 ahead = Game.Ahead();
        // 2.2 m is beyond the 2 m reach and 55 degrees is past the 50-degree limit. The
        // second-long run clears the attack cooldown between the tries.
        other.transform.position = body.position + ahead * 2.2f;
        Game.Press(KeyCode.E);
        Game.Run(1f);
        other.transform.position = body.position + Quaternion.Euler(0f, 55f, 0f) * ahead * 1.5f;
        Game.Press(KeyCode.E);
        Assert.Equal(20, other.Health.healthCurrent);
    }

    [Fact]
    public void WithoutAReadySpare_TheHostSpawnsAGnomeAndAClientIsToldToAskTheHost()
    {
        Game.Load();
        EnemyGnome spare = Game.Spare();
        Object.Destroy(spare.transform.root.gameObject);
        // With no spare, the host takes the fallback path and spawns a gnome, while a client only
        // logs that it must ask the host.
        EnemyGnome gnome = Game.Possess();
        Assert.True(gnome != spare);
        Assert.Equal(1, Game.Count("slow spawn fallback"));

        Game.Load();
        Object.Destroy(Game.Spare().transform.root.gameObject);
        Game.JoinRoom(2, master: false);
        Game.PressPossessionKey();
        Assert.False(PossessionController.IsPossessing);
        Assert.Equal(1, Game.Count("ask the host"));
    }

    [Fact]
    public void Spare_AFailedSpawnIsRetriedEveryFiveSecondsAndANewSpareMaturesForUpToThirtySeconds()
    {
        Game.Load();
        Object.Destroy(Game.Spare().transform.root.gameObject);
        List<EnemySetup> setups = EnemyDirector.instance.enemySetups;
        EnemySetup gnomeSetup = setups.Single();
        // With no gnome setup, the spawn fails and is logged twice within 9 s.
        setups.Clear();
        Game.Run(9f);
        Assert.Equal(2, Game.Count("Gnome EnemySetup not found"));

        setups.Add(gnomeSetup);
        Game.Run(5f);
        EnemyGnome spare = Game.Spare();
        // Deactivating EnableObject keeps the new spare from being ready. It is tolerated for 20 s
        // but replaced by 32 s, and its root is destroyed. The log was cleared just before, so
        // only this spawn counts.
        spare.enemy.EnemyParent.EnableObject.SetActive(false);
        Game.Log.GetStringBuilder().Clear();
        Game.Run(20f);
        Assert.Equal(0, Game.Count("Spare gnome spawned"));
        Game.Run(12f);
        Assert.Equal(1, Game.Count("Spare gnome spawned"));
        Assert.True(spare.transform.root == null);
    }
}

using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace DeadPossession.Tests;

/// <summary>One test a job, each through the plugin as the host loads it.</summary>
public class JobTests
{
    [Fact]
    public void Start_RunsTheBehaviourWithItsPatchesAndObeysTheKeyInTheConfigFile()
    {
        Game.Load();
        Assert.True(PossessionBehavior.Instance != null);
        // Load defaults to a dead player, so the hint is already drawn during the frames Load
        // runs.
        Assert.Contains("[F] Possess a nearby gnome", Game.Drawn);
        string config = File.ReadAllText(Game.ConfigFile);
        Assert.Contains("PossessionKey = G", config);
        // Game writes only PossessionKey, so this line shows that the plugin saved its own default
        // into the file.
        Assert.Contains("DebugPossessWhileAlive = False", config);
        Assert.Contains(AccessTools.Method(typeof(PlayerHealth), "Hurt"), Harmony.GetAllPatchedMethods());
        Assert.Contains(AccessTools.Method(typeof(SpectateCamera), "LateUpdate"), Harmony.GetAllPatchedMethods());

        // F does not possess even though the hint names it. Only G, the key from the config file,
        // does.
        Game.Press(KeyCode.F);
        Assert.False(PossessionController.IsPossessing);
        Game.Press(KeyCode.G);
        Assert.True(PossessionController.IsPossessing);
    }

    [Fact]
    public void Hint_ShowsToTheDeadAndTurnsToCooldownAfterARelease()
    {
        Game.Load();
        Assert.Equal("[F] Possess a nearby gnome", Game.Drawn);
        Game.Possess();
        // The second press releases the gnome and starts the cooldown that the hint then reports.
        Game.PressPossessionKey();
        Assert.Equal("Possession on cooldown", Game.Drawn);

        Game.Load(dead: false);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void Possess_FreezesTheGnomeAndPutsThePlayerAway()
    {
        Game.Load();
        PlayerAvatar avatar = PlayerAvatar.instance;
        EnemyGnome gnome = Game.Possess();

        // 0.71 is the gnome's scale while possessed. The eye height in the drive test uses the
        // same factor.
        Assert.Equal(0.71f, gnome.transform.root.localScale.x, 3);
        Assert.All(new Behaviour[] { gnome, gnome.enemy, gnome.GetComponent<EnemyGnomeAnim>(), gnome.GetComponent<EnemyJump>() },
            b => Assert.False(b.enabled));
        Assert.True(gnome.GetComponent<NavMeshAgent>().isStopped);
        Rigidbody rb = gnome.GetComponent<Rigidbody>();
        // The body stays a dynamic rigidbody of mass 1 while its AI parts are disabled. The jump
        // and landing in the drive test rely on this.
        Assert.False(rb.isKinematic);
        Assert.Equal(1f, rb.mass);
        Assert.Equal(1, gnome.enemy.Health.healthCurrent);

        // The avatar's visuals, both colliders, flashlight, own camera and inventory HUD are all
        // switched off during a possession.
        Assert.False(avatar.playerAvatarVisuals.gameObject.activeSelf);
        Assert.False(avatar.playerAvatarCollision.Collider.enabled);
        Assert.False(PlayerController.instance.col.enabled);
        Assert.False(avatar.flashlightController.active);
        Assert.False(avatar.localCamera.enabled);
        Assert.False(HUDCanvas.instance.transform.Find("HUD/Game Hud/Intentory").gameObject.activeSelf);
        Assert.NotNull(gnome.GetComponentInChildren<Light>());
        Assert.Equal(0.3f, Camera.main.GetComponent<PossessionVision>().pixelation);
    }

    [Fact]
    public void Spare_IsKeptHiddenAndFrozenAndTakenAtOnce()
    {
        Game.Load();
        EnemyGnome spare = Game.Spare();
        // The warm spare is invisible, has no collisions, is kinematic and has its EnemyGnome
        // disabled until it is taken.
        Assert.False(spare.GetComponent<Renderer>().enabled);
        Assert.False(spare.GetComponent<Collider>().enabled);
        Assert.True(spare.GetComponent<Rigidbody>().isKinematic);
        Assert.False(spare.enabled);

        // The key takes this same spare object and logs the warm path once. Only then is the spare
        // made visible.
        Assert.Same(spare, Game.Possess());
        Assert.Equal(1, Game.Count("taking warm spare"));
        Assert.True(spare.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void Drive_WalksJumpsAndTurnsWithTheCameraAtTheEye()
    {
        Game.Load();
        Transform body = Game.PossessAndLand();
        Vector3 start = body.position;
        Vector3 ahead = Game.Ahead();

        // One second of W moves exactly 3 metres along the flattened look direction, a walk speed
        // of 3 m/s.
        Game.Run(1f, KeyCode.W);
        Assert.Equal(start + ahead * 3f, body.position);
        Camera cam = Camera.main;
        // The eye sits at 0.8 scaled by 0.71, about 0.568 m above the body. The player's rigidbody
        // trails about 4 m behind, within 0.2.
        Assert.Equal(body.position + Vector3.up * 0.8f * 0.71f, cam.transform.position);
        Assert.Equal(85f, cam.fieldOfView);
        Assert.True(Vector3.Distance(body.position - ahead * 4f, PlayerController.instance.rb.transform.position) < 0.2f);
        Animator anim = body.GetComponent<Animator>();
        Assert.True(anim.GetBool("Moving"));

        // Space held for one frame starts a jump. About 0.2 s later the body is above 0.3 m with
        // Jump set, and Land follows within a second.
        Game.Frame(default, KeyCode.Space);
        Game.Run(0.2f);
        Assert.True(body.position.y > 0.3f);
        Assert.True(anim.GetBool("Jump"));
        Game.Run(1f);
        Assert.True(anim.GetBool("Land"));

        float yaw = cam.transform.eulerAngles.y;
        // A delta of 100 turns the view 10 degrees, 0.1 degree per unit. The +360 and %360 keep
        // the difference correct across the wrap.
        Game.Frame(new Vector2(100f, 0f));
        Assert.Equal(10f, (cam.transform.eulerAngles.y - yaw + 360f) % 360f, 2);
    }

    [Fact]
    public void Attack_HurtsEnemiesAndPlayersInReachThenTellsAndHits()
    {
        Game.Load();
        Transform body = Game.PossessAndLand();
        Enemy other = Game.OtherEnemy();
        // An enemy 1.5 m ahead and a player 1 m ahead are both in reach. Each loses one point on
        // the key frame itself: 20 to 19 and 100 to 99.
        other.transform.position = body.position + Game.Ahead() * 1.5f;
        PlayerHealth player = Game.OtherPlayer(body.position + Game.Ahead(), 2);

        Game.Press(KeyCode.E);
        Animator anim = body.GetComponent<Animator>();
        Assert.True(anim.GetBool("Attack"));
        Assert.True(anim.GetBool("PickaxeTell"));
        Assert.False(anim.GetBool("PickaxeHit"));
        Assert.Equal(19, other.Health.healthCurrent);
        Assert.Equal(99, player.health);
        // PickaxeHit comes only about 0.2 s after PickaxeTell, after the damage has already been
        // dealt.
        Game.Run(0.2f);
        Assert.True(anim.GetBool("PickaxeHit"));
    }

    [Fact]
    public void Grab_StartsAtTheEyeDampsTheHeldItemAndIsRestoredOnRelease()
    {
        Game.Load();
        PhysGrabber grabber = PlayerAvatar.instance.physGrabber;
        Transform origin = grabber.physGrabBeamComponent.PhysGrabPointOrigin;
        Vector3 originLocal = origin.localPosition;
        EnemyGnome gnome = Game.Possess();
        // During a possession the strength, range and max distance are (1, 2, 2) instead of (2, 4,
        // 2.5), and the beam starts at the camera.
        Assert.Equal((1f, 2f, 2f), (grabber.grabStrength, grabber.grabRange, grabber.maxDistanceFromPlayer));
        Assert.Equal(Camera.main.transform.position, origin.position);

        var item = new GameObject("Item");
        PhysGrabObject held = item.AddComponent<PhysGrabObject>();
        held.rb = item.AddComponent<Rigidbody>();
        Collider itemCollider = item.AddComponent<Collider>();
        // These fields fake a grab. One frame lets the plugin set drag 5 and make the item ignore
        // the gnome's collider.
        grabber.grabbed = true;
        grabber.grabbedPhysGrabObject = held;
        Game.Frame(default);
        Assert.Equal(5f, held.rb.drag);
        Assert.True(Physics.GetIgnoreCollision(itemCollider, gnome.GetComponent<Collider>()));

        // Release drops the item and undoes every change shown above.
        Game.PressPossessionKey();
        Assert.False(grabber.grabbed);
        Assert.Equal(0f, held.rb.drag);
        Assert.False(Physics.GetIgnoreCollision(itemCollider, gnome.GetComponent<Collider>()));
        Assert.Equal((2f, 4f, 2.5f), (grabber.grabStrength, grabber.grabRange, grabber.maxDistanceFromPlayer));
        Assert.Equal(originLocal, origin.localPosition);
    }

    [Fact]
    public void Release_RestoresThePlayerKillsTheGnomeAndHandsTheCameraBack()
    {
        Game.Load();
        PlayerAvatar avatar = PlayerAvatar.instance;
        Vector3 start = PlayerController.instance.rb.transform.position;
        Vector3 localCameraAt = avatar.localCamera.transform.localPosition;
        EnemyGnome gnome = Game.Possess();
        Transform root = gnome.transform.root;
        // Walking first shows that the player comes back where it was left, not where the gnome
        // went.
        Game.Run(1f, KeyCode.W);
        Game.PressPossessionKey();

        Assert.False(PossessionController.IsPossessing);
        // Unity's == reports a destroyed object as null even though the reference is still held.
        Assert.True(root == null);
        Assert.Equal(start, PlayerController.instance.rb.transform.position);
        Assert.True(avatar.deadSet);
        Assert.False(avatar.gameObject.activeSelf);
        Assert.True(avatar.localCamera.enabled && avatar.playerAvatarCollision.Collider.enabled);
        Assert.Equal(localCameraAt, avatar.localCamera.transform.localPosition);
        Assert.True(HUDCanvas.instance.transform.Find("HUD/Game Hud/Health").gameObject.activeSelf);
        Assert.Null(Camera.main.GetComponent<PossessionVision>());
        // Eligibility is false right after a release because of the cooldown.
        Assert.False(PossessionController.IsEligible());

        Game.Run(0.4f);
        Assert.Equal(SpectateCamera.State.Head, SpectateCamera.instance.currentState);
        Assert.Equal(avatar.playerDeathHead.transform.position, SpectateCamera.instance.transform.position);
    }

    [Fact]
    public void HeadFollow_WithoutASpectateTargetTheCameraFollowsTheDeathHeadWithMouseLook()
    {
        Game.Load();
        // In Follow state with no target, the camera follows the death head with mouse look. A
        // delta of 200 turns it 20 degrees, and it stays 2.7 to 2.8 m from the head.
        SpectateCamera.instance.UpdateState(SpectateCamera.State.Follow);
        Transform cam = Camera.main.transform;
        float yaw = cam.eulerAngles.y;
        Game.Frame(new Vector2(200f, 0f));

        Assert.Equal(20f, (cam.eulerAngles.y - yaw + 360f) % 360f, 2);
        Assert.InRange(Vector3.Distance(cam.position, PlayerAvatar.instance.playerDeathHead.transform.position), 2.7f, 2.8f);
    }

    [Fact]
    public void DebugKillOnLevelStart_StartsARunFromTheMenuAndKillsThePlayerInTheLevel()
    {
        // LeaveLevel clears runStarted. With the flag set, one frame in the menu starts a run, and
        // about 3.5 s later the player is dead with the all-dead check disabled.
        Game.LeaveLevel();
        GameScene.LoadMainMenu();
        ConfigSettings.DebugKillOnLevelStart.Value = true;
        Game.Frame(default);
        Assert.True(RunManager.instance.runStarted);
        PlayerAvatar avatar = PlayerAvatar.instance;
        Assert.False(avatar.deadSet);

        Game.Run(3.5f);
        Assert.True(avatar.deadSet);
        Assert.True(RunManager.instance.allPlayersDeadCheckDisabled);
    }
}

/*
 * Lets the local player take over a gnome enemy. Pressing the possession key takes a hidden spare
 * gnome that was spawned earlier, or spawns a fresh one, and freezes that gnome's AI; from then on
 * keyboard and mouse drive it, and the camera, grab beam and voice all follow its eye. Update runs
 * the per-frame possession steps and the spare upkeep, FixedUpdate moves the gnome's Rigidbody and
 * pins the player body, and LateUpdate writes the final camera pose from a very late
 * execution-order slot. Static properties expose possession state to other code, and many
 * saved-original fields are put back in a fixed order by EndPossession. In multiplayer, hurting
 * and destroying the gnome go through the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace DeadPossession;

/// <summary>
/// Runs on a persistent GameObject across scene loads. Vanilla state
/// (RunManager, player avatar) keeps flowing while possessing; the mod
/// mostly reads it and patches the pieces it needs.
///
/// While possessing, the player body trails behind the possessed gnome with
/// its colliders off, and is put back at the possession spot on release.
/// The local avatar GO stays active the whole time: PhysGrabber needs it
/// (Update/LateUpdate run the grab, hand pose and trail). The flashlight is
/// switched off every frame while possessing.
/// </summary>
[DefaultExecutionOrder(32766)]
public class PossessionBehavior : MonoBehaviour
{
    /// <summary>
    /// Cached local avatar. ResolveLocalAvatar fills it from PlayerAvatar.instance while it is
    /// null, and Awake clears it so a new instance resolves it afresh.
    /// </summary>
    public static PlayerAvatar LocalAvatar { get; set; }
    /// <summary>
    /// Set by ActivatePossession and cleared near the end of EndPossessionInner; EndPossession
    /// returns at once while it is null.
    /// </summary>
    public static EnemyGnome PossessedGnome { get; private set; }
    public static PossessionBehavior Instance { get; private set; }

    /// <summary>
    /// True while possessing or while the spectate retake timer runs; LateUpdate uses it to decide
    /// between owning the camera and FollowHeadWhenSpectateless.
    /// </summary>
    public static bool SpectateOwnedByMod { get; private set; }

    /// <summary>
    /// Transform of the gnome's EnemyParent (see RootOf), used to recognise the gnome's own
    /// colliders in raycasts and ownership checks.
    /// </summary>
    public static Transform PossessedRoot { get; private set; }
    /// <summary>
    /// Opened for 0.3 s on each attack press and closed again by UpdateAttackWindow.
    /// </summary>
    public static bool AttackWindowOpen { get; private set; }

    /// <summary>
    /// Time the current level was entered, stamped on the first in-level frame; UpdateLevelKill
    /// waits 3 s after it.
    /// </summary>
    private float levelEnterTime = -999f;
    private float lastTimeNotifiedMissing;
    /// <summary>
    /// Main camera settings captured at possession start. A value of -1 means not captured, and
    /// EndPossessionInner restores only values above zero before setting them back to -1.
    /// </summary>
    private float camFovBefore = -1f;
    private float camNearBefore = -1f;
    private float camFarBefore = -1f;
    /// <summary>
    /// Enabled states of the concealed spare's renderers and colliders, so RevealSpare can restore
    /// exactly what ConcealSpare switched off.
    /// </summary>
    private readonly List<(Renderer Renderer, bool WasEnabled)> spareRenderers = new List<(Renderer, bool)>();
    private readonly List<(Collider Collider, bool WasEnabled)> spareColliders = new List<(Collider, bool)>();
    /// <summary>
    /// HUD objects this class deactivated; only these are re-enabled, so nodes the game had already
    /// hidden stay hidden.
    /// </summary>
    private readonly List<GameObject> hiddenHudNodes = new List<GameObject>();
    /// <summary>
    /// Grabber strength saved by TuneGnomeGrab and written back by RestoreGnomeGrab, together with
    /// the range and distance fields below.
    /// </summary>
    private float origGrabStrength = 1f;
    /// <summary>
    /// Child names under the HUD canvas's "HUD/Game Hud" path that are hidden while possessing;
    /// each is matched exactly as spelled here.
    /// </summary>
    private static readonly string[] PossessionHiddenHudNodes =
    {
        "Health",
        "Energy",
        "Haul Goal",
        "Intentory",
        "Mission"
    };
    private float origGrabRange = 4f;
    private float origMaxGrabDistance = 2.5f;
    /// <summary>
    /// Look angles in degrees, driven by ReadLook; pitch stays within ±80. Together they feed the
    /// camera, grab point, move direction, trail and attack cone.
    /// </summary>
    private float lookYaw;
    private float lookPitch;
    /// <summary>
    /// Previous frame's InLevel result, so levelEnterTime is stamped only on the transition into a
    /// level.
    /// </summary>
    private bool previousInLevel;
    private bool killedThisLevel;
    private float lastKillAttempt;
    private bool debugWasInMainMenu;
    /// <summary>
    /// Player visuals object hidden during possession; on release it is shown again only when the
    /// player is alive.
    /// </summary>
    private GameObject hiddenPlayerVisuals;
    private bool flashlightWasOn;
    /// <summary>
    /// Local camera component disabled during possession. LateUpdate still moves its transform, so
    /// the grab aim originates at the gnome's eye.
    /// </summary>
    private Behaviour parkedLocalCamera;
    private float attackDamageCooldown;
    private float attackWindowTimer;
    private Light possessionLight;
    /// <summary>
    /// Earliest time of the next position broadcast, which limits BroadcastMove to one send per 0.1
    /// s.
    /// </summary>
    private float nextMoveBroadcast;
    /// <summary>
    /// Whether the avatar GameObject was active before possession; if it was not,
    /// ReleaseVanillaGrab deactivates it again.
    /// </summary>
    private bool avatarWasActive;
    /// <summary>
    /// steamID this class added to the director's debugNoVision list, so release removes only the
    /// entry it added itself.
    /// </summary>
    private string noVisionSteamId;
    /// <summary>
    /// Root scale before shrinking, plus the factor in effect (0.71 while possessed, 1 otherwise);
    /// GnomeEye multiplies the eye height by the factor.
    /// </summary>
    private Vector3 gnomeScaleOriginal = Vector3.one;
    private float activeGnomeScale = 1f;
    /// <summary>
    /// Body the WASD drive moves. Its mass and other original physics values are saved so
    /// RestoreGnome can put them back.
    /// </summary>
    private Rigidbody gnomeRb;
    private float gnomeRbMassOriginal;
    private NavMeshAgent[] gnomeAgents = Array.Empty<NavMeshAgent>();
    private PhysGrabObject gnomePhysGrab;
    /// <summary>
    /// Colliders of the held item that currently ignore the gnome's colliders, kept so
    /// RestoreHoldStability can undo each pair.
    /// </summary>
    private readonly List<Collider> stabilizedItemColliders = new List<Collider>();
    private readonly List<Collider> gnomeColliders = new List<Collider>();
    /// <summary>
    /// Player colliders switched off so the pinned body trailing the gnome hits nothing; each is
    /// stored with its previous enabled state.
    /// </summary>
    private readonly List<(Collider Collider, bool WasEnabled)> playerPinColliders = new List<(Collider, bool)>();
    /// <summary>
    /// Player Rigidbody, its per-step pin target, and the start position used to rewind the body on
    /// release.
    /// </summary>
    private Rigidbody playerPinRb;
    private Vector3 playerPinPos;
    private Vector3 possessionStartPlayerPos;
    private bool hasPossessionStartPlayerPos;
    /// <summary>
    /// Previous GnomeGrounded result; UpdateGnomeAnim fires Jump or Land only when the value
    /// changes.
    /// </summary>
    private bool gnomeWasGrounded = true;
    /// <summary>
    /// Hidden, pre-spawned gnome kept ready so the key can possess without waiting for a spawn;
    /// lastSpareAttempt and spareBirthTime time its retries and maturing.
    /// </summary>
    private EnemyGnome spareGnome;
    private float lastSpareAttempt;
    private float spareBirthTime;
    /// <summary>
    /// Minimum delay between spare spawns, and how long a spare may go without an active Rigidbody
    /// before it is discarded.
    /// </summary>
    private const float SpareRetrySeconds = 5f;
    private const float SpareMatureSeconds = 30f;
    private PhysGrabObject sparePhysGrab;
    private bool sparePhysGrabWasEnabled;
    private Rigidbody spareRb;
    private bool spareRbWasKinematic;
    private bool spareRbUseGravity;
    private bool spareConcealed;
    /// <summary>
    /// Grab strength and reach in metres applied to the local grabber while possessing; the reach
    /// also caps the puller distance in UpdateGnomeGrabPoint.
    /// </summary>
    private const float PossessedGrabStrength = 1f;
    private const float PossessedGrabReach = 2f;
    /// <summary>
    /// Guards TuneGnomeGrab so a second call cannot overwrite the saved originals with
    /// already-tuned values.
    /// </summary>
    private bool grabTuned;
    /// <summary>
    /// Item currently held with raised drag, plus its saved drag values; each frame it is compared
    /// with the held item to detect a change.
    /// </summary>
    private PhysGrabObject stabilizedItem;
    private Rigidbody stabilizedRb;
    private float stabilizedDrag;
    private float stabilizedAngDrag;
    /// <summary>
    /// Feet and position source for the gnome: its Rigidbody's transform, or the root when it has
    /// no Rigidbody.
    /// </summary>
    private Transform gnomeBody;
    /// <summary>
    /// Object created 0.7 m ahead of the gnome's eye along the look direction; the grab point is
    /// placed on it while nothing is held.
    /// </summary>
    private Transform gnomeGrabPoint;
    /// <summary>
    /// Scale factor for the possessed root. 0.71 per axis leaves about 0.71³ ≈ 36% of the volume.
    /// </summary>
    private const float PossessedGnomeScale = 0.71f;
    private bool gnomeRbWasKinematic;
    private bool gnomeRbUseGravity;
    private NavMeshAgent gnomeAgent;
    /// <summary>
    /// AI behaviours disabled by FreezeBrain, each with its prior enabled state, restored by
    /// RestoreBrain.
    /// </summary>
    private readonly List<(Behaviour Component, bool WasEnabled)> frozenBrain =
        new List<(Behaviour, bool)>();
    private Animator gnomeAnimator;
    private bool gnomeAnimatorRootMotion;
    private EnemyGnomeAnim gnomeAnimLogic;
    /// <summary>
    /// Counts down from 0.25 s after an attack tell; PickaxeHit fires when it reaches zero.
    /// </summary>
    private float pickaxeHitTimer;
    private bool gnomeAgentWasUpdatePosition;
    private bool gnomeAgentWasUpdateRotation;
    private bool gnomeAgentWasStopped;
    /// <summary>
    /// Whether the player was dead when possession began. LocalAvatarDead reads it because
    /// EnsureVanillaGrabUsable clears deadSet on every possessing frame, so that field no longer
    /// shows the death.
    /// </summary>
    private static bool possessionStartedDead;
    /// <summary>
    /// Length of the post-release window in which the camera is held on the death head before
    /// spectating takes over.
    /// </summary>
    private const float RetakeSpectateSeconds = 0.4f;
    private float spectateRetakeTimer;
    /// <summary>
    /// Re-entrancy guard for EndPossession, reset in a finally block.
    /// </summary>
    private bool endingPossession;
    /// <summary>
    /// Last time a spare rejection was logged; limits those logs to one per 5 s.
    /// </summary>
    private float lastSpareRejectLog;

    /// <summary>
    /// Grab-related transforms with their local poses and parents from before possession, captured
    /// by SnapshotGrabAnchors and put back by RestoreGrabAnchors.
    /// </summary>
    private Transform anchorVision;
    private Vector3 anchorVisionPos;
    private Quaternion anchorVisionRot;
    private Transform anchorBeamOrigin;
    private Transform anchorBeamOriginParent;
    private Vector3 anchorBeamOriginPos;
    private Transform anchorBeamPuller;
    private Transform anchorBeamPullerParent;
    private Vector3 anchorBeamPullerPos;
    private Transform anchorPuller;
    private Transform anchorPullerParent;
    private Vector3 anchorPullerPos;
    private Vector3 anchorParkedPos;
    private Quaternion anchorParkedRot;
    /// <summary>
    /// Set after a snapshot so RestoreGrabAnchors acts only once per snapshot.
    /// </summary>
    private bool grabAnchorsSnapped;

    void Awake()
    {
        // Static state outlives instances, so it is reset when this behaviour wakes.
        Instance = this;
        LocalAvatar = null;
        PossessedGnome = null;
        PossessedRoot = null;
        SpectateOwnedByMod = false;
    }

    void Start()
    {
        // First lookup; Update and OnGUI keep retrying until the avatar exists.
        ResolveLocalAvatar();
    }

    private static bool ResolveLocalAvatar()
    {
        // A cached reference wins. Otherwise the game singleton is taken, which can still be null
        // early in a scene, and the callers then skip their frame.
        if (LocalAvatar != null) return true;
        LocalAvatar = PlayerAvatar.instance;
        return LocalAvatar != null;
    }

    private static bool LocalAvatarDead()
    {
        // While possessing, deadSet is forced false every frame, so the death state captured at
        // possession start is reported instead.
        if (PossessionController.IsPossessing) return possessionStartedDead;
        // deadSet is private and is read by reflection.
        return LocalAvatar != null
            && (bool)AccessTools.Field(typeof(PlayerAvatar), "deadSet").GetValue(LocalAvatar);
    }

    // =========== possession health interception ===========

    /// <summary>True while the local player is possessing a gnome and their
    /// avatar is the health being hurt — damage must be redirected to the
    /// possessed gnome instead of touching the player's own HP.</summary>
    public static bool IsPossessingForDamage(PlayerHealth health)
    {
        // Needs an active possession with a gnome, and the health being hurt must be the local
        // avatar's own.
        if (!PossessionController.IsPossessing || PossessedGnome == null || health == null)
            return false;
        return LocalAvatar != null && health == LocalAvatar.playerHealth;
    }

    /// <summary>Feeds damage done to the possessed gnome into its own
    /// hurt chain (EnemyHealth.Hurt → EnemyGnome.Hurt). Multiplayer clients
    /// route through the host, which owns the Enemy state.</summary>
    public static void TranslatePossessedGnomeDamage(int damage)
    {
        // Nothing happens without a possessed gnome or a readable EnemyHealth.
        EnemyGnome gnome = PossessedGnome;
        EnemyHealth enemyHealth = GnomeHealth(gnome);
        if (enemyHealth == null) return;

        // Non-host clients in a room send the damage to the host and leave local enemy health
        // untouched.
        if (GameManager.Multiplayer() && PhotonNetwork.InRoom
            && !PhotonNetwork.IsMasterClient)
        {
            PossessionNetworking.SendPossessedHurt(gnome, damage);
            return;
        }

        // Host or single player applies the hurt directly, then checks whether it was lethal.
        enemyHealth.Hurt(damage, Vector3.zero);
        CheckPossessedGnomeDeath(enemyHealth);
    }

    /// <summary>If the possessed gnome hit 0 HP, announce it and end the
    /// possession.</summary>
    private static void CheckPossessedGnomeDeath(EnemyHealth enemyHealth)
    {
        // Reads the private current health. At zero or below, the kill is broadcast with the local
        // actor number (0 outside a room) and possession ends.
        int hp = (int)AccessTools.Field(typeof(EnemyHealth), "healthCurrent")
            .GetValue(enemyHealth);
        if (hp <= 0)
        {
            int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
            PossessionNetworking.BroadcastPossessedGnomeKilled(localActor);
            Instance?.EndPossession();
        }
    }

    /// <summary>
    /// Entry point that lets networking code end the local possession; does nothing without an
    /// instance.
    /// </summary>
    public static void EndPossessionNetworked() => Instance?.EndPossession();

    /// <summary>Applies damage to a possessed gnome (this client owns the
    /// Enemy state). If the gnome died, its body is removed.</summary>
    public static void ApplyNetworkedPossessedHurt(EnemyGnome gnome, int damage)
    {
        // Used where this client owns the enemy state; the body is removed as soon as the hurt
        // takes HP to zero or below.
        if (gnome == null || gnome.enemy == null) return;
        EnemyHealth enemyHealth = GnomeHealth(gnome);
        if (enemyHealth == null) return;
        enemyHealth.Hurt(damage, Vector3.zero);
        if (GnomeHealthCurrent(gnome) <= 0)
            DestroyReleasedBody(gnome);
    }

    private static void DestroyReleasedBody(EnemyGnome gnome)
    {
        // The whole removal is wrapped, so a failure only logs and leaves the body in place.
        try
        {
            if (gnome == null) return;
            bool multiplayer = GameManager.Multiplayer() && PhotonNetwork.InRoom;
            // In multiplayer only the host removes the body.
            if (multiplayer && !PhotonNetwork.IsMasterClient)
                return;
            // The EnemyParent root is destroyed, so the whole enemy goes and not just the gnome
            // component's object.
            Transform root = RootOf(gnome);
            if (root == null) return;
            EnemyParent enemyParent = root.GetComponent<EnemyParent>();
            PhotonView view = enemyParent != null
                ? Traverse.Create(enemyParent).Field("photonView").GetValue<PhotonView>()
                : null;
            // In a room the networked destroy is used when a view exists; outside a room, or
            // without a view, a local Destroy is used.
            if (multiplayer && view != null)
            {
                PhotonNetwork.Destroy(view);
                Plugin.Log("Released gnome destroyed (network)");
            }
            else
            {
                // No photonView (or single-player): plain local destroy.
                UnityEngine.Object.Destroy(root.gameObject);
                Plugin.Log("Released gnome destroyed (local)");
            }
        }
        catch (Exception e)
        {
            Plugin.Log($"DestroyReleasedBody skipped: {e.Message}");
        }
    }

    /// <summary>
    /// Reads Enemy's private Health field; returns null when the gnome or its Enemy is missing.
    /// </summary>
    private static EnemyHealth GnomeHealth(EnemyGnome gnome)
    {
        if (gnome == null || gnome.enemy == null) return null;
        return (EnemyHealth)AccessTools.Field(typeof(Enemy), "Health")
            .GetValue(gnome.enemy);
    }

    /// <summary>
    /// Returns -1 as a marker when no health component is found; otherwise the private
    /// healthCurrent value.
    /// </summary>
    public static int GnomeHealthCurrent(EnemyGnome gnome)
    {
        EnemyHealth h = GnomeHealth(gnome);
        if (h == null) return -1;
        return (int)AccessTools.Field(typeof(EnemyHealth), "healthCurrent").GetValue(h);
    }

    /// <summary>True for the gnome being possessed right now, or any gnome
    /// whose root another player's broadcast possession names —
    /// attack and interaction suppression must ignore both.</summary>
    public static bool IsEnemyOwned(Component component)
    {
        if (component == null) return false;
        // Local check: the component is the possessed root itself or anywhere beneath it.
        if (PossessionController.IsPossessing && PossessedRoot != null)
        {
            Transform t = component.transform;
            if (t == PossessedRoot || t.IsChildOf(PossessedRoot)) return true;
        }
        // Remote check: the component's scene root is registered as possessed through another
        // player's broadcast.
        return PossessionNetworking.IsRootPossessed(component.transform.root);
    }

    private bool CanPossess(bool isDead)
    {
        // Dead players may possess in every case. Alive players may do so only with the debug
        // alive option, and not while debug kill-on-start is on.
        if (isDead) return true;
        if (ConfigSettings.DebugKillOnLevelStart.Value) return false;
        return ConfigSettings.DebugPossessWhileAlive.Value;
    }

    // =========== possible states / lifecycle ===========

    private static bool InLevel()
    {
        // A level counts only after generation and a started run, and only if the current level
        // has enemies. Menus and enemy-free levels return false, and Update then ends any
        // possession.
        if (LevelGenerator.Instance == null || RunManager.instance == null
            || !(bool)AccessTools.Field(typeof(RunManager), "runStarted")
                .GetValue(RunManager.instance))
        {
            return false;
        }
        Level level = RunManager.instance.levelCurrent;
        return level != null && level.HasEnemies;
    }

    private void UpdateDebugAutoRestart()
    {
        // Active only with debug kill-on-start: each fresh arrival at the main menu, after the
        // first 2 s of game time, launches a new single-player run.
        if (!ConfigSettings.DebugKillOnLevelStart.Value) return;
        bool inMainMenu = SemiFunc.IsMainMenu();
        if (inMainMenu && !debugWasInMainMenu && Time.time > 2f)
        {
            var mainMenuInstance = AccessTools.Field(typeof(MainMenuOpen), "instance")?.GetValue(null);
            // If the menu or run manager isn't ready yet, the flag stays unset and the next frame
            // retries.
            if (mainMenuInstance == null || RunManager.instance == null) return;
            // Set before launching so a run starts once per visit to the menu; leaving the menu
            // clears the flag.
            debugWasInMainMenu = true;
            SemiFunc.MainMenuSetSingleplayer();
            SemiFunc.MenuActionSingleplayerGame();
            Plugin.Log("Debug: main menu entered — starting fresh singleplayer run");
        }
        else if (!inMainMenu)
        {
            debugWasInMainMenu = false;
        }
    }

    void Update()
    {
        // Controller timing runs first, so the possession state read below is current for this
        // frame.
        PossessionController.Tick();
        UpdateSpectateRetake();

        // Setup-phase known-null window only. Never clear once possessing.
        if (!PossessionController.IsPossessing && PossessedGnome != null)
            EndPossession();

        UpdateDebugAutoRestart();

        // Nothing else runs until the local avatar exists.
        if (!ResolveLocalAvatar()) return;

        // Dead and in-level states are computed once and reused for the whole frame.
        bool isDead = LocalAvatarDead();
        bool inLevel = InLevel();

        // Leaving the level resets the per-level flags and the spectate grace, and ends any
        // possession.
        if (!inLevel)
        {
            previousInLevel = false;
            killedThisLevel = false;
            SpectateOwnedByMod = false;
            spectateRetakeTimer = 0f;
            if (PossessionController.IsPossessing) EndPossession();
            return;
        }
        // Entry time is stamped on the first in-level frame; UpdateLevelKill counts from it.
        if (!previousInLevel) levelEnterTime = Time.time;
        previousInLevel = inLevel;
        // Recomputed every frame: true while possessing or while the spectate retake timer is
        // still running.
        SpectateOwnedByMod = PossessionController.IsPossessing || spectateRetakeTimer > 0f;

        if (PossessionController.IsPossessing)
        {
            // Possession ends if the player may no longer possess under the current options, or if
            // the gnome has vanished.
            if (!CanPossess(isDead) || PossessedGnome == null)
            {
                EndPossession();
                return;
            }

            // Keep input/grab enabled while possessing.
            EnsureVanillaGrabUsable();
            // Look is read before the grab point and trail are placed from it, and the attack
            // press is handled before its timers tick in UpdateAttackWindow.
            ReadLook();
            UpdateGnomeGrabPoint();
            UpdateHoldStability();
            UpdatePlayerTrail();
            AttackPossessed();
            UpdateAttackWindow();
            UpdateGnomeAnim();

            // Death check after the steps above. If it ended the possession, PossessedGnome is
            // null and the rest of the frame is skipped.
            EnemyHealth ph = GnomeHealth(PossessedGnome);
            if (ph != null)
            {
                CheckPossessedGnomeDeath(ph);
                if (PossessedGnome == null) return;
            }

            RerouteVoiceToGnome();
            EnsurePossessionVision();

            // Position is broadcast at most every 0.1 s, about ten sends per second, and not while
            // another player holds the gnome.
            if (Time.time > nextMoveBroadcast && !GnomeHeldByOther())
            {
                nextMoveBroadcast = Time.time + 0.1f;
                PhotonView pv = PossessionNetworking.PhotonViewOf(PossessedGnome);
                Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
                if (mesh != null && pv != null)
                    PossessionNetworking.BroadcastMove(pv.ViewID, mesh.position);
            }

            // The game's CameraPosition singleton is placed at the gnome's eye; LateUpdate then
            // sets the main camera pose directly.
            CameraPosition camPos = AccessTools.Field(typeof(CameraPosition), "instance")
                ?.GetValue(null) as CameraPosition;
            if (camPos != null && (gnomeBody != null || PossessedRoot != null))
                camPos.transform.position = GnomeEye();
        }

        // The debug kill runs every in-level frame while its option is on, and spare upkeep
        // follows the possession handling.
        if (ConfigSettings.DebugKillOnLevelStart.Value) UpdateLevelKill(isDead);
        UpdateSpare();

        // The possession key toggles: it ends an active possession, or starts one when the
        // controller reports the player as eligible.
        if (CanPossess(isDead) && Input.GetKeyDown(ConfigSettings.PossessionKey.Value))
        {
            if (PossessionController.IsPossessing) EndPossession();
            else if (PossessionController.IsEligible()) TryStartPossession();
        }
    }

    void FixedUpdate()
    {
        // The physics drive needs an active possession and a gnome Rigidbody.
        if (!PossessionController.IsPossessing || PossessedGnome == null || gnomeRb == null) return;

        // The player body is pinned before the held-by-other check, so it stays put even on steps
        // where the gnome is not driven.
        PinPlayerBody();
        if (GnomeHeldByOther()) return;

        const float rotLerpSpeed = 10f;
        float speed = ConfigSettings.GnomeMoveSpeed.Value;
        // Move axes come from the yaw alone, so pitch never tilts movement.
        Vector3 forward = Quaternion.Euler(0f, lookYaw, 0f) * Vector3.forward;
        Vector3 right = Quaternion.Euler(0f, lookYaw, 0f) * Vector3.right;
        Vector3 wish = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) wish += forward;
        if (Input.GetKey(KeyCode.S)) wish -= forward;
        if (Input.GetKey(KeyCode.D)) wish += right;
        if (Input.GetKey(KeyCode.A)) wish -= right;
        // Diagonals are normalised: W plus D has length about 1.41, which is cut to 1, so diagonal
        // speed matches straight speed.
        if (wish.sqrMagnitude > 1f) wish.Normalize();

        // Step-up sees the velocity from before this step's override. Horizontal velocity is then
        // replaced outright by the wish, while vertical velocity keeps gravity unless a grounded
        // jump sets it to 5.
        Vector3 vel = gnomeRb.velocity;
        Vector3 horiz = wish * speed;
        StepUpAssist(wish, speed, vel);
        vel.x = horiz.x;
        vel.z = horiz.z;
        if (Input.GetKey(KeyCode.Space) && GnomeGrounded()) vel.y = 5f;
        gnomeRb.velocity = vel;

        // Frame-rate independent smoothing: with a 0.02 s fixed step, 1 - e^(-10·0.02) ≈ 0.18, so
        // each step closes about 18% of the remaining angle to the look yaw.
        float rotT = 1f - Mathf.Exp(-rotLerpSpeed * Time.fixedDeltaTime);
        float yawNow = gnomeRb.transform.eulerAngles.y;
        float yawNext = Mathf.LerpAngle(yawNow, lookYaw, rotT);
        gnomeRb.MoveRotation(Quaternion.Euler(0f, yawNext, 0f));
    }

    private void PinPlayerBody()
    {
        // Holds the player Rigidbody at the trail position, clearing its velocities every physics
        // step so gravity or pushes can't carry it off.
        if (playerPinRb == null) return;
        playerPinRb.velocity = Vector3.zero;
        playerPinRb.angularVelocity = Vector3.zero;
        playerPinRb.transform.position = playerPinPos;
    }

    private void DisablePlayerColliders()
    {
        // Cleared first so only this call's colliders are recorded. Three sources are covered: the
        // controller's collider, the avatar collision collider and every tumble collider.
        playerPinColliders.Clear();
        object pc = AccessTools.Field(typeof(PlayerController), "instance")?.GetValue(null);
        if (pc != null)
        {
            Collider col = Traverse.Create(pc).Field("col").GetValue<Collider>();
            if (col != null)
            {
                playerPinColliders.Add((col, col.enabled));
                col.enabled = false;
            }
        }
        if (LocalAvatar != null)
        {
            PlayerAvatarCollision avCol = Traverse.Create(LocalAvatar)
                .Field("playerAvatarCollision").GetValue<PlayerAvatarCollision>();
            if (avCol != null && avCol.Collider != null)
            {
                playerPinColliders.Add((avCol.Collider, avCol.Collider.enabled));
                avCol.Collider.enabled = false;
            }
            PlayerTumble tumble = Traverse.Create(LocalAvatar)
                .Field("tumble").GetValue<PlayerTumble>();
            if (tumble != null)
            {
                Collider[] tumblers = Traverse.Create(tumble)
                    .Field("colliders").GetValue<Collider[]>();
                if (tumblers != null)
                {
                    foreach (Collider t in tumblers)
                    {
                        if (t != null)
                        {
                            playerPinColliders.Add((t, t.enabled));
                            t.enabled = false;
                        }
                    }
                }
            }
        }
        Plugin.Log($"Player colliders disabled ({playerPinColliders.Count}) for invisible trail");
    }

    private void RestorePlayerColliders()
    {
        // Restores each recorded state rather than enabling all of them, then forgets the list.
        foreach (var (c, wasEnabled) in playerPinColliders)
        {
            if (c != null) c.enabled = wasEnabled;
        }
        playerPinColliders.Clear();
    }

    private bool GnomeGrounded()
    {
        // Falls back to the root when there is no Rigidbody body; with no body at all, the gnome
        // counts as grounded.
        Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
        if (mesh == null) return true;
        // Casts 0.6 m down from 0.3 m above the feet, so ground up to 0.3 m below the feet counts.
        Vector3 origin = mesh.position + Vector3.up * 0.3f;
        // The Player layer bits are subtracted from the vision-obstruct mask so the Player layer
        // is left out of the test.
        int mask = (int)SemiFunc.LayerMaskGetVisionObstruct()
                 - LayerMask.GetMask("Player");
        return Physics.Raycast(origin, Vector3.down, 0.6f, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Step-up for low ledges the body gets stuck on. It only fires
    /// when all of these hold: walking intent, grounded, nearly stalled, an
    /// obstruction at foot height, head height clear, and ground found just
    /// ahead of the step.</summary>
    private void StepUpAssist(Vector3 wish, float speed, Vector3 currentVelocity)
    {
        // Needs real walking intent (wish length at least 0.1) and ground under the feet.
        if (wish.sqrMagnitude < 0.01f || gnomeRb == null || gnomeBody == null) return;
        if (!GnomeGrounded()) return;

        Vector3 horiz = new Vector3(currentVelocity.x, 0f, currentVelocity.z);
        // Stuck means horizontal speed at most 30% of the target. At 3 m/s, for example, anything
        // above 0.9 m/s skips the assist.
        if (horiz.magnitude > speed * 0.3f) return; // not actually stuck

        Vector3 dir = wish.normalized;
        Vector3 feet = gnomeBody.position;
        int obstructMask = (int)SemiFunc.LayerMaskGetVisionObstruct()
                         - LayerMask.GetMask("Player");

        // A wall ahead at knee height that ALSO reaches head height is not a
        // step — genuine walls and tall props must block for real.
        if (!BlockedIgnoringSelf(feet + Vector3.up * 0.05f, dir, 0.55f, obstructMask)) return;
        // The same 0.55 m probe at 0.45 m height must be clear; when it is blocked too, the
        // obstacle is treated as a wall.
        if (BlockedIgnoringSelf(feet + Vector3.up * 0.45f, dir, 0.55f, obstructMask)) return;

        // Ground must be found in a 0.6 m cast down from a point 0.4 m ahead and 0.3 m up, so a
        // step top up to 0.3 m above the feet qualifies.
        const float checkAhead = 0.4f;
        Vector3 ahead = feet + dir * checkAhead + Vector3.up * 0.3f;
        if (!Physics.Raycast(ahead, Vector3.down, 0.6f,
            obstructMask, QueryTriggerInteraction.Ignore)) return;
        // Lifts the body 0.3 m straight up through its transform; the horizontal velocity set
        // right afterwards in FixedUpdate then carries it over the ledge.
        gnomeRb.transform.position = feet + Vector3.up * 0.3f;
    }

    /// <summary>True when the ray hits anything other than the possessed
    /// body itself (the gnome's root or any of its children).</summary>
    private bool BlockedIgnoringSelf(Vector3 origin, Vector3 dir, float length, int mask)
    {
        // RaycastAll instead of Raycast, because the gnome's own colliders lie on the ray. Hits on
        // the possessed root or its children are skipped, and any other hit counts as blocked.
        foreach (RaycastHit hit in Physics.RaycastAll(origin, dir, length,
            mask, QueryTriggerInteraction.Ignore))
        {
            Transform t = hit.transform;
            if (t == null) continue;
            if (PossessedRoot != null && (t == PossessedRoot || t.IsChildOf(PossessedRoot)))
                continue;
            return true;
        }
        return false;
    }

    private void UpdateGnomeAnim()
    {
        // Drives the animator from physics each frame, since FreezeBrain has disabled the gnome's
        // own animation logic.
        if (PossessedRoot == null || gnomeRb == null) return;
        Animator anim = PossessedRoot.GetComponentInChildren<Animator>();
        if (anim == null) return;

        Vector3 vel = gnomeRb.velocity;
        Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
        // Moving switches on above 0.2 m/s of horizontal speed.
        bool moving = horiz.magnitude > 0.2f;
        anim.SetBool("Moving", moving);

        bool grounded = GnomeGrounded();
        // Jump and Land triggers fire only on the frame grounded changes. While airborne with no
        // change, Falling is held true.
        if (grounded != gnomeWasGrounded)
        {
            if (!grounded)
            {
                anim.SetTrigger("Jump");
                anim.SetBool("Falling", false);
            }
            else
            {
                anim.SetTrigger("Land");
            }
            gnomeWasGrounded = grounded;
        }
        else if (!grounded)
        {
            anim.SetBool("Falling", true);
        }
    }

    private void UpdateLevelKill(bool isDead)
    {
        // Once death is confirmed, the attempt flag resets and no further kill is tried.
        if (isDead)
        {
            if (killedThisLevel) Plugin.Log("Debug: local player confirmed dead");
            killedThisLevel = false;
            return;
        }
        // Waits 3 s after entering the level, and until the director is in its Main state.
        if (!ConfigSettings.DebugKillOnLevelStart.Value || Time.time - levelEnterTime < 3f) return;
        if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return;

        // killedThisLevel only gates the log line. Attempts repeat every 2 s until deadSet reports
        // death.
        if (!killedThisLevel)
        {
            killedThisLevel = true;
            Plugin.Log("Debug: level entered, executing vanilla debug kill");
        }
        if (Time.time - lastKillAttempt < 2f) return;
        lastKillAttempt = Time.time;
        KillLocalPlayerForTesting();
    }

    private static void KillLocalPlayerForTesting()
    {
        if (LocalAvatar == null)
        {
            Plugin.Log("Debug kill: no local avatar yet");
            return;
        }
        // The all-players-dead check is switched off, so a solo debug death doesn't end the run.
        var runManagerInstance = AccessTools.Field(typeof(RunManager), "instance")?.GetValue(null);
        if (runManagerInstance != null)
        {
            AccessTools.Field(typeof(RunManager), "allPlayersDeadCheckDisabled")?.SetValue(runManagerInstance, true);
            Plugin.Log("Debug: allPlayersDeadCheckDisabled = true (run end disabled)");
        }
        else
        {
            Plugin.Log("Debug kill: RunManager.instance not found");
        }

        // Calls the private PlayerDeath method by reflection with argument -1; failures are
        // logged, not thrown.
        MethodInfo playerDeathMethod = AccessTools.Method(typeof(PlayerAvatar), "PlayerDeath");
        if (playerDeathMethod == null)
        {
            Plugin.Log("Debug kill: PlayerDeath method not found");
            return;
        }
        try
        {
            playerDeathMethod.Invoke(LocalAvatar, new object[] { -1 });
            Plugin.Log("Debug: vanilla kill executed (waiting deadSet confirmation)");
        }
        catch (Exception e)
        {
            Plugin.Log($"Debug kill: PlayerDeath invoke failed: {e.Message}");
        }
    }

    // =========== gnome helpers ===========

    public static Transform RootOf(EnemyGnome gnome)
    {
        // Prefers the Enemy's private EnemyParent transform, and falls back to the gnome's scene
        // root without one.
        Enemy enemy = gnome != null ? gnome.enemy : null;
        EnemyParent parent = enemy == null
            ? null
            : Traverse.Create(enemy).Field("EnemyParent").GetValue<EnemyParent>();
        return parent != null ? parent.transform : gnome.transform.root;
    }

    /// <summary>Removes every behaviour on the gnome body except the core
    /// enemy and grab components.</summary>
    public static void StripComponents(EnemyGnome gnome, Transform root)
    {
        if (gnome == null || root == null) return;
        // Exact-type whitelist: the HashSet lookup matches the runtime type itself, so subclasses
        // of these types are not kept.
        var keep = new HashSet<Type>
        {
            typeof(EnemyGnome), typeof(EnemyGnomeAnim), typeof(EnemyHealth),
            typeof(EnemyParent), typeof(Enemy), typeof(EnemyRigidbody),
            typeof(EnemyNavMeshAgent), typeof(EnemyGrounded), typeof(EnemyJump),
            typeof(PhysGrabObjectCollider),
            typeof(PhysGrabObjectCapsuleCollider), typeof(PhysGrabObjectMeshCollider),
            typeof(PhysGrabObjectSphereCollider), typeof(PhysGrabObjectBoxCollider),
            typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector)
        };
        var candidates = new List<(MonoBehaviour comp, Type type)>();
        // Includes inactive children; every other MonoBehaviour under the root becomes a destroy
        // candidate.
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null) continue;
            Type type = behaviour.GetType();
            if (keep.Contains(type)) continue;
            candidates.Add((behaviour, type));
        }

        // A RequireComponent dependent must go first, or Unity refuses to
        // destroy the component it requires.
        DestroyImmediateTopological(root, candidates);
    }

    private static void DestroyImmediateTopological(
        Transform root, List<(MonoBehaviour comp, Type type)> candidates)
    {
        // First pass destroys the candidates that no other remaining candidate requires through
        // RequireComponent. The second pass destroys whatever is left, after their dependents are
        // gone.
        var destroyed = new HashSet<UnityEngine.Object>();
        foreach (var (comp, type) in candidates)
        {
            if (comp == null || destroyed.Contains(comp)) continue;
            bool required = false;
            if (root != null)
            {
                foreach (var other in candidates)
                {
                    if (other.comp == null || other.comp == comp) continue;
                    foreach (RequireComponent req in other.comp.GetType()
                        .GetCustomAttributes(typeof(RequireComponent), true))
                    {
                        // A RequireComponent attribute names up to three types; a match on any of
                        // them defers this candidate to the second pass.
                        if (req.m_Type0 == type || req.m_Type1 == type || req.m_Type2 == type)
                            required = true;
                    }
                }
            }
            if (required) continue;
            UnityEngine.Object.DestroyImmediate(comp);
            destroyed.Add(comp);
        }
        foreach (var (comp, _) in candidates)
        {
            if (comp != null) UnityEngine.Object.DestroyImmediate(comp);
        }
    }

    private void ActivatePossession(EnemyGnome gnome)
    {
        // Static state is set first, because SetGnomeOneHp below reads PossessedGnome.
        PossessedGnome = gnome;
        PossessedRoot = RootOf(gnome);
        AttackWindowOpen = false;
        attackDamageCooldown = 0f;
        attackWindowTimer = 0f;
        // Death is read before EnsureVanillaGrabUsable starts clearing deadSet on later frames;
        // LocalAvatarDead reports this value for the rest of the possession.
        bool wasDead = LocalAvatar != null
            && (bool)AccessTools.Field(typeof(PlayerAvatar), "deadSet").GetValue(LocalAvatar);
        possessionStartedDead = wasDead;

        flashlightWasOn = false;
        PossessionController.StartPossession();
        // Camera settings are saved so EndPossessionInner can undo the FOV and clip-plane changes
        // LateUpdate makes.
        Camera mainCam = Camera.main;
        if (mainCam != null)
        {
            camFovBefore = mainCam.fieldOfView;
            camNearBefore = mainCam.nearClipPlane;
            camFarBefore = mainCam.farClipPlane;
        }
        // The flashlight is switched off only for a living player; SetLocalFlashlight records
        // whether it was on.
        if (!wasDead) SetLocalFlashlight(false);

        // Announces the possession with this actor number (-1 outside a room); EndPossessionInner
        // sends the same call with null.
        PossessionNetworking.BroadcastPossession(
            PhotonNetwork.LocalPlayer?.ActorNumber ?? -1, gnome);

        // Shrinks the gnome and detaches it from its AI before the player body is captured and its
        // colliders disabled.
        FreezeGnome(PossessedRoot);

        PlayerController pc = AccessTools.Field(typeof(PlayerController), "instance")
            ?.GetValue(null) as PlayerController;
        if (pc != null)
        {
            // The player Rigidbody's position becomes the first pin target and is also kept for
            // the rewind on release.
            playerPinRb = AccessTools.Field(typeof(PlayerController), "rb")?.GetValue(pc) as Rigidbody;
            if (playerPinRb != null)
            {
                playerPinPos = playerPinRb.transform.position;
                possessionStartPlayerPos = playerPinPos;
                hasPossessionStartPlayerPos = true;
            }
        }
        DisablePlayerColliders();
        Plugin.Log($"Possession activated (direct drive) on {PossessedRoot.gameObject.name} at {PossessedRoot.position}"
            + (wasDead ? " (dead flow)" : " (debug alive)"));
        // Cuts the gnome to 1 HP so any later hit of 1 or more is lethal and ends possession; for
        // example, 20 HP receives 19 damage.
        SetGnomeOneHp();

        // The avatar's visuals are hidden, while the avatar GameObject itself is forced active
        // because the grabber runs on it.
        PlayerAvatarVisuals visuals = AccessTools.Field(typeof(PlayerAvatar), "playerAvatarVisuals")
            ?.GetValue(LocalAvatar) as PlayerAvatarVisuals;
        if (visuals != null)
        {
            hiddenPlayerVisuals = visuals.gameObject;
            hiddenPlayerVisuals.SetActive(false);
        }

        avatarWasActive = LocalAvatar.gameObject.activeSelf;
        if (!avatarWasActive)
        {
            LocalAvatar.gameObject.SetActive(true);
            Plugin.Log("Local avatar GO re-activated (vanilla PhysGrabber)");
        }

        // All gnome colliders, inactive ones included, are captured for the ignore-collision pairs
        // in UpdateHoldStability.
        gnomeColliders.Clear();
        if (PossessedRoot != null)
            gnomeColliders.AddRange(PossessedRoot.GetComponentsInChildren<Collider>(true));

        // Parking also snapshots the grab anchors, so it runs before anything moves them.
        ParkLocalCamera();
        TuneGnomeGrab();
        HidePossessionHud();
        // Look starts from the camera's current yaw with level pitch, so the view does not jump.
        Camera mainCamera = Camera.main;
        if (mainCamera != null)
        {
            lookYaw = mainCamera.transform.eulerAngles.y;
            lookPitch = 0f;
        }
        AddPossessionVisionLight();
        EnsurePossessionVision();

        // The grab point is created once per possession, 0.7 m ahead of the eye along the yaw, and
        // destroyed in EndPossessionInner.
        if (gnomeGrabPoint == null)
        {
            Vector3 eye = GnomeEye();
            Quaternion rot = Quaternion.Euler(0f, lookYaw, 0f);
            var go = new GameObject("PossessionGrabPoint");
            go.transform.SetPositionAndRotation(eye + rot * Vector3.forward * 0.7f, rot);
            gnomeGrabPoint = go.transform;
        }
    }

    private void FreezeGnome(Transform root)
    {
        // Scale is stored before shrinking; RestoreGnome writes this value back.
        gnomeScaleOriginal = root.localScale;
        root.localScale = gnomeScaleOriginal * PossessedGnomeScale;
        activeGnomeScale = PossessedGnomeScale;

        // Only the first agent's settings are saved. On restore it gets them back, and any other
        // agent gets movement switched on.
        gnomeAgent = root.GetComponentInChildren<NavMeshAgent>();
        if (gnomeAgent != null)
        {
            gnomeAgentWasUpdatePosition = gnomeAgent.updatePosition;
            gnomeAgentWasUpdateRotation = gnomeAgent.updateRotation;
            gnomeAgentWasStopped = gnomeAgent.isStopped;
        }
        // Every agent, active or not, stops steering, so the Rigidbody alone moves the gnome.
        gnomeAgents = root.GetComponentsInChildren<NavMeshAgent>(true);
        foreach (NavMeshAgent a in gnomeAgents)
        {
            if (a == null) continue;
            a.updatePosition = false;
            a.updateRotation = false;
            a.isStopped = true;
        }
        PhysGrabObject grab = root.GetComponentInChildren<PhysGrabObject>();
        gnomePhysGrab = grab;
        // Prefers the PhysGrabObject's Rigidbody and falls back to any Rigidbody under the root.
        gnomeRb = grab != null && grab.rb != null ? grab.rb : root.GetComponentInChildren<Rigidbody>();
        if (gnomeRb != null)
        {
            // Saved flags and mass are restored in RestoreGnome; while possessed, the body is
            // dynamic, under gravity and weighs 1 kg.
            gnomeRbWasKinematic = gnomeRb.isKinematic;
            gnomeRbUseGravity = gnomeRb.useGravity;
            gnomeRb.isKinematic = false;
            gnomeRb.useGravity = true;
            gnomeRbMassOriginal = gnomeRb.mass;
            gnomeRb.mass = 1f;
            gnomeRb.velocity = Vector3.zero;
            gnomeRb.angularVelocity = Vector3.zero;
        }
        else
        {
            Plugin.Log("Possession: no Rigidbody found on gnome root");
        }
        gnomeBody = gnomeRb != null ? gnomeRb.transform : root;
        // Root motion is turned off so the animator can't move the body against the velocity
        // drive; AlwaysAnimate keeps it animating when off-screen.
        gnomeAnimator = root.GetComponentInChildren<Animator>();
        if (gnomeAnimator != null)
        {
            gnomeAnimatorRootMotion = gnomeAnimator.applyRootMotion;
            gnomeAnimator.applyRootMotion = false;
            gnomeAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        gnomeAnimLogic = root.GetComponentInChildren<EnemyGnomeAnim>();
        FreezeBrain(root);
        Plugin.Log("FreezeGnome " + root.gameObject.name
            + ": agent=" + (gnomeAgent != null ? "detached" : "MISSING")
            + ", rb=" + (gnomeRb != null ? "dynamic@1kg" : "MISSING"));
    }

    private void FreezeBrain(Transform root)
    {
        // Collects the same AI types as StandbyDrivers, inactive ones included, and disables each
        // after saving its state.
        frozenBrain.Clear();
        var candidates = new List<Behaviour>();
        candidates.AddRange(root.GetComponentsInChildren<EnemyGnome>(true));
        candidates.AddRange(root.GetComponentsInChildren<Enemy>(true));
        candidates.AddRange(root.GetComponentsInChildren<EnemyNavMeshAgent>(true));
        candidates.AddRange(root.GetComponentsInChildren<EnemyRigidbody>(true));
        candidates.AddRange(root.GetComponentsInChildren<EnemyGrounded>(true));
        candidates.AddRange(root.GetComponentsInChildren<EnemyJump>(true));
        candidates.AddRange(root.GetComponentsInChildren<EnemyGnomeAnim>(true));
        foreach (Behaviour b in candidates)
        {
            if (b == null) continue;
            frozenBrain.Add((b, b.enabled));
            b.enabled = false;
        }
        Plugin.Log($"Brain frozen ({frozenBrain.Count} components) on {root.gameObject.name}");
    }

    private void RestoreBrain()
    {
        foreach (var (comp, wasEnabled) in frozenBrain)
        {
            if (comp != null) comp.enabled = wasEnabled;
        }
        frozenBrain.Clear();
    }

    private void RestoreGnome(Transform root)
    {
        // Reverse of FreezeGnome: AI back on, scale, agents and physics flags restored, and the
        // gnome references dropped so the next possession starts clean.
        RestoreBrain();
        if (root != null) root.localScale = gnomeScaleOriginal;
        activeGnomeScale = 1f;
        gnomeScaleOriginal = Vector3.one;

        foreach (NavMeshAgent a in gnomeAgents)
        {
            if (a == null) continue;
            if (a == gnomeAgent)
            {
                a.updatePosition = gnomeAgentWasUpdatePosition;
                a.updateRotation = gnomeAgentWasUpdateRotation;
                a.isStopped = gnomeAgentWasStopped;
            }
            else
            {
                a.updatePosition = true;
                a.updateRotation = true;
                a.isStopped = false;
            }
        }
        gnomeAgents = Array.Empty<NavMeshAgent>();
        gnomeAgent = null;

        gnomeAnimLogic = null;
        pickaxeHitTimer = 0f;
        if (gnomeAnimator != null)
        {
            gnomeAnimator.applyRootMotion = gnomeAnimatorRootMotion;
            gnomeAnimator = null;
        }
        if (gnomeRb != null)
        {
            gnomeRb.isKinematic = gnomeRbWasKinematic;
            gnomeRb.useGravity = gnomeRbUseGravity;
            gnomeRb.mass = gnomeRbMassOriginal;
            gnomeRb.velocity = Vector3.zero;
            gnomeRb.angularVelocity = Vector3.zero;
            gnomeRb = null;
        }
        gnomePhysGrab = null;
    }

    private bool GnomeHeldByOther()
    {
        // Counts as held when the grab object is flagged grabbed or lists any grabbing player.
        // FixedUpdate then skips driving, and Update skips move broadcasts.
        return gnomePhysGrab != null
            && (gnomePhysGrab.grabbed || gnomePhysGrab.playerGrabbing.Count > 0);
    }

    private static void SetGnomeOneHp()
    {
        // Hurts by HP - 1 through the normal damage path. On a non-host client that becomes a
        // request to the host, and a gnome at 1 HP or less is left as it is.
        int hp = GnomeHealthCurrent(PossessedGnome);
        if (hp > 1)
        {
            TranslatePossessedGnomeDamage(hp - 1);
            Plugin.Log("Possessed gnome set to 1 HP");
        }
    }

    /// <summary>Eye position of the possessed body, scaled with it. Raycasts
    /// up from the feet and drops the eye to ~8 cm under any ceiling the
    /// eye would otherwise sit inside.</summary>
    private Vector3 GnomeEye()
    {
        // Eye height scales with the body: with a configured height of 1 and scale 0.71, the eye
        // sits 0.71 m above the feet.
        Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
        if (mesh == null) return Vector3.zero;
        const float ceilingClearance = 0.08f;
        float eyeOffset = ConfigSettings.GnomeEyeHeight.Value * activeGnomeScale;
        Vector3 feet = mesh.position;
        Vector3 desired = feet + Vector3.up * eyeOffset;
        int mask = (int)SemiFunc.LayerMaskGetVisionObstruct()
                 - LayerMask.GetMask("Player");
        float safeDist = eyeOffset;
        // The upward ray skips the gnome's own colliders and keeps the nearest other hit. A
        // ceiling 0.5 m up with a 0.71 m eye puts the eye at 0.42 m; a hit closer than 0.08 m
        // clamps the eye to the feet.
        foreach (RaycastHit hit in Physics.RaycastAll(feet, Vector3.up, eyeOffset,
            mask, QueryTriggerInteraction.Ignore))
        {
            Transform t = hit.transform;
            if (t != null && PossessedRoot != null
                && (t == PossessedRoot || t.IsChildOf(PossessedRoot)))
                continue;
            if (hit.distance < safeDist) safeDist = hit.distance;
        }
        if (safeDist < eyeOffset)
            desired = feet + Vector3.up * Mathf.Max(safeDist - ceilingClearance, 0f);
        return desired;
    }

    private void ReadLook()
    {
        // Look is read only while the cursor is locked, so an unlocked cursor doesn't turn the
        // view.
        if (Cursor.lockState != CursorLockMode.Locked) return;
        // No looking around while a grabbed object is being rotated.
        PhysGrabber grabber = LocalAvatar != null ? LocalAvatar.physGrabber : null;
        if (grabber != null && grabber.isRotating) return;

        float sens = ConfigSettings.MouseSensitivity.Value;
        // Prefers the Input System mouse; the legacy axes are used when no mouse device is
        // reported.
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse != null)
        {
            // New Input System reports device units, not pixels — no frame-rate factor.
            Vector2 d = mouse.delta.ReadValue();
            lookYaw += d.x * sens;
            lookPitch = Mathf.Clamp(lookPitch - d.y * sens, -80f, 80f);
        }
        else
        {
            lookYaw += Input.GetAxis("Mouse X") * sens;
            lookPitch = Mathf.Clamp(lookPitch - Input.GetAxis("Mouse Y") * sens, -80f, 80f);
        }

        // The combined pitch and yaw are pushed into CameraAim so the game's aim follows the
        // possessed look.
        CameraAim aim = CameraAim.Instance;
        if (aim != null) aim.SetPlayerAim(Quaternion.Euler(lookPitch, lookYaw, 0f), true);
    }

    private void UpdatePlayerTrail()
    {
        Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
        if (mesh == null) return;
        // Trail target 4 m behind the gnome along the look yaw; PinPlayerBody moves the body there
        // every physics step.
        Vector3 followDir = Quaternion.Euler(0f, lookYaw, 0f) * Vector3.back;
        playerPinPos = mesh.position + followDir * 4f;
    }

    private void UpdateGnomeGrabPoint()
    {
        if (gnomeGrabPoint == null || LocalAvatar == null) return;
        Vector3 eye = GnomeEye();
        // Uses pitch as well as yaw, unlike movement, so grabbing follows where the player looks.
        Quaternion rot = Quaternion.Euler(lookPitch, lookYaw, 0f);
        gnomeGrabPoint.SetPositionAndRotation(eye + rot * Vector3.forward * 0.7f, rot);

        PhysGrabber g = LocalAvatar.physGrabber;
        if (g != null)
        {
            // Puller distance is read from the grabber's own field and clamped to 0.7–2 m; if the
            // read fails, the 2 m reach is used.
            float desired = PossessedGrabReach;
            try { desired = Traverse.Create(g).Field("pullerDistance").GetValue<float>(); }
            catch { }
            float pullDist = Mathf.Clamp(desired, 0.7f, PossessedGrabReach);
            Vector3 pullerPos = eye + rot * Vector3.forward * pullDist;
            if (g.physGrabPointPuller != null) g.physGrabPointPuller.position = pullerPos;
            // PhysGrabBeam is what the lasers and the grab raycast actually
            // follow; rebase its anchors off the gnome's head instead of the
            // vanilla local-head one.
            g.physGrabPointPullerPosition = pullerPos;
            // While nothing is held, the grab point sits on the created grab-point object; while
            // holding, the grabber keeps its own point.
            if (!g.grabbed && g.physGrabPoint != null)
                g.physGrabPoint.position = gnomeGrabPoint.position;
            PhysGrabBeam beam = g.physGrabBeamComponent;
            if (beam != null)
            {
                if (beam.PhysGrabPointOrigin != null) beam.PhysGrabPointOrigin.position = eye;
                if (beam.PhysGrabPointPuller != null) beam.PhysGrabPointPuller.position = eye;
                beam.physGrabPointPullerSmoothPosition = eye;
            }
        }
    }

    private void AttackPossessed()
    {
        // One attack per E press, blocked while the 0.75 s damage cooldown runs.
        if (!Input.GetKeyDown(KeyCode.E) || attackDamageCooldown > 0f) return;
        Plugin.Log("Attack!");
        AttackWindowOpen = true;
        attackWindowTimer = 0.3f;
        // Attack visuals are the animator trigger plus, when the gnome's animation logic exists, a
        // pickaxe tell with the hit 0.25 s later.
        PlayAttackAnimation();
        if (gnomeAnimLogic != null)
        {
            gnomeAnimLogic.PickaxeTell();
            pickaxeHitTimer = 0.25f;
        }
        ManualAttackDamage();
    }

    private void UpdateAttackWindow()
    {
        // Timers tick down by frame time. The window closes 0.3 s after the press and the pickaxe
        // hit fires at 0.25 s.
        if (attackDamageCooldown > 0f) attackDamageCooldown -= Time.deltaTime;
        if (attackWindowTimer > 0f)
        {
            attackWindowTimer -= Time.deltaTime;
            if (attackWindowTimer <= 0f) AttackWindowOpen = false;
        }
        if (pickaxeHitTimer > 0f)
        {
            pickaxeHitTimer -= Time.deltaTime;
            if (pickaxeHitTimer <= 0f && gnomeAnimLogic != null)
                gnomeAnimLogic.PickaxeHit();
        }
    }

    private void PlayAttackAnimation()
    {
        Animator anim = PossessedRoot != null
            ? PossessedRoot.GetComponentInChildren<Animator>() : null;
        if (anim != null)
        {
            anim.SetTrigger("Attack");
            return;
        }
        Plugin.Log("Attack: no animator found on gnome");
    }

    private void ManualAttackDamage()
    {
        // The cooldown is set only when there is a body to attack from.
        Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
        if (mesh == null) return;
        attackDamageCooldown = 0.75f;
        Vector3 origin = mesh.position;
        // Targets within 2 m and within 50° of the yaw direction are hit for 1 damage each; the
        // angle is measured in 3D from the gnome's feet.
        Vector3 attackDir = Quaternion.Euler(0f, lookYaw, 0f) * Vector3.forward;

        foreach (Enemy enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
        {
            // The possessed gnome's own Enemy is skipped.
            if (PossessedGnome != null && enemy == PossessedGnome.enemy) continue;
            if (Vector3.Distance(enemy.transform.position, origin) > 2f) continue;
            Vector3 toEnemy = (enemy.transform.position - origin).normalized;
            if (Vector3.Angle(attackDir, toEnemy) > 50f) continue;
            EnemyHealth hp = Traverse.Create(enemy).Field("Health").GetValue<EnemyHealth>();
            if (hp != null) hp.Hurt(1, toEnemy);
        }

        foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
        {
            // Other living players inside the same cone take 1 damage through ApplyPlayerDamage.
            if (avatar == null || avatar == LocalAvatar) continue;
            bool deadSet = (bool)AccessTools.Field(typeof(PlayerAvatar), "deadSet").GetValue(avatar);
            if (deadSet) continue;
            if (Vector3.Distance(avatar.transform.position, origin) > 2f) continue;
            Vector3 toAvatar = (avatar.transform.position - origin).normalized;
            if (Vector3.Angle(attackDir, toAvatar) > 50f) continue;
            PlayerHealth ph = avatar.playerHealth;
            if (ph != null) ApplyPlayerDamage(avatar, ph, 1);
        }
    }

    private static void ApplyPlayerDamage(PlayerAvatar avatar, PlayerHealth health, int damage)
    {
        // Outside multiplayer or a room, the hurt is applied locally. In a room it is local only
        // when this client owns the avatar's view; otherwise it is sent to the owner's actor
        // number.
        if (!GameManager.Multiplayer() || PhotonNetwork.CurrentRoom == null)
        {
            health.Hurt(damage, false);
            return;
        }
        PhotonView photonView = Traverse.Create(avatar).Field("photonView").GetValue<PhotonView>();
        // The owner is -1 when the avatar has no view or owner.
        int ownerActor = photonView != null && photonView.Owner != null ? photonView.Owner.ActorNumber : -1;
        if (ownerActor == PhotonNetwork.LocalPlayer?.ActorNumber)
        {
            health.Hurt(damage, false);
        }
        else
        {
            PossessionNetworking.SendPossessedPlayerHurt(ownerActor, damage);
        }
    }

    private void EnsureVanillaGrabUsable()
    {
        // Runs on every possessing frame to undo the game's disabled and dead flags, so the
        // grabber keeps working.
        if (LocalAvatar == null) return;
        AccessTools.Field(typeof(PlayerAvatar), "isDisabled")?.SetValue(LocalAvatar, false);
        AccessTools.Field(typeof(PlayerAvatar), "deadSet")?.SetValue(LocalAvatar, false);
        SetLocalFlashlight(false);
        // Invincibility is renewed each frame with 1000 s; ReleaseVanillaGrab cuts it to 0.1 s.
        if (LocalAvatar.playerHealth != null)
            LocalAvatar.playerHealth.InvincibleSet(1000f);

        EnemyDirector director = EnemyDirector.instance;
        // Adds the player's steamID to the director's debugNoVision list, remembering it only when
        // this call added it.
        string avatarSteamId = (string)AccessTools.Field(typeof(PlayerAvatar), "steamID")
            ?.GetValue(LocalAvatar);
        if (director != null && avatarSteamId != null)
        {
            var list = (List<string>)AccessTools.Field(typeof(EnemyDirector), "debugNoVision")
                .GetValue(director);
            if (list != null && !list.Contains(avatarSteamId))
            {
                list.Add(avatarSteamId);
                noVisionSteamId = avatarSteamId;
            }
        }

        // Aim UI is forced visible whenever it is inactive in the hierarchy.
        GameObject aimGo = Aim.instance != null ? Aim.instance.gameObject : null;
        if (aimGo != null && !aimGo.activeInHierarchy)
        {
            // A deactivated ancestor blocks the re-activation below — climb
            // the hierarchy and activate every inactive parent on the way up.
            Transform node = aimGo.transform;
            var chain = new List<string>();
            while (node != null && !node.gameObject.activeSelf)
            {
                node.gameObject.SetActive(true);
                chain.Add(node.gameObject.name);
                node = node.parent;
            }
            Plugin.Log("Aim UI re-activated: " + aimGo.name
                + " ancestors=[" + string.Join(", ", chain) + "]");
        }

        // The avatar is re-activated whenever something deactivates it during possession.
        if (!LocalAvatar.gameObject.activeSelf)
        {
            LocalAvatar.gameObject.SetActive(true);
            Plugin.Log("Local avatar GO re-asserted active");
        }
    }

    private void RerouteVoiceToGnome()
    {
        if (LocalAvatar == null) return;
        Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
        if (mesh == null) return;
        PlayerVoiceChat vc = Traverse.Create(LocalAvatar).Field("voiceChat")
            .GetValue<PlayerVoiceChat>();
        if (vc == null) return;
        // The voice position is placed at the gnome's body with argument 0.2 and renewed every
        // frame.
        vc.OverridePosition(mesh.position, 0.2f);
    }

    private void ReleaseVanillaGrab()
    {
        // Hold stability is undone first, while gnomeColliders still lists the gnome's colliders.
        RestoreHoldStability();
        PhysGrabber localGrabber = LocalAvatar != null ? LocalAvatar.physGrabber : null;
        // An active grab is dropped so nothing stays attached when the grabber goes back to its
        // normal setup.
        if (localGrabber != null && localGrabber.grabbed)
        {
            localGrabber.ReleaseObject(-1, 0.1f);
            Plugin.Log("Vanilla grab released on end possession");
        }
        // The player body returns to where possession started instead of staying 4 m behind the
        // gnome.
        if (hasPossessionStartPlayerPos)
        {
            if (playerPinRb != null)
            {
                playerPinRb.velocity = Vector3.zero;
                playerPinRb.angularVelocity = Vector3.zero;
                playerPinRb.transform.position = possessionStartPlayerPos;
            }
            if (LocalAvatar != null)
                LocalAvatar.transform.position = possessionStartPlayerPos;
            hasPossessionStartPlayerPos = false;
            Plugin.Log("Player body rewound to possession start");
        }
        // Restores the inactive avatar state the game had before possession.
        if (LocalAvatar != null && !avatarWasActive)
        {
            LocalAvatar.gameObject.SetActive(false);
            Plugin.Log("Local avatar GO de-activated again (vanilla death state)");
        }
        avatarWasActive = false;
        RestoreGnomeGrab();
        // Shortens the 1000 s possession invincibility to 0.1 s.
        if (LocalAvatar != null && LocalAvatar.playerHealth != null)
            LocalAvatar.playerHealth.InvincibleSet(0.1f);
        // Removes only the steamID this class added.
        if (noVisionSteamId != null)
        {
            EnemyDirector director = EnemyDirector.instance;
            var list = director != null
                ? (List<string>)AccessTools.Field(typeof(EnemyDirector), "debugNoVision")
                    .GetValue(director)
                : null;
            list?.Remove(noVisionSteamId);
            noVisionSteamId = null;
        }

        // A player who possessed while dead is put back into the dead state,
        // and a short grace period hands the camera back to spectating.
        if (possessionStartedDead && LocalAvatar != null)
        {
            // Restores the dead and disabled flags and blocks input for 1 s.
            AccessTools.Field(typeof(PlayerAvatar), "isDisabled")?.SetValue(LocalAvatar, true);
            AccessTools.Field(typeof(PlayerAvatar), "deadSet")?.SetValue(LocalAvatar, true);
            PlayerController pc = AccessTools.Field(typeof(PlayerController), "instance")
                ?.GetValue(null) as PlayerController;
            if (pc != null)
                AccessTools.Field(typeof(PlayerController), "InputDisableTimer")?.SetValue(pc, 1f);
            // During this 0.4 s grace, SpectateOwnedByMod keeps the camera on the death head.
            spectateRetakeTimer = RetakeSpectateSeconds;
            Plugin.Log("Spectate retake grace started (post-release)");
        }
    }

    private void UpdateSpectateRetake()
    {
        // While the timer is running, the camera is snapped to the head each frame; on the frame
        // it runs out, the spectate hand-off happens once.
        if (spectateRetakeTimer <= 0f) return;
        spectateRetakeTimer -= Time.deltaTime;
        if (spectateRetakeTimer > 0f) RetakeSpectateCameraFrame();
        else RetakeSpectateHandoff();
    }

    private Vector3 DeathHeadViewSpot()
    {
        // Returns the centerPoint of the death head's PhysGrabObject, or Vector3.zero as the
        // not-found marker that callers test for.
        PlayerDeathHead head = PlayerDeathHeadOfLocalAvatar();
        PhysGrabObject physHead = head != null
            ? AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject")
                ?.GetValue(head) as PhysGrabObject
            : null;
        object centerObj = physHead != null
            ? AccessTools.Field(typeof(PhysGrabObject), "centerPoint")?.GetValue(physHead)
            : null;
        if (centerObj == null) return Vector3.zero;
        return (Vector3)centerObj;
    }

    private PlayerDeathHead PlayerDeathHeadOfLocalAvatar()
    {
        if (LocalAvatar == null) return null;
        return AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead")
            ?.GetValue(LocalAvatar) as PlayerDeathHead;
    }

    private void RetakeSpectateCameraFrame()
    {
        Camera cam = Camera.main;
        // Only for possessions that began dead; places the main camera on the head with a 0.05
        // near clip.
        if (cam == null || !possessionStartedDead) return;
        Vector3 viewSpot = DeathHeadViewSpot();
        if (viewSpot != Vector3.zero)
        {
            cam.transform.position = viewSpot;
            cam.nearClipPlane = 0.05f;
        }
    }

    private void RetakeSpectateHandoff()
    {
        if (!possessionStartedDead) return;
        SpectateCamera spec = SpectateCamera.instance;
        if (spec == null) return;

        // Private SpectateCamera state is set by reflection: Head state, full head energy, its
        // timers, no head override, a 0.01 near clip, then a teleport impulse.
        Traverse specTrav = Traverse.Create(spec);
        Vector3 viewSpot = DeathHeadViewSpot();
        if (viewSpot != Vector3.zero)
            spec.transform.position = viewSpot;

        specTrav.Method("UpdateState", new object[] { SpectateCamera.State.Head }).GetValue();
        specTrav.Field("headEnergy").SetValue(1f);
        specTrav.Field("stateTimer").SetValue(0.5f);
        specTrav.Field("headEnergyPauseTimer").SetValue(1f);
        specTrav.Field("headOverride").SetValue(false);
        Camera specCam = specTrav.Field("MainCamera")?.GetValue() as Camera;
        if (specCam != null) specCam.nearClipPlane = 0.01f;
        specTrav.Method("CameraTeleportImpulse").GetValue();

        // With a death head present, light culling, aim and the local camera are re-based on the
        // spectate view.
        PlayerDeathHead head = PlayerDeathHeadOfLocalAvatar();
        if (head != null)
        {
            AccessTools.Method(typeof(SemiFunc), "LightManagerSetCullTargetTransform",
                new Type[] { typeof(Transform) })?.Invoke(null, new object[] { spec.transform });
            CameraAim aim = CameraAim.Instance;
            if (aim != null)
            {
                Traverse.Create(aim).Method("OverridePlayerAimDisableReset").GetValue();
                aim.SetPlayerAim(head.transform.rotation, true);
            }
            PlayerLocalCamera localCam = LocalAvatar != null ? LocalAvatar.localCamera : null;
            if (localCam != null)
                Traverse.Create(localCam).Method("Teleported").GetValue();
        }

        Plugin.Log("Spectate handoff: camera snapped to death head");
    }

    private void EndPossession()
    {
        // Re-entrancy guard: a nested call during teardown returns at once, and the finally block
        // resets the flag even if teardown throws.
        if (PossessedGnome == null || endingPossession) return;
        endingPossession = true;
        try
        {
            EndPossessionInner();
        }
        finally
        {
            endingPossession = false;
        }
    }

    private void EndPossessionInner()
    {
        if (PossessedGnome == null) return;
        // Order matters: grab and hold state are undone while the gnome and player references are
        // still set.
        ReleaseVanillaGrab();
        Transform root = PossessedRoot;
        // Possession end is broadcast as a null gnome with this actor number.
        PossessionNetworking.BroadcastPossession(
            PhotonNetwork.LocalPlayer?.ActorNumber ?? -1, null);
        PossessionController.EndPossession();
        AttackWindowOpen = false;
        attackWindowTimer = 0f;

        if (root != null)
        {
            RestoreGnome(root);
            Plugin.Log("Gnome released: " + root.gameObject.name);
        }
        if (hiddenPlayerVisuals != null)
        {
            // Visuals come back only for a living player; a dead one keeps them hidden.
            hiddenPlayerVisuals.SetActive(!LocalAvatarDead());
            hiddenPlayerVisuals = null;
        }
        // Anchors are restored before RestoreLocalCamera, because that method nulls
        // parkedLocalCamera, which RestoreGrabAnchors still reads.
        RestoreGrabAnchors();
        RestoreLocalCamera();
        RestorePossessionHud();
        if (possessionLight != null)
        {
            Destroy(possessionLight.gameObject);
            possessionLight = null;
        }
        if (gnomeGrabPoint != null)
        {
            Destroy(gnomeGrabPoint.gameObject);
            gnomeGrabPoint = null;
        }
        RemovePossessionVision();
        // The gnome is kept in a local for the kill-on-release step below, after the static
        // references are cleared.
        EnemyGnome released = PossessedGnome;
        PossessedGnome = null;
        PossessedRoot = null;
        gnomeRb = null;
        gnomeAgent = null;
        gnomeBody = null;
        playerPinRb = null;
        // Player colliders come back after ReleaseVanillaGrab has rewound the body.
        RestorePlayerColliders();
        CameraPosition camPos = AccessTools.Field(typeof(CameraPosition), "instance")
            ?.GetValue(null) as CameraPosition;
        if (camPos != null)
        {
            // The camera position override is cleared and the rig snapped to the avatar.
            camPos.OverridePosition(Vector3.zero, 0f);
            if (LocalAvatar != null)
                camPos.transform.position = LocalAvatar.transform.position;
        }
        Camera camera = Camera.main;
        if (camera != null)
        {
            // Only values captured at start (above zero) are restored, and they are then marked as
            // not captured.
            if (camFovBefore > 0f) camera.fieldOfView = camFovBefore;
            if (camNearBefore > 0f) camera.nearClipPlane = camNearBefore;
            if (camFarBefore > 0f) camera.farClipPlane = camFarBefore;
            camFovBefore = camNearBefore = camFarBefore = -1f;
        }
        // Alive players get aim and the local camera re-synced to the possessed look; dead players
        // are handled by the spectate hand-off.
        if (!possessionStartedDead)
        {
            CameraAim aim = CameraAim.Instance;
            if (aim != null) aim.SetPlayerAim(Quaternion.Euler(lookPitch, lookYaw, 0f), true);
            PlayerLocalCamera localCam = LocalAvatar != null ? LocalAvatar.localCamera : null;
            if (localCam != null) Traverse.Create(localCam).Method("Teleported").GetValue();
        }
        // Alive players get their flashlight back; dead ones keep it off.
        if (!LocalAvatarDead()) SetLocalFlashlight(true);
        else SetLocalFlashlight(false);

        // A released gnome that still has HP is hurt for all of it, so the body does not remain as
        // a live enemy; for example, 1 HP left receives 1 damage. Non-host clients send this
        // damage to the host.
        if (released != null && GnomeHealthCurrent(released) > 0)
        {
            Plugin.Log("Releasing the gnome to death");
            int hp = GnomeHealthCurrent(released);
            EnemyHealth rh = GnomeHealth(released);
            if (rh != null)
            {
                if (GameManager.Multiplayer() && PhotonNetwork.InRoom
                    && !PhotonNetwork.IsMasterClient)
                {
                    PossessionNetworking.SendPossessedHurt(released, hp);
                }
                else
                {
                    rh.Hurt(hp, Vector3.zero);
                }
            }
        }

        // The body is removed once it is at zero; DestroyReleasedBody leaves removal to the host
        // in multiplayer.
        if (released != null && GnomeHealthCurrent(released) <= 0)
            DestroyReleasedBody(released);
    }

    private void AddPossessionVisionLight()
    {
        // Adds a dim blue, shadowless directional light parented 2 m above the body; as a child,
        // it turns with the body.
        Transform mesh = gnomeBody != null ? gnomeBody : PossessedRoot;
        if (mesh == null) return;
        var lightGo = new GameObject("PossessionVisionLight");
        lightGo.transform.SetParent(mesh, false);
        lightGo.transform.localPosition = new Vector3(0f, 2f, 0f);
        possessionLight = lightGo.AddComponent<Light>();
        possessionLight.type = LightType.Directional;
        possessionLight.intensity = 0.25f;
        possessionLight.shadows = LightShadows.None;
        possessionLight.color = new Color(0.35f, 0.4f, 0.75f);
    }

    void LateUpdate()
    {
        // The camera is owned here while possessing or during the retake grace; otherwise the
        // dead-spectate follow logic runs.
        bool possessing = PossessionController.IsPossessing && PossessedRoot != null;
        if (!SpectateOwnedByMod && !possessing)
        {
            FollowHeadWhenSpectateless();
            return;
        }
        Camera cam = Camera.main;
        if (cam == null) return;

        // The camera sits at the gnome's eye with the look angles and the configured possession
        // FOV; the clip planes below apply both to possession and to the grace.
        if (possessing)
        {
            Vector3 eye = GnomeEye();
            cam.transform.position = eye;
            cam.transform.rotation = Quaternion.Euler(lookPitch, lookYaw, 0f);
            cam.fieldOfView = ConfigSettings.PossessionFov.Value;
        }
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 500f;
        if (possessing)
        {
            // Aim the parked camera and the vision target from the gnome's eye
            // at whatever the camera looks at, so the grab beam points where
            // the player looks.
            Vector3 eye = GnomeEye();
            // Aim point: whatever the camera ray hits within 200 m, otherwise a point 50 m ahead.
            int hitMask = (int)SemiFunc.LayerMaskGetVisionObstruct()
                        - LayerMask.GetMask("Player");
            Vector3 end;
            if (Physics.Raycast(cam.transform.position, cam.transform.forward,
                out RaycastHit hit, 200f, hitMask, QueryTriggerInteraction.Ignore))
                end = hit.point;
            else
                end = cam.transform.position + cam.transform.forward * 50f;
            Vector3 aimDir = end - eye;
            Quaternion aim = aimDir.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(aimDir, Vector3.up)
                : cam.transform.rotation;
            // The parked local camera and the player's vision target are posed at the gnome's eye,
            // looking at that point.
            if (parkedLocalCamera != null)
                parkedLocalCamera.transform.SetPositionAndRotation(eye, aim);
            PlayerVisionTarget vision = LocalAvatar.PlayerVisionTarget;
            if (vision != null && vision.VisionTransform != null)
                vision.VisionTransform.SetPositionAndRotation(eye, aim);
        }
    }

    private void FollowHeadWhenSpectateless()
    {
        // Only for a dead, non-possessing player in a level.
        if (!InLevel() || LocalAvatar == null || !LocalAvatarDead()) return;
        if (PossessionController.IsPossessing) return;

        SpectateCamera spec = SpectateCamera.instance;
        if (spec == null) return;

        Traverse specTrav = Traverse.Create(spec);
        // Reads the private currentState; Follow counts only when it has no player target.
        SpectateCamera.State state = (SpectateCamera.State)specTrav.Field("currentState").GetValue();
        // Only head spectate, or follow spectate without a target player.
        bool headSpectate = state == SpectateCamera.State.Head;
        if (state != SpectateCamera.State.Follow && !headSpectate) return;
        if (!headSpectate && specTrav.Field("player").GetValue() != null) return;

        Camera cam = Camera.main;
        if (cam == null) return;

        // Without a death head, the spectate camera is left to the game.
        Vector3 viewSpot = DeathHeadViewSpot();
        if (viewSpot == Vector3.zero) return;

        spec.transform.position = viewSpot;

        // The spectate transform sits on the head and takes the mouse look angles.
        ReadLook();
        Quaternion viewRot = Quaternion.Euler(lookPitch, lookYaw, 0f);
        spec.transform.rotation = viewRot;

        // The camera is reset locally and then placed in world space: in Head state 0.5 m along
        // the head's forward and 0.15 m up, otherwise 2.5 m behind and 1.2 m above in the view's
        // frame.
        cam.transform.localPosition = Vector3.zero;
        cam.transform.localRotation = Quaternion.identity;
        PlayerDeathHead head = PlayerDeathHeadOfLocalAvatar();
        if (headSpectate && head != null)
        {
            // Start in the front-face third-person position so the first frame
            // of dead spectate doesn't flash the head's first-person interior.
            Vector3 thirdPerson = viewSpot
                + head.transform.forward * 0.5f
                + Vector3.up * 0.15f;
            cam.transform.position = thirdPerson;
            cam.transform.rotation = viewRot;
        }
        else
        {
            Vector3 backward = viewRot * (Vector3.back * 2.5f + Vector3.up * 1.2f);
            cam.transform.position = viewSpot + backward;
            cam.transform.rotation = viewRot;
        }
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 500f;
        const float playerZoom = 70f;
        // An FOV under 30° is reset to the zoom default, or to 70 if that default can't be read.
        if (cam.fieldOfView < 30f)
        {
            float zoomDefault = playerZoom;
            try
            {
                CameraZoom zoom = CameraZoom.Instance;
                if (zoom != null)
                    zoomDefault = Traverse.Create(zoom).Field("playerZoomDefault").GetValue<float>();
            }
            catch { }
            cam.fieldOfView = zoomDefault;
        }
    }

    // =========== spare gnome (keeps possession instant) ===========

    private void TryStartPossession()
    {
        // Fast path: the warm spare's reference is cleared, its concealment undone, and it is
        // possessed the same frame.
        if (SpareReady())
        {
            EnemyGnome spare = spareGnome;
            spareGnome = null;
            RevealSpare();
            Plugin.Log("Possession: taking warm spare (instant)");
            ActivatePossession(spare);
        }
        else
        {
            // Fallback spawns and possesses in the same frame when spawning is allowed.
            Plugin.Log("Possession: spare not ready — slow spawn fallback");
            TrySpawnGnome();
        }
    }

    /// <summary>A spare is claimable only when it is alive, has its Enemy,
    /// is not owned by anyone, has finished setup and has an active body.
    /// Otherwise possession falls back to spawning a fresh gnome.</summary>
    private bool SpareReady()
    {
        if (spareGnome == null) return false;
        string why = null;
        // Reasons are checked in order. The first failing one is logged at most once every 5 s,
        // with extra body detail for no-body.
        if (GnomeHealthCurrent(spareGnome) == 0) why = "dead";
        else if (spareGnome.enemy == null) why = "no-enemy";
        else if (IsEnemyOwned(spareGnome)) why = "owned";
        else if (SpareSetupPending()) why = "setup-pending";
        else if (!SpareBodyActive()) why = "no-body";
        if (why != null)
        {
            if (Time.time - lastSpareRejectLog > 5f)
            {
                lastSpareRejectLog = Time.time;
                Plugin.Log($"Spare not ready: {why}" + (why == "no-body" ? $" ({SpareDebugInfo()})" : ""));
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a one-line diagnostic; each probe is guarded so the log call cannot throw.
    /// </summary>
    private string SpareDebugInfo()
    {
        try
        {
            if (spareGnome == null) return "spare=null";
            Enemy e = spareGnome.enemy;
            if (e == null) return "enemy=null";
            EnemyParent p = Traverse.Create(e).Field("EnemyParent").GetValue<EnemyParent>();
            if (p == null) return "parent=null";
            Transform root = p.transform;
            string info = "parent=" + p.name + " go=" + (p.gameObject == null ? "null" : p.gameObject.activeSelf.ToString());
            try { info += " spawned=" + Traverse.Create(p).Field("Spawned").GetValue<bool>(); } catch { }
            try { GameObject eg = p.EnableObject; info += " enable=" + (eg == null ? "null" : eg.activeSelf.ToString()); } catch { }
            try
            {
                Rigidbody[] rbsActive = root.GetComponentsInChildren<Rigidbody>();
                Rigidbody[] rbsAll = root.GetComponentsInChildren<Rigidbody>(true);
                info += " rbActive=" + rbsActive.Length + " rbAll=" + rbsAll.Length;
            }
            catch { }
            return info;
        }
        catch (Exception ex) { return "probe-failed: " + ex.Message; }
    }

    /// <summary>
    /// Pending means the EnemyParent's SetupDone is false; a missing parent or an unreadable field
    /// counts as not pending.
    /// </summary>
    private bool SpareSetupPending()
    {
        Enemy e = spareGnome != null ? spareGnome.enemy : null;
        EnemyParent p = e == null ? null : Traverse.Create(e).Field("EnemyParent").GetValue<EnemyParent>();
        if (p == null) return false;
        try { return !Traverse.Create(p).Field("SetupDone").GetValue<bool>(); }
        catch { return false; }
    }

    /// <summary>
    /// A spare without an active body gets 30 s from its spawn to gain one before UpdateSpare
    /// discards it.
    /// </summary>
    private bool SpareMaturing()
    {
        return spareGnome != null && !SpareBodyActive()
            && Time.time - spareBirthTime < SpareMatureSeconds;
    }

    /// <summary>True once the spare's root has an active Rigidbody below
    /// it.</summary>
    private bool SpareBodyActive()
    {
        // Uses the active-only overload, so inactive Rigidbodies don't count.
        Transform root = spareGnome != null ? RootOf(spareGnome) : null;
        if (root == null) return false;
        return root.GetComponentInChildren<Rigidbody>() != null;
    }

    /// <summary>Keeps one hidden, frozen spare gnome around. A spare still
    /// setting up or maturing is left alone; a ready one is kept frozen and
    /// hidden; otherwise it is removed and a new one is spawned, at most
    /// every SpareRetrySeconds.</summary>
    private void UpdateSpare()
    {
        // No spare upkeep while possessing or outside a level.
        if (PossessionController.IsPossessing || !InLevel()) return;

        if (spareGnome != null)
        {
            // A spare still setting up, or inside its 30 s maturing window, is left alone this
            // frame.
            if (SpareSetupPending() || SpareMaturing()) return;
        }

        if (SpareReady())
        {
            // A ready spare has its drivers and concealment re-asserted every frame.
            StandbyAssert(spareGnome);
            AssertSpareConceal();
            return;
        }

        // No ready spare: remove it, unless another player holds it, and
        // spawn a new one after the retry delay.
        if (!IsEnemyOwned(spareGnome)) DestroyReleasedBody(spareGnome);
        // With no spare at all, the calls above do nothing; then the reference and the concealment
        // records are dropped.
        spareGnome = null;
        ClearSpareConceal();

        // At most one spawn per 5 s; a failed spawn waits the same delay.
        if (Time.time - lastSpareAttempt < SpareRetrySeconds) return;
        lastSpareAttempt = Time.time;
        EnemyGnome fresh = SpawnFreshGnome();
        if (fresh != null)
        {
            spareGnome = fresh;
            spareBirthTime = Time.time;
            // The new spare is frozen and then concealed, so concealment records the post-freeze
            // physics state that RevealSpare later restores.
            StandbyFreeze(RootOf(fresh));
            ConcealSpare(fresh);
            Plugin.Log("Spare gnome spawned (maturing)");
        }
    }

    /// <summary>Turns off the spare's movement drivers and navmesh agents,
    /// leaving its Rigidbody dynamic with gravity.</summary>
    private static void StandbyFreeze(Transform root)
    {
        // Drivers are disabled without saving state, and the first active Rigidbody is left
        // dynamic under gravity; ConcealSpare then makes it kinematic.
        foreach (Behaviour behaviour in StandbyDrivers(root))
            behaviour.enabled = false;
        foreach (NavMeshAgent a in root.GetComponentsInChildren<NavMeshAgent>(true))
        {
            if (a == null) continue;
            a.updatePosition = false;
            a.updateRotation = false;
            a.isStopped = true;
        }
        Rigidbody body = root.GetComponentInChildren<Rigidbody>();
        if (body != null) { body.isKinematic = false; body.useGravity = true; }
    }

    /// <summary>Per-frame re-assertion of the spare standby: any movement
    /// driver that got re-enabled is switched off again.</summary>
    private static void StandbyAssert(EnemyGnome spare)
    {
        // Called each frame for a ready spare, so any driver re-enabled in the meantime is
        // switched back off.
        if (spare == null) return;
        foreach (Behaviour behaviour in StandbyDrivers(RootOf(spare)))
        {
            if (behaviour != null && behaviour.enabled)
                behaviour.enabled = false;
        }
    }

    // --- spare concealment (hide body, no Destroy roundtrip) ---

    private void ConcealSpare(EnemyGnome spare)
    {
        // Records are cleared first so only this spare's states are kept.
        ClearSpareConceal();
        if (spare == null) return;
        Transform root = RootOf(spare);
        if (root == null) return;
        // Renderers and colliders, inactive ones included, are switched off with their prior
        // states recorded.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            spareRenderers.Add((r, r.enabled));
            r.enabled = false;
        }
        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
        {
            if (c == null) continue;
            spareColliders.Add((c, c.enabled));
            c.enabled = false;
        }
        sparePhysGrab = root.GetComponentInChildren<PhysGrabObject>(true);
        if (sparePhysGrab != null)
        {
            sparePhysGrabWasEnabled = sparePhysGrab.enabled;
            sparePhysGrab.enabled = false;
        }
        // The body is frozen in place: kinematic, no gravity, velocities zeroed, with its prior
        // flags saved for the reveal.
        spareRb = root.GetComponentInChildren<Rigidbody>(true);
        if (spareRb != null)
        {
            spareRbWasKinematic = spareRb.isKinematic;
            spareRbUseGravity = spareRb.useGravity;
            spareRb.velocity = Vector3.zero;
            spareRb.angularVelocity = Vector3.zero;
            spareRb.isKinematic = true;
            spareRb.useGravity = false;
        }
        spareConcealed = true;
        Plugin.Log($"Spare concealed ({spareRenderers.Count} renderers, {spareColliders.Count} colliders off)");
    }

    private void AssertSpareConceal()
    {
        if (!spareConcealed) return;
        // Per-frame re-assertion: grab object off and body kinematic and still, in case anything
        // changed them.
        if (sparePhysGrab != null && sparePhysGrab.enabled)
            sparePhysGrab.enabled = false;
        if (spareRb != null)
        {
            if (!spareRb.isKinematic) spareRb.isKinematic = true;
            if (spareRb.useGravity) spareRb.useGravity = false;
            spareRb.velocity = Vector3.zero;
            spareRb.angularVelocity = Vector3.zero;
        }
    }

    private void RevealSpare()
    {
        // Restores every recorded state and clears the records; a second call does nothing.
        if (!spareConcealed) return;
        spareConcealed = false;
        foreach (var (r, wasEnabled) in spareRenderers)
        {
            if (r != null) r.enabled = wasEnabled;
        }
        spareRenderers.Clear();
        foreach (var (c, wasEnabled) in spareColliders)
        {
            if (c != null) c.enabled = wasEnabled;
        }
        spareColliders.Clear();
        if (sparePhysGrab != null)
        {
            sparePhysGrab.enabled = sparePhysGrabWasEnabled;
            sparePhysGrab = null;
        }
        if (spareRb != null)
        {
            spareRb.isKinematic = spareRbWasKinematic;
            spareRb.useGravity = spareRbUseGravity;
            spareRb = null;
        }
    }

    private void ClearSpareConceal()
    {
        // Drops the records without restoring anything, for a spare that is being discarded.
        spareConcealed = false;
        spareRenderers.Clear();
        spareColliders.Clear();
        sparePhysGrab = null;
        spareRb = null;
    }

    private static List<Behaviour> StandbyDrivers(Transform root)
    {
        // The AI and movement behaviours disabled for the spare standby, inactive ones included.
        var list = new List<Behaviour>();
        list.AddRange(root.GetComponentsInChildren<EnemyGnome>(true));
        list.AddRange(root.GetComponentsInChildren<Enemy>(true));
        list.AddRange(root.GetComponentsInChildren<EnemyNavMeshAgent>(true));
        list.AddRange(root.GetComponentsInChildren<EnemyRigidbody>(true));
        list.AddRange(root.GetComponentsInChildren<EnemyGrounded>(true));
        list.AddRange(root.GetComponentsInChildren<EnemyJump>(true));
        list.AddRange(root.GetComponentsInChildren<EnemyGnomeAnim>(true));
        return list;
    }

    private void TuneGnomeGrab()
    {
        PhysGrabber grabber = LocalAvatar != null ? LocalAvatar.physGrabber : null;
        // Skips when already tuned, so the saved originals stay the untuned values.
        if (grabber == null || grabTuned) return;
        origGrabStrength = grabber.grabStrength;
        origGrabRange = grabber.grabRange;
        origMaxGrabDistance = grabber.maxDistanceFromPlayer;
        // Strength 1 and a 2 m reach for both grab range and maximum distance from the player.
        grabber.grabStrength = PossessedGrabStrength;
        grabber.grabRange = PossessedGrabReach;
        grabber.maxDistanceFromPlayer = PossessedGrabReach;
        grabTuned = true;
        Plugin.Log($"Gnome grab tuned: strength {PossessedGrabStrength}, reach {PossessedGrabReach} m");
    }

    private void RestoreGnomeGrab()
    {
        // Restores only after a tune, and clears the flag even when the grabber is gone.
        if (!grabTuned) return;
        PhysGrabber grabber = LocalAvatar != null ? LocalAvatar.physGrabber : null;
        if (grabber != null)
        {
            grabber.grabStrength = origGrabStrength;
            grabber.grabRange = origGrabRange;
            grabber.maxDistanceFromPlayer = origMaxGrabDistance;
        }
        grabTuned = false;
    }

    private void UpdateHoldStability()
    {
        PhysGrabber grabber = LocalAvatar != null ? LocalAvatar.physGrabber : null;
        PhysGrabObject held = null;
        if (grabber != null && grabber.grabbed)
        {
            // Reads the grabber's private held object.
            held = Traverse.Create(grabber).Field("grabbedPhysGrabObject").GetValue<PhysGrabObject>();
        }
        // No change since last frame means nothing to do; a change restores the old item before
        // setting up the new one.
        if (held == stabilizedItem) return;

        RestoreHoldStability();
        if (held == null) return;

        stabilizedItem = held;
        stabilizedItemColliders.Clear();
        stabilizedItemColliders.AddRange(held.GetComponentsInChildren<Collider>());
        // Every held-item collider ignores every gnome collider, so the item can't collide with
        // the body holding it.
        foreach (Collider ic in stabilizedItemColliders)
        {
            if (ic == null) continue;
            foreach (Collider gc in gnomeColliders)
            {
                if (gc != null) Physics.IgnoreCollision(ic, gc, true);
            }
        }

        // Drag and angular drag are raised to 5 while held, with the originals saved.
        stabilizedRb = held.rb;
        if (stabilizedRb != null)
        {
            stabilizedDrag = stabilizedRb.drag;
            stabilizedAngDrag = stabilizedRb.angularDrag;
            const float stabilizedDamping = 5f;
            stabilizedRb.drag = stabilizedDamping;
            stabilizedRb.angularDrag = stabilizedDamping;
            Plugin.Log($"Hold stabilized: {held.gameObject.name} (drag {stabilizedDamping}, {stabilizedItemColliders.Count} colliders ignored vs gnome)");
        }
    }

    private void RestoreHoldStability()
    {
        // Undoes every ignore pair and the drag change, then forgets the item.
        if (stabilizedItem == null) return;
        foreach (Collider ic in stabilizedItemColliders)
        {
            if (ic == null) continue;
            foreach (Collider gc in gnomeColliders)
            {
                if (gc != null) Physics.IgnoreCollision(ic, gc, false);
            }
        }
        stabilizedItemColliders.Clear();
        if (stabilizedRb != null)
        {
            stabilizedRb.drag = stabilizedDrag;
            stabilizedRb.angularDrag = stabilizedAngDrag;
            stabilizedRb = null;
        }
        stabilizedItem = null;
    }

    private void HidePossessionHud()
    {
        // The HUD lookup is guarded; any failure skips hiding.
        GameObject hudCanvasRoot = null;
        try
        {
            HUDCanvas hc = HUDCanvas.instance;
            hudCanvasRoot = hc != null ? hc.gameObject : null;
        }
        catch { return; }
        if (hudCanvasRoot == null) return;
        int hidden = 0;
        foreach (string node in PossessionHiddenHudNodes)
        {
            // Each named child is hidden only if it is active and not already recorded.
            Transform child = hudCanvasRoot.transform.Find("HUD/Game Hud/" + node);
            if (child == null) continue;
            GameObject go = child.gameObject;
            if (!go.activeSelf || hiddenHudNodes.Contains(go)) continue;
            hiddenHudNodes.Add(go);
            go.SetActive(false);
            hidden++;
        }
        if (hidden > 0)
            Plugin.Log($"Possession HUD hidden ({hidden} nodes)");
    }

    private void RestorePossessionHud()
    {
        // Re-enables only the nodes this class hid.
        if (hiddenHudNodes.Count == 0) return;
        foreach (GameObject go in hiddenHudNodes)
        {
            if (go != null) go.SetActive(true);
        }
        hiddenHudNodes.Clear();
        Plugin.Log("Possession HUD restored");
    }

    /// <summary>Disable only the local camera component and keep the whole
    /// avatar GO active: PhysGrabber.Update/LateUpdate run the grab
    /// lifecycle, grab point, hand pose and beam trail.
    ///
    /// Every grab anchor the possession moves is snapped first so
    /// RestoreGrabAnchors can put them back exactly.</summary>
    private void ParkLocalCamera()
    {
        // Without a local camera, neither parking nor the anchor snapshot happens, so
        // RestoreGrabAnchors finds nothing to undo.
        PlayerLocalCamera localCam = LocalAvatar != null ? LocalAvatar.localCamera : null;
        if (localCam != null)
        {
            localCam.enabled = false;
            parkedLocalCamera = localCam;
            SnapshotGrabAnchors();
            Plugin.Log("Vanilla local camera parked");
        }
    }

    private void SnapshotGrabAnchors()
    {
        // Records the local poses, and where needed the parents, of the parked camera, the vision
        // transform, the beam origin, the beam puller and the grabber's puller.
        PhysGrabber grabber = LocalAvatar != null ? LocalAvatar.physGrabber : null;
        if (grabber == null) return;
        if (parkedLocalCamera != null)
        {
            anchorParkedPos = parkedLocalCamera.transform.localPosition;
            anchorParkedRot = parkedLocalCamera.transform.localRotation;
        }
        PlayerVisionTarget vision = LocalAvatar.PlayerVisionTarget;
        anchorVision = vision != null ? vision.VisionTransform : null;
        if (anchorVision != null)
        {
            anchorVisionPos = anchorVision.localPosition;
            anchorVisionRot = anchorVision.localRotation;
        }
        PhysGrabBeam beam = grabber.physGrabBeamComponent;
        if (beam != null)
        {
            anchorBeamOrigin = beam.PhysGrabPointOrigin;
            if (anchorBeamOrigin != null)
            {
                anchorBeamOriginParent = anchorBeamOrigin.parent;
                anchorBeamOriginPos = anchorBeamOrigin.localPosition;
            }
            anchorBeamPuller = beam.PhysGrabPointPuller;
            if (anchorBeamPuller != null)
            {
                anchorBeamPullerParent = anchorBeamPuller.parent;
                anchorBeamPullerPos = anchorBeamPuller.localPosition;
            }
        }
        anchorPuller = grabber.physGrabPointPuller;
        if (anchorPuller != null)
        {
            anchorPullerParent = anchorPuller.parent;
            anchorPullerPos = anchorPuller.localPosition;
        }
        grabAnchorsSnapped = true;
    }

    private void RestoreGrabAnchors()
    {
        // The flag is cleared first so a repeat call does nothing. Each anchor is re-parented,
        // keeping its local values, before its local position is written back.
        if (!grabAnchorsSnapped) return;
        grabAnchorsSnapped = false;
        if (parkedLocalCamera != null)
        {
            parkedLocalCamera.transform.localPosition = anchorParkedPos;
            parkedLocalCamera.transform.localRotation = anchorParkedRot;
        }
        if (anchorVision != null)
        {
            anchorVision.localPosition = anchorVisionPos;
            anchorVision.localRotation = anchorVisionRot;
            anchorVision = null;
        }
        if (anchorBeamOrigin != null)
        {
            if (anchorBeamOriginParent != null)
                anchorBeamOrigin.SetParent(anchorBeamOriginParent, false);
            anchorBeamOrigin.localPosition = anchorBeamOriginPos;
            anchorBeamOrigin = null;
        }
        if (anchorBeamPuller != null)
        {
            if (anchorBeamPullerParent != null)
                anchorBeamPuller.SetParent(anchorBeamPullerParent, false);
            anchorBeamPuller.localPosition = anchorBeamPullerPos;
            anchorBeamPuller = null;
        }
        if (anchorPuller != null)
        {
            if (anchorPullerParent != null)
                anchorPuller.SetParent(anchorPullerParent, false);
            anchorPuller.localPosition = anchorPullerPos;
            anchorPuller = null;
        }
        Plugin.Log("Grab anchors restored to vanilla");
    }

    private void RestoreLocalCamera()
    {
        if (parkedLocalCamera != null)
        {
            parkedLocalCamera.enabled = true;
            parkedLocalCamera = null;
            Plugin.Log("Vanilla local camera restored");
        }
    }

    private void SetLocalFlashlight(bool on)
    {
        // Switching off records flashlightWasOn only when the light was actually on; switching on
        // relights only a light this class turned off.
        FlashlightController fc = LocalAvatar?.flashlightController;
        if (fc == null) return;

        if (!on)
        {
            // The private active field and the LightOff and LightOn methods are reached by
            // reflection.
            FieldInfo activeField = AccessTools.Field(typeof(FlashlightController), "active");
            if (activeField != null && (bool)activeField.GetValue(fc))
            {
                flashlightWasOn = true;
                AccessTools.Method(typeof(FlashlightController), "LightOff")?.Invoke(fc, null);
            }
        }
        else if (flashlightWasOn)
        {
            AccessTools.Method(typeof(FlashlightController), "LightOn")?.Invoke(fc, null);
            flashlightWasOn = false;
        }
    }

    private void TrySpawnGnome()
    {
        // Slow path: spawn and possess at once. A non-host in a room with others gets a log at
        // most every 3 s instead.
        EnemyGnome fresh = SpawnFreshGnome();
        if (fresh != null)
        {
            PossessedGnome = fresh;
            ActivatePossession(fresh);
        }
        else if (PhotonNetwork.CurrentRoom != null && !PhotonNetwork.IsMasterClient
            && PhotonNetwork.CurrentRoom.PlayerCount > 1 && Time.time - lastTimeNotifiedMissing > 3f)
        {
            lastTimeNotifiedMissing = Time.time;
            Plugin.Log("No gnome nearby and you are not the host — ask the host");
        }
    }

    private EnemyGnome SpawnFreshGnome()
    {
        // Only the host, a client alone in its room, or a player outside any room may spawn.
        if (PhotonNetwork.CurrentRoom != null && !PhotonNetwork.IsMasterClient
            && PhotonNetwork.CurrentRoom.PlayerCount > 1)
        {
            return null;
        }
        Plugin.Log("Spawning a gnome (host)");
        EnemySetup setup = FindGnomeSetup();
        if (setup == null)
        {
            Plugin.Log("Gnome EnemySetup not found");
            return null;
        }
        // First tries a random spot 4 m from the player and 1.5 m up; for example, a yaw of 90°
        // puts it 4 m along +x.
        Vector3 spawnPos = LocalAvatar.transform.position
            + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 4f
            + Vector3.up * 1.5f;
        // If no ground lies within 5 m below player level there, a level point 15–40 m away is
        // used, with LevelPointGetFurthestFromPlayer at 20 and then 5 as further fallbacks.
        if (!GroundWithin(spawnPos - Vector3.up * 1.5f, 5f))
        {
            LevelPoint pt = SemiFunc.LevelPointGet(LocalAvatar.transform.position, 15f, 40f)
                ?? SemiFunc.LevelPointGetFurthestFromPlayer(LocalAvatar.transform.position, 20f)
                ?? SemiFunc.LevelPointGetFurthestFromPlayer(LocalAvatar.transform.position, 5f);
            if (pt != null)
            {
                spawnPos = pt.transform.position + Vector3.up * 1.5f;
                Plugin.Log($"Spawn point picked: {spawnPos} ({pt.name})");
            }
        }
        // SpawnEnemy can return several parents. The first parent that holds an EnemyGnome is
        // kept, and every other parent is removed.
        var parents = Enemies.SpawnEnemy(setup, spawnPos, Quaternion.identity, false);
        EnemyGnome fresh = null;
        if (parents != null)
        {
            Plugin.Log($"SpawnEnemy returned {parents.Count} parents");
            foreach (EnemyParent ep in parents)
            {
                EnemyGnome gnome = ep.gameObject.GetComponentInChildren<EnemyGnome>();
                if (fresh == null && gnome != null)
                {
                    fresh = gnome;
                    Plugin.Log("Spawn: keeping " + gnome.name + " under parent " + ep.name);
                }
                else
                {
                    Plugin.Log("Spawn: removing extra " + (gnome?.name ?? "(no gnome)") + " under parent " + ep.name);
                    RemoveExtra(ep);
                }
            }
        }
        if (fresh == null)
        {
            Plugin.Log("Spawn succeeded but no EnemyGnome component found");
        }
        else
        {
            Transform spawnRoot = RootOf(fresh);
            EnemyParent spawnedParent = spawnRoot != null
                ? spawnRoot.GetComponent<EnemyParent>() : null;
            if (spawnedParent != null)
                spawnedParent.SpawnedTimer = float.PositiveInfinity;
        }
        return fresh;
    }

    private static bool GroundWithin(Vector3 pos, float maxDrop)
    {
        // Casts from 2 m above pos for maxDrop + 2 m, so surfaces from 2 m above down to maxDrop
        // below count.
        int mask = (int)SemiFunc.LayerMaskGetVisionObstruct()
                  - LayerMask.GetMask("Player");
        return Physics.Raycast(pos + Vector3.up * 2f, Vector3.down,
            maxDrop + 2f, mask, QueryTriggerInteraction.Ignore);
    }

    private static void RemoveExtra(EnemyParent parent)
    {
        if (parent == null) return;
        // A networked destroy only as host in a room with a view; otherwise a local Destroy.
        PhotonView pv = Traverse.Create(parent).Field("photonView").GetValue<PhotonView>();
        if (pv != null && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
            PhotonNetwork.Destroy(pv);
        else
            Destroy(parent.gameObject);
    }

    private static EnemySetup FindGnomeSetup()
    {
        // The first setup whose name contains "gnome", in any letter case, is chosen.
        foreach (EnemySetup setup in Enemies.AllEnemies)
        {
            if (setup.name != null && setup.name.ToLower().Contains("gnome")) return setup;
        }
        return null;
    }

    private void EnsurePossessionVision()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        // Adds the vision effect to the main camera once, then refreshes its pixelation from the
        // host config on every call.
        PossessionVision fx = cam.GetComponent<PossessionVision>();
        if (fx == null)
            fx = cam.gameObject.AddComponent<PossessionVision>();
        fx.pixelation = HostConfig.SenseBlurIntensity;
    }

    private static void RemovePossessionVision()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        PossessionVision fx = cam.GetComponent<PossessionVision>();
        if (fx != null) Destroy(fx);
    }

    void OnGUI()
    {
        // Hints appear only for an in-level player who may possess.
        if (!ResolveLocalAvatar()) return;
        if (!InLevel()) return;
        bool isDead = LocalAvatarDead();
        if (!CanPossess(isDead)) return;

        GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = 22 };
        GUI.color = Color.white;

        if (PossessionController.IsPossessing)
        {
            string heldBy = "";
            // A notice is appended while another player holds the gnome.
            if (PossessedGnome != null && GnomeHeldByOther()) heldBy = "  ·  ¡TE TIENEN AGARRADO!";
            GUI.Label(new Rect(20f, Screen.height - 60, 900f, 30f),
                "[F] End possession  ·  [E] Attack  ·  [LMB] Grab / [Wheel] push-pull" + heldBy, style);
        }
        else if (PossessionController.IsEligible())
        {
            GUI.Label(new Rect(20f, Screen.height - 60, 700f, 30f), "[F] Possess a nearby gnome", style);
        }
        else
        {
            GUI.Label(new Rect(20f, Screen.height - 60, 700f, 30f), "Possession on cooldown", style);
        }
        // Full-screen black overlay whose alpha equals the host's sense-blur intensity.
        if (PossessionController.IsPossessing && HostConfig.SenseBlurIntensity > 0f)
        {
            GUI.color = new Color(0, 0, 0, HostConfig.SenseBlurIntensity);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
    }
}

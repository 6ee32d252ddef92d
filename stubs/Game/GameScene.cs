// Stand-in for a level (or the main menu) that R.E.P.O. has loaded, used by
// the example and the tests. A load destroys what DontDestroyOnLoad does not
// keep, then builds the run, the level, the gnome setup, the local player
// (dead or alive), the camera rig, the HUD and one more enemy to hit.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static class GameScene
{
    public static void LoadMainMenu()
    {
        GameObject.UnloadScene();
        new GameObject("Run Manager").AddComponent<RunManager>().levelCurrent = new Level { name = "Main Menu" };
        new GameObject("Main Menu").AddComponent<MainMenuOpen>();
    }

    public static void Load(bool dead)
    {
        GameObject.UnloadScene();
        Cursor.lockState = CursorLockMode.Locked;
        RunManager run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.runStarted = true;
        run.levelCurrent = new Level { name = "Level - Manor", HasEnemies = true };
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        new GameObject("Game Director").AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        foreach (Vector3 spot in new[] { new Vector3(12f, 0f, 0f), new Vector3(-25f, 0f, 8f), new Vector3(0f, 0f, 30f) })
            Node("Level Point", spot, null).AddComponent<LevelPoint>();
        EnemyDirector director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        director.enemySetups.Add(new EnemySetup { name = "Enemy - Gnome", spawnObjects = { GnomePrefab() } });

        GameObject other = Node("Enemy - Duck", new Vector3(0f, 0f, 8f), null);
        other.AddComponent<Enemy>().Health = other.AddComponent<EnemyHealth>();

        PlayerAvatar avatar = BuildPlayer();
        BuildCameras(dead);
        GameObject hud = Node("HUD", Vector3.zero, new GameObject("HUD Canvas").AddComponent<HUDCanvas>().transform);
        GameObject gameHud = Node("Game Hud", Vector3.zero, hud.transform);
        foreach (string node in new[] { "Health", "Energy", "Haul Goal", "Intentory", "Mission" })
            Node(node, Vector3.zero, gameHud.transform);
        if (dead) avatar.PlayerDeath(-1);
    }

    /// <summary>An asset, kept out of the scene under an inactive holder.</summary>
    private static GameObject GnomePrefab()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        GameObject root = Node("Enemy - Gnome", Vector3.zero, holder.transform);
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.photonView = root.AddComponent<PhotonView>();
        GameObject body = Node("Enable", Vector3.zero, root.transform);
        parent.EnableObject = body;
        Enemy enemy = body.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        enemy.Health = body.AddComponent<EnemyHealth>();
        body.AddComponent<EnemyGnome>().enemy = enemy;
        body.AddComponent<EnemyGnomeAnim>();
        body.AddComponent<Animator>();
        body.AddComponent<NavMeshAgent>();
        body.AddComponent<PhysGrabObject>().rb = body.AddComponent<Rigidbody>();
        body.AddComponent<Collider>();
        body.AddComponent<Renderer>();
        body.AddComponent<EnemyRigidbody>();
        body.AddComponent<EnemyNavMeshAgent>();
        body.AddComponent<EnemyGrounded>();
        body.AddComponent<EnemyJump>();
        return root;
    }

    private static PlayerAvatar BuildPlayer()
    {
        GameObject go = Node("Player", Vector3.zero, null);
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        PlayerAvatar.instance = avatar;
        avatar.steamID = "76561190000000001";
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.Owner = PhotonNetwork.LocalPlayer;
        avatar.localCamera = Node("Local Camera", new Vector3(0f, 1.5f, 0f), go.transform).AddComponent<PlayerLocalCamera>();
        avatar.flashlightController = Node("Flashlight", new Vector3(0f, 1.4f, 0.2f), go.transform).AddComponent<FlashlightController>();
        avatar.flashlightController.active = true;
        avatar.PlayerVisionTarget = Node("Vision Target", Vector3.zero, go.transform).AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = Node("Vision", new Vector3(0f, 1.5f, 0f), avatar.PlayerVisionTarget.transform).transform;
        GameObject visuals = Node("Visuals", Vector3.zero, go.transform);
        visuals.AddComponent<Renderer>();
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        GameObject collision = Node("Collision", Vector3.zero, go.transform);
        avatar.playerAvatarCollision = collision.AddComponent<PlayerAvatarCollision>();
        avatar.playerAvatarCollision.Collider = collision.AddComponent<Collider>();
        GameObject tumble = Node("Tumble", Vector3.zero, go.transform);
        avatar.tumble = tumble.AddComponent<PlayerTumble>();
        avatar.tumble.colliders = new[] { tumble.AddComponent<Collider>() };

        PhysGrabber grabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber = grabber;
        grabber.physGrabPoint = Node("Grab Point", new Vector3(0f, 1.5f, 1f), go.transform).transform;
        grabber.physGrabPointPuller = Node("Grab Point Puller", new Vector3(0f, 1.5f, 1.5f), go.transform).transform;
        grabber.physGrabBeamComponent = Node("Grab Beam", Vector3.zero, go.transform).AddComponent<PhysGrabBeam>();
        grabber.physGrabBeamComponent.PhysGrabPointOrigin = Node("Origin", new Vector3(0.2f, 1.3f, 0.3f), grabber.physGrabBeamComponent.transform).transform;
        grabber.physGrabBeamComponent.PhysGrabPointPuller = Node("Puller", new Vector3(0f, 1.5f, 1.5f), grabber.physGrabBeamComponent.transform).transform;

        avatar.voiceChat = Node("Voice Chat", Vector3.zero, null).AddComponent<PlayerVoiceChat>();
        GameObject head = Node("Death Head", new Vector3(0f, 0.25f, 0f), null);
        avatar.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        avatar.playerDeathHead.physGrabObject = head.AddComponent<PhysGrabObject>();
        avatar.playerDeathHead.physGrabObject.centerPoint = head.transform.position;

        GameObject controller = Node("Player Controller", Vector3.zero, null);
        PlayerController pc = controller.AddComponent<PlayerController>();
        pc.col = controller.AddComponent<Collider>();
        pc.rb = controller.AddComponent<Rigidbody>();
        return avatar;
    }

    /// <summary>Alive, the main camera rides the camera rig; dead, it rides
    /// the spectate camera, which starts on the death head.</summary>
    private static void BuildCameras(bool dead)
    {
        Transform rig = Node("Camera Position", new Vector3(0f, 1.5f, 0f), null).AddComponent<CameraPosition>().transform;
        SpectateCamera spectate = Node("Spectate Camera", new Vector3(0f, 1.2f, -2f), null).AddComponent<SpectateCamera>();
        spectate.currentState = SpectateCamera.State.Head;
        Camera cam = Node("Main Camera", Vector3.zero, dead ? spectate.transform : rig).AddComponent<Camera>();
        cam.fieldOfView = 70f;
        if (dead) spectate.MainCamera = cam;
        new GameObject("Camera Aim").AddComponent<CameraAim>();
        new GameObject("Camera Zoom").AddComponent<CameraZoom>();
        new GameObject("Aim").AddComponent<Aim>();
    }

    private static GameObject Node(string name, Vector3 localPosition, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
}

// Stand-in for R.E.P.O.'s run, level and menu classes, and the SemiFunc
// helpers the mod calls. The level is a flat floor with a few LevelPoints.
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool runStarted;
    public Level levelCurrent;
    public bool allPlayersDeadCheckDisabled;

    private void Awake() => instance = this;
}

public class Level : Object
{
    public bool HasEnemies;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    private void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour
{
}

public static class GameManager
{
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main
    }

    public static GameDirector instance;
    public gameState currentState;

    private void Awake() => instance = this;
}

public class MainMenuOpen : MonoBehaviour
{
    public static MainMenuOpen instance;

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public static bool IsMainMenu() => MainMenuOpen.instance != null;

    /// <summary>Single player: no room.</summary>
    public static void MainMenuSetSingleplayer() => PhotonNetwork.CurrentRoom = null;

    public static void MenuActionSingleplayerGame() => GameScene.Load(dead: false);

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject");

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance) =>
        Object.FindObjectsOfType<LevelPoint>().FirstOrDefault(p =>
            Vector3.Distance(p.transform.position, position) >= minDistance
            && Vector3.Distance(p.transform.position, position) <= maxDistance);

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        Object.FindObjectsOfType<LevelPoint>()
            .Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => Vector3.Distance(p.transform.position, position))
            .FirstOrDefault();

    /// <summary>Light culling follows the target; nothing is rendered here.</summary>
    public static void LightManagerSetCullTargetTransform(Transform target)
    {
    }
}

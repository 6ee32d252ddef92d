// Stand-in for R.E.P.O.'s enemy classes: the parts of an enemy the mod
// reads, its health, and the director that holds the enemy setups. There
// is no enemy AI.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public EnemyParent EnemyParent;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 20;
    public void Hurt(int damage, Vector3 hurtDirection) => healthCurrent -= damage;
}

public class EnemyParent : MonoBehaviour
{
    public PhotonView photonView;
    public float SpawnedTimer = 60f;
    public GameObject EnableObject;
    public bool Spawned;
    public bool SetupDone;

    private void Start() => SetupDone = true;
}

public class EnemyGnome : MonoBehaviour
{
    public Enemy enemy;
}

/// <summary>The pickaxe's tell and hit play as animator triggers.</summary>
public class EnemyGnomeAnim : MonoBehaviour
{
    public void PickaxeTell() => GetComponent<Animator>()?.SetTrigger("PickaxeTell");
    public void PickaxeHit() => GetComponent<Animator>()?.SetTrigger("PickaxeHit");
}

public class EnemyRigidbody : MonoBehaviour
{
}

public class EnemyNavMeshAgent : MonoBehaviour
{
}

public class EnemyGrounded : MonoBehaviour
{
}

public class EnemyJump : MonoBehaviour
{
}

public class EnemySetup : Object
{
    public List<GameObject> spawnObjects = new List<GameObject>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<string> debugNoVision = new List<string>();
    public List<EnemySetup> enemySetups = new List<EnemySetup>();

    private void Awake() => instance = this;
}

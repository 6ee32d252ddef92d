// Stand-in for REPOLib's enemy module: the game's enemy setups, and spawning
// one by instantiating its spawn objects.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class Enemies
{
    public static IReadOnlyList<EnemySetup> AllEnemies =>
        EnemyDirector.instance != null ? EnemyDirector.instance.enemySetups : new List<EnemySetup>();

    public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation,
        bool spawnDespawned)
    {
        var parents = new List<EnemyParent>();
        foreach (GameObject spawnObject in enemySetup.spawnObjects)
        {
            EnemyParent parent = Object.Instantiate(spawnObject, position, rotation).GetComponent<EnemyParent>();
            if (parent == null) continue;
            parent.Spawned = !spawnDespawned;
            parent.EnableObject.SetActive(!spawnDespawned);
            parents.Add(parent);
        }
        return parents;
    }
}

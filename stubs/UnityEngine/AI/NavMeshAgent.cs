// Stand-in for UnityEngine.AI.NavMeshAgent: there is no navmesh, the agent
// keeps the flags it is given.
namespace UnityEngine.AI;

public class NavMeshAgent : Behaviour
{
    public bool updatePosition { get; set; } = true;
    public bool updateRotation { get; set; } = true;
    public bool isStopped { get; set; }
}

// Stand-in for Unity's navigation: one flat walkable box that the host sets, and an agent that
// keeps its path and the velocity it wants, without moving anything.
using System;

namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position;
}

public static class NavMesh
{
    public const int AllAreas = -1;
    /// <summary>Corners of the walkable area.</summary>
    public static Vector3 AreaMin, AreaMax;
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = new Vector3(Math.Clamp(sourcePosition.x, AreaMin.x, AreaMax.x), Math.Clamp(sourcePosition.y, AreaMin.y, AreaMax.y), Math.Clamp(sourcePosition.z, AreaMin.z, AreaMax.z)) };
        return (hit.position - sourcePosition).magnitude <= maxDistance;
    }
}

public sealed class NavMeshAgent : Behaviour
{
    public bool isOnNavMesh = true;
    public float speed = 3.5f;
    public Vector3 destination { get; private set; }
    public bool hasPath { get; private set; }
    public Vector3 desiredVelocity => hasPath ? (destination - transform.position).normalized * speed : Vector3.zero;
    public bool SetDestination(Vector3 target) { destination = target; return hasPath = true; }
    public void ResetPath() => hasPath = false;
}

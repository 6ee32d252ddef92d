// Stand-in for UnityEngine's physics: Physics, RaycastHit, LayerMask,
// Rigidbody and Collider. The world is a flat floor at y = 0, the only thing
// a ray can hit; Simulate moves bodies by their velocity and gravity.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide
}

public struct RaycastHit
{
    public Vector3 point { get; internal set; }
    public float distance { get; internal set; }
    public Transform transform { get; internal set; }
}

public struct LayerMask
{
    private static readonly string[] Layers = { "Default", "Player", "PhysGrabObject" };
    public int value;

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string layer in layerNames)
        {
            int index = Array.IndexOf(Layers, layer);
            if (index >= 0) mask |= 1 << index;
        }
        return mask;
    }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };
}

public static class Physics
{
    private const float Gravity = -9.81f;
    private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    /// <summary>Hits the floor (layer Default) when the ray goes down to it
    /// within maxDistance.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        // Unlike Unity, which tests every collider in the mask, this stub can only hit the floor,
        // ignores queryTriggerInteraction and leaves hitInfo.transform null.
        if ((layerMask & 1) == 0 || dir.y >= 0f || origin.y < 0f) return false;
        float distance = origin.y / -dir.y;
        if (distance > maxDistance) return false;
        hitInfo = new RaycastHit { point = origin + dir * distance, distance = distance };
        return true;
    }

    /// <summary>
    /// Returns at most one hit, the floor, where Unity returns every collider along the ray.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(origin, direction, out RaycastHit hit, maxDistance, layerMask, queryTriggerInteraction)
            ? new[] { hit }
            : Array.Empty<RaycastHit>();

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
    {
        if (ignore) ignored.Add((collider1, collider2));
        else
        {
            ignored.Remove((collider1, collider2));
            ignored.Remove((collider2, collider1));
        }
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
        ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));

    public static void Simulate(float step)
    {
        // Unlike Unity's Physics.Simulate, mass, drag, colliders and ignored pairs play no part
        // here; only the floor at y = 0 stops a body.
        foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
        {
            if (rb.isKinematic) continue;
            Vector3 v = rb.velocity;
            if (rb.useGravity) v.y += Gravity * step;
            Vector3 p = rb.transform.position + v * step;
            if (p.y < 0f)
            {
                p.y = 0f;
                if (v.y < 0f) v.y = 0f;
            }
            rb.velocity = v;
            rb.transform.position = p;
        }
    }
}

public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
}

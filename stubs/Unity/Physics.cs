// Stand-in for Unity's physics module: rigidbodies and colliders as plain holders, ignored collision pairs and layer names.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Nothing integrates the velocities in this stub, so a non-kinematic body never moves by itself,
/// unlike under Unity's physics step.
/// </summary>
public class Rigidbody : Component
{
    public bool isKinematic;
    public Vector3 linearVelocity, angularVelocity, centerOfMass, inertiaTensor = new Vector3(1f, 1f, 1f);
    public Quaternion inertiaTensorRotation = Quaternion.identity;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 GetPointVelocity(Vector3 point) =>
        linearVelocity + Vector3.Cross(angularVelocity, point - transform.TransformPoint(centerOfMass));
}

public class Collider : Component
{
    public bool isTrigger;
}

public class BoxCollider : Collider
{
    public Vector3 center, size = new Vector3(1f, 1f, 1f);
}

public class CapsuleCollider : Collider { }

public static class Physics
{
    static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
    public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
    {
        if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
        else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
    }
}

public static class LayerMask
{
    static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece" };
    public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);
}

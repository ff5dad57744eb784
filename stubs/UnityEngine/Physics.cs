/*
 * Stand-in for the engine's physics queries and bodies: Collider (BoxCollider, SphereCollider,
 * CapsuleCollider, MeshCollider, TerrainCollider), Rigidbody (no simulation), joints
 * (ConfigurableJoint with its limits, drives and motions), LayerMask and Physics. The world is
 * flat ground at y = 0 (a TerrainCollider slab from y = -1 to 0) plus the colliders the host puts
 * on active GameObjects. Queries test oriented boxes: a BoxCollider's own box, other shapes'
 * world bounds. Layer masks are accepted and ignored.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    /// <summary>World-space axis-aligned bounds.</summary>
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

    /// <summary>The collider as an oriented box when its transform sits at the given pose.</summary>
    internal virtual void GetBox(Vector3 position, Quaternion rotation, out Vector3 center, out Quaternion orientation, out Vector3 halfExtents)
    {
        Bounds b = bounds;
        center = position + rotation * (b.center - transform.position);
        orientation = Quaternion.identity;
        halfExtents = b.extents;
        if (rotation != transform.rotation)
        {
            // Turn the box with the pose change and wrap it in an axis-aligned box again.
            Quaternion delta = rotation * Quaternion.Inverse(transform.rotation);
            halfExtents = AxisAlignedExtents(delta, b.extents);
        }
    }

    internal static Vector3 AxisAlignedExtents(Quaternion rotation, Vector3 extents)
    {
        Vector3 ax = rotation * new Vector3(extents.x, 0f, 0f);
        Vector3 ay = rotation * new Vector3(0f, extents.y, 0f);
        Vector3 az = rotation * new Vector3(0f, 0f, extents.z);
        return new Vector3(
            Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
            Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
            Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds
    {
        get
        {
            GetBox(transform.position, transform.rotation, out Vector3 c, out Quaternion o, out Vector3 h);
            return new Bounds(c, AxisAlignedExtents(o, h) * 2f);
        }
    }

    internal override void GetBox(Vector3 position, Quaternion rotation, out Vector3 center, out Quaternion orientation, out Vector3 halfExtents)
    {
        Vector3 scale = transform.lossyScale;
        center = position + rotation * Vector3.Scale(scale, this.center);
        orientation = rotation;
        Vector3 h = Vector3.Scale(scale, size) * 0.5f;
        halfExtents = new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z));
    }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    public override Bounds bounds
    {
        get
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
        }
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }

    public float radius { get; set; } = 0.5f;

    public float height { get; set; } = 2f;

    /// <summary>0, 1 or 2 for the X, Y or Z axis.</summary>
    public int direction { get; set; } = 1;

    public override Bounds bounds
    {
        get
        {
            Vector3 local = new Vector3(radius, radius, radius);
            local[direction] = Mathf.Max(radius, height * 0.5f);
            Vector3 h = Vector3.Scale(transform.lossyScale, local);
            h = new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z));
            return new Bounds(transform.TransformPoint(center), AxisAlignedExtents(transform.rotation, h) * 2f);
        }
    }
}

/// <summary>Has no mesh here; its bounds are a point at its transform.</summary>
public class MeshCollider : Collider
{
    public bool convex { get; set; }
}

/// <summary>The flat ground: a slab from y = -1 to y = 0 reaching far in x and z.</summary>
public class TerrainCollider : Collider
{
    public override Bounds bounds => new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(1000000f, 1f, 1000000f));
}

public struct RaycastHit
{
    public Vector3 point { get; set; }

    public Vector3 normal { get; set; }

    public float distance { get; set; }

    public Collider collider { get; set; }
}

/// <summary>Holds its velocities; nothing is simulated.</summary>
public class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }

    public Vector3 angularVelocity { get; set; }
}

/// <summary>
/// Holds only the limit, unlike Unity's struct, which also has bounciness and contact distance.
/// </summary>
public struct SoftJointLimit
{
    public float limit { get; set; }
}

/// <summary>
/// Empty here, unlike Unity's struct, which carries spring and damper values.
/// </summary>
public struct SoftJointLimitSpring
{
}

public enum ConfigurableJointMotion
{
    Locked = 0,
    Limited = 1,
    Free = 2,
}

public enum JointProjectionMode
{
    None = 0,
    PositionAndRotation = 1,
}

/// <summary>Holds its settings; nothing is simulated.</summary>
public class Joint : Component
{
    private Vector3 _connectedAnchor;

    public Rigidbody connectedBody { get; set; }

    public Vector3 anchor { get; set; }

    public Vector3 axis { get; set; } = Vector3.right;

    public bool autoConfigureConnectedAnchor { get; set; } = true;

    /// <summary>With automatic set-up on, the anchor's world point in the connected body's frame
    /// (in world space when there is no connected body), as the engine computes it.</summary>
    public Vector3 connectedAnchor
    {
        get
        {
            if (!autoConfigureConnectedAnchor) return _connectedAnchor;
            Vector3 world = transform.TransformPoint(anchor);
            return connectedBody != null ? connectedBody.transform.InverseTransformPoint(world) : world;
        }
        set => _connectedAnchor = value;
    }

    public float breakForce { get; set; } = float.PositiveInfinity;

    public float breakTorque { get; set; } = float.PositiveInfinity;

    public bool enableCollision { get; set; }

    public bool enablePreprocessing { get; set; } = true;

    public float massScale { get; set; } = 1f;

    public float connectedMassScale { get; set; } = 1f;
}

public class ConfigurableJoint : Joint
{
    public Vector3 secondaryAxis { get; set; } = Vector3.up;

    public bool configuredInWorldSpace { get; set; }

    public bool swapBodies { get; set; }

    public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;

    public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;

    public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;

    public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;

    public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;

    public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

    public SoftJointLimit linearLimit { get; set; }

    public SoftJointLimit lowAngularXLimit { get; set; }

    public SoftJointLimit highAngularXLimit { get; set; }

    public SoftJointLimit angularYLimit { get; set; }

    public SoftJointLimit angularZLimit { get; set; }

    public SoftJointLimitSpring linearLimitSpring { get; set; }

    public JointProjectionMode projectionMode { get; set; }

    public float projectionDistance { get; set; } = 0.1f;

    public float projectionAngle { get; set; } = 180f;
}

public struct LayerMask
{
    private static readonly List<string> s_names = new List<string>
    {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
    };

    /// <summary>Built-in layers keep the engine's numbers; any other name gets the next free
    /// user layer (8 and up) the first time it is asked for.</summary>
    public static int NameToLayer(string layerName)
    {
        if (string.IsNullOrEmpty(layerName)) return -1;
        // Unity returns -1 for any name not defined in the project's layer settings, so callers
        // here can get a layer number that Unity would not give.
        int index = s_names.IndexOf(layerName);
        if (index >= 0) return index;
        if (s_names.Count >= 32) return -1;
        s_names.Add(layerName);
        return s_names.Count - 1;
    }

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string layerName in layerNames)
        {
            int layer = NameToLayer(layerName);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;

    private static GameObject s_ground;

    internal static void Reset() => s_ground = null;

    /// <summary>Transforms are read directly by the queries, so there is nothing to sync.</summary>
    public static void SyncTransforms() { }

    private static IEnumerable<Collider> Colliders(QueryTriggerInteraction query)
    {
        if (s_ground == null)
        {
            s_ground = new GameObject("Ground");
            s_ground.AddComponent<TerrainCollider>();
        }
        // UseGlobal follows the engine's default setting, which hits triggers.
        bool triggers = query != QueryTriggerInteraction.Ignore;
        foreach (GameObject go in new List<GameObject>(EngineLoop.Objects))
        {
            if (!go.activeInHierarchy) continue;
            foreach (Component c in go.m_components.ToArray())
                if (c is Collider collider && collider.enabled && (triggers || !collider.isTrigger))
                    yield return collider;
        }
    }

    /// <summary>Nearest hit along the ray; a ray starting inside a collider does not hit it.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero) return false;
        bool found = false;
        foreach (Collider collider in Colliders(queryTriggerInteraction))
        {
            collider.GetBox(collider.transform.position, collider.transform.rotation, out Vector3 center, out Quaternion orientation, out Vector3 half);
            if (!RayBox(origin, dir, center, orientation, half, out float distance, out Vector3 normal)) continue;
            if (distance > maxDistance || found && distance >= hitInfo.distance) continue;
            hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = collider };
            found = true;
        }
        return found;
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
        int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var result = new List<Collider>();
        foreach (Collider collider in Colliders(queryTriggerInteraction))
        {
            collider.GetBox(collider.transform.position, collider.transform.rotation, out Vector3 c, out Quaternion o, out Vector3 h);
            if (BoxesOverlap(center, orientation, halfExtents, c, o, h, out _, out _)) result.Add(collider);
        }
        return result.ToArray();
    }

    /// <summary>Whether the two colliders, placed at the given poses, overlap; direction and
    /// distance give the shortest move of A that separates them.</summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
        Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        colliderA.GetBox(positionA, rotationA, out Vector3 ca, out Quaternion oa, out Vector3 ha);
        colliderB.GetBox(positionB, rotationB, out Vector3 cb, out Quaternion ob, out Vector3 hb);
        return BoxesOverlap(ca, oa, ha, cb, ob, hb, out direction, out distance);
    }

    private static bool RayBox(Vector3 origin, Vector3 dir, Vector3 center, Quaternion orientation, Vector3 half,
        out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        Quaternion inverse = Quaternion.Inverse(orientation);
        Vector3 o = inverse * (origin - center);
        Vector3 d = inverse * dir;
        float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
        int entryAxis = -1;
        float entrySign = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1E-9f)
            {
                if (o[i] < -half[i] || o[i] > half[i]) return false;
                continue;
            }
            float t1 = (-half[i] - o[i]) / d[i];
            float t2 = (half[i] - o[i]) / d[i];
            float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
            if (near > tMin)
            {
                tMin = near;
                entryAxis = i;
                entrySign = d[i] > 0f ? -1f : 1f;
            }
            if (far < tMax) tMax = far;
            if (tMin > tMax) return false;
        }
        // Starting inside (or the box behind the origin) is no hit.
        if (entryAxis < 0 || tMin < 0f) return false;
        distance = tMin;
        Vector3 local = Vector3.zero;
        local[entryAxis] = entrySign;
        normal = orientation * local;
        return true;
    }

    /// <summary>Separating-axis test of two oriented boxes.</summary>
    private static bool BoxesOverlap(Vector3 ca, Quaternion oa, Vector3 ha, Vector3 cb, Quaternion ob, Vector3 hb,
        out Vector3 direction, out float distance)
    {
        direction = Vector3.zero;
        distance = 0f;
        Vector3[] a = { oa * Vector3.right, oa * Vector3.up, oa * Vector3.forward };
        Vector3[] b = { ob * Vector3.right, ob * Vector3.up, ob * Vector3.forward };
        var axes = new List<Vector3>(15);
        axes.AddRange(a);
        axes.AddRange(b);
        foreach (Vector3 u in a)
            foreach (Vector3 v in b)
            {
                Vector3 cross = Vector3.Cross(u, v);
                if (cross.sqrMagnitude > 1E-8f) axes.Add(cross.normalized);
            }
        Vector3 between = ca - cb;
        float best = float.PositiveInfinity;
        foreach (Vector3 axis in axes)
        {
            float ra = ha.x * Mathf.Abs(Vector3.Dot(a[0], axis)) + ha.y * Mathf.Abs(Vector3.Dot(a[1], axis)) + ha.z * Mathf.Abs(Vector3.Dot(a[2], axis));
            float rb = hb.x * Mathf.Abs(Vector3.Dot(b[0], axis)) + hb.y * Mathf.Abs(Vector3.Dot(b[1], axis)) + hb.z * Mathf.Abs(Vector3.Dot(b[2], axis));
            float separation = Vector3.Dot(between, axis);
            float overlap = ra + rb - Mathf.Abs(separation);
            if (overlap < 0f) return false;
            if (overlap < best)
            {
                best = overlap;
                direction = separation >= 0f ? axis : -axis;
            }
        }
        distance = best;
        return true;
    }
}

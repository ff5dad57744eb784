/*
 * Stand-in for the game's world services: ZoneSystem (ground queries by raycast against the
 * ground and the host's box colliders, ray masks, global keys such as "noportals"),
 * RandEventSystem (the running boss event, set by the host) and EnvMan (the current environment,
 * set by the host: e.g. "Basement"). Each has its static instance, set in Awake.
 */
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;

    public static ZoneSystem instance => s_instance != null ? s_instance : null;

    /// <summary>Layers that block placement (what is built or stands in the world).</summary>
    public int m_blockRayMask;

    /// <summary>Layers that are solid ground or floor.</summary>
    public int m_solidRayMask;

    /// <summary>World switches that are on (e.g. "noportals", "nobossportals").</summary>
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake()
    {
        s_instance = this;
        m_blockRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    /// <summary>The first floor below a point (searched from 1 m above it).</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f, m_solidRayMask | m_blockRayMask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    /// <summary>The highest solid surface at a point, searched from far above.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        if (Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, m_solidRayMask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            normal = hit.normal;
            go = hit.collider != null ? hit.collider.gameObject : null;
            return true;
        }
        height = 0f;
        normal = Vector3.up;
        go = null;
        return false;
    }

    public float GetSolidHeight(Vector3 p) => GetSolidHeight(p, out float height, out _, out _) ? height : 0f;
}

public class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem s_instance;

    public static RandEventSystem instance => s_instance != null ? s_instance : null;

    /// <summary>Name of the boss event under way, null when there is none.</summary>
    public string m_bossEvent;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public string GetBossEvent() => m_bossEvent;
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public static EnvMan instance => s_instance != null ? s_instance : null;

    /// <summary>The environment the local player is in.</summary>
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

/// <summary>An environment (weather or place) by name.</summary>
public class EnvSetup
{
    public string m_name;
}

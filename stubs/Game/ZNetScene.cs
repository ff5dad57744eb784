/*
 * Stand-in for the game's ZNetScene (ZNetScene.instance, set in Awake): finds the live object of a
 * record and says whether the area around a point is loaded. The host decides area readiness with
 * m_areaReady (true by default) and lists prefabs in m_prefabs.
 */
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public static ZNetScene instance => s_instance != null ? s_instance : null;

    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>Host switch: whether IsAreaReady answers true.</summary>
    public bool m_areaReady = true;

    public void Awake() => s_instance = this;

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsAreaReady(Vector3 point) => m_areaReady;

    /// <summary>The live object whose ZNetView holds the record with this id, or null.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        foreach (ZNetView view in ZNetView.s_live)
            if (view != null && view.GetZDO() != null && view.GetZDO().m_uid == id) return view.gameObject;
        return null;
    }
}

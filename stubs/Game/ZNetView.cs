/*
 * Stand-in for the game's ZNetView: the link between a networked object and its record (ZDO).
 * Awake takes the record in ZNetView.m_initZDO when the host set one (an object loading for an
 * existing record), otherwise creates a new record owned by the local session at the object's
 * position (needs ZDOMan.instance, which ZNet.Awake creates). Destroying the object unloads it:
 * the record stays in ZDOMan, so ZNetScene.FindInstance no longer finds it but ZDOMan.GetZDO does.
 */
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>Record the next ZNetView to wake binds to (cleared once used).</summary>
    public static ZDO m_initZDO;

    internal static readonly List<ZNetView> s_live = new List<ZNetView>();

    private ZDO m_zdo;

    public void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
        s_live.Add(this);
    }

    public void OnDestroy() => s_live.Remove(this);

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    /// <summary>Makes the local session the record's owner.</summary>
    public void ClaimOwnership()
    {
        if (m_zdo != null && ZDOMan.instance != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }

    /// <summary>The object's name without the "(Clone)" suffix.</summary>
    public string GetPrefabName()
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

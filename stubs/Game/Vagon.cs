/*
 * Stand-in for the game's cart (Vagon). Every live cart is in Vagon.m_instances. AttachTo builds a
 * ConfigurableJoint on the cart, connected to the puller's Rigidbody, and writes the record's
 * attach flag (ZDOVars.s_attachJointHash); Detach removes both. CanAttach accepts a puller with a
 * Rigidbody within m_detachDistance of the cart while the cart is free. Update detaches a cart whose
 * puller's body is gone. Awake adds a ZNetView and Rigidbody when missing and takes the Container
 * on the cart or its children as m_container when the host has not set it (add the Container
 * first, or set m_container afterwards).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();

    public ZNetView m_nview;

    public Rigidbody m_body;

    /// <summary>The cart's load box.</summary>
    public Container m_container;

    /// <summary>The hitch joint while the cart is attached.</summary>
    public ConfigurableJoint m_attachJoin;

    public GameObject m_attachedObject;

    /// <summary>Where the joint holds on the puller, in the puller's frame.</summary>
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);

    /// <summary>How far from the cart a puller may be to hitch.</summary>
    public float m_detachDistance = 3f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = gameObject.AddComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_body == null) m_body = gameObject.AddComponent<Rigidbody>();
        if (m_container == null) m_container = GetComponentInChildren<Container>();
        m_instances.Add(this);
    }

    public void OnDestroy() => m_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_attachJoin != null && m_attachJoin.connectedBody == null) Detach();
    }

    public bool IsAttached() => m_attachJoin != null;

    public bool IsAttached(Character character)
        => m_attachJoin != null && m_attachJoin.connectedBody != null && character != null
            && m_attachJoin.connectedBody.gameObject == character.gameObject;

    public bool CanAttach(GameObject go)
        => go != null && !IsAttached() && go.GetComponent<Rigidbody>() != null
            && Vector3.Distance(go.transform.position, transform.position) <= m_detachDistance;

    public void AttachTo(GameObject go)
    {
        Detach();
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.autoConfigureConnectedAnchor = false;
        m_attachJoin.connectedAnchor = m_attachOffset;
        m_attachJoin.xMotion = ConfigurableJointMotion.Limited;
        m_attachJoin.yMotion = ConfigurableJointMotion.Limited;
        m_attachJoin.zMotion = ConfigurableJointMotion.Limited;
        m_attachJoin.linearLimit = new SoftJointLimit { limit = 0.05f };
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
        m_attachedObject = go;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
    }

    public void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
    }
}

/*
 * Stand-in for the game's network records: ZDOID (a record's id: the creating peer's uid and a
 * counter), ZDO (a record: position, rotation, owner and values by name hash), ZDOVars (the name
 * hashes the plug-in reads) and ZDOMan (the table of records, ZDOMan.instance). The host creates
 * ZDOMan through ZNet (ZNet.Awake) or with `new ZDOMan(sessionID)`; ZNetView creates a record for
 * each networked object. Nothing is sent anywhere.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    public ZDO(ZDOID uid, Vector3 position, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_owner = owner;
    }

    public ZDOID m_uid;

    public void SetPosition(Vector3 pos) => m_position = pos;

    public Vector3 GetPosition() => m_position;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public Quaternion GetRotation() => m_rotation;

    public void Set(int hash, bool value) => m_bools[hash] = value;

    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;

    /// <summary>The peer uid that owns this record (the host may give it to another peer).</summary>
    public void SetOwner(long uid) => m_owner = uid;

    /// <summary>True when the local session owns the record.</summary>
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();

    public override string ToString() => m_uid.ToString();
}

public static class ZDOVars
{
    /// <summary>Whether a cart is hitched (written by Vagon.AttachTo and Detach).</summary>
    public static readonly int s_attachJointHash = ZDOMan.StableHash("attachJoint");
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static ZDOMan instance { get; set; }

    public long GetSessionID() => m_sessionID;

    /// <summary>A new record owned by the local session.</summary>
    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>A hash of a value name that is the same on every run (string.GetHashCode is not).</summary>
    public static int StableHash(string name)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in name) hash = hash * 33 + c;
            return hash;
        }
    }
}

/*
 * Stand-in for the game's Character (any creature or player: its network view and body, dead,
 * tamed, interior, the base teleport that only players override, and messages) and Humanoid (a
 * character with an inventory; IsTeleportable answers from that inventory only, as the game does:
 * it knows nothing of a hitched cart). Awake adds the ZNetView and Rigidbody a character needs when
 * the GameObject has none, so the host can just AddComponent<Character>() (or a subclass).
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;

    public Rigidbody m_body;

    /// <summary>Host switch: this creature is tamed (an ally).</summary>
    public bool m_tamed;

    /// <summary>Host switch: the character is inside a dungeon interior.</summary>
    public bool m_inInterior;

    protected bool m_dead;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = gameObject.AddComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_body == null) m_body = gameObject.AddComponent<Rigidbody>();
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsDead() => m_dead;

    public bool IsTamed() => m_tamed;

    public bool InInterior() => m_inInterior;

    /// <summary>Only players teleport (Player overrides this).</summary>
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) => false;

    /// <summary>Shows a message (localized) on the HUD when this is the local player.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this != Player.m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, Localization.instance.Localize(msg));
    }
}

public class Humanoid : Character
{
    /// <summary>What the character carries.</summary>
    public Inventory m_inventory = new Inventory();

    /// <summary>Whether the character may go through a portal with what it carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool allowAllItems) => m_inventory.IsTeleportable(allowAllItems);
}

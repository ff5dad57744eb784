/*
 * Stand-in for the game's Player: the local player (Player.m_localPlayer), the object it hovers
 * (m_hovering, set by the host), riding (StartDoodadControl / GetDoodadController), death (OnDeath)
 * and the game's teleport. TeleportTo starts a teleport and returns true (false while one runs);
 * UpdateTeleport, called from Update, moves the player to the target once m_teleportDelay seconds
 * have passed and ends the teleport once ZNetScene.IsAreaReady is true there. Update also runs the
 * game's "Use" button: it interacts with the hovered Interactable (a dungeon door).
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private static Player s_localPlayer;

    public static Player m_localPlayer
    {
        get => s_localPlayer != null ? s_localPlayer : null;
        set => s_localPlayer = value;
    }

    /// <summary>The object under the player's crosshair (the host sets it).</summary>
    public GameObject m_hovering;

    public string m_playerName = "";

    /// <summary>Seconds between TeleportTo and the move to the target.</summary>
    public float m_teleportDelay = 2f;

    private bool m_teleporting;
    private bool m_teleportMoved;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private IDoodadController m_doodadController;

    public void SetLocalPlayer() => m_localPlayer = this;

    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportMoved = false;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer) return;
        UpdateTeleport(Time.deltaTime);
        if (IsDead() || IsTeleporting() || m_hovering == null) return;
        if (ZInput.GetButtonDown("Use"))
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportDelay) return;
        if (!m_teleportMoved)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            if (m_body != null) m_body.linearVelocity = Vector3.zero;
            m_teleportMoved = true;
        }
        if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(transform.position))
            m_teleporting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        StopDoodadControl();
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    /// <summary>Starts riding or steering (a mount's Sadle).</summary>
    public void StartDoodadControl(IDoodadController shipControl)
    {
        StopDoodadControl();
        m_doodadController = shipControl;
        shipControl.OnUseStart(this);
    }

    public void StopDoodadControl()
    {
        IDoodadController current = m_doodadController;
        m_doodadController = null;
        current?.OnUseStop(this);
    }
}

/// <summary>Something the player can use with the "Use" button while hovering it.</summary>
public interface Interactable
{
    bool Interact(Humanoid human, bool hold, bool alt);
}

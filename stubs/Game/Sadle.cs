/*
 * Stand-in for the game's riding: IDoodadController (something a player controls while using it)
 * and Sadle (a mount's saddle). A player rides with player.StartDoodadControl(sadle); the saddle
 * then reports that user, and its controlled component is the mount (m_character, or the Character
 * on the saddle's object or a parent when the host leaves it unset).
 */
using UnityEngine;

public interface IDoodadController
{
    Component GetControlledComponent();

    void OnUseStart(Player player);

    void OnUseStop(Player player);
}

public class Sadle : MonoBehaviour, IDoodadController
{
    /// <summary>The mount.</summary>
    public Character m_character;

    private Player m_user;

    public Component GetControlledComponent() => m_character != null ? m_character : GetComponentInParent<Character>();

    public void OnUseStart(Player player) => m_user = player;

    public void OnUseStop(Player player)
    {
        if (m_user == player) m_user = null;
    }

    /// <summary>Someone alive is riding.</summary>
    public bool HaveValidUser() => m_user != null && !m_user.IsDead();

    /// <summary>The local player is riding.</summary>
    public bool IsLocalUser() => m_user != null && m_user == Player.m_localPlayer;
}

/*
 * Stand-in for the game's Container (a chest, here a cart's load box: its inventory and whether
 * someone has it open) and Inventory (items by name with a teleportable flag). An inventory is
 * teleportable when all items may go through portals, or when the portal allows all items.
 */
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory();

    /// <summary>Host switch: someone has the container open.</summary>
    public bool m_inUse;

    public bool IsInUse() => m_inUse;
}

public class Inventory
{
    private readonly List<(string name, bool teleportable)> m_items = new List<(string name, bool teleportable)>();

    public void AddItem(string name, bool teleportable = true) => m_items.Add((name, teleportable));

    public void RemoveAll() => m_items.Clear();

    public bool IsTeleportable(bool allowAllItems)
    {
        if (allowAllItems) return true;
        foreach (var item in m_items)
            if (!item.teleportable) return false;
        return true;
    }
}

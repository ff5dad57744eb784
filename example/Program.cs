/*
 * The short host: builds a stand-in world (a player hitched to a cart in front of a linked portal
 * pair), points the config folder at the folder given on the command line or a temporary one, adds
 * the plug-in to a GameObject as the mod loader does, walks the player into the portal's trigger,
 * runs frames until the teleport has ended, and prints what happened (the log goes to the console
 * as it is written).
 */
using System;
using System.IO;
using BepInEx;
using TeleportCarts;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "TeleportCartsExample");
        Directory.CreateDirectory(Paths.ConfigPath);

        var world = new GameObject("World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<MessageHud>();
        ZInput.Initialize();

        var playerObject = new GameObject("Player");
        playerObject.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);
        var player = playerObject.AddComponent<Player>();
        player.SetLocalPlayer();

        var cartObject = new GameObject("Cart");
        cartObject.transform.position = new Vector3(0, 0, -2);
        var box = cartObject.AddComponent<BoxCollider>();
        box.size = new Vector3(1.4f, 1.2f, 2f);
        box.center = new Vector3(0, 0.6f, 0);
        cartObject.AddComponent<Container>();
        var cart = cartObject.AddComponent<Vagon>();
        cart.AttachTo(playerObject);

        var source = new GameObject("Portal A").AddComponent<TeleportWorld>();
        source.transform.position = new Vector3(0, 0, 2);
        var triggerObject = new GameObject("Portal A trigger");
        triggerObject.transform.SetParent(source.transform, false);
        triggerObject.AddComponent<BoxCollider>().isTrigger = true;
        var trigger = triggerObject.AddComponent<TeleportWorldTrigger>();
        var target = new GameObject("Portal B").AddComponent<TeleportWorld>();
        target.transform.position = new Vector3(100, 0, 100);
        source.m_target = target;
        target.m_target = source;

        new GameObject("BepInEx_Manager").AddComponent<TeleportCartsPlugin>();
        EngineLoop.Tick();

        trigger.OnTriggerEnter(playerObject.GetComponent<Collider>());
        for (int frame = 0; frame < 600 && (player.IsTeleporting() || !cart.IsAttached(player)); frame++)
            EngineLoop.Tick();

        Console.WriteLine($"Player at {player.transform.position}");
        Console.WriteLine($"Cart at {cart.transform.position}");
        Console.WriteLine($"Cart hitched again: {cart.IsAttached(player)}");
    }
}

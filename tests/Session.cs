using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// The plug-in's patches and the local player are process-wide: one collection, run in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrowsNest.Tests;

// The host's part, as the example does it: the plug-in loaded as BepInEx does, ships and players spawned as the game does.
public abstract class Session : IDisposable
{
    static readonly StringWriter output = new StringWriter();
    protected static readonly string StartLog;
    static GameObject bepinex;
    readonly List<Component> spawned = new List<Component>();

    static Session()
    {
        Console.SetOut(output);
        Prefabs.World();
        Load();
        StartLog = output.ToString();
    }
    static void Load() => bepinex = new GameObject("BepInEx_Manager").AddComponent<Plugin>().gameObject;
    protected Session() { if (!bepinex) Load(); output.GetStringBuilder().Clear(); }
    public void Dispose() { foreach (var c in spawned) UnityEngine.Object.Destroy(c.gameObject); }

    protected static string Output => output.ToString();
    protected static GameObject PluginObject => bepinex;
    protected T Spawned<T>(T component) where T : Component { spawned.Add(component); return component; }
    protected Ship Ship(string prefab = "VikingShip", float x = 0f) => Spawned(Prefabs.SpawnShip(prefab, new Vector3(x, 0f, 0f)));
    protected static Vector3 DeckSpot(Ship ship, float z = 1.5f) => ship.transform.TransformPoint(new Vector3(.5f, Prefabs.Deck, z));
    protected Player Lookout(Vector3 at, bool local = true) => Spawned(Prefabs.SpawnPlayer(at, local));
    protected static Chair Mast(Ship ship) => ship.GetComponentInChildren<Chair>();
    protected static NestInteraction Basket(Ship ship) => ship.GetComponentInChildren<NestInteraction>();
    protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    protected static Vector3 Stand(Ship ship) => ship.transform.Find("CN_PatchedNest").TransformPoint(new Vector3(0f, .06f, .67f));

    protected static void Frames(float seconds) { for (float t = 0f; t < seconds; t += .05f) Time.Step(.05f); }
    protected static void Until(Func<bool> done)
    {
        for (int frame = 0; frame < 1000 && !done(); frame++) Time.Step(.05f);
        Assert.True(done());
    }
    // A Longship with the local player on its deck near the mast, after the ship's first frame.
    protected (Ship, Player) Board()
    {
        var ship = Ship();
        var player = Lookout(DeckSpot(ship));
        Time.Step(.05f);
        return (ship, player);
    }
    protected static void ClimbUp(Ship ship, Player player)
    {
        Mast(ship).Interact(player, false, false);
        Until(() => Basket(ship).GetHoverText().Contains("Climb down"));
    }
    protected (Ship, Player) Climb()
    {
        var (ship, player) = Board();
        ClimbUp(ship, player);
        return (ship, player);
    }
    protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = .01f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"{actual} is not near {expected}");
}

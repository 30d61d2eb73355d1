// The start: does the host's part and no more. Loads the plug-in as BepInEx does, spawns ships and the
// player as the game does, steps frames, and prints what happens.
using System;
using CrowsNest;
using UnityEngine;

Prefabs.World();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
var longship = Prefabs.SpawnShip("VikingShip", Vector3.zero);
Prefabs.SpawnShip("VikingShip_Ashlands", new Vector3(20f, 0f, 0f));
var karve = Prefabs.SpawnShip("Karve", new Vector3(40f, 0f, 0f));
// The player is placed at a deck-height point on the longship, so that its ground contact (feet on
// top of a solid box collider) can find the deck on the first frame.
var player = Prefabs.SpawnPlayer(longship.transform.TransformPoint(new Vector3(.5f, Prefabs.Deck, 1.5f)));
// One frame runs every Update once, so that ground contact and standing-on-ship state exist before
// the mast is used.
Time.Step();

var mast = longship.GetComponentInChildren<Chair>();
Show("Longship mast", mast.GetHoverText());
Show("Karve mast", karve.GetComponentInChildren<Chair>().GetHoverText());

Console.WriteLine("Use on the Longship's mast holdfast.");
mast.Interact(player, false, false);
var basket = longship.GetComponentInChildren<NestInteraction>();
// Polls the basket's hover text, which offers climbing down only once the lookout is up there.
Until(() => basket.GetHoverText().Contains("Climb down"));
Show("Basket", basket.GetHoverText());
Console.WriteLine($"Lookout in the basket at {player.transform.position}");

Console.WriteLine("Forward input.");
// In the Player stub, a nonzero move direction while attached calls AttachStop, so the printed
// attached state shows whether the lookout stays in the basket.
player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
Time.Step();
Console.WriteLine($"Lookout at {player.transform.position}, attached: {player.IsAttached()}");
// The stub's Damage subtracts m_damage from m_health whatever the hit type, so the two printed
// health values show how each hit type is handled in the basket.
player.Damage(new HitData { m_hitType = HitData.HitType.Fall, m_damage = 30f });
Console.WriteLine($"After a fall hit, health {player.m_health}");
player.Damage(new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = 10f });
Console.WriteLine($"After an enemy hit, health {player.m_health}");

Console.WriteLine("Use on the basket.");
basket.Interact(player, false, false);
Until(() => !player.IsAttached());
// One more frame after detaching runs the player's ground contact and fall check at its new deck
// position before health is printed.
Time.Step();
Console.WriteLine($"Lookout on the deck at {player.transform.position}, health {player.m_health}");
Show("Longship mast", mast.GetHoverText());

static void Until(Func<bool> done)
{
    // The 3000-frame cap ends the wait even if the condition never comes true, and the caller then
    // prints whatever state was reached.
    for (int frame = 0; frame < 3000 && !done(); frame++) Time.Step();
}

// Hover texts have several lines, and joining them with " | " keeps each printout on one console
// line.
static void Show(string what, string text) => Console.WriteLine($"{what}: {text.Replace("\n", " | ")}");

/*
 * Hover and interact target whose text comes from the owning Nest; a press by that nest's local
 * rider requests descent.
 */
using UnityEngine;

namespace CrowsNest;

public sealed class NestInteraction : MonoBehaviour, Hoverable, Interactable
{
    internal Nest Owner;
    public string GetHoverText() => Owner ? Owner.Hover(true) : "";
    public string GetHoverName() => "Crow's nest";
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var player = user as Player;
        if (!hold && player && Owner && Nest.LocalRider(player) == Owner) Owner.RequestDescent(player);
        // Reports no interaction, even after requesting descent.
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/*
 * Lets a player board by hovering and pressing use. The press finds the TowerAnchor among its
 * parents, then teleports the player onto the deck of that tower's zeppelin, or shows a message if
 * no zeppelin is bound.
 */
using UnityEngine;

namespace Skidbladnir;

// Teleports the interacting player onto the deck, midship, of the zeppelin bound to the tower.
internal class Boarding : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => Loc.L("$skid_hoist_aboard");
    public float GetHoverOffset() => 0f;

    public string GetHoverText() => Loc.L("[<color=yellow><b>$KEY_Use</b></color>] $skid_hoist_aboard");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held key returns false without teleporting; only a press boards.
        if (hold) return false;
        Player player = user as Player;
        TowerAnchor tower = GetComponentInParent<TowerAnchor>();
        // Non-player humanoids, or a component not under a tower, do nothing.
        if (player == null || tower == null) return false;
        ZeppelinFlight zep = tower.Zeppelin;
        if (zep == null)
        {
            player.Message(MessageHud.MessageType.Center, Loc.L("$skid_nozeppelin"));
            return false;
        }
        player.TeleportTo(AboardPoint(zep), player.transform.rotation, distantTeleport: false);
        return true;
    }

    /// <summary>
    /// Builds a local point on the centerline, 0.4 above deck height (DeckY 2 gives y 2.4), at the
    /// hull's center z, then converts it to world space using the zeppelin's current position and
    /// rotation.
    /// </summary>
    public static Vector3 AboardPoint(ZeppelinFlight zep) => zep.transform.TransformPoint(new Vector3(0f, zep.DeckY + 0.4f, zep.HullCenter.z));

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

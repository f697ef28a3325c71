using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// A ballista's hover text and interaction: while its side's Gjall is harnessed, using it
/// asks the ship for another drop and shows the remaining cooldown.
/// </summary>
internal class BallistaReapply : MonoBehaviour, Hoverable, Interactable
{
    private ZeppelinBombing Bombing => GetComponentInParent<ZeppelinBombing>();
    /// <summary>
    /// Side is -1 when this object's name is not one of the ballista names, and Request refuses any
    /// side below zero.
    /// </summary>
    private int Side => ZeppelinBombing.SideOf(name);

    public string GetHoverName() => Loc.L("$skid_ballista");
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        ZeppelinBombing b = Bombing;
        // Hover text stays empty while this side has no harnessed Gjall.
        if (b == null || !b.Harnessed(Side))
            return "";
        float left = b.CooldownLeft(Side);
        string s = "$skid_ballista\n[<color=yellow><b>$KEY_Use</b></color>] $skid_bomb_reapply";
        if (left > 0f)
            s += " <color=#c0c0c0>(" + Mathf.CeilToInt(left) + " s)</color>";
        return Loc.L(s);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held-key repeats are ignored, so one press sends one request.
        if (hold)
            return false;
        ZeppelinBombing b = Bombing;
        return b != null && b.Request(Side, user as Player);
    }

    /// <summary>Items cannot be used on the ballista.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

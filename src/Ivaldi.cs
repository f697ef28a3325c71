/*
 * Runs the tower NPC: it finds his tower, keeps him near it, and turns talking and item giving
 * into quest progress. Both the Use key and a hotbar item go through Converse. Converse checks the
 * steps in order (hull, hooks, toxin) and stops at the first one that is unfinished. Items are
 * taken from the inventory and recorded with anchor.Deliver only when giving. Talking only reports
 * progress. Update runs only on the owner of his network object, once a second, and puts him back
 * on his home spot when he strays too far.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

/// <summary>The architect.</summary>
internal class IvaldiNpc : MonoBehaviour, Interactable
{
    private ZNetView _nview;
    private Character _character;
    /// <summary>
    /// Seconds until the next leash check; Update counts it down and resets it to 1.
    /// </summary>
    private float _tick;
    /// <summary>
    /// Starts at -10 so the first Interact always passes the 0.5 second repeat guard.
    /// </summary>
    private float _lastTalk = -10f;

    // Once he strays further than this from his spot at the tower, put him back on it.
    private const float Leash = 7f;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
    }

    public TowerAnchor Anchor
    {
        get
        {
            // Prefer the tower he is bound to, otherwise fall back to the nearest one.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo != null)
            {
                ZDOID own = zdo.GetZDOID("skid_tower");
                // The id stored under skid_tower is matched against the ZDO uid of every live
                // anchor. When none matches, the nearest anchor within 80 is used instead.
                TowerAnchor mine = TowerAnchor.Instances.FirstOrDefault(t => t.Zdo != null && t.Zdo.m_uid == own);
                if (mine != null)
                {
                    return mine;
                }
            }
            return TowerAnchor.Nearest(transform.position, 80f);
        }
    }

    private void Update()
    {
        // Only the owner moves him, so a single client decides his position.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
        {
            return;
        }

        _tick -= Time.deltaTime;
        if (_tick > 0f)
        {
            return;
        }
        // The leash is checked once a second, not every frame.
        _tick = 1f;

        TowerAnchor anchor = Anchor;
        if (anchor == null)
        {
            return;
        }
        Vector3 home = anchor.World(TowerPrefab.IvaldiHome);
        if (Vector3.Distance(transform.position, home) > Leash)
        {
            // Both the transform and the rigidbody are set, and the velocity is cleared so
            // leftover motion does not carry him away again. At 7.5 from home he is snapped back;
            // at 6.9 he is left alone.
            Rigidbody body = GetComponent<Rigidbody>();
            transform.position = home;
            if (body != null)
            {
                body.position = home;
                body.linearVelocity = Vector3.zero;
            }
        }
    }

    public string HoverText()
    {
        TowerAnchor anchor = Anchor;
        string text = "$npc_skid_ivaldi\n" +
                      "[<color=yellow><b>$KEY_Use</b></color>] $skid_talk\n" +
                      "[<color=yellow><b>$KEY_HotbarUse</b></color>] $npc_giveitem";
        if (anchor != null)
        {
            text += $"\n<color=#c0c0c0>{anchor.StageText}</color>";
        }
        // One Loc.L call over the whole string resolves every token in it, including the
        // key-binding tokens and the stage line.
        return Loc.L(text);
    }

    // The game shows the hover text of his Character, the first Hoverable on him: his own is shown instead.
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    private static class Hover
    {
        /// <summary>
        /// Characters without an IvaldiNpc keep the game's own text.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result) => __result = __instance.GetComponent<IvaldiNpc>()?.HoverText() ?? __result;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses and repeats within 0.5 s are ignored. Presses at 3.0 s and 3.4 s give one
        // answer. The time is stored before the player check, so a failed press also starts the
        // guard.
        if (hold || Time.time - _lastTalk < 0.5f)
        {
            return false;
        }
        _lastTalk = Time.time;

        Player player = user as Player;
        TowerAnchor anchor = Anchor;
        if (player == null || anchor == null)
        {
            return false;
        }
        Say(Converse(player, anchor, false));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        TowerAnchor anchor = Anchor;
        if (player == null || anchor == null || item == null)
        {
            return false;
        }

        // Only take up things he could actually use; anything else gets a refusal.
        string name = item.m_shared.m_name;
        // Only the quest hook, a toxin ingredient or a hull material counts. Converse then decides
        // what is actually taken.
        bool relevant = name == Items.QuestHookName ||
                        Items.Toxin.Any(n => n.Name == name) ||
                        Items.Hull.Any(n => n.Name == name);
        if (anchor.Done || !relevant)
        {
            Say(Loc.L(anchor.Done ? "$skid_say_farewell" : "$skid_say_no"));
            // Returns true even when he refuses, so the use counts as handled and he has answered.
            return true;
        }

        Say(Converse(player, anchor, true));
        return true;
    }

    /// <summary>
    /// The whole conversation in one place. Items are only taken from the player when giving.
    /// </summary>
    internal static string Converse(Player player, TowerAnchor anchor, bool give)
    {
        Inventory inv = player.GetInventory();
        int stage = anchor.Stage;

        if (stage >= 5 || anchor.Done)
        {
            return Loc.L("$skid_say_farewell");
        }
        if (stage == 4)
        {
            return Loc.L("$skid_say_one");
        }

        // Step 1: HULL - every hull material must be delivered in full.
        if (!anchor.HullDone)
        {
            List<Items.Need> hull = Items.Hull;
            List<int> have = hull.Select((n, i) => anchor.HullHave(i)).ToList();

            // Take whatever is still missing of each material.
            int delivered = 0;
            if (give)
            {
                for (int i = 0; i < hull.Count; i++)
                {
                    // Takes at most what is still missing. With 20 needed, 5 already delivered and
                    // 30 in the bag, 15 are removed.
                    int amount = Mathf.Min(inv.CountItems(hull[i].Name), hull[i].Amount - have[i]);
                    if (amount > 0)
                    {
                        inv.RemoveItem(hull[i].Name, amount);
                        player.Message(MessageHud.MessageType.TopLeft, $"$msg_removed {hull[i].Name} x{amount}");
                        // Each hull material has its own delivery kind, counted up from HullKind
                        // by its list index.
                        anchor.Deliver(TowerAnchor.HullKind + i, amount);
                        have[i] += amount;
                        delivered += amount;
                    }
                }
            }

            bool all = hull.Select((n, i) => have[i] >= n.Amount).All(b => b);
            if (all)
            {
                return Loc.L("$skid_say_hull");
            }

            // Each material is capped at its own Amount, so a surplus of one material cannot make
            // up for a shortage of another.
            int total = hull.Select((n, i) => Mathf.Min(have[i], n.Amount)).Sum();
            if (total == 0)
            {
                // The greeting is added only when nothing was handed over in this call.
                return (delivered == 0 ? $"{Loc.L("$skid_say_hello")} " : "") + Loc.L("$skid_say_plates");
            }

            string progress = Loc.Progress(total, hull.Sum(n => n.Amount),
                "$skid_skin_low", "$skid_skin_mid", "$skid_skin_high");
            // Example: 10 of 30 gives 0.33 and a low line; 21 of 30 gives 0.7 and a high line.
            // After a delivery only the progress line is said; when just talking, the plates
            // request comes first.
            return delivered > 0 ? progress : $"{Loc.L("$skid_say_plates")} {progress}";
        }

        // Step 2: HOOKS - grappling hooks for the ballistas.
        int hooks = anchor.Hooks;
        int needed = TowerAnchor.HooksNeeded;
        string hookName = Items.QuestHookName;
        if (hooks < needed)
        {
            // Talking takes nothing, so amount stays 0 and he repeats the request.
            int amount = give ? Mathf.Min(inv.CountItems(hookName), needed - hooks) : 0;
            if (amount <= 0)
            {
                return Loc.L("$skid_say_hooks") + (hooks > 0 ? $" {Loc.Progress(hooks, needed, "$skid_teeth_low", "$skid_teeth_mid", "$skid_teeth_high")}" : "");
            }
            inv.RemoveItem(hookName, amount);
            player.Message(MessageHud.MessageType.TopLeft, $"$msg_removed {hookName} x{amount}");
            anchor.Deliver((int)DeliveryKind.Hooks, amount);
            hooks += amount;
            // Once the hooks reach the count he needs, control falls through to the toxin step in
            // the same call.
            if (hooks < needed)
            {
                return $"{Loc.L("$skid_say_hooks_part")} {Loc.Progress(hooks, needed, "$skid_teeth_low", "$skid_teeth_mid", "$skid_teeth_high")}";
            }
        }

        // Step 3: TOXIN - every listed ingredient, each in full.
        if (!anchor.Toxin)
        {
            List<Items.Need> toxin = Items.Toxin;
            // Checked against the inventory, not the anchor: the toxin is all or nothing, and
            // nothing is taken until every ingredient is there in full.
            List<Items.Need> missing = toxin.Where(n => inv.CountItems(n.Name) < n.Amount).ToList();
            if (give && missing.Count == 0)
            {
                foreach (Items.Need need in toxin)
                {
                    inv.RemoveItem(need.Name, need.Amount);
                }
                player.Message(MessageHud.MessageType.TopLeft, Loc.L("$skid_toxin_taken"));
                // After the delivery, control falls through to the armed line below.
                anchor.Deliver((int)DeliveryKind.Toxin, 1);
            }
            else
            {
                int have = toxin.Sum(n => inv.CountItems(n.Name));
                // A missing-items variant is spoken only when giving while holding at least one
                // ingredient; otherwise he repeats the request.
                return give && have != 0
                    ? Loc.Pick("$skid_say_toxin_missing")
                    : Loc.L("$skid_say_toxin");
            }
        }

        return Loc.L("$skid_say_armed");
    }

    internal void Say(string text)
    {
        if (Chat.instance != null)
        {
            // Raise the bubble with his scale so a large Ivaldi does not talk through his head.
            float scale = GetComponent<IvaldiLook>()?.CurrentScale ?? 1f;
            // The bubble sits 2.2 above him at scale 1, or 4.4 at scale 2. Without a Chat instance
            // nothing is shown.
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f * scale, 20f, 10f, Loc.L("$npc_skid_ivaldi"), text, false);
        }
    }
}

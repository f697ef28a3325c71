/*
 * Holds the mod's localization tokens and their English texts. The texts are added to the game's
 * own localization whenever the game sets up a language. Display code passes tokens through L,
 * which calls the game's Localize at the moment of the call, so text built before a language
 * exists keeps its raw tokens. Pick builds on this: it chooses one numbered variant of a line at
 * random. Progress chooses a low, mid or high wording from a fill ratio and passes that wording to
 * Pick. Only keys in the English dictionary are registered, so every token used anywhere must have
 * an entry there, either directly or as numbered variants.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// Localization. Every string is a localization token resolved by the game's own Localize()
/// at display time; the English texts are registered as words whenever a language is set up.
/// </summary>
internal static class Loc
{
    // Creatures and items
    public const string IvaldiName = "$npc_skid_ivaldi";
    /// <summary>
    /// The ids are the localization tokens themselves, each with a leading $. They are used both as
    /// dictionary keys and as text handed to Localize.
    /// </summary>
    public const string ElderName = "$enemy_skid_eldergjall";
    public const string HookName = "$item_skid_grapplinghook";
    public const string HookDesc = "$item_skid_grapplinghook_desc";

    // Dialogue and interaction
    public const string HoistAboard = "$skid_hoist_aboard";
    public const string NoZeppelin = "$skid_nozeppelin";
    public const string TowerPin = "$skid_tower_pin";
    public const string TowerFound = "$skid_tower_found";
    public const string WaymarkName = "$skid_waymark";
    public const string WaymarkRead = "$skid_waymark_read";
    public const string WaymarkWaits = "$skid_waymark_waits";
    public const string WaymarkRisen = "$skid_waymark_risen";
    public const string WaymarkSilent = "$skid_waymark_silent";
    public const string WaymarkDesc = "$skid_waymark_desc";
    public const string Talk = "$skid_talk";
    public const string Give = "$skid_give";
    public const string Captured = "$skid_captured";
    public const string Operational = "$skid_operational";

    // Dialogue
    public const string SayHello = "$skid_say_hello";
    public const string SayHooks = "$skid_say_hooks";
    public const string SayHooksPart = "$skid_say_hooks_part";
    public const string SayToxin = "$skid_say_toxin";
    /// <summary>
    /// Has no text of its own, only the numbered variants _1 to _3, so it is meant to be spoken
    /// through Pick.
    /// </summary>
    public const string SayToxinMissing = "$skid_say_toxin_missing";
    public const string SayArmed = "$skid_say_armed";
    public const string SayOne = "$skid_say_one";
    /// <summary>
    /// Has an English text but is not used by Converse.
    /// </summary>
    public const string SayDone = "$skid_say_done";
    public const string SayNo = "$skid_say_no";
    public const string SayPlates = "$skid_say_plates";

    // Ballista action names
    public const string BallistaName = "$skid_ballista";
    public const string BombReapply = "$skid_bomb_reapply";
    /// <summary>
    /// Its English text holds a {0} placeholder, so the localized result still has to be formatted
    /// with a number.
    /// </summary>
    public const string BombCooldown = "$skid_bomb_cooldown";
    public const string BombNoGjall = "$skid_bomb_nogjall";

    // Dialogue
    public const string SayHull = "$skid_say_hull";
    public const string ToxinTaken = "$skid_toxin_taken";
    public const string SayFarewell = "$skid_say_farewell";

    // Pieces
    public const string RecipeUnlocked = "$skid_recipe_unlocked";
    public const string PieceName = "$piece_skid_zeppelin";
    public const string PieceDesc = "$piece_skid_zeppelin_desc";

    // Hints and progress
    public const string HintSkin = "$skid_hint_skin";
    public const string HintTeeth = "$skid_hint_teeth";
    public const string HintStone = "$skid_hint_stone";
    public const string HintDrifters = "$skid_hint_drifters";
    public const string HintOneMore = "$skid_hint_onemore";
    public const string HintFlies = "$skid_hint_flies";
    /// <summary>
    /// The six skin and teeth tier keys exist only as numbered variants in English and are reached
    /// through Progress, which passes them to Pick.
    /// </summary>
    public const string SkinLow = "$skid_skin_low";
    public const string SkinMid = "$skid_skin_mid";
    public const string SkinHigh = "$skid_skin_high";
    public const string TeethLow = "$skid_teeth_low";
    public const string TeethMid = "$skid_teeth_mid";
    public const string TeethHigh = "$skid_teeth_high";

    /// <summary>The English texts, registered as words for every language.</summary>
    private static readonly Dictionary<string, string> English = new()
    {
        [IvaldiName] = "Ivaldi",
        [ElderName] = "Elder Gjall",
        [HookName] = "Grappling Hook",
        [HookDesc] = "A barbed iron hook on a long chain, forged to be fired from a ballista. Ivaldi needs four.",

        [HoistAboard] = "Climb aboard Skidbladnir",
        [NoZeppelin] = "The ship isn't here.",
        [TowerPin] = "Ivaldi's Tower",
        [TowerFound] = "A dvergr tower rises from the mist...",

        // Dvergr waymarks.
        [WaymarkName] = "Dvergr waymark",
        [WaymarkRead] = "Read the stone",
        [WaymarkWaits] = "The stone's gaze turns to a place where a tower waits to rise.",
        [WaymarkRisen] = "The stone's gaze turns to the mad smith's tower.",
        [WaymarkSilent] = "The stone is silent.",
        [WaymarkDesc] = "A small dvergr rune tablet. Its runes remember the way to the mad smith's tower.",

        [Talk] = "Talk",
        [Give] = "Give",
        [Captured] = "The gjall is harnessed!",
        [Operational] = "Skidbladnir is ready to fly!",

        [SayHello] = "A visitor, up here? Then you may as well be useful. I am building a ship that will sail above the mist. She has no hull yet.",
        [SayHooks] = "Her ballistas need barbs, small things that bite and do not let go. The ones who dug these lands before us left plenty lying about. Search their ruins.",
        [SayHooksPart] = "Good, sharp ones.",
        [SayToxin] = "A leashed gjall will thrash until it tears itself free. Something must calm it. Far to the south, where the ground itself burns, there is a yellow stone that stinks of rot. Bring me a good heap of it.",
        ["$skid_say_toxin_missing_1"] = "That would not calm a goat. Bring more.",
        ["$skid_say_toxin_missing_2"] = "Not nearly enough. I said a heap.",
        ["$skid_say_toxin_missing_3"] = "Is that all? The beast will laugh at us.",
        ["$skid_skin_low_1"] = "That is a start. A small one.",
        ["$skid_skin_low_2"] = "Not nearly enough. Keep at it.",
        ["$skid_skin_low_3"] = "She will need far more than that.",
        ["$skid_skin_mid_1"] = "Better. She is still full of holes, though.",
        ["$skid_skin_mid_2"] = "About halfway, I would say.",
        ["$skid_skin_mid_3"] = "Good. More of the same.",
        ["$skid_skin_high_1"] = "Almost there. A little more.",
        ["$skid_skin_high_2"] = "Nearly done. Do not stop now.",
        ["$skid_teeth_low_1"] = "One barb will not hold a gjall.",
        ["$skid_teeth_low_2"] = "A start. Keep looking.",
        ["$skid_teeth_mid_1"] = "Halfway there.",
        ["$skid_teeth_mid_2"] = "Better. More barbs!",
        ["$skid_teeth_high_1"] = "One or two more should do it.",
        ["$skid_teeth_high_2"] = "Almost.",
        [SayArmed] = "The barbs are coated and the ballistas loaded. Now she needs lift. The great gjall drift over these lands from time to time. Lure one close to each side of her and the ballistas will do the rest. The small ones will not do.",
        [SayOne] = "One side holds! Now the other, unless you want to fly in circles.",
        [SayNo] = "And what would I do with that?",
        [SayFarewell] = "She is yours now, and the black forge remembers her shape, should you want another. Mind the sky. There is nothing to land on but the ground.",

        [RecipeUnlocked] = "The black forge remembers Skidbladnir",
        [PieceName] = "Skidbladnir",
        [PieceDesc] = "A drakkar that sails the sky, carried by two harnessed gjall. Ivaldi's design.",

        [HintSkin] = "A hull",
        [HintTeeth] = "Barbs for the ballistas",
        [HintStone] = "Something to calm a gjall",
        [HintDrifters] = "Two gjall, one to each side",
        [HintOneMore] = "One more gjall",
        [HintFlies] = "Skidbladnir flies",

        [BallistaName] = "Ballista",
        [BombReapply] = "Reapply toxin",
        [BombCooldown] = "The gjall is still twitching from the last dose ({0} s)",
        [BombNoGjall] = "No gjall harnessed on this side",

        [SayPlates] = "Wood is too heavy and burns too easily for where she is going. Her hull must be clay, fired hard and thin, the kind they make for the hot lands to the south.",
        [SayHull] = "There. A hull worthy of the name. But a ship that cannot hold on to anything will only drift away.",
        [ToxinTaken] = "Handed over",
        [SayDone] = "She flies! Take the helm. Jump to rise, crouch to sink. Try to bring her back in one piece.",
    };

    /// <summary>
    /// A delegate to the non-public AddWord on the game's Localization class, bound once through
    /// reflection and reused for every entry on each language setup.
    /// </summary>
    private static readonly Action<Localization, string, string> AddWord =
        AccessTools.MethodDelegate<Action<Localization, string, string>>(
            AccessTools.Method(typeof(Localization), "AddWord"));

    /// <summary>
    /// Speech lines may come in numbered variants key_1, key_2, ... of which one is spoken at
    /// random. A key without variants is used as it is.
    /// </summary>
    public static string Pick(string key)
    {
        // Collects consecutive variants from key_1 upward and stops at the first gap. A key_3
        // after a missing key_2 is never reached.
        List<string> options = new();
        // Only the English dictionary is searched, so a variant counts only if it has an English
        // entry.
        for (int i = 1; English.ContainsKey($"{key}_{i}"); i++)
        {
            options.Add($"{key}_{i}");
        }
        if (options.Count != 0)
        {
            // Random.Range with integers leaves out its upper bound. With the two variants of
            // skid_teeth_high the index is 0 or 1.
            return L(options[UnityEngine.Random.Range(0, options.Count)]);
        }
        // Without a key_1 variant the key is localized as it is.
        return L(key);
    }

    /// <summary>Low, mid and high wording for one resource as it fills.</summary>
    public static string Progress(int have, int need, string low, string mid, string high)
    {
        // A need of zero or less gives 0, the low tier, which avoids a division by zero.
        float t = need > 0 ? have / (float)need : 0f;
        // The cut-offs are below 0.34 for low and below 0.67 for mid. With a need of 4: 1 is 0.25
        // and low, 2 is 0.5 and mid, 3 is 0.75 and high. With a need of 3: 1 is 0.333 and low, 2
        // is 0.667 and mid.
        return Pick(t < 0.34f ? low : t < 0.67f ? mid : high);
    }

    /// <summary>Localizes the text against the current language at the time of the call.</summary>
    public static string L(string text)
    {
        // Before the game has a Localization instance, the text comes back unchanged, with its
        // tokens still in it.
        return Localization.instance == null ? text : Localization.instance.Localize(text);
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    private static class SetupLanguagePatch
    {
        /// <summary>
        /// Runs after the game has set up a language, so the words are added again for every
        /// language chosen, not only once at startup.
        /// </summary>
        private static void Postfix(Localization __instance)
        {
            // Registered whenever a language is set up.
            foreach (KeyValuePair<string, string> word in English)
            {
                // The key is stored without its leading $, while the tokens in the text keep it.
                AddWord(__instance, word.Key.TrimStart('$'), word.Value);
            }
        }
    }
}

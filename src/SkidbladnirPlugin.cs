/*
 * Sets up the Skidbladnir mod and registers its prefabs with the game. When the plugin loads,
 * Awake binds every setting into static ConfigEntry fields that the rest of the mod reads. It then
 * adds the SkidWorld and Sync components to the plugin's own GameObject and applies every Harmony
 * patch in the assembly. One of those patches is a postfix on ZNetScene.Awake, and Prefabs uses it
 * to add the tower, Ivaldi, the elder gjall and, when the game lacks one, a grappling hook to the
 * scene's prefab list and name-hash table. Ivaldi and the elder gjall are cloned once under a
 * hidden holder object and reused, and each registration is guarded so that one failure is only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir
{
    /// <summary>
    /// The same Guid is the BepInEx plugin id and the Harmony instance id, so OnDestroy's
    /// UnpatchAll(Guid) removes only the patches this instance made.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    public class SkidbladnirPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.modmaker.skidbladnir";
        public const string ModName = "Skidbladnir";
        public const string Version = "1.0.2";

        /// <summary>
        /// Null until Awake runs. Prefabs.Try and both Create methods log through it, which works
        /// because the patches that call them are applied at the end of Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the plugin's ConfigFile, assigned in Awake next to Log.
        /// </summary>
        internal static ConfigFile Cfg;

        // --- flight ---
        internal static ConfigEntry<float> SpeedSlow, SpeedHalf, SpeedFull, SpeedBack, ClimbSpeed, TurnRate,
            WindInfluence, MinClearance, MaxAltitude;

        // --- layout ---
        internal static ConfigEntry<float> BallistaOutboard, BallistaAlong, BallistaRail;
        /// <summary>
        /// Harnessed-gjall placement: offsets are in metres from the helm seat and centreline,
        /// GjallScale is a size factor and GjallTilt is in degrees.
        /// </summary>
        internal static ConfigEntry<float> GjallSide, GjallHeight, GjallForward, GjallScale, GjallTilt;
        internal static ConfigEntry<float> RigBow, RigStern;

        // --- quest ---
        internal static ConfigEntry<string> HookRecipe, HookStation, HullCost,
            HookItem, ToxinItem, RecipeCost, RecipeStation;
        /// <summary>
        /// Counts are bound without a range, so any integer in the config file is accepted as it
        /// stands.
        /// </summary>
        internal static ConfigEntry<int> HookAmount, ToxinAmount;
        /// <summary>
        /// Both radii are in metres: DiscoverRadius is measured from a tower site, CaptureRadius
        /// from a broadside's harness point.
        /// </summary>
        internal static ConfigEntry<float> DiscoverRadius, CaptureRadius;

        // --- boarding ---
        internal static ConfigEntry<float> SinkDepth;
        /// <summary>
        /// Bound under the Recipe section even though it is declared apart from the other recipe
        /// entries.
        /// </summary>
        internal static ConfigEntry<float> AirPlaceDistance;

        // --- waymarks ---
        internal static ConfigEntry<float> WaymarkChance;

        // --- elder gjall ---
        internal static ConfigEntry<float> ElderScale, ElderHealth, ElderDamage;
        /// <summary>
        /// ElderChance is a chance per check and ElderInterval is the number of seconds between
        /// checks. ElderMax caps how many elder gjall exist near the tower.
        /// </summary>
        internal static ConfigEntry<float> ElderChance, ElderInterval;
        internal static ConfigEntry<int> ElderMax;

        // --- look ---
        internal static ConfigEntry<bool> UseGeneratedTower;
        /// <summary>
        /// These switches are plain bools bound in Awake. The descriptions say whether each one
        /// applies live or on restart.
        /// </summary>
        internal static ConfigEntry<bool> UnlockDvergrPieces, IvaldiCustomLook, AdminCheats, Waymarks, WaymarkDesign;
        internal static ConfigEntry<float> IvaldiScale;
        internal static ConfigEntry<float> IvaldiHammerScale, IvaldiHammerThickness, IvaldiHammerGrip, IvaldiHammerRoll;
        internal static ConfigEntry<string> IvaldiSuit, IvaldiHead;
        /// <summary>
        /// Default values for the Ivaldi look entries come from IvaldiLook's static members, so
        /// IvaldiLook sets them and not this class.
        /// </summary>
        internal static ConfigEntry<bool> IvaldiBackTool;

        // --- bombing ---
        internal static ConfigEntry<int> BombTicks;
        /// <summary>
        /// Bombing values: damage per tick burst, burst radius in metres, cooldown in seconds per
        /// side, and belly offset in gjall-scale metres.
        /// </summary>
        internal static ConfigEntry<float> BombFire, BombPickaxe, BombRadius, BombCooldown, BombBelly;

        /// <summary>
        /// Kept so OnDestroy can unpatch. The ?. there covers the case where Awake failed before
        /// this field was assigned.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The order here matters: the logger and config come first, then every Bind, then the
        /// components, and Harmony patching last, so any patched method that runs later finds every
        /// entry already bound.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Cfg = Config;
            // Tells the game this session is modded.
            Game.isModded = true;

            // Entries given an AcceptableValueRange are clamped into that range by BepInEx, so a
            // config value of 100 for SpeedSlow is read as 30.
            SpeedSlow = Config.Bind("Flight", "SpeedSlow", 4f, new ConfigDescription(
                "Airspeed in m/s at the first forward setting, before wind.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            SpeedHalf = Config.Bind("Flight", "SpeedHalf", 8f, new ConfigDescription(
                "Airspeed in m/s at the second forward setting, before wind.",
                new AcceptableValueRange<float>(0.5f, 40f)));
            SpeedFull = Config.Bind("Flight", "SpeedFull", 12f, new ConfigDescription(
                "Airspeed in m/s at full speed, before wind.",
                new AcceptableValueRange<float>(0.5f, 50f)));
            SpeedBack = Config.Bind("Flight", "SpeedBack", 2f, new ConfigDescription(
                "Reverse speed in m/s.", new AcceptableValueRange<float>(0f, 10f)));
            ClimbSpeed = Config.Bind("Flight", "ClimbSpeed", 4f, new ConfigDescription(
                "Climb and descent speed in m/s (hold Jump / Crouch at the helm).", new AcceptableValueRange<float>(0.5f, 20f)));
            TurnRate = Config.Bind("Flight", "TurnRate", 18f, new ConfigDescription(
                "Turning speed in degrees per second at full rudder.", new AcceptableValueRange<float>(2f, 90f)));
            // The range stops at 0.9. By the description's rule, flying straight upwind at 0.9
            // still leaves 10% of airspeed, so headwind alone never brings the ship to a halt.
            WindInfluence = Config.Bind("Flight", "WindInfluence", 0.3f, new ConfigDescription(
                "How much the wind changes airspeed: 0.3 = up to 30% faster straight downwind and 30% slower straight upwind.",
                new AcceptableValueRange<float>(0f, 0.9f)));
            // Clearance is a floor measured above whichever is higher, ground or sea, according to
            // the description; 0 lets the ship come right down to it.
            MinClearance = Config.Bind("Flight", "MinClearance", 3f, new ConfigDescription(
                "The zeppelin won't descend closer than this (metres) to the ground or the sea.",
                new AcceptableValueRange<float>(0f, 50f)));
            MaxAltitude = Config.Bind("Flight", "MaxAltitude", 400f, new ConfigDescription(
                "Ceiling, in metres above sea level.", new AcceptableValueRange<float>(50f, 2000f)));

            // Layout entries are bound without a ConfigDescription, so no range applies and any
            // float, negative ones included, is accepted.
            BallistaOutboard = Config.Bind("Layout", "BallistaOutboard", 0.8f,
                "Ballistas: distance from the centreline, as a fraction of the hull's half-width.");
            BallistaAlong = Config.Bind("Layout", "BallistaAlong", 0.3f,
                "Ballistas: distance fore/aft of midships, as a fraction of the hull's half-length.");
            // The default is negative, so the ballista mount sits 1.3 m below the helm seat.
            BallistaRail = Config.Bind("Layout", "BallistaRail", -1.3f,
                "Ballistas: height of the mount above the helm seat (metres).");
            GjallSide = Config.Bind("Layout", "GjallSide", 11f,
                "Harnessed gjall: distance from the centreline (metres).");
            GjallHeight = Config.Bind("Layout", "GjallHeight", 10f,
                "Harnessed gjall: height above the helm seat (metres).");
            GjallForward = Config.Bind("Layout", "GjallForward", 0f,
                "Harnessed gjall: shift towards the bow (metres).");
            GjallScale = Config.Bind("Layout", "GjallScale", 2f,
                "Harnessed gjall: size relative to a normal gjall.");
            GjallTilt = Config.Bind("Layout", "GjallTilt", 8f,
                "Harnessed gjall: outward lean (degrees).");
            RigBow = Config.Bind("Layout", "RigBow", 16f,
                "Rigging: where the bow ropes are tied on the stem, in metres forward of midships.");
            // The sign gives the direction: the default of -15 puts the stern ties 15 m aft of
            // midships, while RigBow's 16 is forward.
            RigStern = Config.Bind("Layout", "RigStern", -15f,
                "Rigging: where the stern ropes are tied on the sternpost, in metres from midships (negative = aft).");

            // Cost strings are comma-separated Item:Amount pairs of prefab names; this class only
            // stores them and does not parse them.
            HookRecipe = Config.Bind("Quest", "HookRecipe", "Iron:4,Chain:1,LinenThread:10,Carapace:2",
                "What one grappling hook costs: Item:Amount pairs (prefab names). Only used if the game"
                + " has no grappling hook of its own (Valheim 1.0 does, and Ivaldi takes that one).");
            HookStation = Config.Bind("Quest", "HookStation", "blackforge",
                "Crafting station for grappling hooks (prefab name); empty = none needed. Only used if the game"
                + " has no grappling hook of its own.");
            HullCost = Config.Bind("Quest", "HullCost", "CeramicPlate:30",
                "What Ivaldi needs first, to build Skidbladnir's hull: Item:Amount pairs.");
            HookItem = Config.Bind("Quest", "HookItem", "Hook",
                "What Ivaldi fits to his ballistas (prefab name). Default: the small hooks looted around"
                + " the Mistlands (an ingredient of the grappling hook).");
            // Bound with a plain description string, so no lower bound is set on the amount.
            HookAmount = Config.Bind("Quest", "HookAmount", 4, "How many of HookItem Ivaldi needs.");
            ToxinItem = Config.Bind("Quest", "ToxinItem", "SulfurStone",
                "The one ingredient of the gjall-soothing toxin (prefab name). Default: Ashlands sulfur,"
                + " so the quest waits for the Ashlands.");
            ToxinAmount = Config.Bind("Quest", "ToxinAmount", 10, "How many of ToxinItem Ivaldi needs, all at once.");

            // Goes into the Recipe section of the config file, separate from the Quest entries
            // whose items it repeats by default.
            RecipeCost = Config.Bind("Recipe", "Cost", "CeramicPlate:30,Hook:4,SulfurStone:10,Bilebag:2",
                "After the first Skidbladnir flies, anyone in the world can build more with the hammer,"
                + " flight-ready: what one costs (Item:Amount pairs).");
            RecipeStation = Config.Bind("Recipe", "Station", "blackforge",
                "The crafting station that must be in range to build one (prefab name); empty = none.");
            AirPlaceDistance = Config.Bind("Recipe", "AirPlaceDistance", 20f,
                "Aiming at open sky with the hammer, the ship's frame goes this many metres out along your"
                + " view (Alt + mouse wheel changes it, 8-60).");
            // This waymark switch sits in the Quest section, not Dev; its description marks it as
            // a server-side setting.
            Waymarks = Config.Bind("Quest", "Waymarks", true,
                "Dvergr waymarks inside some of the dvergr guard towers in the Mistlands (server)."
                + " Reading one marks the nearest tower site, or the tower once it has risen, on your map.");
            // The range of 0 to 1 makes this a share: 0 means no guard tower gets a waymark and 1
            // means every one does.
            WaymarkChance = Config.Bind("Quest", "WaymarkChance", 0.33f, new ConfigDescription(
                "Share of the dvergr guard towers that have a waymark inside (the same towers every time for a world).",
                new AcceptableValueRange<float>(0f, 1f)));
            DiscoverRadius = Config.Bind("Quest", "DiscoverRadius", 250f,
                "How close (metres) a player must come to one of the ten sites for Ivaldi's tower to be found there.");
            CaptureRadius = Config.Bind("Quest", "CaptureRadius", 35f,
                "How close (metres) an elder gjall must come to a broadside's harness point for the ballistas to fire.");
            // Read only when the elder clone is first built in CreateElder. The clone is then kept
            // for the rest of the session, so a change takes effect only after a restart.
            ElderScale = Config.Bind("Elder Gjall", "Scale", 2f,
                "Size of an elder gjall relative to a normal one (applies on restart).");
            ElderHealth = Config.Bind("Elder Gjall", "HealthMultiplier", 3f,
                "Health of an elder gjall relative to a normal one (applies on restart).");
            // Unlike scale and health, this multiplier is not read in CreateElder.
            ElderDamage = Config.Bind("Elder Gjall", "DamageMultiplier", 1.75f,
                "Damage an elder gjall deals relative to a normal one.");
            ElderMax = Config.Bind("Elder Gjall", "MaxNearTower", 2,
                "At most this many elder gjall around the tower at once.");
            ElderChance = Config.Bind("Elder Gjall", "SpawnChance", 0.35f,
                "Chance per check that an elder gjall appears near the tower (until the zeppelin flies).");
            ElderInterval = Config.Bind("Elder Gjall", "SpawnInterval", 60f,
                "Seconds between spawn checks.");
            // When false, only the saved blueprint and the hoists are built, and the deck-top
            // height of 40.5 m stays fixed regardless.
            UseGeneratedTower = Config.Bind("Tower", "UseGeneratedTower", true,
                "Build the mod's own stonework (plinth, shaft, corbels, deck, parapet, struts, finials)."
                + " False = only the blueprint saved with skid_tower_save (BepInEx\\config\\Skidbladnir_tower.txt)"
                + " plus the hoists (applies on restart). The deck height, Ivaldi's spot and the zeppelin's"
                + " mooring stay where they are (deck top 40.5 m above the tower's base), so a custom tower"
                + " needs a deck there.");
            // Measured in metres below the lowest ground point under the tower footprint at
            // placement; skid_tower_reseat reads it too.
            SinkDepth = Config.Bind("Tower", "SinkDepth", 1f,
                "Metres the plinth's footing reaches below the lowest ground under the tower when it's"
                + " placed (the ground is then levelled to its floor, and a hidden skirt runs 8 m further"
                + " down). Also used by skid_tower_reseat.");
            // An int with no range, giving the number of ticks dropped per dose.
            BombTicks = Config.Bind("Bombing", "TicksPerDrop", 3,
                "Ticks a gjall drops when you reapply the toxin at a ballista (E, flying zeppelin).");
            BombFire = Config.Bind("Bombing", "FireDamage", 40f, "Fire damage of each tick's burst.");
            BombPickaxe = Config.Bind("Bombing", "PickaxeDamage", 60f, "Pickaxe damage of each tick's burst (rocks, ore, terrain).");
            BombRadius = Config.Bind("Bombing", "Radius", 4f, "Radius of each tick's burst (metres).");
            BombBelly = Config.Bind("Bombing", "BellyOffset", 1f,
                "Ticks drop from the gjall's belly: this many metres (gjall scale) below its body's centre.");
            BombCooldown = Config.Bind("Bombing", "Cooldown", 20f,
                "Seconds before the same side's gjall can be dosed again.");
            IvaldiScale = Config.Bind("Ivaldi", "Scale", 1.35f, new ConfigDescription(
                "Ivaldi's size relative to a normal dvergr. Applies live.",
                new AcceptableValueRange<float>(0.5f, 2.5f)));
            IvaldiCustomLook = Config.Bind("Ivaldi", "CustomLook", true,
                "Dress Ivaldi as a master smith (forge hammer, tools, lantern) instead of a plain dvergr mage."
                + " Applies live; it is only for looks, on each client.");
            IvaldiSuit = Config.Bind("Ivaldi", "Suit", "DvergerSuitArbalest_Ashlands",
                "With CustomLook: the dvergr outfit he wears (an item prefab with a skinned suit):"
                + " DvergerSuitArbalest_Ashlands (worker's leathers), DvergerSuitArbalest (dark leathers and hood),"
                + " DvergerSuitFire (red and gold), DvergerSuitIce. Applies live.");
            // AcceptableValueList limits this entry to the names in IvaldiLook.HeadChoices.
            IvaldiHead = Config.Bind("Ivaldi", "Head", IvaldiLook.DefaultHead, new ConfigDescription(
                "With CustomLook: what he wears on his head. Bare = his own hair and beard;"
                + " Hood = the dark hood of the dvergr arbalest suit; Circlet = the Dverger Circlet"
                + " (a headlamp band) over his hair; Hat = the suit's own hat (the Ashlands suit's tall"
                + " hat). Applies live.",
                new AcceptableValueList<string>(IvaldiLook.HeadChoices)));
            IvaldiHammerScale = Config.Bind("Ivaldi", "HammerScale", 0.45f, new ConfigDescription(
                "With CustomLook: the size of the Demolisher he holds, relative to how big it would be in the"
                + " hands of a player his size, so it reads as a one-handed smith's hammer. It is only for"
                + " looks: he never attacks with it and never drops it. Applies live.",
                new AcceptableValueRange<float>(0.2f, 1.2f)));
            IvaldiHammerThickness = Config.Bind("Ivaldi", "HammerThickness", IvaldiLook.DefaultHammerThickness, new ConfigDescription(
                "With CustomLook: how much thicker the hammer's handle and head are than HammerScale makes"
                + " them (its length stays), so the handle fills his fist. Applies live.",
                new AcceptableValueRange<float>(0.5f, 4f)));
            IvaldiHammerGrip = Config.Bind("Ivaldi", "HammerGrip", IvaldiLook.DefaultHammerGrip, new ConfigDescription(
                "With CustomLook: where his fist closes on the handle, as a fraction of the hammer's length"
                + " from the butt. Applies live.",
                new AcceptableValueRange<float>(0f, 0.9f)));
            IvaldiHammerRoll = Config.Bind("Ivaldi", "HammerRoll", IvaldiLook.DefaultHammerRoll, new ConfigDescription(
                "With CustomLook: the hammer's turn about its handle in degrees; 0 = the head's striking faces"
                + " point forward and back. Applies live.",
                new AcceptableValueRange<float>(-180f, 180f)));
            IvaldiBackTool = Config.Bind("Ivaldi", "BackTool", IvaldiLook.DefaultBackTool,
                "With CustomLook: a black metal pickaxe slung across his back. Applies live.");

            // Dev switches default to false, so normal play leaves the hammer and cheats as they
            // are.
            UnlockDvergrPieces = Config.Bind("Dev", "UnlockDvergrPieces", false,
                "Dev/creative switch: adds the hidden dvergr, black marble and Mistlands pieces to the hammer"
                + " (Misc tab), at their own costs (use nocost), and makes them removable. Applies on restart.");
            WaymarkDesign = Config.Bind("Dev", "WaymarkDesign", false,
                "Put the dvergr waymark on the hammer (Misc, free, removable) for designing where it goes in"
                + " each guard tower: skid_waymark_layout, build them, skid_waymark_save.");
            // Each admin sets this on their own game; the setting takes effect after a restart.
            AdminCheats = Config.Bind("Dev", "AdminCheatsOnServers", false,
                "On a dedicated server, let the server's admins use cheats in their own game (devcommands,"
                + " then debugmode, fly, nocost, god...), which Valheim otherwise allows only the host."
                + " Set it on each admin's game. Applies on restart.");

            // Both components live on the plugin's GameObject, so they last as long as the plugin
            // does.
            gameObject.AddComponent<SkidWorld>();
            gameObject.AddComponent<Sync>();
            // Receives the plugin's GameObject, after the config is bound and before any patch is
            // applied.
            AutoTest.CheckTrigger(gameObject);
            _harmony = new Harmony(Guid);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // Prefabs.ZNetSceneAwake below.
            _harmony.PatchAll(typeof(SkidbladnirPlugin).Assembly);
            Log.LogInfo($"{ModName} {Version} loaded");
        }

        private void OnDestroy() => _harmony?.UnpatchAll(Guid);
    }

    /// <summary>
    /// Builds the mod's prefabs and adds them to each ZNetScene when that scene's Awake finishes.
    /// </summary>
    internal static class Prefabs
    {
        public const string IvaldiPrefab = "Skidbladnir_Ivaldi";
        public const string ElderPrefab = "Skidbladnir_ElderGjall";
        private const string GjallSource = "Gjall";

        /// <summary>
        /// The order sets the preference: CreateIvaldi takes the first name that exists and has a
        /// MonsterAI.
        /// </summary>
        private static readonly string[] IvaldiSources =
            { "DvergerMageSupport", "DvergerMage", "Dverger" };

        /// <summary>
        /// Created on first use by Holder.
        /// </summary>
        private static Transform _holder;

        // clones are made once each and kept, so later scene loads register the same objects
        private static GameObject _ivaldi, _elder;

        /// <summary>
        /// Because the holder is inactive, any clone parented under it is inactive in the hierarchy
        /// and its components don't wake up. DontDestroyOnLoad keeps the holder, and so the kept
        /// clones, alive across scene loads.
        /// </summary>
        internal static Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    var h = new GameObject("Skidbladnir_Prefabs");
                    h.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(h);
                    _holder = h.transform;
                }
                return _holder;
            }
        }

        /// <summary>
        /// Does nothing if the scene or prefab is null, which covers a Create method that returned
        /// null. The list is checked before adding, and the dictionary slot is set by indexer under
        /// the name's stable hash. Registering the same prefab twice therefore leaves one list
        /// entry and one slot, and a prefab with the same name overwrites the slot.
        /// </summary>
        internal static void Register(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            NamedPrefabs(scene)[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>
        /// Instantiates under Holder, so the copy stays inactive until the game spawns its own
        /// instances from it. It is renamed because the game looks prefabs up by name hash.
        /// </summary>
        internal static GameObject Clone(GameObject source, string name)
        {
            var ghost = UnityEngine.Object.Instantiate(source, Holder);
            ghost.name = name;
            return ghost;
        }

        /// <summary>One prefab failing (an asset missing from a game version, a config mistake) must not
        /// take the rest down with it.</summary>
        private static void Try(string what, Action a)
        {
            // Catches every exception and logs it with the label, so the other Try calls in the
            // postfix still run.
            try { a(); }
            catch (Exception e) { SkidbladnirPlugin.Log.LogError($"Registering the {what} failed: {e}"); }
        }

        /// <summary>
        /// A field reference to ZNetScene's private m_namedPrefabs, so Register writes into the
        /// scene's own dictionary rather than a copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        /// <summary>
        /// Runs after each ZNetScene.Awake. A prefab added only to m_prefabs would be missing from
        /// the name-hash table, which is why Register writes to both.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwake
        {
            /// <summary>
            /// Priority.Last places this postfix after postfixes registered at higher priority.
            /// </summary>
            [HarmonyPriority(Priority.Last)] // run after other mods' postfixes
            private static void Postfix(ZNetScene __instance)
            {
                // The tower is not cached here; TowerPrefab.Get is asked for it again on every
                // scene.
                Try("tower", () => Register(__instance, TowerPrefab.Get(__instance)));
                Try("Ivaldi", () =>
                {
                    // A null result is not remembered, so a failed creation is tried again on the
                    // next ZNetScene.Awake.
                    if (_ivaldi == null) _ivaldi = CreateIvaldi(__instance);
                    Register(__instance, _ivaldi);
                });
                Try("elder gjall", () =>
                {
                    if (_elder == null) _elder = CreateElder(__instance);
                    Register(__instance, _elder);
                });
                Try("grappling hook", () =>
                {
                    // The hook is registered only when FindVanillaHook finds none among the
                    // scene's prefabs, and the SpearChitin prefab is passed to Items.GetHook as
                    // its source.
                    if (Items.FindVanillaHook(__instance.m_prefabs) == null)
                        Register(__instance, Items.GetHook(__instance.GetPrefab("SpearChitin")));
                });
            }
        }

        /// <summary>
        /// Returns null and logs an error when none of the source names has a MonsterAI, which
        /// Register then ignores.
        /// </summary>
        private static GameObject CreateIvaldi(ZNetScene scene)
        {
            // the first dvergr prefab that has a monster AI
            var source = IvaldiSources.Select(scene.GetPrefab).FirstOrDefault(p => p != null && p.GetComponent<MonsterAI>() != null);
            if (source == null)
            {
                SkidbladnirPlugin.Log.LogError("No dvergr prefab found for Ivaldi");
                return null;
            }

            var ghost = Clone(source, IvaldiPrefab);
            // A localization token; the same pattern is used for the elder's name.
            ghost.GetComponent<Character>().m_name = "$npc_skid_ivaldi";

            var ai = ghost.GetComponent<MonsterAI>();
            ai.m_sleeping = false;        // awake from the start
            ai.m_aggravatable = false;
            ai.m_attackPlayerObjects = false;
            // notices and hunts no one, and stays near his spot
            ai.m_alertRange = 0f;
            ai.m_viewRange = 0f;
            ai.m_hearRange = 0f;
            ai.m_enableHuntPlayer = false;
            ai.m_randomMoveRange = 2.5f;

            // keep only the male dvergr hair, if the source has it
            var humanoid = ghost.GetComponent<Humanoid>();
            // If the filter finds items named DvergerHairMale, only those stay as random picks. If
            // it finds none, or m_randomShield is null (so ?. yields null), the pattern fails and
            // the original array is kept unchanged.
            humanoid.m_randomShield = humanoid.m_randomShield?.Where(p => p != null && p.name == "DvergerHairMale").ToArray()
                is { Length: > 0 } hair ? hair : humanoid.m_randomShield;

            // Removes loot drops and dvergr chatter from the clone and all of its children,
            // inactive ones included. DestroyImmediate removes them at once rather than at the end
            // of the frame.
            foreach (var type in new[] { typeof(CharacterDrop), typeof(NpcTalk) })
                foreach (var extra in ghost.GetComponentsInChildren(type, true))
                    UnityEngine.Object.DestroyImmediate(extra);
            // These two components are added after the removals, so the clone ends up with
            // Ivaldi's behaviour and look in place of the stripped ones.
            ghost.AddComponent<IvaldiNpc>();
            ghost.AddComponent<IvaldiLook>();

            SkidbladnirPlugin.Log.LogInfo($"Created {IvaldiPrefab} from {source.name}");
            return ghost;
        }

        /// <summary>
        /// Returns null with an error when the Gjall prefab is missing, and the postfix then tries
        /// again on the next scene.
        /// </summary>
        private static GameObject CreateElder(ZNetScene scene)
        {
            var source = scene.GetPrefab(GjallSource);
            if (source == null)
            {
                SkidbladnirPlugin.Log.LogError($"'{GjallSource}' not found; no elder gjall");
                return null;
            }

            var ghost = Clone(source, ElderPrefab);
            // Multiplies the source's own scale, so a source scale of (1,1,1) with Scale 2 gives
            // (2,2,2).
            ghost.transform.localScale = source.transform.localScale * SkidbladnirPlugin.ElderScale.Value;

            var character = ghost.GetComponent<Character>();
            character.m_name = "$enemy_skid_eldergjall";
            // Scales the clone's base health; for example, a base of 100 with a multiplier of 3
            // becomes 300.
            character.m_health *= SkidbladnirPlugin.ElderHealth.Value;

            ghost.AddComponent<ElderGjall>();
            // Logs the final health and the x component of the scale as a check that the
            // multipliers were applied.
            SkidbladnirPlugin.Log.LogInfo($"Created {ElderPrefab}: health {character.m_health}, scale {ghost.transform.localScale.x}");
            return ghost;
        }
    }
}

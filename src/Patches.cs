/*
 * Harmony patches that let a ship with a ZeppelinFlight fly. For such a ship the ship's fixed
 * update is replaced: the game's steering and rudder code still runs through delegates bound to
 * its non-public methods. The lift step itself runs only on the owner of the network object. Jump
 * and crouch from the local player at the helm become lift input. Leaving the helm sets the lift
 * to zero.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Skidbladnir;

internal static class Patches
{
    private static readonly Action<Ship, float> UpdateControlls = AccessTools.MethodDelegate<Action<Ship, float>>(
        AccessTools.Method(typeof(Ship), "UpdateControlls"));
    private static readonly Action<Ship, float, bool> UpdateRudder = AccessTools.MethodDelegate<Action<Ship, float, bool>>(
        AccessTools.Method(typeof(Ship), "UpdateRudder"));
    private static readonly Func<Ship, bool> HaveControllingPlayer = AccessTools.MethodDelegate<Func<Ship, bool>>(
        AccessTools.Method(typeof(Ship), "HaveControllingPlayer"));
    private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipNview = AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");

    // ---------------------------------------------------------------- flight ---

    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    private static class ShipFixedUpdate
    {
        private static bool Prefix(Ship __instance, float fixedDeltaTime)
        {
            ZeppelinFlight flight = ZeppelinFlight.ForShip(__instance);
            if (flight == null)
            {
                return true; // a normal keel: let the vanilla ship run untouched
            }
            ZNetView nview = ShipNview(__instance);
            if (nview == null || !nview.IsValid())
            {
                // An invalid network view skips the ship's update entirely, including the game's
                // own code.
                return false;
            }

            try
            {
                bool hasPlayer = HaveControllingPlayer(__instance);
                UpdateControlls(__instance, fixedDeltaTime);
                UpdateRudder(__instance, fixedDeltaTime, hasPlayer);
                if (nview.IsOwner())
                {
                    // Only the owner applies flight physics, so one client alone moves the ship.
                    flight.FlightStep(fixedDeltaTime);
                }
            }
            catch (Exception e)
            {
                SkidbladnirPlugin.Log.LogError($"Zeppelin flight failed: {e}");
            }
            // False even after an exception, so the game's own sea physics never runs on a flying
            // ship.
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class PlayerSetControls
    {
        // While the local player steers a flying ship, jump and crouch drive her lift instead of
        // the player.
        private static void Prefix(Player __instance, ref bool jump, ref bool crouch)
        {
            // Only the local player is handled, since the input read here is local.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            ZeppelinFlight flight = ZeppelinFlight.ForShip(__instance.GetControlledShip());
            if (flight == null)
            {
                return;
            }
            bool up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
            bool down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            // Jump alone gives 1, crouch alone gives -1, and both or neither give 0. A non-null
            // AutoTest.LiftOverride takes priority over the keys.
            flight.SetLiftInput(AutoTest.LiftOverride ?? ((up ? 1f : 0f) - (down ? 1f : 0f)));
            // The player itself neither jumps nor crouches.
            jump = false;
            crouch = false;
        }
    }

    [HarmonyPatch(typeof(ShipControlls), "OnUseStop")]
    private static class HelmReleased
    {
        // Stepping away from the helm cuts the lift input: she settles instead of climbing away.
        private static void Postfix(ShipControlls __instance)
        {
            ZeppelinFlight.ForShip(__instance.m_ship)?.SetLiftInput(0f);
        }
    }
}

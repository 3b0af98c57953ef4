/*
 * Turns the character's ordinary movement state into hovering flight. Entering raises the motor's
 * anti-gravity and flight granter counts and sets air control to full, and exiting lowers those
 * counts and restores air control. Each tick, GatherInputs reads the stick and jump to decide
 * between climbing, holding altitude and braking. HandleMovements then overwrites the motor
 * velocity to carry out the hold or the brake.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States;

/// <summary>
/// Hovering flight: gravity and flight granters are raised for the duration of the state, jump
/// with a heading climbs, and jump without one brakes to a stop in the air.
/// </summary>
public sealed class NaoyaCurseFlightState : EntityStates.GenericCharacterMain
{
    const float ClimbShare = 0.6538462f;
    const float ParkBrake = 2.6f;
    const float MoveDeadzone = 0.05f;

    /// <summary>
    /// Exit lowers the granter counts only when this flag is set, so a motor that was missing on
    /// enter is never decremented.
    /// </summary>
    bool countersRaised;
    float restoreAirControl;

    bool holdingAltitude;
    bool parking;

    public override void OnEnter()
    {
        base.OnEnter();

        if (characterMotor)
        {
            var gravity = characterMotor.gravityParameters;
            gravity.channeledAntiGravityGranterCount++;
            characterMotor.gravityParameters = gravity;

            var flight = characterMotor.flightParameters;
            flight.channeledFlightGranterCount++;
            characterMotor.flightParameters = flight;
            countersRaised = true;

            restoreAirControl = characterMotor.airControl;
            characterMotor.airControl = 1f;

            if (characterMotor.Motor)
                characterMotor.Motor.ForceUnground(0.1f);
        }

        // Keep the model upright while airborne.
        if (modelLocator) modelLocator.normalizeToFloor = false;
    }

    public override void OnExit()
    {
        if (characterMotor && countersRaised)
        {
            var gravity = characterMotor.gravityParameters;
            gravity.channeledAntiGravityGranterCount--;
            characterMotor.gravityParameters = gravity;

            var flight = characterMotor.flightParameters;
            flight.channeledFlightGranterCount--;
            characterMotor.flightParameters = flight;
            characterMotor.airControl = restoreAirControl;
            countersRaised = false;
        }

        base.OnExit();
    }

    public override void GatherInputs()
    {
        base.GatherInputs();
        // Both flags are cleared on every gather, so without an input bank the state never holds
        // altitude or brakes.
        holdingAltitude = false;
        parking = false;
        if (!hasInputBank) return;

        // Small stick input counts as no heading at all.
        bool headingGiven = moveVector.sqrMagnitude > MoveDeadzone * MoveDeadzone;
        holdingAltitude = !headingGiven;
        if (!headingGiven) moveVector = Vector3.zero;

        // Jump with a heading climbs; jump without one brakes.
        if (inputBank.jump.down)
        {
            if (headingGiven)
                moveVector.y = Mathf.Max(moveVector.y, ClimbShare);
            else
                parking = true;
        }

        if (moveVector.sqrMagnitude > 1f) moveVector.Normalize();
    }

    public override void HandleMovements()
    {
        base.HandleMovements();

        if (!holdingAltitude || !isAuthority || !characterMotor || !characterBody) return;

        // Without a heading, hold altitude.
        var velocity = characterMotor.velocity;
        // Zeroing vertical speed every tick without a heading keeps the body at its current
        // height.
        velocity.y = 0f;

        if (parking)
        {
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            // The brake scales with the body's acceleration; at acceleration 10 and a 0.02s step,
            // horizontal speed drops by 0.52 per tick until it reaches zero.
            horizontal = Vector3.MoveTowards(horizontal, Vector3.zero, characterBody.acceleration * ParkBrake * Time.fixedDeltaTime);
            velocity.x = horizontal.x;
            velocity.z = horizontal.z;
        }

        characterMotor.velocity = velocity;
    }

    /// <summary>
    /// Left empty so jump input never performs a normal jump; GatherInputs reads it only as climb
    /// or brake.
    /// </summary>
    public override void ProcessJump()
    {
    }
}

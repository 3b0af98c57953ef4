/*
 * Movement while a blow is thrown. Both run on the body's owner, whose motor moves the body; the other
 * peers see where it went. They are called every fixed step of the state, after its age has advanced.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    internal static class GojoStateUtils
    {
        // The Body machine sets the walk from the keys each step before the Weapon machine's state runs,
        // so scaling it here slows this step only and nothing has to be put back.
        internal static void SlowMovementDuringAttack(CharacterMotor motor, bool isAuthority, float moveSpeedScale)
        {
            if (!isAuthority || !motor) return;
            motor.moveDirection *= moveSpeedScale;
        }

        // Carries the body `metres` along the ground in `direction`, spread evenly from the state's
        // start to its contact point (duration × contact), so the body arrives as the blow lands. Each
        // step moves it by its share of that window, so the whole glide is exactly `metres`.
        internal static void GlideIntoBlow(CharacterMotor motor, bool isAuthority, Vector3 direction, float metres,
            float fixedAge, float duration, float contact)
        {
            if (!isAuthority || !motor) return;
            float window = duration * contact;
            if (window <= 0f || metres == 0f) return;

            Vector3 along = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (along.sqrMagnitude < 0.0001f) return;

            float now = Mathf.Clamp01(fixedAge / window);
            float before = Mathf.Clamp01((fixedAge - Time.fixedDeltaTime) / window);
            if (now <= before) return;
            motor.rootMotion += along.normalized * (metres * (now - before));
        }
    }
}

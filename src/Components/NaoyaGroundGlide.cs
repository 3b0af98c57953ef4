/*
 * A per-body component that tunes the kinematic motor's extra ground-detection distance each fixed
 * step, running ahead of default-order scripts. Each tick it updates a held peak of horizontal
 * speed and checks for a jump in position too large for that speed. It then releases the band,
 * keeps it at zero during hold-off, or sets it from the peak. Its only state carries between
 * ticks: the peak, the last position and whether the body stood the tick before.
 */
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Keeps a fast mover glued to the ground: while it stands stable, the ground probe is
    // stretched by the distance its recent peak speed covers in a few fixed steps, capped at
    // MaxReach. On leaving the ground unforced, any upward velocity is dropped so an edge does
    // not launch the body. A teleport, death, lost authority or disabled gravity releases the
    // band at once and holds it off for a short while.
    [DefaultExecutionOrder(-150)]
    internal sealed class NaoyaGroundGlide : MonoBehaviour
    {
        private const float ReachTicks = 6f;
        private const float MaxReach = 4f;

        private const float PeakHold = 0.15f;
        private const float HoldOff = 0.2f;

        private CharacterBody body;
        private CharacterMotor motor;
        private bool wasStable;

        /// <summary>
        /// The peak is replaced when a faster speed arrives or once PeakHold (0.15 s) has passed,
        /// so a brief slowdown does not shrink the band at once.
        /// </summary>
        private float peakSpeed;
        private float peakExpiresAt;
        private float holdOffUntil;
        private Vector3 lastSeenAt;

        private static float TeleportSpan(float peakSpeed)
        {
            // Example: a peak of 10 with 0.02 s steps gives 10 × 0.02 + 4 + 2 = 6.2, so moving
            // more than 6.2 units in one tick counts as a teleport.
            return peakSpeed * Time.fixedDeltaTime + MaxReach + 2f;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        private void OnEnable()
        {
            lastSeenAt = transform.position;
            // Enabling starts in hold-off, so the first ticks never stretch the probe.
            holdOffUntil = Time.fixedTime + HoldOff;
        }

        private void FixedUpdate()
        {
            if (!motor || !motor.Motor) return;
            KinematicCharacterMotor kinematic = motor.Motor;

            float now = Time.fixedTime;
            Vector3 flat = motor.velocity;
            flat.y = 0f;
            float speed = flat.magnitude;

            if (speed >= peakSpeed || now >= peakExpiresAt)
            {
                peakSpeed = speed;
                peakExpiresAt = now + PeakHold;
            }

            // Measured before anything else moves the body this tick, so a teleport on this
            // very frame is seen as a jump instead of as ordinary running.
            Vector3 here = transform.position;
            float teleportSpan = TeleportSpan(peakSpeed);
            bool teleported = (here - lastSeenAt).sqrMagnitude > teleportSpan * teleportSpan;
            lastSeenAt = here;

            if (teleported || !body || !body.healthComponent || !body.healthComponent.alive
                || !Util.HasEffectiveAuthority(gameObject) || !motor.enabled || !kinematic.enabled
                || !motor.useGravity)
            {
                Release(kinematic);
                // Hold-off restarts on every failing tick, so the band returns only HoldOff after
                // the last failure.
                holdOffUntil = now + HoldOff;
                return;
            }

            if (now < holdOffUntil)
            {
                // Held off: keep the band at zero and only track whether the body stands.
                kinematic.GroundDetectionExtraDistance = 0f;
                // Tracking stability here lets the first tick after hold-off still spot an
                // unforced drop from the ground.
                wasStable = kinematic.GroundingStatus.IsStableOnGround;
                return;
            }

            bool stable = kinematic.GroundingStatus.IsStableOnGround;
            // The band stretches the probe down by what the peak speed covers in ReachTicks
            // fixed steps, and never past MaxReach.
            if (stable)
                kinematic.GroundDetectionExtraDistance =
                    Mathf.Min(peakSpeed * Time.fixedDeltaTime * ReachTicks, MaxReach);
            else
            {
                kinematic.GroundDetectionExtraDistance = 0f;

                // Only on the tick the body left the ground without being made to: upward
                // velocity is dropped so the edge does not launch it.
                if (wasStable && !kinematic.MustUnground())
                {
                    Vector3 v = motor.velocity;
                    if (v.y > 0f)
                    {
                        v.y = 0f;
                        motor.velocity = v;
                    }
                }
            }
            wasStable = stable;
        }

        private void Release(KinematicCharacterMotor kinematic)
        {
            kinematic.GroundDetectionExtraDistance = 0f;
            // Clearing wasStable keeps the next ungrounding after a release from being treated as
            // walking off an edge.
            wasStable = false;
        }

        private void OnDisable()
        {
            // Disabling zeroes the band so the motor is not left with a stretched probe.
            if (motor && motor.Motor) Release(motor.Motor);
        }
    }
}

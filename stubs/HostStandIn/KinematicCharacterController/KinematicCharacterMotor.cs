// A stand-in for KinematicCharacterController, not that library. The ground is the plane y = 0.
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
    }

    // Holds the body's grounding and position; RoR2.CharacterMotor does the moving each fixed step.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float GroundDetectionExtraDistance;
        public CharacterGroundingReport GroundingStatus;

        private float mustUngroundTime;
        private bool mustUnground;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        // Keeps the body off the ground for `time` seconds, so a jump or launch is not snapped back.
        public void ForceUnground(float time = 0.1f)
        {
            mustUnground = true;
            mustUngroundTime = Mathf.Max(mustUngroundTime, time);
        }

        public bool MustUnground() => mustUnground || mustUngroundTime > 0f;

        // Called by the character motor once per fixed step after it has moved the body.
        internal void UpdateGrounding(bool touching, float dt)
        {
            mustUnground = false;
            mustUngroundTime = Mathf.Max(0f, mustUngroundTime - dt);
            GroundingStatus = new CharacterGroundingReport { IsStableOnGround = touching && mustUngroundTime <= 0f };
        }
    }
}

/*
 * The model's procedural poses. No clip drives the model here: a skill state that wants a pose
 * says so through IPosedState, and the attack states ask for a blow through TriggerPunch. Each
 * frame the animator leans, twists and lifts the model transform from its rest pose; the body,
 * its motor and its aim are never touched.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // What a skill state tells the model while it runs. Among the body's current states, the one
    // that drives with the highest priority wins.
    internal interface IPosedState
    {
        bool DrivesPose { get; }
        GojoCpuPose Pose { get; }
        float PosePhase { get; }
        float PoseBob { get; }
        float PosePitch { get; }
        bool HoldsSlashPose { get; }
        int PosePriority { get; }
    }

    internal enum GojoCpuPose
    {
        Stride,
        CorridorCast,
        Domain,
    }

    internal sealed class GojoModelAnimator : MonoBehaviour
    {
        // How far the model leans into a blow at its contact point, in degrees.
        private const float LightLean = 12f;
        private const float HeavyLean = 22f;
        // Consecutive combo steps twist to alternate sides.
        private const float StepTwist = 14f;
        // A lunging blow carries the model this far forward at contact.
        private const float LungeMetres = 0.25f;
        // The tremble of a shaken hit-stop.
        private const float ShakeMetres = 0.03f;
        // Lean of the running poses; the domain stands upright apart from its own pitch.
        private const float StrideLean = 18f;
        private const float CorridorLean = 26f;

        private EntityStateMachine[] machines;
        private Transform model;
        private Vector3 restPosition;
        private Quaternion restRotation;

        private bool punching;
        private bool heavy;
        private bool lunge;
        private float punchSeconds;
        private float punchAge;
        private float contact;
        private int step;

        private float heldFor;
        private bool shaking;

        internal static GojoModelAnimator Find(CharacterBody body)
        {
            if (!body) return null;
            var animator = body.GetComponent<GojoModelAnimator>();
            return animator ? animator : null;
        }

        // Records a blow: the model winds toward its contact point, then recovers by the end.
        internal void TriggerPunch(bool heavy, float duration, int step, float contact, bool lunge = false)
        {
            punching = true;
            this.heavy = heavy;
            this.lunge = lunge;
            this.step = step;
            this.contact = Mathf.Clamp(contact, 0.05f, 0.95f);
            punchSeconds = Mathf.Max(0.01f, duration);
            punchAge = 0f;
        }

        internal void ClearAttackPose()
        {
            punching = false;
            punchAge = 0f;
        }

        // A hit-stop: the pose stops where it is for `seconds`.
        internal void Hold(float seconds, bool shake)
        {
            heldFor = Mathf.Max(heldFor, seconds);
            shaking = shake;
        }

        private void Start()
        {
            machines = GetComponents<EntityStateMachine>();
            var locator = GetComponent<ModelLocator>();
            model = locator ? locator.modelTransform : null;
            if (!model) return;
            restPosition = model.localPosition;
            restRotation = model.localRotation;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (heldFor > 0f)
            {
                heldFor -= dt;
                if (shaking && model) model.localPosition = restPosition + JujutsuFx.InSphere() * ShakeMetres;
                return;
            }

            // The state posing the model this frame, or null.
            IPosedState driver = Leading();
            if (punching)
            {
                punchAge += dt;
                // A state that holds the slash keeps the blow at its contact until it lets go.
                if (driver != null && driver.HoldsSlashPose) punchAge = Mathf.Min(punchAge, punchSeconds * contact);
                else if (punchAge >= punchSeconds) punching = false;
            }

            Apply(driver);
        }

        private IPosedState Leading()
        {
            if (machines == null) return null;
            IPosedState best = null;
            foreach (var machine in machines)
            {
                if (!machine || !(machine.state is IPosedState posed) || !posed.DrivesPose) continue;
                if (best == null || posed.PosePriority > best.PosePriority) best = posed;
            }
            return best;
        }

        private void Apply(IPosedState driver)
        {
            if (!model) return;

            float pitch = 0f, twist = 0f, lift = 0f, reach = 0f;
            if (driver != null)
            {
                pitch = driver.PosePitch + Lean(driver.Pose);
                lift = driver.PoseBob * Mathf.Sin(driver.PosePhase * Mathf.PI * 2f);
            }

            if (punching)
            {
                float into = Into(Mathf.Clamp01(punchAge / punchSeconds));
                pitch += (heavy ? HeavyLean : LightLean) * into;
                twist += StepTwist * (step % 2 == 0 ? 1f : -1f) * into;
                if (lunge) reach += LungeMetres * into;
            }

            model.localRotation = restRotation * Quaternion.Euler(pitch, twist, 0f);
            model.localPosition = restPosition + new Vector3(0f, lift, reach);
        }

        // Rises to 1 at the contact point and falls back to 0 by the end, eased both ways.
        private float Into(float t)
        {
            float raw = t < contact ? t / contact : 1f - (t - contact) / (1f - contact);
            return Mathf.SmoothStep(0f, 1f, raw);
        }

        private static float Lean(GojoCpuPose pose)
        {
            switch (pose)
            {
                case GojoCpuPose.Stride: return StrideLean;
                case GojoCpuPose.CorridorCast: return CorridorLean;
                default: return 0f;
            }
        }
    }
}

using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States;

public sealed class NaoyaDomainState : EntityStates.BaseSkillState, GojoSatoruMod.Visuals.IPosedState
{
    internal const float CastDuration = 2.5f;
    private const float CastHoldSeconds = 3f;
    const float Settle = 0.4f;

    Vector3 lockedFacing;
    bool activated;
    bool gravitySuspended;
    DomainCast cutIn;
    bool GojoSatoruMod.Visuals.IPosedState.DrivesPose => true;
    GojoSatoruMod.Visuals.GojoCpuPose GojoSatoruMod.Visuals.IPosedState.Pose => GojoSatoruMod.Visuals.GojoCpuPose.Domain;
    float GojoSatoruMod.Visuals.IPosedState.PosePhase => AnimationPhase;
    float GojoSatoruMod.Visuals.IPosedState.PoseBob => 0.06f;
    float GojoSatoruMod.Visuals.IPosedState.PosePitch => -8f;
    bool GojoSatoruMod.Visuals.IPosedState.HoldsSlashPose => false;
    int GojoSatoruMod.Visuals.IPosedState.PosePriority => 30;

    // Progress through the cast, 0 to 1.
    internal float AnimationPhase => Mathf.Clamp01(fixedAge / CastDuration);

    public override void OnEnter()
    {
        base.OnEnter();

        // Aiming covers the whole cast.
        characterBody.SetAimTimer(CastHoldSeconds);

        lockedFacing = characterDirection
            ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
            : Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;

        // Hang in place for the cast; gravity comes back on exit.
        if (characterMotor && characterMotor.useGravity)
        {
            gravitySuspended = true;
            characterMotor.useGravity = false;
        }

        LockMovement();
        cutIn = DomainCutIn.Announce(characterBody, DomainShots.Naoya, CastDuration, isAuthority);

        GojoSatoruMod.Components.RootedArmorController.Find(characterBody)?.Push();

        JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 1f);
        GojoSatoruMod.Content.NaoyaAssets.PlayDomainVoice(characterBody.corePosition);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        LockMovement();

        if (!activated && fixedAge >= CastDuration)
        {
            activated = true;
            // The cast completes on the same check the domain seals on: one tell, no gap between it
            // and the glass, whatever the framerate.
            cutIn?.Seal();
            Open();
        }

        if (fixedAge >= CastDuration + Settle && isAuthority)
            outer.SetNextStateToMain();
    }

    void Open()
    {
        var center = characterBody.corePosition;

        // Activate the field before the seal's visuals spawn.
        characterBody.GetComponent<NaoyaDomainField>()?.Activate(center, damageStat);
        DomainBarrierVisual.SpawnSeal(
            center,
            NaoyaDomainField.Colour,
            NaoyaDomainField.Radius,
            GojoTechniqueStyle.Naoya);

        JujutsuSfxAssets.PlayMeleeHeavy(center);
    }

    void LockMovement()
    {
        if (!isAuthority) return;

        if (characterMotor)
        {
            characterMotor.velocity = Vector3.zero;
            characterMotor.rootMotion = Vector3.zero;
        }

        if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
        {
            characterDirection.moveVector = lockedFacing;
            characterDirection.forward = lockedFacing;
        }
    }

    public override void OnExit()
    {
        if (gravitySuspended)
        {
            gravitySuspended = false;
            if (characterMotor) characterMotor.useGravity = true;
        }

        // The interrupted winding still owns the tell — force it down now rather than stranding an
        // image over a battle that has moved on without it.
        cutIn?.Release();
        cutIn = null;
        GojoSatoruMod.Components.RootedArmorController.Find(characterBody)?.Pop();

        // A cast that never became a domain returns its charge.
        if (!activated && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);

        // A remote copy that ends just short of opening is worth a warning.
        if (!activated && !isAuthority && fixedAge >= CastDuration - Settle)
            Plugin.Log.LogWarning(
                $"palace copy: replaced unopened age={fixedAge:0.000}s authority={isAuthority} " +
                $"server={NetworkServer.active} cause=owner_exit|freeze|death");

        base.OnExit();
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
}

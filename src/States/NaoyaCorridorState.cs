using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States;

/// <summary>
/// Film the floor, then run it.
///
/// <para>One committed charge. <b>R</b> lays up to nine transparent standing panes on the ground
/// along the aim — a 3m-wide, 30m corridor — then Naoya steps in and <i>runs</i> to the far end,
/// breaking every pane he passes and shattering every enemy he crosses.</para>
///
/// <para>The aim and origin are decided on the cast frame and sent with the state, so every
/// client lays the same panes; damage is server-owned, the motion rides the character's motor.</para>
/// </summary>
public sealed class NaoyaCorridorState : EntityStates.BaseSkillState, GojoSatoruMod.Visuals.IPosedState
{
    internal const float Length = 30f;
    internal const float Corridor = 3f;
    const int Frames = 9;
    internal const float RunSpeed = 60f;
    internal const float BreakCoefficient = 8f;
    // A full film stretches the seal.
    internal const float SealSeconds = 2f;
    internal const float FullFilmSealSeconds = 2.6f;
    internal const int TracedFrames = 8;

    const float LaySeconds = 0.34f;
    const float LayFraction = 0.55f;
    const float RunCeiling = 1.6f;
    const float Recover = 0.12f;
    const int StallTicks = 3;
    // Handed off still moving, the way he was moving. Anything less and the charge buys nothing.
    const float ExitSpeedShare = 1f;
    const float StrideRate = 15f;
    const float LookAhead = 3f;

    Vector3 aim;
    Vector3 flat;
    Vector3 origin;
    bool fromWire;

    GojoSatoruMod.Components.NaoyaCorridorPath path;
    float wind;
    bool laid;
    bool running;
    bool finished;
    float runStartedAt;
    float finishedAt;
    float progress;
    int stalled;
    bool fallsIgnored;
    bool gravityHeld;
    float stride;

    const float Window = 16f;

    // Panes broken so far, in order along the corridor.
    int crossed;
    // What the charge broke and the seal stopped.
    int spent;
    int sealed_;
    // Enemies the corridor reached but a domain barrier kept out.
    int walledOff;

    float seconds = SealSeconds;

    readonly List<GojoSatoruMod.Visuals.NaoyaPane> panes = new List<GojoSatoruMod.Visuals.NaoyaPane>(9);
    readonly List<CharacterBody> broken = new List<CharacterBody>(8);
    readonly List<CharacterBody> found = new List<CharacterBody>(16);
    readonly List<float> arcs = new List<float>(16);

    bool GojoSatoruMod.Visuals.IPosedState.DrivesPose => running && !finished;
    GojoSatoruMod.Visuals.GojoCpuPose GojoSatoruMod.Visuals.IPosedState.Pose => GojoSatoruMod.Visuals.GojoCpuPose.CorridorCast;
    float GojoSatoruMod.Visuals.IPosedState.PosePhase => stride;
    float GojoSatoruMod.Visuals.IPosedState.PoseBob => 0f;
    float GojoSatoruMod.Visuals.IPosedState.PosePitch => 0f;
    bool GojoSatoruMod.Visuals.IPosedState.HoldsSlashPose => false;
    int GojoSatoruMod.Visuals.IPosedState.PosePriority => 20;

    public override void OnEnter()
    {
        base.OnEnter();
        if (!fromWire)
        {
            aim = Bearing();
            origin = characterBody.corePosition;
        }

        flat = Flatten(aim);
        path = GojoSatoruMod.Components.NaoyaCorridorPath.Build(origin, aim, Length);
        wind = LaySeconds / Mathf.Max(0.1f, attackSpeedStat);
        characterBody.SetAimTimer(wind + RunCeiling + Recover);
        Face();

        var animator = GojoSatoruMod.Visuals.GojoModelAnimator.Find(characterBody);
        if (animator)
        {
            animator.ClearAttackPose();
            animator.TriggerPunch(true, wind, 0, LayFraction, true);
        }

        GojoSatoruMod.Content.JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.9f);
        if (isAuthority) NaoyaFx.LogCast("corridor", activatorSkillSlot, characterBody);
    }

    Vector3 Bearing()
    {
        var ray = GetAimRay().direction;
        if (ray.sqrMagnitude > 0.0001f)
        {
            ray.Normalize();
            // A bearing at the floor has nothing to film. Where it points near enough down, fall back
            // to facing rather than laying a corridor into the ground.
            if (ray.y < 0f && new Vector2(ray.x, ray.z).sqrMagnitude < 0.04f)
                return Flatten(characterBody.transform.forward);
            return ray;
        }

        var forward = characterBody.transform.forward;
        return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
    }

    static Vector3 Flatten(Vector3 line)
    {
        var flat = Vector3.ProjectOnPlane(line, Vector3.up);
        return flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
    }

    void Face()
    {
        if (characterDirection) characterDirection.forward = flat;
    }

    public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(aim);
        writer.Write(origin);
    }

    public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
    {
        base.OnDeserialize(reader);
        aim = reader.ReadVector3();
        origin = reader.ReadVector3();
        fromWire = true;
    }

    public override void Update()
    {
        base.Update();
        // The run cycle runs on the frame clock so the pose keeps moving smoothly.
        if (running && !finished) stride = Mathf.Repeat(stride + Time.deltaTime * StrideRate, Mathf.PI * 200f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();

        if (finished)
        {
            Tail();
            return;
        }

        if (!running)
        {
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.2f);

            if (!laid && fixedAge >= wind * LayFraction) Lay();
            if (laid && fixedAge >= wind) Begin();
            return;
        }

        Run();
    }

    /// <summary>The cast frame. Panes lay along the corridor, and everything caught inside catches
    /// the seal and is pinned to it until the seal opens.</summary>
    void Lay()
    {
        laid = true;
        Face();

        var film = GojoSatoruMod.Components.NaoyaFilm.Of(characterBody);
        seconds = film && film.Full ? FullFilmSealSeconds : SealSeconds;

        GojoSatoruMod.Visuals.NaoyaPanes.Along(panes, characterBody, path.PointAt, path.TangentAt,
            path.Span, Frames, GojoSatoruMod.Content.NaoyaLanguage.Colour, seconds);

        sealed_ = Inside(found, 0f, path.Span);
        for (int i = 0; i < sealed_; i++)
        {
            var victim = found[i];
            if (!victim) continue;

            GojoSatoruMod.Components.NaoyaFilm.Catch(victim, seconds);
            GojoSatoruMod.Components.NaoyaHold.Pin(victim, seconds, characterBody);

            if (i < GojoSatoruMod.Components.NaoyaSeal.MaxCases)
                GojoSatoruMod.Visuals.NaoyaGlassCase.Stand(victim, flat, seconds);
        }

        if (isAuthority)
        {
            GojoSatoruMod.Components.NaoyaFilm.Of(characterBody)?.Trace(TracedFrames);

            GojoSatoruMod.Plugin.Log.LogInfo(
                $"corridor: laid length={GojoSatoruMod.Content.StatText.Metres(path.Span)} width={GojoSatoruMod.Content.StatText.Metres(Corridor)} " +
                $"rise={Mathf.RoundToInt(path.End.y - origin.y)}m " +
                $"sealed={sealed_} walled={walledOff} seconds={seconds:0.##} traced={TracedFrames}");
        }

        var reach = NaoyaFx.Reach(characterBody, Corridor);
        var along = path.PointAt(Corridor);
        var tangent = path.TangentAt(Corridor);
        GojoSatoruMod.Visuals.JujutsuImpact.Strike(along, tangent,
            GojoSatoruMod.Content.NaoyaLanguage.Colour, reach,
            GojoSatoruMod.Visuals.JujutsuFxScale.Weight(1f), planes: false, rings: true);
        GojoSatoruMod.Visuals.JujutsuMotes.Burst(along, tangent,
            GojoSatoruMod.Content.NaoyaLanguage.Colour, reach * 0.8f,
            GojoSatoruMod.Visuals.JujutsuMoteKind.Flare, 12);
        GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(origin, 1f);
    }

    /// <summary>Leaving the wind-up: gravity comes off and he steps in. No shove, no knockback — the
    /// step IS the velocity, held at <see cref="RunSpeed"/> until there is no floor left to cross.</summary>
    void Begin()
    {
        running = true;
        runStartedAt = fixedAge;
        progress = 0f;

        GojoSatoruMod.Components.JujutsuCloseDash.IgnoreFalls(characterBody, true, false);
        fallsIgnored = true;

        if (isAuthority && characterMotor && characterMotor.useGravity)
        {
            characterMotor.useGravity = false;
            gravityHeld = true;
        }

        GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.85f);
        NaoyaFx.Afterimage(characterBody, path.TangentAt(0f));
    }

    void Run()
    {
        var here = characterBody.corePosition;
        var previous = progress;
        progress = path.Advance(here, progress, Window);
        Cross(progress);

        if (Mathf.Repeat(fixedAge, 0.07f) < Time.fixedDeltaTime)
            NaoyaFx.Afterimage(characterBody, path.TangentAt(progress));

        if (!isAuthority || !characterMotor)
        {
            if (isAuthority && fixedAge - runStartedAt >= RunCeiling) Finish(false);
            return;
        }

        Drive(here);

        // Wedged against a wall, or handed no floor: a few ticks of no ground covered ends the charge
        // where he stands.
        if (fixedAge - runStartedAt > Time.fixedDeltaTime * 2f)
            stalled = progress - previous < RunSpeed * Time.fixedDeltaTime * 0.25f ? stalled + 1 : 0;

        if (progress >= path.Span - 0.05f)
            Finish(true);
        else if (stalled >= StallTicks || fixedAge - runStartedAt >= RunCeiling)
            Finish(false);
    }

    /// <summary>Velocity along where the film is, not where the body is — it follows the turn.</summary>
    void Drive(Vector3 here)
    {
        characterMotor.moveDirection = Vector3.zero;

        var toward = Ahead(progress + LookAhead) - here;
        if (toward.sqrMagnitude < 0.0001f) toward = path.TangentAt(progress);

        var kinematic = characterMotor.Motor;
        if (kinematic) kinematic.ForceUnground(0.1f);
        characterMotor.velocity = toward.normalized * RunSpeed;
    }

    /// <summary>Where the line would be past its end: on the last tangent, so the drive stops being
    /// asked to follow a film that does not exist.</summary>
    Vector3 Ahead(float arc)
    {
        var span = path.Span;
        return arc <= span ? path.PointAt(arc) : path.PointAt(span) + path.TangentAt(span) * (arc - span);
    }

    /// <summary>Crossing a midpoint is what breaks a pane, so a long step may break more than one and
    /// a short one may break none. Each pane breaks along the corridor's tangent at that pane.</summary>
    void Cross(float along)
    {
        float pitch = path.Span / Frames;
        while (crossed < panes.Count && (crossed + 0.5f) * pitch <= along)
        {
            var pane = GojoSatoruMod.Visuals.NaoyaPanes.At(panes, crossed);
            float at = (crossed + 0.5f) * pitch;
            crossed++;
            if (!pane) continue;
            pane.Break(path.TangentAt(at), 0f);
        }

        // Every enemy inside the part of the corridor already covered breaks once.
        int caught = Inside(found, 0f, along);
        int newlyCaught = 0;
        for (int i = 0; i < caught; i++)
        {
            var victim = found[i];
            if (!victim || broken.Contains(victim)) continue;
            broken.Add(victim);
            newlyCaught++;
            Shatter(victim, arcs[i]);
        }

        if (newlyCaught <= 0 || !isAuthority) return;
        spent += newlyCaught;
        GojoSatoruMod.Components.NaoyaFilm.ReportHit(characterBody);
        if (characterBody.TryGetComponent<GojoSatoruMod.Components.CursedEnergyController>(out var energy))
            energy.RestoreFromMelee(GojoSatoruMod.Content.NaoyaSurvivor.Costs.LineRestore);
    }

    void Shatter(CharacterBody victim, float arc)
    {
        var at = victim.corePosition;
        var pointing = path.TangentAt(arc);
        GojoSatoruMod.Visuals.NaoyaGlassCase.Break(victim);
        GojoSatoruMod.Visuals.JujutsuImpact.Strike(at, pointing,
            GojoSatoruMod.Content.NaoyaLanguage.Colour, NaoyaFx.Reach(characterBody, 2.1f), GojoSatoruMod.Visuals.JujutsuFxScale.Weight(BreakCoefficient), planes: false, rings: true);
        GojoSatoruMod.Visuals.JujutsuMotes.Burst(at, pointing,
            GojoSatoruMod.Content.NaoyaLanguage.Colour, NaoyaFx.Reach(characterBody, 1.5f),
            GojoSatoruMod.Visuals.JujutsuMoteKind.Flare, 8);
        GojoSatoruMod.Content.JujutsuGlassSfx.PlayShatter(at, 1.8f, 0.3f);

        if (!UnityEngine.Networking.NetworkServer.active) return;

        var health = victim.healthComponent;
        if (!health) return;

        // A body already framed or cracked takes the heavier break; a framed one also bleeds.
        bool framed =
            GojoSatoruMod.Content.NaoyaBuffs.Framed && victim.HasBuff(GojoSatoruMod.Content.NaoyaBuffs.Framed);
        float multiplier = framed ||
            (GojoSatoruMod.Content.NaoyaBuffs.Cracked && victim.HasBuff(GojoSatoruMod.Content.NaoyaBuffs.Cracked))
            ? GojoSatoruMod.Components.NaoyaFilm.SealedWeight : 1f;

        GojoSatoruMod.Components.NaoyaFilm.ShatterFrame(victim);
        GojoSatoruMod.Components.NaoyaHold.LetGo(victim);

        GojoDamageUtility.ApplyDamage(
            base.gameObject, health, damageStat * BreakCoefficient * multiplier, pointing * 2400f + Vector3.up * 700f,
            RollCrit(), 1f, DamageTypeCombo.GenericUtility | DamageType.Silent, DamageColorIndex.Default,
            GojoSatoruMod.Content.NaoyaLanguage.Colour);

        if (framed)
            for (int i = 0; i < NaoyaShatterState.SealedBleeds; i++) DotController.InflictDot(victim.gameObject, base.gameObject, null, DotController.DotIndex.Bleed, NaoyaShatterState.BleedSeconds, 1f);
    }

    int Inside(List<CharacterBody> into, float from, float to)
    {
        into.Clear();
        arcs.Clear();
        walledOff = 0;

        var all = CharacterBody.readOnlyInstancesList;
        if (all == null) return 0;

        var team = GetTeam();
        for (int i = 0; i < all.Count; i++)
        {
            var body = all[i];
            if (!body || body.teamComponent == null || body.teamComponent.teamIndex == team) continue;
            if (!body.healthComponent || !body.healthComponent.alive) continue;

            float reach = Corridor + body.radius;
            if (!path.Anywhere(body.corePosition, reach)) continue;

            // Where along the corridor it sits, within the covered interval.
            if (path.Closest(body.corePosition, from, to, out float point) > reach) continue;

            // A domain barrier between Naoya and the body keeps it out of the corridor.
            if (GojoSatoruMod.Components.DomainBarrier.Divides(characterBody, body) != null)
            {
                walledOff++;
                continue;
            }

            into.Add(body);
            arcs.Add(point);
        }

        return into.Count;
    }

    /// <summary>Stop — deliberately, or because the floor ran out. He keeps what he carried and
    /// hands it off near enough straight.</summary>
    void Finish(bool ranOut)
    {
        // Reaching the end breaks whatever is left along the corridor.
        if (ranOut) Cross(path.Span);

        finished = true;
        finishedAt = fixedAge;
        Release();

        if (characterMotor)
        {
            // No vertical speed he did not bring himself.
            var vel = characterMotor.velocity;
            vel.x *= ExitSpeedShare;
            vel.z *= ExitSpeedShare;
            vel.y = Mathf.Min(0f, vel.y);
            characterMotor.velocity = vel;
            characterMotor.disableAirControlUntilCollision = true;
        }

        GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.7f);
        NaoyaFx.Afterimage(characterBody, path.TangentAt(progress));

        if (!isAuthority) return;
        GojoSatoruMod.Plugin.Log.LogInfo(ranOut
            ? $"corridor: ran out progress={progress:0.#}m " +
              $"span={path.Span:0.#}m broke={spent}/{sealed_} " +
              $"each={GojoSatoruMod.Content.StatText.Percent(BreakCoefficient)}"
            : $"corridor: stopped progress={progress:0.#}m " +
              $"span={path.Span:0.#}m broke={spent}/{sealed_} rest=standing");
    }

    /// <summary>Hand gravity back.</summary>
    void Release()
    {
        if (!gravityHeld) return;
        gravityHeld = false;
        if (characterMotor) characterMotor.useGravity = true;
    }

    /// <summary>The run is over but the body is still gliding — let it, and end the state once it
    /// has settled, so the model's recover pose has time to read instead of popping off mid-run.</summary>
    void Tail()
    {
        if (isAuthority && characterMotor) characterMotor.moveDirection = Vector3.zero;
        if (fixedAge >= finishedAt + Recover && isAuthority) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        // Break whatever was walked through since the last step, even when the state ends without
        // a Finish, then close the corridor.
        if (running && characterBody && path != null)
            Cross(path.Advance(characterBody.corePosition, progress, path.Span));
        GojoSatoruMod.Visuals.NaoyaPanes.Close(panes, flat, false);

        if (!finished && running && characterMotor && isAuthority)
        {
            var vel = characterMotor.velocity;
            vel.x = 0f;
            vel.z = 0f;
            vel.y = Mathf.Min(0f, vel.y);
            characterMotor.velocity = vel;
        }

        Release();

        if (fallsIgnored)
        {
            GojoSatoruMod.Components.JujutsuCloseDash.IgnoreFalls(characterBody, false, true);
            fallsIgnored = false;
        }

        base.OnExit();
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
}

/*
 * Runs a timed key-press skill: each round lights one direction from a four-slot queue, and the
 * first new Left, Down or Right press that Update latches is judged in FixedUpdate. A right answer
 * that can pay its energy banks frames, changes speed by how fast it came, and launches a one-tick
 * burst step along a turn-limited aim, while damage sweeps and seals are laid every two corridor
 * widths along the path. A wrong key, a timeout, a bail, an unpaid step or a stalled step all end
 * through Finish. Only a wrong key, or a stall that covered under a quarter of its step, becomes a
 * botch that holds the body in a self-freeze before it returns to main. Only the authority reads
 * input and moves the body; observers get the opening heading by serialization and later segments
 * through AcceptSegment.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Trace: answer the queued directions in order within the key window. Each right answer
    /// steps the body forward along the aim and picks up speed; a wrong key or a stalled step
    /// ends the run in a short self-freeze.
    /// </summary>
    public sealed class NaoyaTraceState : BaseSkillState, GojoSatoruMod.Visuals.IPosedState
    {
        /// <summary>
        /// The answer window: FixedUpdate ends the run once Elapsed divided by this reaches 1.
        /// </summary>
        internal const float KeySeconds = 2.5f;
        /// <summary>
        /// One step is the distance that speed would cover in this time: speed × 5/60 × windUp, so
        /// 60 at full wind-up gives a 5-unit step.
        /// </summary>
        internal const float StepSeconds = 5f / 60f;
        internal const float MinSpeed = 40f;
        internal const float MaxSpeed = 90f;
        /// <summary>
        /// 90 × 5/60 = 7.5 units, and 40 × 5/60 ≈ 3.33 units.
        /// </summary>
        internal const float MaxStep = MaxSpeed * StepSeconds;
        internal const float MinStep = MinSpeed * StepSeconds;
        /// <summary>
        /// windUp eases from WindUpStart to 1 over this many seconds of state age, and it scales
        /// the step span, the published speed and the exit coast.
        /// </summary>
        internal const float WindUpSeconds = 2f;
        internal const float WindUpStart = 0.35f;
        /// <summary>
        /// This is both the queue length and the number of frames each paid answer banks; Bank caps
        /// the total at six times this, 24.
        /// </summary>
        internal const int FramesPerSegment = 4;
        /// <summary>
        /// Multiplied with damageStat, the weight from Weigh and the pace bonus to give each
        /// sweep's damage.
        /// </summary>
        internal const float Coefficient = 10f;
        /// <summary>
        /// The radius of each sweep and seal; centres are spaced at twice this, 5.2 units apart.
        /// </summary>
        internal const float Corridor = 2.6f;
        /// <summary>
        /// Answers at or under QuickSeconds give pace 1 and answers at or over SlowSeconds give
        /// pace 0. At 1.3 s the pace is 0.5, so speed changes by Lerp(-8, 14, 0.5) = +3.
        /// </summary>
        internal const float QuickSeconds = 0.8f;
        internal const float SlowSeconds = 1.8f;
        internal const float SpeedGain = 14f;
        internal const float SpeedBleed = 8f;
        /// <summary>The answer scales each sweep by 1 + 50%*pace.</summary>
        internal const float PaceDamageBonus = 0.5f;
        /// <summary>Between steps the next line may turn up to this far.</summary>
        internal const float TurnLimit = 70f;
        /// <summary>
        /// After StepGraceTicks ticks a step that has covered less than this share of StepSpan
        /// counts as a crash. At a span of 7.5 that threshold is 3.75.
        /// </summary>
        internal const float StallFraction = 0.5f;
        private const int StepGraceTicks = 3;

        /// <summary>
        /// A ghost is cast each time the body has moved this share of a step from the last one, for
        /// example every 6 units at a 7.5 span.
        /// </summary>
        private const float TrailShare = 0.8f;
        /// <summary>
        /// A crash is a botch only below this share of the step: at a 7.5 span, stopping after 1
        /// unit botches, while stopping after 2 units ends cleanly.
        /// </summary>
        internal const float CompletionShare = 0.25f;
        internal const float SelfFreezeSeconds = 0.75f;
        /// <summary>
        /// The coast after an early exit moves at speed × windUp × 0.2, so 90 at full wind-up
        /// leaves 18.
        /// </summary>
        private const float ExitSpeedShare = 0.2f;

        /// <summary>
        /// A hard cap on a round. It is the only time limit on the authority branch that has no
        /// motor.
        /// </summary>
        private const float SegmentCeiling = 3f;
        /// <summary>
        /// Advances the stride phase per second on observers; the authority instead adds 1.25 at
        /// each step.
        /// </summary>
        private const float StrideRate = 15f;
        /// <summary>
        /// Reports a stride pose that takes part in posing, with its phase following stride, until
        /// the run finishes.
        /// </summary>
        GojoSatoruMod.Visuals.GojoCpuPose GojoSatoruMod.Visuals.IPosedState.Pose => GojoSatoruMod.Visuals.GojoCpuPose.Stride;
        float GojoSatoruMod.Visuals.IPosedState.PosePhase => this.stride;
        float GojoSatoruMod.Visuals.IPosedState.PoseBob => 0f;
        float GojoSatoruMod.Visuals.IPosedState.PosePitch => 0f;
        bool GojoSatoruMod.Visuals.IPosedState.HoldsSlashPose => false;
        int GojoSatoruMod.Visuals.IPosedState.PosePriority => 20;
        bool GojoSatoruMod.Visuals.IPosedState.DrivesPose => !finished;
        private Vector3 heading;        // the step now under way (next-step deviation can turn it later, clamped)
        /// <summary>
        /// Set by OnDeserialize so that OnEnter keeps the received heading instead of reading this
        /// peer's aim.
        /// </summary>
        private bool fromWire;

        /// <summary>
        /// origin marks where the current step began; lastPoint feeds the per-tick ground distance;
        /// lastBlow anchors the spacing of sweeps.
        /// </summary>
        private Vector3 origin;
        private Vector3 lastPoint;
        private Vector3 lastBlow;
        private float travelled;        // distance covered this step, ground-projected
        private float covered;          // distance completed in earlier steps
        /// <summary>
        /// Makes sure OnExit undoes IgnoreFalls once, and only if OnEnter turned it on.
        /// </summary>
        private bool fallsIgnored;

        /// <summary>
        /// The frames banked so far, from 0 up to 24, which are passed to the check on each round.
        /// </summary>
        private int tracedFrames;
        /// <summary>
        /// Counts the steps taken; it starts at 1, rises on every paid answer and on every remote
        /// segment, and appears in logs and in Begin.
        /// </summary>
        private int segment = 1;
        private float segmentStartedAt;     // fixedAge when the open segment's round started
        /// <summary>
        /// The upcoming directions; slot 0 is the one asked this round, and Deal keeps the slots in
        /// the cycle Left → Down → Right.
        /// </summary>
        private readonly NaoyaTraceCheck.Way[] queue = new NaoyaTraceCheck.Way[FramesPerSegment];
        private NaoyaTraceCheck.Way asked;
        private bool attempted;                     // the segment resolves exactly once
        /// <summary>
        /// The first new press in this window, written by Update and used up by FixedUpdate. Latch
        /// refuses a second press until this is cleared.
        /// </summary>
        private NaoyaTraceCheck.Way pressed = NaoyaTraceCheck.Way.None;
        /// <summary>
        /// These flags keep the last seen key state, so that only a key going from up to down can
        /// answer.
        /// </summary>
        private bool downHeld, leftHeld, rightHeld;
        /// <summary>
        /// The Time.time at which the round opened; answeredIn is measured from it in frame time,
        /// not in fixedAge.
        /// </summary>
        private float litAt;
        private float answeredIn;       // from the second is lit
        private bool bailed;            // jump or Skill3, read from the level
        /// <summary>
        /// jumpHeld and shiftHeld work the same way for bails, so only a fresh press of jump or
        /// Skill3 bails.
        /// </summary>
        private bool jumpHeld;
        private bool shiftHeld;
        /// <summary>
        /// Marks an exit by bail or by lack of energy, which stops Finish from logging a crash.
        /// </summary>
        private bool leftEarly;
        private float speed = MinSpeed;
        private float windUp = WindUpStart;
        /// <summary>
        /// Set to -1 when no step is in flight. Advance sets it to 0 and FixedUpdate counts it up
        /// to StepGraceTicks before the stall test.
        /// </summary>
        private int stepAge = -1;
        /// <summary>
        /// Held only on the authority, so every check?. call does nothing on observers.
        /// </summary>
        private NaoyaTraceCheck check;
        private Vector3 lastGhost;
        private bool drawn;
        private float stride;
        /// <summary>
        /// The seal anchor is placed by the first SealAlong call, and freezing starts only from the
        /// call after it.
        /// </summary>
        private Vector3 lastSealAt;
        private bool sealing;

        private bool finished;
        private bool botched;
        private bool missed;
        private float finishedAt;

        public override void OnEnter()
        {
            base.OnEnter();
            // The authority takes its opening heading from its own aim with no turn limit;
            // observers already hold it from OnDeserialize.
            if (!this.fromWire)
            {
                this.heading = this.Aim(true);
            }
            this.characterBody.SetAimTimer(3.75f);
            this.Face();
            // The step origin, the distance anchor and the sweep anchor all start at the cast
            // point.
            this.origin = this.characterBody.corePosition;
            this.lastPoint = this.origin;
            this.lastBlow = this.origin;
            GojoSatoruMod.Visuals.GojoModelAnimator.Find(this.characterBody)?.ClearAttackPose();
            this.check = this.isAuthority ? this.characterBody.GetComponent<NaoyaTraceCheck>() : null;
            this.jumpHeld = true;   // the press that casts this must not read as a bail by itself
            this.shiftHeld = true;
            // Seeds the held flags so that a direction key already down at cast neither answers
            // nor becomes the first letter asked.
            this.Hands();
            // Turned off again in OnExit, which runs whatever way the state ends.
            JujutsuCloseDash.IgnoreFalls(this.characterBody, true);
            this.fallsIgnored = true;
            // The first round deals a fresh queue, and this reads the seeded held flags through
            // Start.
            this.OpenCheck(first: true);
            JujutsuSfxAssets.PlayHeavyWhoosh(this.characterBody.corePosition, 0.9f);
            NaoyaFx.Afterimage(this.characterBody, this.heading);
            if (this.isAuthority)
            {
                NaoyaFx.LogCast("trace", this.activatorSkillSlot, this.characterBody);
            }
        }

        private void Face()
        {
            // With no direction component the method does nothing, and a heading that is nearly
            // vertical leaves the facing unchanged.
            if (!this.characterDirection)
            {
                return;
            }
            Vector3 forward = Vector3.ProjectOnPlane(this.heading, Vector3.up);
            if (forward.sqrMagnitude > 0.0001f)
            {
                this.characterDirection.forward = forward.normalized;
            }
        }


        private void Drive()
        {
            if (!this.characterMotor)
            {
                return;
            }
            // Sets the velocity so that the motor covers StepSpan in one tick: a 7.5-unit span at
            // 1/60 s is 450 units per second. The Hold on the next tick takes the horizontal part
            // away again. When airborne only a downward vertical speed is kept, and on the ground
            // it is zero.
            this.characterMotor.moveDirection = Vector3.zero;
            float rise = this.characterMotor.isGrounded ? 0f : Mathf.Min(0f, this.characterMotor.velocity.y);
            this.characterMotor.velocity = this.heading * this.Burst + Vector3.up * rise;
        }

        /// <summary>The speed that covers one step in a single physics tick.</summary>
        private float Burst => this.StepSpan / Mathf.Max(0.0001f, Time.fixedDeltaTime);

        /// <summary>
        /// Runs on every authority tick before any step, so the body moves sideways only by the
        /// single-tick burst from Drive. It keeps falling but drops any upward speed. The caller
        /// must already have checked characterMotor.
        /// </summary>
        private void Hold()
        {
            this.characterMotor.moveDirection = Vector3.zero;
            Vector3 velocity = this.characterMotor.velocity;
            velocity.x = 0f;
            velocity.z = 0f;
            velocity.y = Mathf.Min(0f, velocity.y);
            this.characterMotor.velocity = velocity;
        }

        private void SealAlong(Vector3 here)
        {
            // Runs on the server only, and stops once the run has finished.
            if (!NetworkServer.active || this.finished)
            {
                return;
            }
            if (!this.sealing)
            {
                this.sealing = true;
                this.lastSealAt = here;
                return;
            }
            // Works like the sweep spacing in FixedUpdate: after moving 12 units, seals land at
            // 5.2 and 10.4, and the 1.6 left over stays between lastSealAt and the body for the
            // next call.
            Vector3 span = here - this.lastSealAt;
            float length = span.magnitude;
            if (length < NaoyaTraceState.Corridor * 2f)
            {
                return;
            }
            Vector3 along = span / length;
            NaoyaFilm film = NaoyaFilm.Of(this.characterBody);
            // With no film component each freeze lasts 1 s.
            float seconds = film ? film.FreezeLength : 1f;
            int frozen = 0;
            while (length >= NaoyaTraceState.Corridor * 2f)
            {
                this.lastSealAt += along * (NaoyaTraceState.Corridor * 2f);
                length -= NaoyaTraceState.Corridor * 2f;
                frozen += NaoyaFilm.Freeze(this.GetTeam(), this.lastSealAt, NaoyaTraceState.Corridor, seconds, this.characterBody);
            }
            if (frozen > 0)
            {
                Plugin.Log.LogInfo($"trace: sealed count={frozen} line={this.segment} " +
                                   $"seconds={seconds:0.##}");
            }
        }

        private Vector3 Aim(bool first)
        {
            // Uses the aim ray flattened onto the ground. If it points nearly straight up or down,
            // it falls back to the body's forward on the first step, or to the current heading on
            // later ones.
            Vector3 aim = Vector3.ProjectOnPlane(this.GetAimRay().direction.normalized, Vector3.up);
            if (aim.sqrMagnitude < 0.0001f)
            {
                aim = Vector3.ProjectOnPlane(first ? this.characterBody.transform.forward : this.heading, Vector3.up);
            }
            if (aim.sqrMagnitude < 0.0001f)
            {
                return first ? Vector3.ProjectOnPlane(this.characterBody.transform.forward, Vector3.up).normalized
                             : this.heading;
            }
            aim.Normalize();
            // Only later steps go through Held, so the opening direction may point anywhere.
            return first ? aim : this.Held(aim);
        }

        /// <summary>The next line gets at most TurnLimit from where this one was running.</summary>
        private Vector3 Held(Vector3 wanted)
        {
            // Measures the signed angle about up from the current run. Within ±70° the wanted line
            // is kept; beyond that the run is rotated 70° toward the same side, so a 100° request
            // turns only 70°. A heading with no ground part passes the wanted line through
            // unchanged.
            Vector3 run = Vector3.ProjectOnPlane(this.heading, Vector3.up);
            if (run.sqrMagnitude < 0.0001f)
            {
                return wanted;
            }
            run.Normalize();
            float turn = Vector3.SignedAngle(run, wanted, Vector3.up);
            return Mathf.Abs(turn) <= NaoyaTraceState.TurnLimit ? wanted
                : Quaternion.AngleAxis(Mathf.Sign(turn) * NaoyaTraceState.TurnLimit, Vector3.up) * run;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Only the heading is sent; speed and later segments reach observers through
            // AcceptSegment.
            writer.Write(this.heading);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.heading = reader.ReadVector3();
            this.fromWire = true;
            this.windUp = 1f;   // the observer reads none of its own input
        }

        public override void Update()
        {
            base.Update();
            if (!this.isAuthority)
            {
                // The stride phase wraps at 200π so it stays small while still cycling.
                this.stride = Mathf.Repeat(this.stride + Time.deltaTime * StrideRate, Mathf.PI * 200f);
            }
            if (!this.isAuthority || !this.inputBank)
            {
                return;
            }
            // Skill3 is read even after the run has finished, so a press there is still claimed;
            // it only sets bailed while the run is live.
            bool bail = this.inputBank.skill3.down;
            if (bail && !this.shiftHeld)
            {
                if (!this.finished)
                {
                    this.bailed = true;
                }
                this.inputBank.skill3.hasPressBeenClaimed = true;
            }
            this.shiftHeld = bail;
            if (this.finished)
            {
                return;
            }
            // Direction keys and jump are read only while the run is live.
            this.Latch(this.inputBank.rawMoveDown.down, ref this.downHeld, NaoyaTraceCheck.Way.Down);
            this.Latch(this.inputBank.rawMoveLeft.down, ref this.leftHeld, NaoyaTraceCheck.Way.Left);
            this.Latch(this.inputBank.rawMoveRight.down, ref this.rightHeld, NaoyaTraceCheck.Way.Right);
            bool leap = this.inputBank.jump.down;
            if (leap && !this.jumpHeld)
            {
                if (!this.finished)
                {
                    this.bailed = true;
                }
                this.inputBank.jump.hasPressBeenClaimed = true;
            }
            this.jumpHeld = leap;
        }

        private void Latch(bool down, ref bool held, NaoyaTraceCheck.Way way)
        {
            // Only a rising edge counts, and only when no press is already waiting. The time taken
            // is measured from when the round opened and is never negative.
            if (down && !held && this.pressed == NaoyaTraceCheck.Way.None)
            {
                this.pressed = way;
                this.answeredIn = Mathf.Max(0f, Time.time - this.litAt);
            }
            // Updated on every call, whether or not the press was taken, so the next edge is
            // judged correctly.
            held = down;
        }

        private void Hands()
        {
            if (!this.inputBank)
            {
                return;
            }
            this.downHeld = this.inputBank.rawMoveDown.down;
            this.leftHeld = this.inputBank.rawMoveLeft.down;
            this.rightHeld = this.inputBank.rawMoveRight.down;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // After Finish each tick goes to Tail, which either leaves at once or holds the
            // self-freeze.
            if (this.finished)
            {
                this.Tail();
                return;
            }
            if (!this.drawn)
            {
                this.drawn = true;
                this.lastGhost = this.characterBody.corePosition;
            }
            // Ghosts and seals follow the body on every peer, using each peer's own StepSpan.
            this.Trail(this.characterBody.corePosition);
            this.SealAlong(this.characterBody.corePosition);
            if (!this.isAuthority || !this.characterMotor)
            {
                // An authority with no motor cannot step, so the only end it gets is the ceiling.
                if (this.isAuthority && this.Elapsed >= SegmentCeiling)
                {
                    this.Finish(crashed: false);
                }
                return;
            }

            Vector3 here = this.characterBody.corePosition;
            if (this.bailed)
            {
                // A bail is handled before Hold, so StepOff's coast is not overwritten on this
                // tick.
                this.bailed = false;
                this.StepOff();
                return;
            }
            this.Hold();
            this.travelled += Vector3.ProjectOnPlane(here - this.lastPoint, Vector3.up).magnitude;
            this.lastPoint = here;
            // This counts the ticks after Advance. On the third one the step is judged: blocked
            // short of half its span, it sweeps where the body stands and ends as a crash.
            if (this.stepAge >= 0 && ++this.stepAge >= StepGraceTicks)
            {
                this.stepAge = -1;
                if (this.travelled < this.StepSpan * NaoyaTraceState.StallFraction)
                {
                    this.Sweep(here);
                    this.Finish(crashed: true);
                    return;
                }
            }

            // Lays sweep centres every 5.2 units in a straight line from lastBlow toward the body
            // and carries the remainder forward, so a fast step leaves evenly spaced hits.
            Vector3 sinceBlow = here - this.lastBlow;
            float length = sinceBlow.magnitude;
            if (length >= NaoyaTraceState.Corridor * 2f)
            {
                Vector3 along = sinceBlow / length;
                while (length >= NaoyaTraceState.Corridor * 2f)
                {
                    this.lastBlow += along * (NaoyaTraceState.Corridor * 2f);
                    length -= NaoyaTraceState.Corridor * 2f;
                    this.Sweep(this.lastBlow);
                }
            }
            float elapsedShare = this.Elapsed / NaoyaTraceState.KeySeconds;
            // The check gets the share of the window that is left, from 1 down to 0, and the
            // banked frames.
            this.check?.Advance(1f - Mathf.Clamp01(elapsedShare), this.tracedFrames);
            if (this.pressed != NaoyaTraceCheck.Way.None)
            {
                NaoyaTraceCheck.Way answer = this.pressed;
                this.pressed = NaoyaTraceCheck.Way.None;
                // A resolved attempt has either ended the run or opened a new round, so the
                // timeout test must not run on this tick.
                if (this.Attempt(answer, this.answeredIn))
                {
                    return;
                }
            }
            // A timeout ends with crashed set to false and missed unset, so it never botches.
            if (elapsedShare >= 1f || this.Elapsed >= SegmentCeiling)
            {
                this.Finish(crashed: false);
                Plugin.Log.LogInfo($"trace: letter lapsed line={this.segment} " +
                                   $"frames={this.tracedFrames} charged=none");
            }
        }

        /// <summary>How long this attempt has been open.</summary>
        private float Elapsed => this.fixedAge - this.segmentStartedAt;

        private void Coast()
        {
            if (this.characterMotor)
            {
                // Keeps the vertical speed and gives a small carry along the heading. Callers run
                // it after Finish, which would otherwise zero this velocity.
                this.characterMotor.velocity = this.heading * this.speed * this.windUp * NaoyaTraceState.ExitSpeedShare
                                               + Vector3.up * this.characterMotor.velocity.y;
            }
            JujutsuSfxAssets.PlayHeavyWhoosh(this.characterBody.corePosition, 0.7f);
            NaoyaFx.Afterimage(this.characterBody, this.heading);
        }

        private void StepOff()
        {
            this.leftEarly = true;
            // A step counts as crossing only during the grace ticks after Advance, and only then
            // does the body coast on.
            bool crossing = this.stepAge >= 0;
            this.Finish(crashed: false);
            if (crossing)
            {
                this.Coast();
            }
            Plugin.Log.LogInfo($"trace: stepped off line={this.segment} " +
                               $"frames={this.tracedFrames} banked=none charged=none");
        }

        private bool Attempt(NaoyaTraceCheck.Way answer, float took)
        {
            // Each round resolves once, and OpenCheck clears this for the next round.
            if (this.attempted)
            {
                return false;
            }
            this.attempted = true;
            // A wrong key sets missed, which makes Finish botch.
            if (answer != this.asked)
            {
                this.missed = true;
                this.check?.Missed();
                this.Finish(crashed: false);
                Plugin.Log.LogInfo($"trace: wrong key asked={this.asked} given={answer} " +
                                   $"took={took:0.###}s line={this.segment} " +
                                   $"frames={this.tracedFrames} sealed=self");
                return true;
            }
            // A right key that cannot be paid ends cleanly: it banks nothing and costs no
            // self-freeze.
            if (!this.Buy())
            {
                this.leftEarly = true;
                bool crossing = this.stepAge >= 0;
                this.Finish(crashed: false);
                if (crossing)
                {
                    this.Coast();
                }
                Plugin.Log.LogInfo($"trace: out of energy asked={this.asked} line={this.segment} " +
                                   $"step={1.5f:0.#} " +
                                   $"frames={this.tracedFrames}");
                return true;
            }
            this.Bank();
            // The answer time is mapped to a pace, where 0.8 s or quicker gives 1 and 1.8 s or
            // slower gives 0.
            this.Advance(Mathf.InverseLerp(NaoyaTraceState.SlowSeconds, NaoyaTraceState.QuickSeconds, took));
            return true;
        }

        private bool Buy()
        {
            CursedEnergyController energy = this.characterBody ? this.characterBody.GetComponent<GojoSatoruMod.Components.CursedEnergyController>() : null;
            // A body with no energy controller counts as paid.
            return !energy || energy.TrySpendPriced(1.5f);
        }

        private void Bank()
        {
            if (!this.isAuthority)
            {
                return;
            }
            // Adds 4 frames up to the cap of 24, so the seventh and later answers add nothing
            // here, though the film still gets Trace(4).
            this.tracedFrames = Mathf.Min(this.tracedFrames + NaoyaTraceState.FramesPerSegment, FramesPerSegment * 6);
            NaoyaFilm.Of(this.characterBody)?.Trace(NaoyaTraceState.FramesPerSegment);
        }

        private void Advance(float pace)
        {
            // This is read before the increment, so the first answer re-aims freely and later ones
            // are limited to TurnLimit.
            bool first = this.segment == 1;
            this.segment++;
            float step = Mathf.Lerp(-NaoyaTraceState.SpeedBleed, NaoyaTraceState.SpeedGain, Mathf.Clamp01(pace));
            bool pushed = step > 0f;
            // Speed stays within 40–90, so a slow answer at 40 changes nothing.
            this.speed = Mathf.Clamp(this.speed + step, NaoyaTraceState.MinSpeed, NaoyaTraceState.MaxSpeed);
            this.heading = this.Aim(first);
            this.Face();
            this.characterBody.SetAimTimer(3.75f);
            this.origin = this.characterBody.corePosition;
            this.lastPoint = this.origin;
            // The finished step's distance moves into covered, and travelled restarts at zero for
            // the stall and botch tests of this step.
            this.covered += this.travelled;
            this.travelled = 0f;
            // windUp follows total state age, not the step count: an answer at 1 s gives
            // smoothstep(0.5) = 0.5, so windUp = 0.35 + 0.65 × 0.5 = 0.675.
            this.windUp = Mathf.Lerp(NaoyaTraceState.WindUpStart, 1f,
                    Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(this.fixedAge / NaoyaTraceState.WindUpSeconds)));
            // Starts the grace count and launches the burst. Both come after re-aiming so that the
            // step runs along the new heading.
            this.stepAge = 0;
            this.Drive();
            this.stride = Mathf.Repeat(this.stride + 1.25f, Mathf.PI * 200f);
            this.lastGhost = this.origin;
            // The next round is opened before publishing, so the check shows the new queue and
            // span.
            this.OpenCheck(first: false);
            // Sends speed × windUp. With windUp fixed at 1 on observers, their StepSpan matches
            // the authority's.
            NaoyaTraceCheck.Publish(this.characterBody, this.origin, this.heading, this.speed * this.windUp, false);
            JujutsuSfxAssets.PlayHeavyWhoosh(this.origin, Mathf.Lerp(0.85f, 1.15f, this.Pace));
            NaoyaFx.Afterimage(this.characterBody, this.heading);
            // Rush motes appear only when the answer raised the speed.
            if (pushed)
            {
                GojoSatoruMod.Visuals.JujutsuMotes.Burst(
                    this.origin, this.heading, NaoyaLanguage.Colour,
                    NaoyaFx.Reach(this.characterBody, 1.2f), JujutsuMoteKind.Rush, 8);
            }
        }

        /// <summary>1 at MaxSpeed, 0 at MinSpeed.</summary>
        private float Pace => Mathf.InverseLerp(NaoyaTraceState.MinSpeed, NaoyaTraceState.MaxSpeed, this.speed);

        /// <summary>
        /// At speed 40 and the starting windUp of 0.35 this is 40 × 5/60 × 0.35 ≈ 1.17 units, and
        /// at 90 with full wind-up it is 7.5.
        /// </summary>
        private float StepSpan => this.speed * NaoyaTraceState.StepSeconds * this.windUp;

        private void RemoteSegment(Vector3 from, Vector3 along, float ran)
        {
            // Segments that arrive after the run has finished, or that carry no direction, are
            // ignored.
            if (this.finished || along.sqrMagnitude < 0.0001f)
            {
                return;
            }
            this.segment++;
            // A speed of zero or less keeps the old value.
            this.speed = ran > 0f ? ran : this.speed;
            this.heading = along.normalized;
            this.origin = from;
            this.Face();
            // Counts as drawn and resets the ghost anchor so the trail restarts from the segment's
            // start.
            this.drawn = true;
            this.lastGhost = from;
            NaoyaFx.Afterimage(this.characterBody, this.heading);
        }

        private void Trail(Vector3 here)
        {
            float mark = this.StepSpan * NaoyaTraceState.TrailShare;
            // Spacing is measured on the ground plane, and a span under 0.01 casts no ghosts at
            // all.
            if (mark < 0.01f || Vector3.ProjectOnPlane(here - this.lastGhost, Vector3.up).sqrMagnitude < mark * mark)
            {
                return;
            }
            this.lastGhost = here;
            NaoyaGhosts.Cast(this.characterBody, NaoyaLanguage.Colour);
            JujutsuSfxAssets.PlayMeleeLight(here);
        }

        private void OpenCheck(bool first)
        {
            // Resets every per-round field before dealing, so a press from the previous round
            // cannot answer this one.
            this.segmentStartedAt = this.fixedAge;
            this.attempted = false;
            this.pressed = NaoyaTraceCheck.Way.None;
            this.litAt = Time.time;
            this.answeredIn = 0f;
            this.Hands();
            this.Deal(first);
            // The asked letter is read after Deal, since Deal changes slot 0.
            this.asked = this.queue[0];
            this.check?.Begin(this.queue, this.segment, this.tracedFrames, this.StepSpan);
        }

        private void Deal(bool first)
        {
            // The first round fills the queue in cycle order from Start, for example Down, Right,
            // Left, Down.
            if (first)
            {
                this.queue[0] = this.Start();
                for (int i = 1; i < this.queue.Length; i++)
                {
                    this.queue[i] = After(this.queue[i - 1]);
                }
                return;
            }
            // Later rounds shift the queue left by one and add the letter that follows the old
            // last one, so [Down, Right, Left, Down] becomes [Right, Left, Down, Right].
            for (int i = 0; i < this.queue.Length - 1; i++)
            {
                this.queue[i] = this.queue[i + 1];
            }
            this.queue[this.queue.Length - 1] = After(this.queue[this.queue.Length - 2]);
        }

        private static NaoyaTraceCheck.Way After(NaoyaTraceCheck.Way letter)
        {
            // Right and None both lead to Left.
            switch (letter)
            {
                case NaoyaTraceCheck.Way.Left:
                    return NaoyaTraceCheck.Way.Down;
                case NaoyaTraceCheck.Way.Down:
                    return NaoyaTraceCheck.Way.Right;
                default:
                    return NaoyaTraceCheck.Way.Left;
            }
        }

        /// <summary>The first letter is one whose key is not already held.</summary>
        private NaoyaTraceCheck.Way Start()
        {
            if (!this.leftHeld)
            {
                return NaoyaTraceCheck.Way.Left;
            }
            if (!this.downHeld)
            {
                return NaoyaTraceCheck.Way.Down;
            }
            if (!this.rightHeld)
            {
                return NaoyaTraceCheck.Way.Right;
            }
            // If all three keys are held, Left is asked anyway.
            return NaoyaTraceCheck.Way.Left;
        }

        private void Sweep(Vector3 at)
        {
            if (this.isAuthority)
            {
                // The damage bonus runs from 1 at MinSpeed to 1.5 at MaxSpeed.
                float weight = NaoyaFilm.Weigh(this.GetTeam(), at, NaoyaTraceState.Corridor);
                float bonus = 1f + NaoyaTraceState.PaceDamageBonus * this.Pace;
                // When at least one target is hit, the hit is reported once and energy is restored
                // once for this sweep, however many targets it struck.
                if (GojoMeleeAttackUtility.FireRadial(this.gameObject, this.characterBody, this.GetTeam(), at, NaoyaTraceState.Corridor,
                        this.damageStat * NaoyaTraceState.Coefficient * weight * bonus, 600f, 260f, this.RollCrit(),
                        DamageTypeCombo.GenericUtility, default(ProcChainMask)) > 0)
                {
                    NaoyaFilm.ReportHit(this.characterBody);
                    this.characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(NaoyaSurvivor.Costs.LineRestore);
                }
                List<CharacterBody> sealedBodies = new List<CharacterBody>(8);
                int count = NaoyaSeal.Sealed(this.GetTeam(), at, NaoyaTraceState.Corridor, sealedBodies);
                if (count > 0)
                {
                    NaoyaFilm film = NaoyaFilm.Of(this.characterBody);
                    float seconds = film ? film.FreezeLength : 1f;
                    // Glass cases are stood for no more than NaoyaSeal.MaxCases of the bodies
                    // found, facing along the heading.
                    for (int i = 0; i < count && i < NaoyaSeal.MaxCases; i++)
                    {
                        NaoyaGlassCase.Stand(sealedBodies[i], this.heading, seconds, null);
                    }
                }
            }
            // The motes spray back against the heading at the sweep point.
            JujutsuMotes.Burst(at, -this.heading, NaoyaLanguage.Colour,
                NaoyaFx.Reach(this.characterBody, NaoyaTraceState.Corridor * 0.7f), JujutsuMoteKind.Rush, 5);
        }

        private void Finish(bool crashed)
        {
            this.finished = true;
            this.finishedAt = this.fixedAge;
            // A wrong key always botches. A crash botches only when the step covered under a
            // quarter of its span, and timeouts and bails never do.
            this.botched = this.missed || (crashed && this.travelled < this.StepSpan * NaoyaTraceState.CompletionShare);
            this.check?.Close();
            if (this.characterMotor)
            {
                // Horizontal motion stops and only a fall is kept, so a coast must be added after
                // this call.
                Vector3 velocity = this.characterMotor.velocity;
                velocity.x = 0f;
                velocity.z = 0f;
                velocity.y = Mathf.Min(0f, velocity.y);
                this.characterMotor.velocity = velocity;
            }
            if (!this.botched)
            {
                // Clean crashes are logged only on the authority and only when the run was not
                // left early.
                if (this.isAuthority && !this.leftEarly && crashed)
                {
                    Plugin.Log.LogInfo($"trace: crashed steps={this.segment} " +
                                       $"covered={this.covered + this.travelled:0.#}m last={this.StepSpan:0.#}m " +
                                       $"frames={this.tracedFrames}/{FramesPerSegment * 6} " +
                                       $"stoppedAfter={this.travelled:0.#}m " +
                                       $"mark={this.StepSpan * NaoyaTraceState.CompletionShare:0.#}m cost=none");
                }
                return;
            }
            // A botch spends film, asks for the self-frame, and holds the legs for
            // SelfFreezeSeconds.
            NaoyaFilm.Of(this.characterBody)?.Spend(1f);
            NaoyaFilm.AskSelfFrame(this.characterBody, NaoyaTraceState.SelfFreezeSeconds);
            this.SealLegs();
            JujutsuSfxAssets.PlayMeleeHeavy(this.characterBody.corePosition);
            JujutsuFxHitStop.Hold(this.characterBody, 0.08f, false);
            NaoyaFx.Caught(this.characterBody);
            if (this.isAuthority)
            {
                Plugin.Log.LogInfo(this.missed
                    ? $"trace: botch wrong key line={this.segment} " +
                      $"sealed={NaoyaTraceState.SelfFreezeSeconds:0.##}s " +
                      $"taken=+{NaoyaTraceState.MinSpeed:0}% film=spent"
                    : $"trace: botch stalled step={this.segment} " +
                      $"moved={this.travelled:0.#}m of={this.StepSpan:0.#}m " +
                      $"mark={this.StepSpan * NaoyaTraceState.CompletionShare:0.#}m " +
                      $"sealed={NaoyaTraceState.SelfFreezeSeconds:0.##}s " +
                      $"taken=+{NaoyaTraceState.MinSpeed:0}% film=spent");
            }
        }

        /// <summary>Holds the body in place through its own machine for the self-freeze.</summary>
        private void SealLegs()
        {
            if (!this.isAuthority)
            {
                return;
            }
            // Puts a sealed state of SelfFreezeSeconds on the Body machine at Death priority. If
            // that machine is missing, or its state refuses the interrupt, a warning is logged and
            // no hold is applied.
            EntityStateMachine body = EntityStateMachine.FindByCustomName(this.gameObject, "Body");
            if (!body)
            {
                Plugin.Log.LogWarning("trace: botch no Body machine glass=spent film=spent");
                return;
            }
            if (!body.SetInterruptState(new NaoyaSealedState { duration = NaoyaTraceState.SelfFreezeSeconds }, InterruptPriority.Death))
            {
                Plugin.Log.LogWarning("trace: botch hold refused state=" + (body.state?.GetType().Name ?? "nothing") +
                                      " outranks=Frozen glass=spent film=spent");
            }
        }

        private void Tail()
        {
            // A clean finish hands control back to main on the authority at once.
            if (!this.botched)
            {
                if (this.isAuthority)
                {
                    this.outer.SetNextStateToMain();
                }
                return;
            }
            // While botched, horizontal motion is cleared every tick but falling is left alone,
            // and after SelfFreezeSeconds the state returns to main.
            if (this.isAuthority && this.characterMotor)
            {
                this.characterMotor.moveDirection = Vector3.zero;
                Vector3 velocity = this.characterMotor.velocity;
                velocity.x = 0f;
                velocity.z = 0f;
                this.characterMotor.velocity = velocity;
            }
            if (this.fixedAge >= this.finishedAt + NaoyaTraceState.SelfFreezeSeconds && this.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // An interruption before Finish still stops horizontal motion, so the one-tick burst
            // cannot carry on after the state.
            if (!this.finished && this.characterMotor)
            {
                Vector3 velocity = this.characterMotor.velocity;
                velocity.x = 0f;
                velocity.z = 0f;
                velocity.y = Mathf.Min(0f, velocity.y);
                this.characterMotor.velocity = velocity;
            }
            if (this.fallsIgnored)
            {
                JujutsuCloseDash.IgnoreFalls(this.characterBody, false);
                this.fallsIgnored = false;
            }
            this.check?.Close();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // A botched self-freeze can be cut short only at Death priority; otherwise skill-level
            // interrupts are allowed.
            return !this.finished || !this.botched ? InterruptPriority.PrioritySkill : InterruptPriority.Death;
        }

        /// <summary>
        /// Takes a segment the authority opened and draws it on this client; the server
        /// relays it on to the others.
        /// </summary>
        internal static void AcceptSegment(NetworkInstanceId bodyId, Vector3 origin, Vector3 heading, float speed, bool relayed)
        {
            GameObject body = RoR2.Util.FindNetworkObject(bodyId);
            if (!body)
            {
                return;
            }
            // A relayed copy that reaches the server is dropped, because the server has already
            // handled the original.
            if (relayed && NetworkServer.active)
            {
                return;
            }
            // The owner drew the segment itself, so its own echo is ignored.
            if (RoR2.Util.HasEffectiveAuthority(body))
            {
                return;
            }
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body, "Weapon");
            // The segment is applied only while the Weapon machine is still in this state.
            if (weapon && weapon.state is NaoyaTraceState trace)
            {
                trace.RemoteSegment(origin, heading, speed);
            }
            // The server passes the segment on, marked as relayed.
            if (NetworkServer.active)
            {
                NaoyaTraceCheck.Publish(body.GetComponent<CharacterBody>(), origin, heading, speed, true);
            }
        }
    }
}

/*
 * Naoya's two linked blows. NaoyaStompState slams at the feet, hits bodies of other teams within
 * 14 m, freezes them through NaoyaFilm, stands glass cases and a ring of panes, and opens a seal
 * on the caster when it sealed anyone. NaoyaShatterState takes that seal, turns to face its centre
 * and breaks it: sealed bodies are let go, framed ones bleed, and a radial blast scaled by the
 * seal's payload throws everyone in reach. Damage is rolled on the authority through
 * GojoMeleeAttackUtility.FireRadial, while effects play on every peer that runs Break or Slam.
 * NaoyaFx gathers the shared effect sizing and log lines.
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
	public sealed class NaoyaShatterState : BaseSkillState
	{
		/// <summary>
		/// Used only when no seal was taken; a taken seal supplies its own payload.
		/// </summary>
		internal const float Coefficient = 9f;

		internal const float BleedSeconds = 5f;

		/// <summary>
		/// Bleed stacks inflicted on each framed body the break catches, each lasting BleedSeconds.
		/// </summary>
		internal const int SealedBleeds = 3;

		private const float Duration = 0.34f;

		/// <summary>
		/// The break lands at 0.34 × 0.30 = 0.102 s; this duration is not scaled by attack speed.
		/// </summary>
		private const float Contact = 0.30f;

		internal const float Force = 2400f;

		internal const float Lift = 700f;

		private float payload = Coefficient;

		private Vector3 centre;

		private float radius;

		/// <summary>
		/// True only on peers that received this state through OnDeserialize; they replay the break
		/// from the sent figures and never take the seal themselves.
		/// </summary>
		private bool fromWire;

		/// <summary>
		/// opened and broken make Wind and Break each run once per state.
		/// </summary>
		private bool opened;

		private bool broken;

		public override void OnEnter()
		{
			base.OnEnter();
			// Here centre, radius and payload have already come over the wire, so the seal must
			// not be taken a second time.
			if (fromWire)
			{
				return;
			}
			NaoyaSeal seal = NaoyaSeal.Of(base.characterBody);
			// With no seal, or nothing to take, radius 0 makes the state Hollow, so FixedUpdate
			// ends it before any windup or blow.
			if (!seal || !seal.Take(out centre, out radius, out payload))
			{
				centre = base.characterBody.corePosition;
				radius = 0f;
				payload = Coefficient;
			}
		}

		private void Wind()
		{
			opened = true;
			if (NetworkServer.active)
			{
				// Holds are released on the server only, over the same reach that Break later
				// strikes.
				NaoyaHold.LetGoAllSealedBy(base.characterBody, centre, radius + NaoyaSeal.BreakMargin);
			}
			base.characterBody.SetAimTimer(0.54f);
			if (base.characterDirection)
			{
				// Faces the seal's centre on the ground plane; a centre within 0.1 m of the body
				// leaves the facing unchanged.
				Vector3 toCentre = Vector3.ProjectOnPlane(centre - base.characterBody.corePosition, Vector3.up);
				if (toCentre.sqrMagnitude > 0.01f)
				{
					base.characterDirection.forward = toCentre.normalized;
				}
			}
			GojoModelAnimator animator = GojoModelAnimator.Find(base.characterBody);
			if (animator)
			{
				animator.TriggerPunch(false, Duration, 0, Contact, true);
			}
			JujutsuSfxAssets.PlayHeavyWhoosh(base.characterBody.corePosition, 0.85f);
		}

		private bool Hollow => radius <= 0f;

		/// <summary>
		/// The three figures other peers need to replay the break at the same place, size and
		/// weight.
		/// </summary>
		public override void OnSerialize(NetworkWriter writer)
		{
			base.OnSerialize(writer);
			writer.Write(centre);
			writer.Write(radius);
			writer.Write(payload);
		}

		public override void OnDeserialize(NetworkReader reader)
		{
			base.OnDeserialize(reader);
			centre = reader.ReadVector3();
			radius = reader.ReadSingle();
			payload = reader.ReadSingle();
			fromWire = true;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// A peer that is neither the authority nor fed from the wire has no centre to work
			// from, so it does nothing.
			if (!base.isAuthority && !fromWire)
			{
				return;
			}
			if (Hollow)
			{
				if (base.isAuthority)
				{
					base.outer.SetNextStateToMain();
				}
				return;
			}
			if (!opened)
			{
				Wind();
			}
			GojoStateUtils.SlowMovementDuringAttack(base.characterMotor, base.isAuthority, 0.5f);
			// broken makes the break fire once, on the first step at or past the contact time.
			if (!broken && base.fixedAge >= Duration * Contact)
			{
				Break();
			}
			if (base.fixedAge >= Duration && base.isAuthority)
			{
				base.outer.SetNextStateToMain();
			}
		}

		private void Break()
		{
			broken = true;
			// Reach is the seal's radius plus BreakMargin, the same reach Wind released holds
			// over.
			float reach = radius + NaoyaSeal.BreakMargin;
			float weight = NaoyaFilm.Weigh(base.GetTeam(), centre, reach);
			List<CharacterBody> caught = new List<CharacterBody>(8);
			NaoyaSeal.Sealed(base.GetTeam(), centre, reach, caught);
			for (int i = 0; i < caught.Count; i++)
			{
				CharacterBody victim = caught[i];
				// Framed is checked before use, and only bodies carrying that buff bleed.
				if (NaoyaBuffs.Framed && victim && victim.HasBuff(NaoyaBuffs.Framed))
				{
					Cuts(victim);
				}
				NaoyaFilm.ShatterFrame(victim);
				NaoyaHold.LetGo(victim);
				NaoyaGlassCase.Break(victim);
			}
			if (base.isAuthority)
			{
				BlackFlash.Prepared flash = BlackFlash.Roll(1f, base.characterBody);
				// Damage is damageStat × payload × film weight × Black Flash multiplier; for
				// example 12 × 15 × 1 × 1 = 2160. A landed flash also forces a crit.
				int hits = GojoMeleeAttackUtility.FireRadial(base.gameObject, base.characterBody, base.GetTeam(), centre, reach, damageStat * payload * weight * flash.Multiplier, Force, Lift, base.RollCrit() || flash.Landed, DamageTypeCombo.GenericSecondary | (DamageTypeCombo)(DamageType)1024, flash.ProcMask);
				if (hits > 0)
				{
					if (flash.Landed)
					{
						BlackFlash.Land(centre, "Naoya", true);
						BlackFlash.Landed(base.characterBody, centre, false);
					}
					NaoyaFilm.ReportHit(base.characterBody);
					// Energy comes back only when at least one body was hit.
					base.characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(5f);
				}
				Plugin.Log.LogInfo($"shatter: reach={reach:0.#}m hits={hits} payload={StatText.Percent(payload)}" + ((weight > 1f) ? $" framed=x{weight:0.00}" : ""));
			}
			// From here on the effects run on every peer executing Break, sized from the reach.
			float mark = NaoyaFx.Reach(base.characterBody, reach);
			JujutsuImpact.Detonate(centre, NaoyaLanguage.Colour, mark, JujutsuFxScale.Weight(payload), false, true);
			JujutsuMotes.Burst(centre, Vector3.up, NaoyaLanguage.Colour, mark * 0.8f, JujutsuMoteKind.Impact, 18);
			JujutsuFxDebris.Throw(centre, Vector3.up, NaoyaGlass.Seam, reach * 0.5f, 8, 0f, 1f);
			JujutsuGlassSfx.PlayShatter(centre, reach, 0.45f);
			JujutsuSfxAssets.PlayMeleeHeavy(centre);
			JujutsuFxHitStop.Hold(base.characterBody, 0.09f);
		}

		private void Cuts(CharacterBody victim)
		{
			if (NetworkServer.active && victim)
			{
				// Each pass adds one bleed stack, so a framed body gets SealedBleeds stacks at
				// once.
				for (int i = 0; i < SealedBleeds; i++)
				{
					DotController.InflictDot(victim.gameObject, base.gameObject, null, DotController.DotIndex.Bleed, BleedSeconds, 1f);
				}
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.PrioritySkill;
		}
	}
	public sealed class NaoyaStompState : BaseSkillState
	{
		internal const float Coefficient = 12f;

		internal const float Radius = 14f;

		internal const float SealSeconds = 3.5f;

		internal const float FullFilmSealSeconds = 4.5f;

		internal const float BreakCoefficient = 15f;

		private const float Duration = 0.75f;

		private const float Contact = 0.55f;

		private const int RingPanes = 12;

		private const float RingLift = 1.8f;

		private const float PaneHalfWidth = 1.5f;

		private const float PaneHalfHeight = 2f;

		private const float MirrorBeat = 0.14f;

		private const float RingGapDegrees = 16f;

		private const float MirrorSpreadDegrees = 9f;

		private const float FenceFill = 0.5f;

		private float duration;

		private bool landed;

		public override void OnEnter()
		{
			base.OnEnter();
			// Attack speed shortens the whole stomp: at 1.5 it lasts 0.5 s and slams at 0.275 s.
			// The 0.1 floor caps the duration at 7.5 s.
			duration = Duration / Mathf.Max(0.1f, attackSpeedStat);
			base.characterBody.SetAimTimer(duration + 0.2f);
			// Push here pairs with Pop in OnExit, so the armour comes off however the state ends.
			RootedArmorController.Find(base.characterBody)?.Push();
			GojoModelAnimator animator = GojoModelAnimator.Find(base.characterBody);
			if (animator)
			{
				animator.TriggerPunch(true, duration, 2, Contact, true);
			}
			JujutsuSfxAssets.PlayHeavyWhoosh(base.characterBody.corePosition, 1f);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			GojoStateUtils.SlowMovementDuringAttack(base.characterMotor, base.isAuthority, 0.15f);
			if (!landed && base.fixedAge >= duration * Contact)
			{
				Slam();
			}
			if (base.fixedAge >= duration && base.isAuthority)
			{
				base.outer.SetNextStateToMain();
			}
		}

		private void Slam()
		{
			landed = true;
			Vector3 footPosition = base.characterBody.footPosition;
			NaoyaFilm film = NaoyaFilm.Of(base.characterBody);
			// A full film lengthens the seal from 3.5 s to 4.5 s; the same seconds drive the
			// freeze, the glass cases, the panes and the opened seal.
			float seconds = (film && film.Full) ? FullFilmSealSeconds : SealSeconds;
			float weight = NaoyaFilm.Weigh(base.GetTeam(), footPosition, Radius);
			int frozen = NaoyaFilm.Freeze(base.GetTeam(), footPosition, Radius, seconds, base.characterBody);
			if (frozen > 0)
			{
				Plugin.Log.LogInfo($"stomp: sealed count={frozen} " + $"radius={StatText.Metres(Radius)} seconds={seconds:0.##}");
			}
			if (base.isAuthority)
			{
				BlackFlash.Prepared flash = BlackFlash.Roll(1f, base.characterBody);
				// Zero force and lift: the stomp damages without throwing anyone.
				int hits = GojoMeleeAttackUtility.FireRadial(base.gameObject, base.characterBody, base.GetTeam(), footPosition, Radius, damageStat * Coefficient * weight * flash.Multiplier, 0f, 0f, base.RollCrit() || flash.Landed, DamageTypeCombo.GenericSpecial, flash.ProcMask);
				if (hits > 0)
				{
					if (flash.Landed)
					{
						BlackFlash.Land(footPosition, "Naoya", true);
						BlackFlash.Landed(base.characterBody, footPosition, false);
					}
					NaoyaFilm.ReportHit(base.characterBody);
					base.characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(NaoyaSurvivor.Costs.BlowRestore);
				}
			}
			List<CharacterBody> caught = new List<CharacterBody>(16);
			int count = NaoyaSeal.Sealed(base.GetTeam(), footPosition, Radius, caught);
			// Only the first MaxCases sealed bodies get a glass case, the same count Ring gives
			// mirror panes.
			for (int i = 0; i < count && i < NaoyaSeal.MaxCases; i++)
			{
				Vector3 facing = caught[i].corePosition - base.characterBody.corePosition;
				facing.y = 0f;
				facing = ((facing.sqrMagnitude > 0.01f) ? facing.normalized : base.characterBody.transform.forward);
				NaoyaGlassCase.Stand(caught[i], facing, seconds, NaoyaLanguage.RoomColour);
			}
			// The seal is opened only when something was sealed, and only by the authority; the
			// shatter's Take later reads a centre, radius and payload from it.
			if (count > 0 && base.isAuthority)
			{
				NaoyaSeal.Of(base.characterBody)?.Open(footPosition, Radius, seconds, BreakCoefficient);
			}
			Ring(footPosition, seconds, caught, count);
			float mark = NaoyaFx.Reach(base.characterBody, Radius * 0.6f);
			JujutsuImpact.Detonate(footPosition, NaoyaLanguage.RoomColour, mark, JujutsuFxScale.Weight(Coefficient), true, true);
			JujutsuMotes.Burst(footPosition, Vector3.up, NaoyaLanguage.RoomColour, mark * 0.8f, JujutsuMoteKind.Pulse, 16);
			JujutsuSfxAssets.PlayMeleeHeavy(footPosition);
			JujutsuFxHitStop.Hold(base.characterBody, 0.09f);
		}

		private void Ring(Vector3 at, float seconds, List<CharacterBody> caught, int count)
		{
			int mirrors = Mathf.Min(count, NaoyaSeal.MaxCases);
			Vector3[] spokes = new Vector3[mirrors];
			for (int i = 0; i < mirrors; i++)
			{
				CharacterBody victim = caught[i];
				if (victim)
				{
					Vector3 offset = victim.corePosition - at;
					offset.y = 0f;
					// A victim standing on the centre gets the caster's forward as its spoke.
					Vector3 spoke = ((offset.sqrMagnitude > 0.01f) ? offset.normalized : base.characterBody.transform.forward);
					spoke = Apart(spoke, spokes, i);
					spokes[i] = spoke;
					// Each mirror pane stands on the ring's rim at RingLift height, facing inward
					// along -spoke.
					Vector3 paneAt = at + spoke * Radius + Vector3.up * RingLift;
					NaoyaPane pane = NaoyaPanes.Draw(paneAt, -spoke, PaneHalfWidth, PaneHalfHeight, NaoyaLanguage.RoomColour, seconds, NaoyaPanes.SeedFrom(paneAt), 1f);
					if (pane)
					{
						Vector3 toVictim = victim.corePosition - paneAt;
						float distance = toVictim.magnitude;
						if (distance < 0.05f)
						{
							toVictim = -spoke;
							distance = 1f;
						}
						// The pane flies in at distance / 0.357 m/s, clamped to 6–48; at 14 m that
						// is about 39 m/s, at 2 m it rises to the floor of 6.
						float speed = Mathf.Clamp(distance / 0.357f, 6f, 48f);
						pane.BreakIn(MirrorBeat, toVictim / distance, speed);
					}
				}
			}
			// A fence pane is skipped when it lies within 16° of a mirror spoke (dot ≥ cos 16° ≈
			// 0.961). Spokes left zero by missing victims give dot 0 and block nothing.
			float gap = Mathf.Cos(RingGapDegrees * Mathf.Deg2Rad);
			for (int i = 0; i < RingPanes; i++)
			{
				// Twelve fence slots 30° apart around the ring.
				float angle = i * Mathf.PI * 2f / RingPanes;
				Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				bool taken = false;
				for (int j = 0; j < mirrors && !taken; j++)
				{
					taken = Vector3.Dot(direction, spokes[j]) >= gap;
				}
				if (!taken)
				{
					Vector3 rim = at + direction * Radius;
					NaoyaPanes.Draw(rim + Vector3.up * RingLift, -direction, PaneHalfWidth, PaneHalfHeight, NaoyaLanguage.RoomColour, seconds, NaoyaPanes.SeedFrom(rim), FenceFill);
				}
			}
			if (mirrors > 0 && base.isAuthority)
			{
				Plugin.Log.LogInfo($"stomp: mirrors={mirrors} radius={StatText.Metres(Radius)} " + $"beat={MirrorBeat:0.##}s");
			}
		}

		private static Vector3 Apart(Vector3 spoke, Vector3[] taken, int placed)
		{
			// Two spokes clash when they are within 9° of each other (dot ≥ cos 9°).
			float spread = Mathf.Cos(MirrorSpreadDegrees * Mathf.Deg2Rad);
			Vector3 original = spoke;
			for (int i = 1; i <= 8; i++)
			{
				bool clashes = false;
				for (int j = 0; j < placed && !clashes; j++)
				{
					clashes = Vector3.Dot(spoke, taken[j]) >= spread;
				}
				if (!clashes)
				{
					break;
				}
				// Tries alternate around the original: i = 1 gives +9°, 2 gives −9°, 3 gives +18°,
				// up to −36° at i = 8; if every try clashes, that last turn is returned unchecked.
				spoke = Quaternion.AngleAxis(MirrorSpreadDegrees * ((i + 1) / 2) * ((i % 2 == 1) ? 1f : -1f), Vector3.up) * original;
			}
			return spoke;
		}

		public override void OnExit()
		{
			RootedArmorController.Find(base.characterBody)?.Pop();
			base.OnExit();
		}

		/// <summary>
		/// At Death priority only death interrupts the stomp once it starts.
		/// </summary>
		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.Death;
		}
	}
	internal static class NaoyaFx
	{
		internal static float Reach(CharacterBody body, float metres)
		{
			// Metres are divided by 1.1 before JujutsuFxScale sizes them for this body.
			return JujutsuFxScale.Of(body, metres / 1.1f);
		}

		internal static void Afterimage(CharacterBody body, Vector3 along)
		{
			if (body)
			{
				JujutsuMotes.Burst(body.corePosition, -along, NaoyaLanguage.Colour, Reach(body, 0.8f), JujutsuMoteKind.Impact, 4);
			}
		}

		internal static void LogCast(string skill, GenericSkill slot, CharacterBody body)
		{
			if (slot && slot.skillDef)
			{
				// NoCooldowns is checked for null before HasBuff, so the log line works even when
				// that buff is missing.
				bool noCooldowns = body && RoR2Content.Buffs.NoCooldowns && body.HasBuff(RoR2Content.Buffs.NoCooldowns);
				Plugin.Log.LogInfo($"{skill}: cast stock={slot.stock}/{slot.maxStock} " + $"baseMax={slot.GetBaseMaxStock()} " + $"capped={slot.skillDef.dontAllowPastMaxStocks} " + $"cooldown={slot.CalculateFinalRechargeInterval():0.##}s " + $"noCooldowns={noCooldowns}");
			}
		}

		internal static void Caught(CharacterBody body)
		{
			if (body)
			{
				JujutsuImpact.Detonate(body.corePosition, NaoyaLanguage.Colour, Reach(body, 1.6f), JujutsuFxScale.Weight(1f), false, true);
				JujutsuMotes.Burst(body.corePosition, Vector3.up, NaoyaLanguage.Colour, Reach(body, 1.2f), JujutsuMoteKind.Pulse, 10);
			}
		}
	}
}

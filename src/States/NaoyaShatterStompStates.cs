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
		internal const float Coefficient = 9f;

		internal const float BleedSeconds = 5f;

		internal const int SealedBleeds = 3;

		private const float Duration = 0.34f;

		private const float Contact = 0.30f;

		internal const float Force = 2400f;

		internal const float Lift = 700f;

		private float payload = Coefficient;

		private Vector3 centre;

		private float radius;

		private bool fromWire;

		private bool opened;

		private bool broken;

		public override void OnEnter()
		{
			base.OnEnter();
			if (fromWire)
			{
				return;
			}
			NaoyaSeal val = NaoyaSeal.Of(base.characterBody);
			if (!val || !val.Take(out centre, out radius, out payload))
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
				NaoyaHold.LetGoAllSealedBy(base.characterBody, centre, radius + 1.4f);
			}
			base.characterBody.SetAimTimer(0.54f);
			if (base.characterDirection)
			{
				Vector3 val = Vector3.ProjectOnPlane(centre - base.characterBody.corePosition, Vector3.up);
				if (val.sqrMagnitude > 0.01f)
				{
					base.characterDirection.forward = val.normalized;
				}
			}
			GojoModelAnimator val2 = GojoModelAnimator.Find(base.characterBody);
			if (val2)
			{
				val2.TriggerPunch(false, Duration, 0, Contact, true);
			}
			JujutsuSfxAssets.PlayHeavyWhoosh(base.characterBody.corePosition, 0.85f);
		}

		private bool Hollow => radius <= 0f;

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
			float num = radius + 1.4f;
			float num2 = NaoyaFilm.Weigh(base.GetTeam(), centre, num);
			List<CharacterBody> val = new List<CharacterBody>(8);
			NaoyaSeal.Sealed(base.GetTeam(), centre, num, val);
			for (int i = 0; i < val.Count; i++)
			{
				CharacterBody val2 = val[i];
				if (NaoyaBuffs.Framed && val2 && val2.HasBuff(NaoyaBuffs.Framed))
				{
					Cuts(val2);
				}
				NaoyaFilm.ShatterFrame(val2);
				NaoyaHold.LetGo(val2);
				NaoyaGlassCase.Break(val2);
			}
			if (base.isAuthority)
			{
				BlackFlash.Prepared val3 = BlackFlash.Roll(1f, base.characterBody);
				int num3 = GojoMeleeAttackUtility.FireRadial(base.gameObject, base.characterBody, base.GetTeam(), centre, num, damageStat * payload * num2 * val3.Multiplier, Force, Lift, base.RollCrit() || val3.Landed, DamageTypeCombo.GenericSecondary | (DamageTypeCombo)(DamageType)1024, val3.ProcMask);
				if (num3 > 0)
				{
					if (val3.Landed)
					{
						BlackFlash.Land(centre, "Naoya", true);
						BlackFlash.Landed(base.characterBody, centre, false);
					}
					NaoyaFilm.ReportHit(base.characterBody);
					base.characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(5f);
				}
				Plugin.Log.LogInfo((object)($"shatter: reach={num:0.#}m hits={num3} payload={StatText.Percent(payload)}" + ((num2 > 1f) ? $" framed=x{num2:0.00}" : "")));
			}
			float num4 = NaoyaFx.Reach(base.characterBody, num);
			JujutsuImpact.Detonate(centre, NaoyaLanguage.Colour, num4, JujutsuFxScale.Weight(payload), false, true);
			JujutsuMotes.Burst(centre, Vector3.up, NaoyaLanguage.Colour, num4 * 0.8f, JujutsuMoteKind.Impact, 18);
			JujutsuFxDebris.Throw(centre, Vector3.up, NaoyaGlass.Seam, num * 0.5f, 8, 0f, 1f);
			JujutsuGlassSfx.PlayShatter(centre, num, 0.45f);
			JujutsuSfxAssets.PlayMeleeHeavy(centre);
			JujutsuFxHitStop.Hold(base.characterBody, 0.09f);
		}

		private void Cuts(CharacterBody victim)
		{
			if (NetworkServer.active && victim)
			{
				for (int i = 0; i < 3; i++)
				{
					DotController.InflictDot(victim.gameObject, base.gameObject, (HurtBox)null, DotController.DotIndex.Bleed, 5f, 1f);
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
			duration = 0.75f / Mathf.Max(0.1f, attackSpeedStat);
			base.characterBody.SetAimTimer(duration + 0.2f);
			RootedArmorController.Find(base.characterBody)?.Push();
			GojoModelAnimator val = GojoModelAnimator.Find(base.characterBody);
			if (val)
			{
				val.TriggerPunch(true, duration, 2, 0.55f, true);
			}
			JujutsuSfxAssets.PlayHeavyWhoosh(base.characterBody.corePosition, 1f);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			GojoStateUtils.SlowMovementDuringAttack(base.characterMotor, base.isAuthority, 0.15f);
			if (!landed && base.fixedAge >= duration * 0.55f)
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
			NaoyaFilm val = NaoyaFilm.Of(base.characterBody);
			float num = (val && val.Full) ? 4.5f : 3.5f;
			float num2 = NaoyaFilm.Weigh(base.GetTeam(), footPosition, 14f);
			int num3 = NaoyaFilm.Freeze(base.GetTeam(), footPosition, 14f, num, base.characterBody);
			if (num3 > 0)
			{
				Plugin.Log.LogInfo((object)($"stomp: sealed count={num3} " + $"radius={StatText.Metres(14f)} seconds={num:0.##}"));
			}
			if (base.isAuthority)
			{
				BlackFlash.Prepared val2 = BlackFlash.Roll(1f, base.characterBody);
				int num4 = GojoMeleeAttackUtility.FireRadial(base.gameObject, base.characterBody, base.GetTeam(), footPosition, 14f, damageStat * 12f * num2 * val2.Multiplier, 0f, 0f, base.RollCrit() || val2.Landed, DamageTypeCombo.GenericSpecial, val2.ProcMask);
				if (num4 > 0)
				{
					if (val2.Landed)
					{
						BlackFlash.Land(footPosition, "Naoya", true);
						BlackFlash.Landed(base.characterBody, footPosition, false);
					}
					NaoyaFilm.ReportHit(base.characterBody);
					base.characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(4f);
				}
			}
			List<CharacterBody> val3 = new List<CharacterBody>(16);
			int num5 = NaoyaSeal.Sealed(base.GetTeam(), footPosition, 14f, val3);
			for (int i = 0; i < num5 && i < 16; i++)
			{
				Vector3 val4 = val3[i].corePosition - base.characterBody.corePosition;
				val4.y = 0f;
				val4 = ((val4.sqrMagnitude > 0.01f) ? val4.normalized : base.characterBody.transform.forward);
				NaoyaGlassCase.Stand(val3[i], val4, num, NaoyaLanguage.RoomColour);
			}
			if (num5 > 0 && base.isAuthority)
			{
				NaoyaSeal.Of(base.characterBody)?.Open(footPosition, 14f, num, 15f);
			}
			Ring(footPosition, num, val3, num5);
			float num6 = NaoyaFx.Reach(base.characterBody, 14f * 0.6f);
			JujutsuImpact.Detonate(footPosition, NaoyaLanguage.RoomColour, num6, JujutsuFxScale.Weight(12f), true, true);
			JujutsuMotes.Burst(footPosition, Vector3.up, NaoyaLanguage.RoomColour, num6 * 0.8f, JujutsuMoteKind.Pulse, 16);
			JujutsuSfxAssets.PlayMeleeHeavy(footPosition);
			JujutsuFxHitStop.Hold(base.characterBody, 0.09f);
		}

		private void Ring(Vector3 at, float seconds, List<CharacterBody> caught, int count)
		{
			int num = Mathf.Min(count, 16);
			Vector3[] array = new Vector3[num];
			for (int num2 = 0; num2 < num; num2++)
			{
				CharacterBody val = caught[num2];
				if (val)
				{
					Vector3 val2 = val.corePosition - at;
					val2.y = 0f;
					Vector3 val3 = ((val2.sqrMagnitude > 0.01f) ? val2.normalized : base.characterBody.transform.forward);
					val3 = Apart(val3, array, num2);
					array[num2] = val3;
					Vector3 at2 = at + val3 * 14f + Vector3.up * 1.8f;
					NaoyaPane val4 = NaoyaPanes.Draw(at2, -val3, 1.5f, 2f, NaoyaLanguage.RoomColour, seconds, NaoyaPanes.SeedFrom(at2), 1f);
					if (val4)
					{
						Vector3 val5 = val.corePosition - at2;
						float num3 = val5.magnitude;
						if (num3 < 0.05f)
						{
							val5 = -val3;
							num3 = 1f;
						}
						float num4 = Mathf.Clamp(num3 / 0.357f, 6f, 48f);
						val4.BreakIn(0.14f, val5 / num3, num4);
					}
				}
			}
			float num5 = Mathf.Cos(0.27925268f);
			for (int i = 0; i < 12; i++)
			{
				float num6 = (float)i * Mathf.PI * 2f / 12f;
				Vector3 val6 = new Vector3(Mathf.Cos(num6), 0f, Mathf.Sin(num6));
				bool flag = false;
				for (int j = 0; j < num && !flag; j++)
				{
					flag = Vector3.Dot(val6, array[j]) >= num5;
				}
				if (!flag)
				{
					Vector3 val7 = at + val6 * 14f;
					NaoyaPanes.Draw(val7 + Vector3.up * 1.8f, -val6, 1.5f, 2f, NaoyaLanguage.RoomColour, seconds, NaoyaPanes.SeedFrom(val7), 0.5f);
				}
			}
			if (num > 0 && base.isAuthority)
			{
				Plugin.Log.LogInfo((object)($"stomp: mirrors={num} radius={StatText.Metres(14f)} " + $"beat={0.14f:0.##}s"));
			}
		}

		private static Vector3 Apart(Vector3 spoke, Vector3[] taken, int placed)
		{
			float num = Mathf.Cos(0.15707964f);
			Vector3 result = spoke;
			for (int i = 1; i <= 8; i++)
			{
				bool flag = false;
				for (int j = 0; j < placed && !flag; j++)
				{
					flag = Vector3.Dot(spoke, taken[j]) >= num;
				}
				if (!flag)
				{
					break;
				}
				spoke = Quaternion.AngleAxis(9f * ((i + 1) / 2) * ((i % 2 == 1) ? 1f : -1f), Vector3.up) * result;
			}
			return spoke;
		}

		public override void OnExit()
		{
			RootedArmorController.Find(base.characterBody)?.Pop();
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.Death;
		}
	}
	internal static class NaoyaFx
	{
		internal static float Reach(CharacterBody body, float metres)
		{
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
				bool flag = body && RoR2Content.Buffs.NoCooldowns && body.HasBuff(RoR2Content.Buffs.NoCooldowns);
				Plugin.Log.LogInfo((object)($"{skill}: cast stock={slot.stock}/{slot.maxStock} " + $"baseMax={slot.GetBaseMaxStock()} " + $"capped={slot.skillDef.dontAllowPastMaxStocks} " + $"cooldown={slot.CalculateFinalRechargeInterval():0.##}s " + $"noCooldowns={flag}"));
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

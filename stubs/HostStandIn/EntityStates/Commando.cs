// A stand-in for the game's Commando states (EntityStates.Commando), not the game itself.
using RoR2;
using UnityEngine;

namespace EntityStates.Commando
{
    // The roll: a burst along the way the body moves or faces.
    public class DodgeState : BaseState
    {
        private const float Duration = 0.4f;
        private const float Speed = 20f;

        private Vector3 heading;

        public override void OnEnter()
        {
            base.OnEnter();
            heading = inputBank && inputBank.moveVector != Vector3.zero ? inputBank.moveVector : transform.forward;
            heading = new Vector3(heading.x, 0f, heading.z).normalized;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.rootMotion += heading * (Speed * Time.fixedDeltaTime);
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    // One bullet along the aim ray: no physics, the nearest hostile body whose core the ray passes.
    public class FirePistol2 : BaseSkillState
    {
        private const float Range = 200f;
        private const float BaseDuration = 0.2f;

        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / attackSpeedStat;
            StartAimMode();
            if (!isAuthority) return;
            var target = FirstHit(GetAimRay());
            if (!target) return;
            target.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damageStat,
                crit = RollCrit(),
                attacker = gameObject,
                position = target.corePosition,
                damageType = DamageTypeCombo.GenericPrimary,
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        // A shot in flight is not cut off by the next press of its own key.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        private CharacterBody FirstHit(Ray ray)
        {
            CharacterBody best = null;
            var bestDistance = Range;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == characterBody || !body.healthComponent || !body.healthComponent.alive) continue;
                if (body.teamComponent && body.teamComponent.teamIndex == GetTeam()) continue;
                var toCore = body.corePosition - ray.origin;
                var along = Vector3.Dot(toCore, ray.direction);
                if (along < 0f || along > bestDistance || (toCore - ray.direction * along).magnitude > body.radius + 0.5f) continue;
                best = body;
                bestDistance = along;
            }
            return best;
        }
    }
}

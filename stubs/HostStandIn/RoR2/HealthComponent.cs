// A stand-in for the game's health and damage over time (RoR2), not the game itself.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Runs after the states and the motor, so a fixed step's regen and decay see its final health.
    [DefaultExecutionOrder(200)]
    public class HealthComponent : NetworkBehaviour
    {
        // The game's frozen execute: a frozen body under this share of its health dies.
        private const float FrozenExecuteFraction = 0.3f;

        public CharacterBody body;
        public float health;
        public bool isInFrozenState;
        public DamageTypeCombo killingDamageType;

        private bool deathHandled;

        public float Networkhealth
        {
            get => health;
            set => health = value;
        }

        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// Health alone here: no shield or barrier is kept, so every combined figure equals plain
        /// health, unlike the game, which adds both.
        /// </summary>
        public float combinedHealth => health;
        public float fullCombinedHealth => fullHealth;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;

        private void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
        }

        public void TakeDamage(DamageInfo damageInfo) =>
            global::On.RoR2.HealthComponent.CallTakeDamage(this, damageInfo, TakeDamageOriginal);

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) =>
            global::On.RoR2.HealthComponent.CallHeal(this, amount, procChainMask, nonRegen, HealOriginal);

        private static void TakeDamageOriginal(HealthComponent self, DamageInfo damageInfo) => self.Damage(damageInfo);

        private static float HealOriginal(HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (!self.alive || amount <= 0f) return 0f;
            var before = self.health;
            self.health = Mathf.Min(self.health + amount, Mathf.Max(before, self.fullHealth));
            return self.health - before;
        }

        private void Damage(DamageInfo info)
        {
            if (!NetworkServer.active || !alive || info.rejected) return;
            if (body && body.HasBuff(RoR2Content.Buffs.Immune))
            {
                info.rejected = true;
                return;
            }

            var amount = info.damage;
            // A crit always doubles here; the game multiplies by the attacker body's crit
            // multiplier, which items can raise.
            if (info.crit) amount *= 2f;
            if (body && !info.damageType.Has(DamageType.BypassArmor)) amount *= ArmorFactor(body.armor);

            var before = health;
            health = Mathf.Max(0f, health - amount);
            if (info.damageType.Has(DamageType.NonLethal) && health < 1f) health = Mathf.Min(before, 1f);

            if (info.force != Vector3.zero && body && body.characterMotor) body.characterMotor.ApplyForce(info.force);
            if (info.damageType.Has(DamageType.Freeze2s)) SetStateOnHurt.SetFrozenOnObject(gameObject, 2f);
            if (alive && ShouldExecuteFrozen()) health = 0f;

            var report = new DamageReport(info, this, before - health);
            GlobalEventManager.RaiseDamageDealt(report);
            if (!alive) Die(report);
        }

        // 100 armour halves a blow; negative armour adds to it, as the game's curve does.
        private static float ArmorFactor(float armor) =>
            armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);

        private bool ShouldExecuteFrozen()
        {
            if (!isInFrozenState || !body || body.isBoss || body.isChampion || body.isPlayerControlled) return false;
            return combinedHealthFraction < FrozenExecuteFraction;
        }

        // Kills outright, past every hook on TakeDamage.
        public void Suicide(GameObject killerOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            var before = health;
            var info = new DamageInfo
            {
                damage = before,
                attacker = killerOverride,
                position = transform.position,
                damageType = damageType,
            };
            health = 0f;
            Die(new DamageReport(info, this, before));
        }

        private void Die(DamageReport report)
        {
            if (deathHandled) return;
            deathHandled = true;
            health = 0f;
            killingDamageType = report.damageInfo.damageType;
            GlobalEventManager.RaiseDeath(report);
            var master = body ? body.master : null;
            if (master) master.OnBodyDeath(body);
            // Removed at once here; in the game a death state plays first and the corpse stays for
            // a while.
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || !body) return;
            var dt = Time.fixedDeltaTime;

            var decay = body.inventory ? body.inventory.GetItemCount(RoR2Content.Items.HealthDecay) : 0;
            if (decay > 0)
            {
                // The game's HealthDecay: a whole bar over `count` seconds, armour or not.
                var loss = fullHealth / decay * dt;
                if (health > loss) health -= loss;
                else Suicide();
                return;
            }

            if (body.regen > 0f && health < fullHealth) Heal(body.regen * dt, default, false);
        }
    }

    // Damage over time on one victim; lives on the victim's object while any dot runs.
    public class DotController : NetworkBehaviour
    {
        // The game's ticks: every quarter second, a share of the attacker's damage per stack.
        private const float TickInterval = 0.25f;
        private const float BleedCoefficient = 0.2f;
        private const float SuperBleedCoefficient = 0.333f;

        public enum DotIndex
        {
            None = -1,
            Bleed,
            SuperBleed,
        }

        private sealed class DotStack
        {
            internal DotIndex dotIndex;
            internal GameObject attacker;
            internal float damagePerTick;
            internal float timer;
        }

        private readonly List<DotStack> stacks = new List<DotStack>();
        private float tickTimer;

        public static DotController FindDotController(GameObject victimObject) =>
            victimObject ? victimObject.GetComponent<DotController>() : null;

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox,
                                      DotIndex dotIndex, float duration, float damageMultiplier = 1f,
                                      uint? maxStacksFromAttacker = null)
        {
            if (!NetworkServer.active || !victimObject || dotIndex == DotIndex.None) return;
            var health = victimObject.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;

            // One per victim; it stays on the victim, idle, once its dots run out.
            var controller = FindDotController(victimObject);
            // The game instead spawns a separate networked object per victim that points at it;
            // here the component sits on the victim itself.
            if (!controller) controller = victimObject.AddComponent<DotController>();
            controller.Add(dotIndex, attackerObject, duration, damageMultiplier, maxStacksFromAttacker);
        }

        private void Add(DotIndex dotIndex, GameObject attacker, float duration, float multiplier, uint? maxStacks)
        {
            var attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            var coefficient = dotIndex == DotIndex.SuperBleed ? SuperBleedCoefficient : BleedCoefficient;
            var perTick = (attackerBody ? attackerBody.damage : 0f) * coefficient * multiplier;

            if (maxStacks.HasValue)
            {
                var own = stacks.FindAll(s => s.dotIndex == dotIndex && s.attacker == attacker);
                if (own.Count > 0 && own.Count >= maxStacks.Value)
                {
                    // At the cap the shortest stack is renewed instead of a new one added.
                    own.Sort((a, b) => a.timer.CompareTo(b.timer));
                    own[0].timer = Mathf.Max(own[0].timer, duration);
                    own[0].damagePerTick = perTick;
                    return;
                }
            }

            stacks.Add(new DotStack { dotIndex = dotIndex, attacker = attacker, damagePerTick = perTick, timer = duration });
            var body = GetComponent<CharacterBody>();
            if (body) body.AddBuff(BuffFor(dotIndex));
        }

        private static BuffDef BuffFor(DotIndex dotIndex) =>
            dotIndex == DotIndex.SuperBleed ? RoR2Content.Buffs.SuperBleed : RoR2Content.Buffs.Bleeding;

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            var dt = Time.fixedDeltaTime;
            tickTimer += dt;
            var tick = tickTimer >= TickInterval;
            if (tick) tickTimer -= TickInterval;

            var health = GetComponent<HealthComponent>();
            var body = GetComponent<CharacterBody>();
            for (var i = stacks.Count - 1; i >= 0; i--)
            {
                var stack = stacks[i];
                if (tick && health && health.alive) Tick(health, stack);
                stack.timer -= dt;
                if (stack.timer > 0f) continue;
                stacks.RemoveAt(i);
                if (body) body.RemoveBuff(BuffFor(stack.dotIndex));
            }
        }

        private static void Tick(HealthComponent health, DotStack stack)
        {
            health.TakeDamage(new DamageInfo
            {
                damage = stack.damagePerTick,
                attacker = stack.attacker,
                position = health.body ? health.body.corePosition : health.transform.position,
                dotIndex = stack.dotIndex,
            });
        }
    }
}

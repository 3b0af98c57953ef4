/*
 * When a player's Naoya body dies with enough cursed energy and no other revive claims the death,
 * the server spends all of that energy and, after a short delay, respawns the same master as a
 * separate body cloned from Commando. Initialize builds that body and installs the hooks, and
 * rolls its content pack additions back if the build throws. The curse's remaining life is a count
 * of permanent health-decay item stacks given at respawn. Healing on the curse body is refused
 * unless it passes through a static gate flag, which only kill refunds and the stillness component
 * open. Nested components run the delayed respawn, the health cap, decay repayment, the ram blasts
 * and the lean of the silhouette.
 */
using EntityStates;
using EntityStates.Commando;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using CharacterModel = RoR2.CharacterModel;

namespace GojoSatoruMod.Content
{
    // A thrall that dies at a full enough pool does not die. What walks out is a drawn silhouette on a body that
    // moves fast, rams what it passes, cannot be healed except by its kills, and lasts thirty seconds.
    //
    // The field, the ram and the stillness rule are per-instance components, so nothing patches the shared
    // movement or health entity states.
    internal static class NaoyaCurseForm
    {
        // The entry condition.
        internal const float EnergyThreshold = 0.75f;

        // How long the debt is — the health decay already ticking on the body, so the timer on the screen is the
        // same one that kills it.
        internal const int LifeSeconds = 30;

        // Four percent of the body per kill.
        internal const float KillRefundFraction = 0.04f;

        /// <summary>
        /// Body colour, also used as the HUD slot accent and the tint of ram impact effects.
        /// </summary>
        internal static readonly Color Colour = new Color(0.78f, 0.42f, 0.82f, 1f);

        /// <summary>
        /// Seconds between the claimed death and the respawn, counted down in fixed steps by
        /// NaoyaCursePending.
        /// </summary>
        internal const float TransformDelay = 2f;

        // The curse starts at half health.
        internal const float SpawnHealthFraction = 0.5f;

        /// <summary>
        /// Length of the Immune buff put on the freshly respawned body.
        /// </summary>
        internal const float ImmuneSeconds = 3f;

        /// <summary>
        /// Height passed to NaoyaCurseModel.Draw for the silhouette.
        /// </summary>
        private const float DrawnHeight = 2.2f;

        /// <summary>
        /// ContainerName names the child that holds the silhouette; NaoyaCursePose finds it by this
        /// name to tilt it, so the two must stay equal.
        /// </summary>
        internal const string BodyName = "NaoyaCurseBody";
        private const string ContainerName = "NaoyaCurseImported";

        /// <summary>
        /// Stays null until BuildBody succeeds and is reset to null on failure; the hooks that
        /// check it then do nothing.
        /// </summary>
        internal static GameObject BodyPrefab { get; private set; }
        /// <summary>
        /// The Naoya survivor body, which the respawned master records as its original body.
        /// </summary>
        private static GameObject humanBodyPrefab;
        /// <summary>
        /// Both indices are read from the prefabs at call time and fall back to BodyIndex.None when
        /// a prefab is missing.
        /// </summary>
        private static BodyIndex GhostIndex =>
            BodyPrefab ? BodyPrefab.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None;
        private static BodyIndex HumanIndex =>
            humanBodyPrefab ? humanBodyPrefab.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None;

        // Masters being killed on purpose; the form does not answer for those deaths.
        private static readonly HashSet<CharacterMaster> trueKills = new HashSet<CharacterMaster>();

        /// <summary>
        /// Needs NaoyaSurvivor.SurvivorDef to be set already; without it nothing is built and no
        /// hook is installed.
        /// </summary>
        internal static void Initialize()
        {
            humanBodyPrefab = NaoyaSurvivor.SurvivorDef ? NaoyaSurvivor.SurvivorDef.bodyPrefab : null;
            if (!humanBodyPrefab)
            {
                Plugin.Log.LogWarning("curse form: skipped naoya=missing");
                return;
            }

            // The mark lets everything added to the content pack during the build be dropped again
            // if it throws.
            var before = JujutsuContentPack.MarkContent();
            try
            {
                // Registered before BuildBody, which sets this state as the body machine's main
                // and initial state.
                JujutsuContentPack.EntityStates.Add(typeof(NaoyaCurseFlightState));
                BuildBody();
                // Hooks are installed only after the body is built, so a failed build normally
                // installs none.
                InstallHooks();
            }
            catch (Exception ex)
            {
                var dropped = JujutsuContentPack.RollBackTo(before);
                Plugin.Log.LogError("curse form: build failed death=plain" +
                    (dropped == null ? string.Empty : " dropped=" + dropped) + " ex=" + ex);
                // Clearing the prefab leaves deaths plain: TryBecomeCurse returns false on a null
                // BodyPrefab.
                BodyPrefab = null;
            }
        }

        private static void BuildBody()
        {
            // The clone keeps the donor's motor, direction and state machines; a missing donor
            // throws into the rollback in Initialize.
            var donor = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!donor) throw new InvalidOperationException("CommandoBody was not found; the curse cannot be built.");

            BodyPrefab = PrefabAPI.InstantiateClone(donor, BodyName);
            InheritedSkins.DropForeignSkillSlots(BodyPrefab);

            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "CODEX_NAOYA_CURSE_NAME";
            body.subtitleNameToken = "CODEX_NAOYA_CURSE_SUBTITLE";
            body.bodyColor = Colour;
            // Health starts at 110 and gains 33 per level; with zero regen the only healing left
            // is what the gate lets through.
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            body.baseRegen = 0f;
            body.levelRegen = 0f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseArmor = 0f;
            body.baseMoveSpeed = 100f;
            body.baseAcceleration = 300f;
            body.baseJumpCount = 1;
            // Falling never costs this body health.
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            var portrait = GojoAssets.LoadPersistentTexture("ui/naoya-curse-portrait.png", "texNaoyaCursePortrait");
            if (portrait) body.portraitIcon = portrait;
            // Ties the body to the expansion only when the expansion def exists.
            if (JujutsuExpansion.Def) BodyPrefab.AddComponent<ExpansionRequirementComponent>().requiredExpansion = JujutsuExpansion.Def;

            AttachModel();
            NoItemDisplaysController.ApplySuppressed(BodyPrefab);

            // GiveSkills runs before the components below so the domain slot handed to them
            // already exists.
            var domain = GiveSkills();
            BodyPrefab.AddComponent<NaoyaDomainField>();
            BodyPrefab.AddComponent<RootedArmorController>();
            BodyPrefab.AddComponent<NaoyaCurseStillness>();
            BodyPrefab.AddComponent<NaoyaCurseRam>();
            BodyPrefab.AddComponent<NaoyaCursePose>();
            BodyPrefab.AddComponent<NaoyaSideSkillController>().Configure(domain, null);
            JujutsuSkillNetworkFix.RegisterExtraSkills(BodyPrefab);
            // One extra HUD slot, bound to H, shows the domain skill with its icon and the curse
            // colour.
            BodyPrefab.AddComponent<GojoExtraSkillHud>().Configure(new[]
            {
                new GojoExtraSkillHud.Slot
                {
                    Skill = domain, Icon = NaoyaAssets.DomainIcon,
                    Key = GojoExtraSkillHud.BindKey.H, ShortName = "DOMAIN", Accent = Colour,
                },
            });

            // No drop pod.
            body.preferredPodPrefab = null;

            // Only the machine named "Body" is switched to the flight state; all other machines
            // keep the donor's states.
            foreach (var machine in BodyPrefab.GetComponents<EntityStateMachine>())
            {
                if (machine.customName != "Body") continue;
                machine.mainStateType = new SerializableEntityStateType(typeof(NaoyaCurseFlightState));
                machine.initialStateType = machine.mainStateType;
            }

            var direction = BodyPrefab.GetComponent<CharacterDirection>();
            if (direction)
            {
                // Max keeps the donor's turn speed if it is already faster than 540; pitch is not
                // directed, so the body stays upright while NaoyaCursePose tilts only the
                // silhouette.
                direction.turnSpeed = Mathf.Max(direction.turnSpeed, 540f);
                direction.shouldDirectPitch = false;
            }

            JujutsuContentPack.BodyPrefabs.Add(BodyPrefab);
        }

        // Replaces the donor's renderers with the drawn silhouette.
        private static void AttachModel()
        {
            // Throwing here fails the whole build and triggers the rollback.
            var characterModel = BodyPrefab.GetComponentInChildren<CharacterModel>();
            if (!characterModel) throw new InvalidOperationException("The CommandoBody clone has no CharacterModel.");
            // When the model is unavailable the body keeps the donor's look.
            if (!NaoyaCurseModel.Available) return;

            // Collected before the container is added, so the silhouette's own renderer is not
            // among those disabled below.
            var old = characterModel.GetComponentsInChildren<Renderer>(true);

            var container = new GameObject(ContainerName);
            container.transform.SetParent(characterModel.transform, false);
            container.transform.localPosition = new Vector3(0f, 1.25f, 0f);

            var drawn = NaoyaCurseModel.Draw(container.transform, DrawnHeight);
            // If drawing fails, the empty container is removed and the donor renderers stay
            // enabled.
            if (!drawn)
            {
                UnityEngine.Object.DestroyImmediate(container);
                return;
            }

            // Donor renderers are only disabled, not destroyed.
            foreach (var renderer in old) renderer.enabled = false;

            var mesh = drawn.GetComponent<MeshRenderer>();
            // The silhouette becomes the only base renderer, so the character model applies its
            // materials and overlays to it alone.
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = mesh,
                    defaultMaterial = mesh.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                },
            };

            // The donor's skin controller is removed together with the donor's look.
            var skins = characterModel.GetComponent<ModelSkinController>();
            if (skins) UnityEngine.Object.DestroyImmediate(skins);
        }

        // Primary through utility are gone entirely; only the domain remains.
        private static GenericSkill GiveSkills()
        {
            // Every GenericSkill on the clone goes, the donor's four slots included.
            foreach (var skill in BodyPrefab.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(skill);

            var locator = BodyPrefab.GetComponent<SkillLocator>();

            var specialDef = ScriptableObject.CreateInstance<SkillDef>();
            specialDef.name = "NaoyaCurseDomain";
            specialDef.skillName = "NaoyaCurseDomain";
            specialDef.skillNameToken = "CODEX_NAOYA_CURSE_DOMAIN_NAME";
            specialDef.skillDescriptionToken = "CODEX_NAOYA_CURSE_DOMAIN_DESCRIPTION";
            specialDef.icon = NaoyaAssets.DomainIcon;
            specialDef.activationState = new SerializableEntityStateType(typeof(NaoyaDomainState));
            specialDef.activationStateMachineName = "Weapon";
            // One charge with a sixty second recharge that starts only when the domain state ends.
            specialDef.baseMaxStock = 1;
            specialDef.baseRechargeInterval = 60f;
            specialDef.beginSkillCooldownOnSkillEnd = true;
            specialDef.canceledFromSprinting = false;
            specialDef.fullRestockOnAssign = true;
            specialDef.interruptPriority = InterruptPriority.PrioritySkill;
            specialDef.isCombatSkill = true;
            specialDef.mustKeyPress = true;
            specialDef.rechargeStock = 1;
            specialDef.requiredStock = 1;
            specialDef.stockToConsume = 1;
            specialDef.keywordTokens = new string[0];
            JujutsuContentPack.SkillDefs.Add(specialDef);

            var specialFamily = ScriptableObject.CreateInstance<SkillFamily>();
            specialFamily.name = "NaoyaCurseSpecialFamily";
            specialFamily.variants = new[]
            {
                new SkillFamily.Variant { skillDef = specialDef, viewableNode = new ViewablesCatalog.Node(specialDef.skillNameToken, false, null) },
            };
            JujutsuContentPack.SkillFamilies.Add(specialFamily);

            var special = BodyPrefab.AddComponent<GenericSkill>();
            special.skillName = "NaoyaCurseDomainSlot";
            special._skillFamily = specialFamily;
            // The domain slot is left out of the locator; it is driven through
            // NaoyaSideSkillController and the extra HUD slot instead.
            locator.primary = null;
            locator.secondary = null;
            locator.utility = null;
            locator.special = null;
            return special;
        }

        // Healing reaches the curse only through this gate.
        private static bool healGateOpen;

        /// <summary>
        /// Opens the static gate around a single Heal call; finally closes it again even if Heal
        /// throws, so no later heal slips through.
        /// </summary>
        internal static void HealThroughGate(HealthComponent health, float amount)
        {
            if (!health) return;
            healGateOpen = true;
            // Default proc mask and nonRegen false; the amount actually healed is discarded.
            try { health.Heal(amount, default, false); }
            finally { healGateOpen = false; }
        }

        private static void InstallHooks()
        {
            // The true-kill hook only marks the master; the revive hook reads that mark.
            On.RoR2.CharacterMaster.TrueKill_GameObject_GameObject_DamageTypeCombo += MarkTrueKill;

            // The revive seam: when no other revive takes the death, the curse may.
            On.RoR2.CharacterMaster.TryReviveOnBodyDeath += TryBecomeCurse;

            // Heal refusal and kill feeding apply to every body, filtered inside each handler by
            // body index.
            On.RoR2.HealthComponent.Heal += RefuseHealing;
            GlobalEventManager.onCharacterDeathGlobal += FeedOnDeath;

            // A Naoya back from the curse must not keep the curse's health decay.
            CharacterBody.onBodyStartGlobal += CleanFuseOffTheMan;
        }

        // Marks a master for the length of a true kill, so the revive seam can tell it from an ordinary death.
        private static void MarkTrueKill(On.RoR2.CharacterMaster.orig_TrueKill_GameObject_GameObject_DamageTypeCombo orig,
                                          CharacterMaster self, GameObject killerOverride, GameObject inflictorOverride,
                                          DamageTypeCombo damageTypeOverride)
        {
            // The master stays in the set only while the original true kill runs; finally removes
            // it even on an exception.
            trueKills.Add(self);
            try { orig(self, killerOverride, inflictorOverride, damageTypeOverride); }
            finally { trueKills.Remove(self); }
        }

        private static bool TryBecomeCurse(On.RoR2.CharacterMaster.orig_TryReviveOnBodyDeath orig,
                                           CharacterMaster self, CharacterBody body)
        {
            // Any other revive gets first claim; the curse is considered only when it declines.
            if (orig(self, body)) return true;
            // Server only; on clients the death stays plain.
            if (!NetworkServer.active || !BodyPrefab || !body) return false;

            // A curse that has used up its life stays dead; its decay stacks are taken off the master first.
            if (body.bodyIndex == GhostIndex)
            {
                // Taking the stacks off keeps the master's inventory from carrying the curse's
                // life after the curse is dead.
                if (self.inventory)
                {
                    var stacks = self.inventory.GetItemCountPermanent(RoR2Content.Items.HealthDecay);
                    if (stacks > 0) self.inventory.RemoveItemPermanent(RoR2Content.Items.HealthDecay, stacks);
                }
                return false;
            }

            // Only player-controlled masters on the Naoya body can become the curse.
            if (!self.playerCharacterMasterController || body.bodyIndex != HumanIndex) return false;
            // A deliberate kill, marked in MarkTrueKill, is never answered.
            if (trueKills.Contains(self)) return false;

            var health = body.healthComponent;
            // Deaths whose killing damage carries any of these flags stay plain.
            if (health != null && (health.killingDamageType.damageType & (DamageType.VoidDeath | (DamageType)0x80000000u)) != 0) return false;
            // With the random-survivor-on-respawn artifact on, the form never triggers.
            if (RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.randomSurvivorOnRespawnArtifactDef))
                return false;

            var energy = body.GetComponent<CursedEnergyController>();
            // A missing controller, a zero or negative maximum, or a fraction below 0.75 leaves
            // the death plain.
            if (energy == null || energy.Maximum <= 0f || energy.Fraction < EnergyThreshold) return false;

            // Spent whole: what the body had is what the form costs.
            energy.Drain(energy.Current);
            // The pending component lives on the master object, which outlasts the dead body;
            // returning true tells the caller the death has been taken as a revive.
            self.gameObject.AddComponent<NaoyaCursePending>().Configure(self, humanBodyPrefab, TransformDelay);
            return true;
        }

        // The curse refuses every heal that does not come through the gate.
        private static float RefuseHealing(On.RoR2.HealthComponent.orig_Heal orig, HealthComponent self,
                                           float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // Returns zero healed for the curse body unless the gate is open; every other body
            // heals normally.
            if (!healGateOpen && BodyPrefab && self.body && self.body.bodyIndex == GhostIndex) return 0f;
            return orig(self, amount, procChainMask, nonRegen);
        }

        // Every kill the curse makes restores a share of its maximum health.
        private static void FeedOnDeath(DamageReport report)
        {
            // Only kills credited to a living curse body on the server pay out.
            if (!NetworkServer.active || report == null || !BodyPrefab) return;

            var attacker = report.attackerBody;
            if (!attacker || attacker.bodyIndex != GhostIndex) return;
            var health = attacker.healthComponent;
            if (!health || !health.alive) return;

            // For example, a curse with 200 maximum health regains 200 × 0.04 = 8 health per kill.
            HealThroughGate(health, attacker.maxHealth * KillRefundFraction);
        }

        // Strips the health decay off a player's Naoya body as it starts.
        private static void CleanFuseOffTheMan(CharacterBody body)
        {
            // Runs on every body start but acts only on a player master's Naoya body, clearing the
            // decay stacks left from the curse.
            if (!NetworkServer.active || !body || body.bodyIndex != HumanIndex) return;
            if (!body.master || !body.master.playerCharacterMasterController) return;
            var inventory = body.inventory;
            if (!inventory) return;
            var stacks = inventory.GetItemCountPermanent(RoR2Content.Items.HealthDecay);
            if (stacks > 0) inventory.RemoveItemPermanent(RoR2Content.Items.HealthDecay, stacks);
        }

        // =========================================================================================
        // The fall. Waits out the delay, then respawns the master as the curse.
        // =========================================================================================
        internal sealed class NaoyaCursePending : MonoBehaviour
        {
            private CharacterMaster master;
            private GameObject humanPrefab;
            private float remaining;

            internal void Configure(CharacterMaster owner, GameObject human, float delay)
            {
                master = owner;
                humanPrefab = human;
                remaining = delay;
            }

            private void FixedUpdate()
            {
                // Ends without respawning if the master is gone or this is not the server.
                if (!NetworkServer.active || !master) { Destroy(this); return; }

                // At a 0.02 s fixed step, the two-second delay lasts 100 ticks.
                remaining -= Time.fixedDeltaTime;
                if (remaining > 0f) return;

                Rise();
                Destroy(this);
            }

            private void Rise()
            {
                // With no body prefab or no run, the pending ends without a respawn and the master
                // stays dead.
                if (!BodyPrefab || !Run.instance) return;

                // The curse's life is the health decay it carries.
                master.bodyPrefab = BodyPrefab;
                // Thirty permanent decay stacks given before respawn set the curse's lifetime.
                if (master.inventory) master.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, LifeSeconds);

                // Respawns 1.5 m above where the dead body's feet were.
                var assembled = master.Respawn(master.deathFootPosition + Vector3.up * 1.5f, Quaternion.identity, false);
                // Set after Respawn so the master's recorded original body stays Naoya while the
                // curse is out.
                master.originalBodyPrefab = humanPrefab;

                if (assembled)
                {
                    assembled.AddTimedBuff(RoR2Content.Buffs.Immune, ImmuneSeconds);
                    assembled.gameObject.AddComponent<NaoyaCurseRisenHealth>();
                    JujutsuSfxAssets.PlayHeavyWhoosh(assembled.corePosition);
                }
            }
        }
        // Caps the risen body's health a couple of ticks after it assembles.
        internal sealed class NaoyaCurseRisenHealth : MonoBehaviour
        {
            /// <summary>
            /// The cap waits until the second fixed tick after the component is added.
            /// </summary>
            private int ticks;

            private void FixedUpdate()
            {
                if (!NetworkServer.active) { Destroy(this); return; }
                ticks++;
                if (ticks < 2) return;
                var body = GetComponent<CharacterBody>();
                var health = body ? body.healthComponent : null;
                if (health && health.alive)
                    health.Networkhealth = Mathf.Min(health.health, body.maxHealth * SpawnHealthFraction);
                Destroy(this);
            }
        }

        // =========================================================================================
        // Stillness: while the domain is unfolding — and while it is standing — the life decay is paid back as
        // fast as it ticks, so the timer holds.
        // =========================================================================================
        internal sealed class NaoyaCurseStillness : MonoBehaviour
        {
            private CharacterBody body;
            private NaoyaDomainField field;
            private EntityStateMachine weapon;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
                field = GetComponent<NaoyaDomainField>();
                weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            }

            private bool Holding
            {
                // Holds while the field is active or while the Weapon machine is still running the
                // domain state, so the timer also stops during the cast.
                get { return field != null && field.IsActive || weapon && weapon.state is NaoyaDomainState; }
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || !body || !Holding) return;
                var health = body.healthComponent;
                if (!health || !health.alive) return;

                var inventory = body.inventory;
                var stacks = inventory ? inventory.GetItemCountPermanent(RoR2Content.Items.HealthDecay) : 0;
                // With no inventory or no decay stacks there is nothing to repay.
                if (stacks <= 0) return;

                // Repays decay at the rate maxHealth / cursePenalty / stacks per second; with 300
                // maximum health, penalty 1 and 30 stacks that is 10 per second, or 0.2 per 0.02 s
                // tick. Max stops a penalty below one from raising the rate.
                var decayPerSecond = body.maxHealth / Mathf.Max(1f, body.cursePenalty) / stacks;
                // Must pass through the gate, or RefuseHealing would return zero.
                NaoyaCurseForm.HealThroughGate(health, decayPerSecond * Time.fixedDeltaTime);
            }
        }

        // =========================================================================================
        // The ram. Above ramming speed, a blast every few metres travelled.
        // =========================================================================================
        internal sealed class NaoyaCurseRam : MonoBehaviour
        {
            /// <summary>
            /// Speed in metres per second, read from the motor's velocity magnitude.
            /// </summary>
            internal const float SpeedThreshold = 25f;

            internal const float MetresPerBlast = 6f;

            // Damage grows with speed.
            internal const float DamagePerSpeed = 0.1f;
            private const float Radius = 3.2f;

            private CharacterBody body;
            private CharacterMotor motor;
            private float metresSince;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
                motor = GetComponent<CharacterMotor>();
            }

            private void FixedUpdate()
            {
                // Runs only where this body has effective authority, so each ram is fired once,
                // from the side that moves the body.
                if (!body || !motor || !body.hasEffectiveAuthority) return;

                var velocity = motor.velocity;
                var speed = velocity.magnitude;
                // Below ramming speed the counter is preset to a full interval, so the first fixed
                // step back above speed fires at once.
                if (speed < SpeedThreshold) { metresSince = MetresPerBlast; return; }

                // At 30 m/s and a 0.02 s step the body covers 0.6 m per tick, so blasts come every
                // 10 ticks.
                metresSince += speed * Time.fixedDeltaTime;
                if (metresSince < MetresPerBlast) return;
                metresSince = 0f;

                var direction = velocity.normalized;
                // The blast is centred one metre ahead of the body along its travel.
                var origin = body.corePosition + direction * 1f;
                var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Neutral;
                // Damage is body damage × speed × 0.1, so base damage 12 at 30 m/s deals 36;
                // knockback is speed × 25 along travel plus 600 upward.
                var struck = GojoMeleeAttackUtility.Fire(gameObject, body, team, origin, Radius,
                    body.damage * speed * DamagePerSpeed, direction * (speed * SpeedThreshold) + Vector3.up * 600f,
                    body.RollCrit(), DamageTypeCombo.GenericPrimary);
                // Impact visuals and sound play only when something was struck.
                if (struck <= 0) return;

                JujutsuImpact.Strike(origin, direction, NaoyaCurseForm.Colour, Radius, JujutsuFxScale.Weight(1.6f), false, true);
                JujutsuSfxAssets.PlayMeleeLight(origin);
            }
        }

        // =========================================================================================
        // The pose. Below 2 m/s it stands, at 20 m/s it lies flat, and the lean eases between.
        // =========================================================================================
        internal sealed class NaoyaCursePose : MonoBehaviour
        {
            private const float StandSpeed = 2f;
            private const float ProneSpeed = 20f;
            private const float SwingSeconds = 0.25f;

            private CharacterMotor motor;
            private Transform container;
            private float lean;

            private void Awake()
            {
                motor = GetComponent<CharacterMotor>();
                var model = GetComponentInChildren<CharacterModel>();
                // Null when the silhouette was never drawn, in which case Update does nothing.
                container = model ? model.transform.Find(NaoyaCurseForm.ContainerName) : null;
            }

            private void Update()
            {
                if (!container) return;

                var speed = motor ? motor.velocity.magnitude : 0f;
                // Maps speed between 2 and 20 m/s onto 0 to 1; at 11 m/s the target is 9 / 18 =
                // 0.5.
                var target = Mathf.Clamp01((speed - StandSpeed) / (ProneSpeed - StandSpeed));
                // Lean moves at most 4 units per second, so a full swing from standing to flat
                // takes 0.25 s.
                lean = Mathf.MoveTowards(lean, target, Time.deltaTime / SwingSeconds);

                var eased = Mathf.SmoothStep(0f, 1f, lean);
                // SmoothStep eases the lean, and the container pitches forward by up to 90
                // degrees.
                container.localRotation = Quaternion.Euler(90f * eased, 0f, 0f);
            }
        }
    }
}

// A stand-in for the game's movement, input and model components (RoR2), not the game itself.
using System;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    // Late in the fixed step: moves by what the states asked for this step.
    [DefaultExecutionOrder(100)]
    public class CharacterMotor : MonoBehaviour
    {
        // The game's world: gravity −30 m/s², and a landing faster than this hurts.
        private const float Gravity = -30f;
        private const float SafeFallSpeed = 38f;
        private const float FallSpeedForFullHealth = 60f;
        // Every body here weighs what the game's default motor does.
        private const float Mass = 100f;

        public struct CharacterGravityParameters
        {
            public int channeledAntiGravityGranterCount;
        }

        public struct CharacterFlightParameters
        {
            public int channeledFlightGranterCount;
        }

        public Vector3 velocity;
        public Vector3 moveDirection;
        public Vector3 rootMotion;
        public bool useGravity = true;
        public bool disableAirControlUntilCollision;
        public float airControl = 0.25f;
        public int jumpCount;

        private CharacterBody body;
        private KinematicCharacterMotor motor;

        public CharacterGravityParameters gravityParameters { get; set; }
        public CharacterFlightParameters flightParameters { get; set; }

        public KinematicCharacterMotor Motor => motor ? motor : motor = GetComponent<KinematicCharacterMotor>();
        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;
        public bool isFlying => flightParameters.channeledFlightGranterCount > 0;
        public float walkSpeed => Body ? Body.moveSpeed : 0f;
        public float acceleration => Body ? Body.acceleration : 0f;

        private CharacterBody Body => body ? body : body = GetComponent<CharacterBody>();

        public void ApplyForce(Vector3 force)
        {
            var change = force / Mass;
            // A light shove does not lift a grounded body, as in the game.
            if (isGrounded && change.y < 6f) change.y = 0f;
            if (change.y > 0f && Motor) Motor.ForceUnground(0.1f);
            velocity += change;
        }

        private void FixedUpdate()
        {
            if (Motor && !Motor.enabled) return;
            var dt = Time.fixedDeltaTime;
            Steer(dt);
            if (useGravity && !isFlying && gravityParameters.channeledAntiGravityGranterCount <= 0) velocity.y += Gravity * dt;

            var position = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            var wasGrounded = isGrounded;
            // The only ground is the plane y = 0; the game's motor stands on and collides with the
            // level's geometry through the kinematic motor.
            var touching = position.y <= 0f && velocity.y <= 0f;
            if (touching)
            {
                position.y = 0f;
                if (!wasGrounded) Land();
                velocity.y = 0f;
            }
            transform.position = Blocked(transform.position, position);

            if (Motor) Motor.UpdateGrounding(touching, dt);
            if (isGrounded)
            {
                jumpCount = 0;
                disableAirControlUntilCollision = false;
            }
        }

        // The capsules: a body closing on another living body stops at its edge (radius + radius); one
        // that far above or below the other passes over or under it.
        private Vector3 Blocked(Vector3 from, Vector3 to)
        {
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!Body || !other || other == Body || !other.healthComponent || !other.healthComponent.alive) continue;
                var at = other.transform.position;
                var was = new Vector3(from.x - at.x, 0f, from.z - at.z);
                var away = new Vector3(to.x - at.x, 0f, to.z - at.z);
                var edge = Body.radius + other.radius;
                if (away.magnitude >= edge || away.magnitude >= was.magnitude || Mathf.Abs(to.y - at.y) >= edge) continue;
                away = (away.sqrMagnitude > 0f ? away : was).normalized * Mathf.Min(edge, was.magnitude);
                to = new Vector3(at.x + away.x, to.y, at.z + away.z);
            }
            return to;
        }

        // Velocity turns toward the wanted one at the body's acceleration; in the air only by airControl.
        private void Steer(float dt)
        {
            var target = moveDirection * walkSpeed;
            var rate = acceleration * dt;
            if (!isFlying && !isGrounded) rate *= disableAirControlUntilCollision ? 0f : airControl;

            if (isFlying)
            {
                velocity = Vector3.MoveTowards(velocity, target, rate);
                return;
            }
            var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), rate);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
        }

        private void Land()
        {
            disableAirControlUntilCollision = false;
            var fall = -velocity.y;
            var health = Body ? Body.healthComponent : null;
            if (fall <= SafeFallSpeed || !health || (Body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;

            health.TakeDamage(new DamageInfo
            {
                damage = Mathf.Min(1f, (fall - SafeFallSpeed) / FallSpeedForFullHealth) * health.fullCombinedHealth,
                position = Body.footPosition,
                damageType = DamageType.NonLethal | DamageType.FallDamage | DamageType.BypassArmor,
            });
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        public bool shouldDirectPitch;
        public Transform targetTransform;

        private float yaw;

        private Transform Turned => targetTransform ? targetTransform : transform;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value == Vector3.zero) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        // Faces the way the body was spawned.
        private void Awake() => yaw = transform.eulerAngles.y;

        // Turns toward moveVector at turnSpeed degrees a second.
        private void FixedUpdate()
        {
            var flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat == Vector3.zero) return;
            var wanted = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowardsAngle(yaw, wanted, turnSpeed * Time.fixedDeltaTime);
            Apply();
        }

        private void Apply() => Turned.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>
    /// Only stores moveVector here, and nothing in this stub moves the body by it, while the game's
    /// RigidbodyMotor drives the body's Rigidbody toward it.
    /// </summary>
    public class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;
    }

    // Pushes each button once per fixed step, before the states read them; tests and players set `.down`.
    [DefaultExecutionOrder(-100)]
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            internal bool downAtLastStep;

            public bool justPressed => down && !wasDown;
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        public ButtonState rawMoveDown;
        public ButtonState rawMoveLeft;
        public ButtonState rawMoveRight;

        private Vector3 aim = Vector3.forward;

        public Vector3 moveVector { get; set; }

        public Vector3 aimDirection
        {
            get => aim;
            set => aim = value == Vector3.zero ? aim : value.normalized;
        }

        public Vector3 aimOrigin => GetComponent<CharacterBody>() ? GetComponent<CharacterBody>().aimOrigin : transform.position;

        private void FixedUpdate()
        {
            Push(ref skill1);
            Push(ref skill2);
            Push(ref skill3);
            Push(ref skill4);
            Push(ref jump);
            Push(ref rawMoveDown);
            Push(ref rawMoveLeft);
            Push(ref rawMoveRight);
        }

        // `down` is whatever was set since the last step; wasDown is what it was at the last step.
        private static void Push(ref ButtonState button)
        {
            button.wasDown = button.downAtLastStep;
            button.downAtLastStep = button.down;
            if (!button.down) button.hasPressBeenClaimed = false;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool normalizeToFloor;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }

    /// <summary>
    /// Holds the skins only; applying one to the model, as the game's controller does, is not done
    /// here.
    /// </summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
    }

    // Where item models sit on a body; the stand-in shows no items, so it holds no rules.
    public class ItemDisplayRuleSet : ScriptableObject
    {
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }
}

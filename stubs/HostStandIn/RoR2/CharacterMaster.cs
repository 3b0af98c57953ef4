// A stand-in for the game's masters, inventory, players and run (RoR2), not the game itself.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public GameObject originalBodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public bool isBoss;

        // The variant index chosen for each of the body's GenericSkills, in component order.
        public int[] loadout = new int[0];

        private CharacterBody body;
        internal static CharacterMaster spawning;

        public Vector3 deathFootPosition { get; private set; }

        // A player whose body died with no revive: the game would end the run for them.
        public bool lostBodyToDeath { get; private set; }

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body ? body : null;

        // A connected player whose game runs elsewhere: the host holds no authority over its body.
        internal bool IsRemotePlayer =>
            playerCharacterMasterController &&
            !LocalUserManager.localUsersList.Exists(u => u.cachedMasterController == playerCharacterMasterController);

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            // Known to the body's components from their Awake on: the master, its team, inventory and loadout.
            spawning = this;
            GameObject instance;
            try { instance = Instantiate(bodyPrefab, position, rotation); }
            finally { spawning = null; }
            var spawned = instance.GetComponent<CharacterBody>();
            if (!spawned)
            {
                Destroy(instance);
                return null;
            }

            body = spawned;
            NetworkServer.Spawn(instance);
            lostBodyToDeath = false;
            return spawned;
        }

        // The variant the loadout picks for a body's index-th GenericSkill, or -1 for the family's default.
        internal int LoadoutVariant(int index) => index >= 0 && index < loadout.Length ? loadout[index] : -1;

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body) Destroy(body.gameObject);
            body = null;
            return SpawnBody(footPosition, rotation);
        }

        public void OnBodyDeath(CharacterBody deadBody)
        {
            if (!NetworkServer.active || !deadBody) return;
            deathFootPosition = deadBody.footPosition;
            if (TryReviveOnBodyDeath(deadBody)) return;

            // Every master without a player controller is destroyed here. The game instead checks
            // the master's destroyOnBodyDeath setting.
            if (playerCharacterMasterController) lostBodyToDeath = true;
            else Destroy(gameObject);
        }

        // The revive seam; with no extra lives in the stand-in the game itself revives nobody.
        public bool TryReviveOnBodyDeath(CharacterBody deadBody) =>
            global::On.RoR2.CharacterMaster.CallTryRevive(this, deadBody, (self, b) => false);

        public void TrueKill() => TrueKill(null, null, default);

        // Kills the body outright; the revive seam still hears the death, as in the game.
        public void TrueKill(GameObject killerOverride, GameObject inflictorOverride, DamageTypeCombo damageTypeOverride) =>
            global::On.RoR2.CharacterMaster.CallTrueKill(this, killerOverride, inflictorOverride, damageTypeOverride, TrueKillOriginal);

        private static void TrueKillOriginal(CharacterMaster self, GameObject killer, GameObject inflictor, DamageTypeCombo damageType)
        {
            var victim = self.GetBody();
            if (victim && victim.healthComponent) victim.healthComponent.Suicide(killer, damageType);
            else if (!self.playerCharacterMasterController) Destroy(self.gameObject);
        }
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        public int GetItemCount(ItemDef itemDef) => itemDef && items.TryGetValue(itemDef, out var count) ? count : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCount(itemDef);

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => SetCount(itemDef, GetItemCount(itemDef) + count);
        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => SetCount(itemDef, GetItemCount(itemDef) - count);

        private void SetCount(ItemDef itemDef, int count)
        {
            if (!itemDef) return;
            if (count <= 0) items.Remove(itemDef);
            else items[itemDef] = count;

            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (body) body.MarkAllStatsDirty();
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public bool isConnected { get; set; }
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance { get; private set; }

        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Nothing in this stub fills the set, so every artifact reads as off. In the game, the
        /// artifacts chosen for the run are enabled.
        /// </summary>
        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && enabledArtifacts.Contains(artifactDef);
    }

    public class LocalUser
    {
        public PlayerCharacterMasterController cachedMasterController;
        public MPEventSystem eventSystem;

        public CharacterBody cachedBody => cachedMasterController ? cachedMasterController.body : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsersList = new List<LocalUser>();
    }
}

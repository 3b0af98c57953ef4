using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Names whose spawn line a body speaks when it starts. Set on the prefab, so the key is a
    // serialized field and every spawned copy carries it.
    internal sealed class SpawnVoiceController : MonoBehaviour
    {
        [SerializeField]
        private string voiceKey;

        internal void UseVoice(string key)
        {
            voiceKey = key;
        }

        internal static void Install()
        {
            // The body's own start, on every peer: each one hears the line where the body stands.
            CharacterBody.onBodyStartGlobal += Speak;
        }

        private static void Speak(CharacterBody body)
        {
            SpawnVoiceController voice = body ? body.GetComponent<SpawnVoiceController>() : null;
            if (!voice || string.IsNullOrEmpty(voice.voiceKey)) return;

            // Looked up now, not at configure time: the character is registered after its body is built.
            JujutsuCharacter character = JujutsuCharacters.Get(voice.voiceKey);
            GojoAssets.DecodedAttackSound line = character?.SpawnLine?.Invoke();
            // No file, no line: the body starts in silence.
            if (line == null) return;

            // A line that must be heard: it cuts whatever the speaker was still saying.
            GojoAssets.PlayAttackSound(line, body.corePosition, 1f, 0f, character.Key, false, false, true);
            Plugin.Log?.LogInfo($"voice: spawn key={character.Key} body={body.name}");
        }
    }
}

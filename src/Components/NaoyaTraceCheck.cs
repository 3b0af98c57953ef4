using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // The state of a traced chain of directions: the current key, the ones ahead of it, the
    // time left, and a brief wrong flash after a miss.
    internal sealed class NaoyaTraceCheck : MonoBehaviour
    {
        // A direction in the traced chain.
        internal enum Way
        {
            None = 0,
            Up = 1,
            Left = 2,
            Down = 3,
            Right = 4,
        }

        internal const int Lookahead = 3;

        private const float FlashSeconds = 0.22f;

        private bool running;
        private Way key;
        private int frames;
        private int chain;
        private float step;

        internal bool Asking { get { return running; } }

        // Still on screen after the window has closed while the wrong flash lasts.
        internal bool Showing { get { return running || Time.time - wrongAt < FlashSeconds; } }
        internal float Left { get { return left; } }
        internal float Age { get { return Time.time - litAt; } }

        // The current key and the keys ahead of it.
        internal Way Key { get { return key; } }
        internal Way Ahead(int index) { return index >= 0 && index < Lookahead ? ahead[index] : Way.None; }

        internal int Frames { get { return frames; } }
        internal int Chain { get { return chain; } }
        internal float Step { get { return step; } }
        internal bool Wrong { get { return Time.time - wrongAt < FlashSeconds; } }

        // Begins with the whole chain and the frames already traced.
        internal void Begin(Way[] letters, int chainLength, int tracedFrames, float metres)
        {
            running = true;
            left = 1f;
            key = letters != null && letters.Length > 0 ? letters[0] : Way.None;
            for (int i = 0; i < Lookahead; i++)
            {
                ahead[i] = letters != null && letters.Length > i + 1 ? letters[i + 1] : Way.None;
            }

            chain = chainLength;

            frames = tracedFrames;
            step = metres;
            litAt = Time.time;
        }

        internal void Advance(float remaining, int tracedFrames)
        {
            left = Mathf.Clamp01(remaining);
            frames = tracedFrames;
        }

        // A miss ends the window and lights the wrong flash.
        internal void Missed()
        {
            wrongAt = Time.time;
            running = false;
            Forget();
        }

        internal void Close()
        {
            running = false;
            left = 0f;
            Forget();
        }

        private void Forget()
        {
            for (int i = 0; i < Lookahead; i++)
            {
                ahead[i] = Way.None;
            }
        }

        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<NaoyaTraceSegmentMessage>();
        }

        // Sends a trace segment: from the server to the clients, from a client to the server.
        internal static void Publish(CharacterBody body, Vector3 origin, Vector3 heading, float speed, bool relayed = false)
        {
            if (!body)
            {
                return;
            }

            new NaoyaTraceSegmentMessage(body.netId, origin, heading, speed, relayed)
                .Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);
        }

        private float left = 1f;
        private readonly Way[] ahead = new Way[Lookahead];
        private float litAt = -99f;
        private float wrongAt = -99f;
    }
}

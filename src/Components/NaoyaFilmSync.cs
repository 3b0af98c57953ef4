/*
 * Carries the owner's frame count to the server and on to the other clients. The reel runs only on
 * the owner (NaoyaFilm), but the server rolls the frame step against its Fraction and every peer's
 * stat recalculation adds its frames, so each copy must hold the owner's number.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class NaoyaFilmSync : MonoBehaviour
    {
        private static bool registered;
        private CharacterBody body;
        private NaoyaFilm film;
        private int sent = -1;

        internal static void Initialize()
        {
            if (registered) return;
            registered = true;
            NetworkingAPI.RegisterMessageType<NaoyaFilmReportMessage>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            film = GetComponent<NaoyaFilm>();
        }

        // The count moves at most once per 0.22s of running, so a report on each change needs no
        // further rate limit; changes inside one step go out as one.
        private void FixedUpdate()
        {
            if (!film || !body || !Util.HasEffectiveAuthority(gameObject)) return;
            if (film.Frames == sent) return;
            sent = film.Frames;
            // The owner's count goes to the server first, even on a host, so there is one path.
            new NaoyaFilmReportMessage(body.netId, sent, false).Send(NetworkDestination.Server);
        }

        internal static void Receive(NetworkInstanceId bodyId, int frames, bool relayed)
        {
            GameObject found = Util.FindNetworkObject(bodyId);
            NaoyaFilm film = NaoyaFilm.Of(found ? found.GetComponent<CharacterBody>() : null);
            if (!film) return;

            // The server's own relay comes back to it as a client; it already holds the count.
            if (NetworkServer.active && relayed) return;

            // The owner's copy is the source, never overwritten by its own echo.
            if (!Util.HasEffectiveAuthority(found)) film.Report(frames);

            if (NetworkServer.active)
                new NaoyaFilmReportMessage(bodyId, frames, true).Send(NetworkDestination.Clients);
        }
    }

    /// <summary>
    /// One body's frame count: from its owner to the server (relayed false), then from the server to
    /// the clients (relayed true).
    /// </summary>
    internal sealed class NaoyaFilmReportMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private int frames;
        private bool relayed;

        public NaoyaFilmReportMessage() { }
        public NaoyaFilmReportMessage(NetworkInstanceId bodyId, int frames, bool relayed)
        {
            this.bodyId = bodyId;
            this.frames = frames;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(frames);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            frames = reader.ReadInt32();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            NaoyaFilmSync.Receive(bodyId, frames, relayed);
        }
    }
}

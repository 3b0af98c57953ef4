/*
 * Carries one trace segment across the network: the body's network id, origin, heading, speed and
 * a relayed flag. On arrival, OnReceived hands the values to NaoyaTraceState.AcceptSegment.
 */
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // One segment of a body's trace, handed to the trace state on arrival.
    public sealed class NaoyaTraceSegmentMessage : INetMessage
    {
        private NetworkInstanceId bodyId;
        private Vector3 origin;
        private Vector3 heading;
        private float speed;
        private bool relayed;

        /// <summary>
        /// The receiver builds an empty instance this way, and Deserialize then fills it.
        /// </summary>
        public NaoyaTraceSegmentMessage()
        {
        }

        public NaoyaTraceSegmentMessage(NetworkInstanceId bodyId, Vector3 origin, Vector3 heading, float speed, bool relayed)
        {
            this.bodyId = bodyId;
            this.origin = origin;
            this.heading = heading;
            this.speed = speed;
            this.relayed = relayed;
        }

        /// <summary>
        /// Deserialize must read the fields in exactly this order and with these types, or every
        /// value after a mismatch is misread.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(origin);
            writer.Write(heading);
            writer.Write(speed);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            origin = reader.ReadVector3();
            heading = reader.ReadVector3();
            speed = reader.ReadSingle();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            GojoSatoruMod.States.NaoyaTraceState.AcceptSegment(bodyId, origin, heading, speed, relayed);
        }
    }
}

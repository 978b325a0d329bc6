using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebSync4
{
    using FM.WebSync;

    /// <summary>
    /// Represents WebSync information about a conference peer.
    /// </summary>
    public class PeerClient
    {
        /// <summary>
        /// Gets or sets the WebSync instance ID for the peer.
        /// </summary>
        public String InstanceId
        {
            get;
            set;
        }

        /// <summary>
        /// The private setter means State can only be assigned inside this class, through
        /// CreatePeerClient.
        /// </summary>
        internal State State
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the WebSync records for the peer.
        /// </summary>
        public Dictionary<String, Record> BoundRecords
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeerClient"/> class.
        /// </summary>
        /// <param name="instanceId">The WebSync instance ID for the peer.</param>
        /// <param name="boundRecords">The WebSync records for the peer.</param>
        public PeerClient(string instanceId, Dictionary<String, Record> boundRecords)
        {
            InstanceId = instanceId;
            // The dictionary is stored by reference, so the caller's later changes show through
            // BoundRecords.
            BoundRecords = boundRecords;
        }

        /// <summary>
        /// The public constructor takes no State, so this factory is the only way to attach one;
        /// instances built directly keep State at its default.
        /// </summary>
        internal static PeerClient CreatePeerClient(string instanceId, Dictionary<String, Record> boundRecords, State state)
        {
            var peerClient = new PeerClient(instanceId, boundRecords);

            peerClient.State = state;

            return peerClient;
        }
    }
}

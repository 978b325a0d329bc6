// A stand-in for IceLink's connection engine: the states, session descriptions and candidates it exchanges.
using System;
using System.Text.Json;

namespace VALMEBEX.IceLink
{
    /// <summary>The states of a connection, in the order they are passed.</summary>
    public enum ConnectionState
    {
        /// <summary>Created, nothing set yet.</summary>
        New,
        /// <summary>A description is set.</summary>
        Initializing,
        /// <summary>Both descriptions are set; waiting for a remote candidate.</summary>
        Connecting,
        /// <summary>Connected.</summary>
        Connected,
        /// <summary>Failing (connect time-out).</summary>
        Failing,
        /// <summary>Failed.</summary>
        Failed,
        /// <summary>Closing.</summary>
        Closing,
        /// <summary>Closed.</summary>
        Closed
    }

    /// <summary>The offer/answer state of a connection.</summary>
    public enum SignallingState
    {
        /// <summary>No offer outstanding.</summary>
        Stable,
        /// <summary>A local offer is set and waits for the remote answer.</summary>
        HaveLocalOffer,
        /// <summary>A remote offer is set and waits for the local answer.</summary>
        HaveRemoteOffer
    }

    /// <summary>The type of a session description.</summary>
    public enum SessionDescriptionType
    {
        /// <summary>An offer.</summary>
        Offer,
        /// <summary>An answer.</summary>
        Answer
    }

    /// <summary>
    /// A session description: offer or answer, with the session id of its connection, a version that rises with
    /// each local description, and (in offers) the offering connection's tie-breaker.
    /// </summary>
    public class SessionDescription
    {
        private class Json
        {
            public string type { get; set; }
            public long sessionId { get; set; }
            public long sessionVersion { get; set; }
            public string tieBreaker { get; set; }
        }

        /// <summary>Creates a session description.</summary>
        public SessionDescription(SessionDescriptionType type, long sessionId, long sessionVersion, string tieBreaker)
        {
            Type = type;
            SessionId = sessionId;
            SessionVersion = sessionVersion;
            TieBreaker = tieBreaker;
        }

        /// <summary>Gets the type.</summary>
        public SessionDescriptionType Type { get; private set; }

        /// <summary>Gets whether this is an offer.</summary>
        public bool IsOffer
        {
            get { return Type == SessionDescriptionType.Offer; }
        }

        /// <summary>Gets the session id, fixed per connection.</summary>
        public long SessionId { get; private set; }

        /// <summary>Gets the session version.</summary>
        public long SessionVersion { get; private set; }

        /// <summary>Gets the offering connection's tie-breaker (null in answers).</summary>
        public string TieBreaker { get; private set; }

        /// <summary>Serializes the description to JSON.</summary>
        public string ToJson()
        {
            // Only the type, session id, version and tie-breaker are carried, as JSON. A real
            // session description carries an SDP message.
            return JsonSerializer.Serialize(new Json { type = IsOffer ? "offer" : "answer", sessionId = SessionId, sessionVersion = SessionVersion, tieBreaker = TieBreaker });
        }

        /// <summary>Parses a description from JSON; null on bad input.</summary>
        public static SessionDescription FromJson(string json)
        {
            try
            {
                var j = JsonSerializer.Deserialize<Json>(json);
                if (j == null || (j.type != "offer" && j.type != "answer") || j.sessionId <= 0)
                {
                    return null;
                }
                return new SessionDescription(j.type == "offer" ? SessionDescriptionType.Offer : SessionDescriptionType.Answer, j.sessionId, j.sessionVersion, j.tieBreaker);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>An ICE candidate: an address a connection can be reached at.</summary>
    public class Candidate
    {
        private class Json
        {
            public int sdpMLineIndex { get; set; }
            public string candidate { get; set; }
        }

        /// <summary>Creates a candidate.</summary>
        public Candidate(int sdpMLineIndex, string sdpCandidateAttribute)
        {
            SdpMLineIndex = sdpMLineIndex;
            SdpCandidateAttribute = sdpCandidateAttribute;
        }

        /// <summary>Gets the media line index.</summary>
        public int SdpMLineIndex { get; private set; }

        /// <summary>Gets the SDP candidate attribute.</summary>
        public string SdpCandidateAttribute { get; private set; }

        /// <summary>Gets or sets whether the candidate was already sent to the remote peer.</summary>
        public bool Dispatched { get; set; }

        /// <summary>Serializes the candidate to JSON.</summary>
        public string ToJson()
        {
            return JsonSerializer.Serialize(new Json { sdpMLineIndex = SdpMLineIndex, candidate = SdpCandidateAttribute });
        }

        /// <summary>Parses a candidate from JSON; null on bad input.</summary>
        public static Candidate FromJson(string json)
        {
            try
            {
                var j = JsonSerializer.Deserialize<Json>(json);
                return j == null || string.IsNullOrEmpty(j.candidate) ? null : new Candidate(j.sdpMLineIndex, j.candidate);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

// A stand-in for IceLink's connection engine: offer/answer signalling, local and remote candidates and the
// connection states they lead to. There is no media transport: a connection is Connected once both descriptions
// and a remote candidate are in.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VALMEBEX.IceLink
{
    /// <summary>A connection to one remote peer.</summary>
    public class Connection
    {
        private static int _NextPort = 50000;
        private readonly object _Lock = new object();
        private readonly Dictionary<string, object> _DynamicValues = new Dictionary<string, object>();
        private readonly List<Candidate> _RemoteCandidates = new List<Candidate>();
        private readonly long _SessionId = Random.Shared.NextInt64(1, long.MaxValue);
        private long _SessionVersion;
        private Timer _Timer;

        /// <summary>Creates a connection.</summary>
        public Connection()
        {
            Id = Guid.NewGuid().ToString("N");
            Timeout = 15000;
            GatherDelay = 20;
        }

        /// <summary>Gets the connection's id.</summary>
        public string Id { get; private set; }

        /// <summary>Gets or sets the milliseconds from the first description to Connected, after which the connection fails.</summary>
        public int Timeout { get; set; }

        /// <summary>Gets or sets the milliseconds local candidates take to gather after a local description is set.</summary>
        public int GatherDelay { get; set; }

        /// <summary>Gets the connection state.</summary>
        public ConnectionState State { get; private set; }

        /// <summary>Gets the signalling state.</summary>
        public SignallingState SignallingState { get; private set; }

        /// <summary>Gets the latest local description, or null.</summary>
        public SessionDescription LocalDescription { get; private set; }

        /// <summary>Gets the latest remote description, or null.</summary>
        public SessionDescription RemoteDescription { get; private set; }

        /// <summary>Gets or sets the tie-breaker carried in this connection's offers.</summary>
        public string TieBreaker { get; set; }

        /// <summary>Raised when <see cref="State"/> changes.</summary>
        public event Action1<Connection> OnStateChange;

        /// <summary>Raised when <see cref="SignallingState"/> changes.</summary>
        public event Action1<Connection> OnSignallingStateChange;

        /// <summary>Raised for each local candidate, some time after a local description is set.</summary>
        public event Action2<Connection, Candidate> OnLocalCandidate;

        private bool IsDead
        {
            get { return State >= ConnectionState.Failing; }
        }

        private static Future<T> Rejected<T>(string message)
        {
            var promise = new Promise<T>();
            promise.Reject(new Exception(message));
            return promise;
        }

        private static Future<T> Resolved<T>(T result)
        {
            var promise = new Promise<T>();
            promise.Resolve(result);
            return promise;
        }

        /// <summary>Creates an offer carrying this connection's session id, a new version and its tie-breaker.</summary>
        public Future<SessionDescription> CreateOffer()
        {
            lock (_Lock)
            {
                if (IsDead)
                {
                    return Rejected<SessionDescription>("Cannot create an offer in state " + State + ".");
                }
                return Resolved(new SessionDescription(SessionDescriptionType.Offer, _SessionId, ++_SessionVersion, TieBreaker));
            }
        }

        /// <summary>Creates an answer to the remote offer.</summary>
        public Future<SessionDescription> CreateAnswer()
        {
            lock (_Lock)
            {
                if (IsDead || SignallingState != SignallingState.HaveRemoteOffer)
                {
                    return Rejected<SessionDescription>("Cannot create an answer in state " + State + "/" + SignallingState + ".");
                }
                return Resolved(new SessionDescription(SessionDescriptionType.Answer, _SessionId, ++_SessionVersion, null));
            }
        }

        /// <summary>Sets the local description; local candidates follow asynchronously.</summary>
        public Future<SessionDescription> SetLocalDescription(SessionDescription description)
        {
            var raise = new List<Action0>();
            lock (_Lock)
            {
                var expected = description != null && description.IsOffer ? SignallingState.Stable : SignallingState.HaveRemoteOffer;
                if (IsDead || description == null || description.SessionId != _SessionId || SignallingState != expected)
                {
                    return Rejected<SessionDescription>("Cannot set the local description in state " + State + "/" + SignallingState + ".");
                }
                LocalDescription = description;
                SetSignallingState(description.IsOffer ? SignallingState.HaveLocalOffer : SignallingState.Stable, raise);
            }
            Raise(raise);
            Advance();
            Task.Delay(GatherDelay).ContinueWith((t) => Gather());
            return Resolved(description);
        }

        /// <summary>Sets the remote description.</summary>
        public Future<SessionDescription> SetRemoteDescription(SessionDescription description)
        {
            var raise = new List<Action0>();
            lock (_Lock)
            {
                var expected = description != null && description.IsOffer ? SignallingState.Stable : SignallingState.HaveLocalOffer;
                if (IsDead || description == null || SignallingState != expected)
                {
                    return Rejected<SessionDescription>("Cannot set the remote description in state " + State + "/" + SignallingState + ".");
                }
                RemoteDescription = description;
                SetSignallingState(description.IsOffer ? SignallingState.HaveRemoteOffer : SignallingState.Stable, raise);
            }
            Raise(raise);
            Advance();
            return Resolved(description);
        }

        /// <summary>Adds a remote candidate (kept until the descriptions are in).</summary>
        public Future<Candidate> AddRemoteCandidate(Candidate candidate)
        {
            lock (_Lock)
            {
                if (IsDead || candidate == null)
                {
                    return Rejected<Candidate>("Cannot add a remote candidate in state " + State + ".");
                }
                _RemoteCandidates.Add(candidate);
            }
            Advance();
            return Resolved(candidate);
        }

        /// <summary>Closes the connection: Closing then Closed, raised before returning. Nothing happens if it is already closing, closed or failed.</summary>
        public bool Close()
        {
            return End(ConnectionState.Closing, ConnectionState.Closed);
        }

        private void Advance()
        {
            while (true)
            {
                lock (_Lock)
                {
                    var next = State;
                    if (State == ConnectionState.New && (LocalDescription != null || RemoteDescription != null))
                    {
                        next = ConnectionState.Initializing;
                        _Timer = new Timer((s) => End(ConnectionState.Failing, ConnectionState.Failed), null, Timeout, System.Threading.Timeout.Infinite);
                    }
                    else if (State == ConnectionState.Initializing && LocalDescription != null && RemoteDescription != null)
                    {
                        next = ConnectionState.Connecting;
                    }
                    else if (State == ConnectionState.Connecting && _RemoteCandidates.Count > 0)
                    {
                        next = ConnectionState.Connected;
                        StopTimer();
                    }
                    if (next == State)
                    {
                        return;
                    }
                    State = next;
                }
                OnStateChange?.Invoke(this);
            }
        }

        private bool End(ConnectionState ending, ConnectionState ended)
        {
            lock (_Lock)
            {
                if (IsDead || (ending == ConnectionState.Failing && State == ConnectionState.Connected))
                {
                    return false;
                }
                StopTimer();
                State = ending;
            }
            OnStateChange?.Invoke(this);
            lock (_Lock)
            {
                State = ended;
            }
            OnStateChange?.Invoke(this);
            return true;
        }

        private void Gather()
        {
            Candidate candidate;
            lock (_Lock)
            {
                if (IsDead)
                {
                    return;
                }
                var port = Interlocked.Increment(ref _NextPort);
                // This stub gathers exactly one loopback host candidate per local description, on
                // a port counted up from 50000. Real ICE gathering yields candidates for the
                // machine's actual network addresses.
                candidate = new Candidate(0, "candidate:" + port + " 1 udp 2130706431 127.0.0.1 " + port + " typ host");
            }
            var handler = OnLocalCandidate;
            if (handler != null)
            {
                handler(this, candidate);
            }
        }

        private void StopTimer()
        {
            if (_Timer != null)
            {
                _Timer.Dispose();
                _Timer = null;
            }
        }

        private void SetSignallingState(SignallingState state, List<Action0> raise)
        {
            if (SignallingState != state)
            {
                SignallingState = state;
                raise.Add(() => OnSignallingStateChange?.Invoke(this));
            }
        }

        private static void Raise(List<Action0> raise)
        {
            foreach (var action in raise)
            {
                action();
            }
        }

        /// <summary>Gets an application value, or null.</summary>
        public object GetDynamicValue(string key)
        {
            lock (_DynamicValues)
            {
                object value;
                return _DynamicValues.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>Sets an application value (null allowed).</summary>
        public void SetDynamicValue(string key, object value)
        {
            lock (_DynamicValues)
            {
                _DynamicValues[key] = value;
            }
        }

        /// <summary>Removes an application value; false if there was none.</summary>
        public bool UnsetDynamicValue(string key)
        {
            lock (_DynamicValues)
            {
                return _DynamicValues.Remove(key);
            }
        }
    }
}

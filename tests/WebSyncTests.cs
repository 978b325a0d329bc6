/*
 * Runs several WebSync clients against one server URL and checks conference signalling: joining,
 * offers and answers, leaving, renegotiation, reconnection, crossing offers and failures.
 * Callbacks arrive on other threads. Each one records what happened and calls Pulse, while the
 * test thread waits in Until and re-checks its condition under the shared _Sync lock. Peer holds
 * one client, the connections it made and hooks that a test can replace in setUp before the join
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FM.WebSync;
using VALMEBEX.IceLink;
using VALMEBEX.IceLink.WebSync4;
using Xunit;

namespace IceLink.Tests
{
    /// <summary>
    /// Conference signalling over WebSync (VALMEBEX.IceLink.WebSync4), driven through its ClientExtensions as an application would,
    /// on the in-process WebSync server and the connection stand-in.
    /// </summary>
    public class WebSyncTests
    {
        private const string Room = "/room";
        /// <summary>
        /// A new GUID for each test-class instance keeps every test's URL distinct.
        /// </summary>
        private readonly string _Url = "http://websync.test/" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Pulse and Until meet on this lock: conditions are checked while holding it, and every
        /// callback pulses it.
        /// </summary>
        private readonly object _Sync = new object();

        /// <summary>
        /// One application in the conference: its client, the connections it made in OnRemoteClient and what it was told.
        /// </summary>
        private class Peer
        {
            public Client Client;
            public readonly List<Connection> Connections = new List<Connection>();
            public JoinConferenceSuccessArgs Joined;
            public JoinConferenceFailureArgs JoinFailed;
            public LeaveConferenceSuccessArgs Left;
            /// <summary>
            /// Returning null makes no connection for that remote client; the reconnect test relies
            /// on this.
            /// </summary>
            public Function1<PeerClient, Connection> Make = (remote) => new Connection();
            public Action2<Connection, PeerClient> OnState = (c, remote) => { };
            public Action1<JoinConferenceReceiveArgs> OnReceive = (e) => { };

            public Connection[] Live
            {
                // Only connections whose State comes before Failing in the enum count as live. The
                // list is locked because OnRemoteClient adds to it from other threads.
                get { lock (Connections) { return Connections.Where((c) => c.State < ConnectionState.Failing).ToArray(); } }
            }

            public bool ConnectedTo(int count)
            {
                var live = Live;
                // This needs exactly count live connections, each one connected and with stable
                // signalling, so a renegotiation still in progress does not count.
                return live.Length == count && live.All((c) => c.State == ConnectionState.Connected && c.SignallingState == SignallingState.Stable);
            }
        }

        private void Pulse()
        {
            lock (_Sync)
            {
                // Monitor.PulseAll may be called only while holding the lock, so the lock is taken
                // first.
                Monitor.PulseAll(_Sync);
            }
        }

        private void Until(Func<bool> condition, string what)
        {
            // A condition still false after 10 seconds fails the test with the name of what it was
            // waiting for.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            lock (_Sync)
            {
                while (!condition())
                {
                    var left = deadline - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "Timed out waiting until " + what);
                    // Waiting at most 100 ms at a time catches changes that come without a pulse.
                    // Monitor.Wait releases the lock while waiting.
                    Monitor.Wait(_Sync, left < TimeSpan.FromMilliseconds(100) ? left : TimeSpan.FromMilliseconds(100));
                }
            }
        }

        private Peer Join(string channel = Room, Action1<Peer> setUp = null)
        {
            var peer = new Peer { Client = new Client(_Url) };
            // setUp runs before JoinConference, so replaced Make and OnState hooks are in place
            // before any remote client is reported.
            setUp?.Invoke(peer);
            peer.Client.JoinConference(new JoinConferenceArgs(channel)
            {
                OnSuccess = (e) => { peer.Joined = e; Pulse(); },
                OnFailure = (e) => { peer.JoinFailed = e; Pulse(); },
                OnReceive = (e) => peer.OnReceive(e),
                OnRemoteClient = (remote) =>
                {
                    var connection = peer.Make(remote);
                    // When Make returns null, nothing is hooked or recorded, and null goes back to
                    // the client.
                    if (connection != null)
                    {
                        // State and signalling changes both pulse, because ConnectedTo depends on
                        // both.
                        connection.OnStateChange += (c) => { peer.OnState(c, remote); Pulse(); };
                        connection.OnSignallingStateChange += (c) => Pulse();
                        lock (peer.Connections)
                        {
                            peer.Connections.Add(connection);
                        }
                    }
                    return connection;
                }
            });
            return peer;
        }

        private Peer[] JoinConnectedPair()
        {
            var a = Join();
            // B joins only after A's join has succeeded, so A is already in the room when B
            // arrives.
            Until(() => a.Joined != null, "A joined");
            var b = Join();
            Until(() => b.Joined != null && a.ConnectedTo(1) && b.ConnectedTo(1), "A and B connected");
            return new[] { a, b };
        }

        [Fact]
        public void PeersJoiningOneConferenceConnectToEachOther()
        {
            var a = Join();
            Until(() => a.Joined != null, "A joined");
            // The first peer in the room is told of no other users.
            Assert.Empty(a.Joined.Users);
            Assert.Equal(Room, a.Joined.ConferenceChannel);

            var b = Join();
            Until(() => b.Joined != null && a.ConnectedTo(1) && b.ConnectedTo(1), "A and B connected");
            // B sees A as the only user, identified by the string form of A's InstanceId.
            Assert.Equal(a.Client.InstanceId.ToString(), Assert.Single(b.Joined.Users).UserId);
            // A was in the room, so A offered and B answered; the descriptions crossed over the server.
            var ab = a.Connections[0];
            var ba = b.Connections[0];
            Assert.True(ab.LocalDescription.IsOffer);
            Assert.False(ba.LocalDescription.IsOffer);
            Assert.Equal(ab.LocalDescription.SessionId, ba.RemoteDescription.SessionId);
            Assert.Equal(ba.LocalDescription.SessionId, ab.RemoteDescription.SessionId);
            Assert.Equal(ab.TieBreaker, ba.RemoteDescription.TieBreaker);

            var c = Join();
            Until(() => c.Joined != null && a.ConnectedTo(2) && b.ConnectedTo(2) && c.ConnectedTo(2), "A, B and C connected");
            Assert.Equal(2, c.Joined.Users.Length);
            // C joined last, so both of its connections received offers from the peers already in
            // the room.
            Assert.All(c.Connections, (conn) => Assert.True(conn.RemoteDescription.IsOffer));
        }

        [Fact]
        public void LeaveClosesConnectionsOnBothSides()
        {
            var peers = JoinConnectedPair();
            var b = peers[1];
            b.Client.LeaveConference(new LeaveConferenceArgs(Room) { OnSuccess = (e) => { b.Left = e; Pulse(); } });
            // Leaving has to close B's connection and also A's connection to B.
            Until(() => b.Left != null && b.Live.Length == 0 && peers[0].Live.Length == 0, "B left and both sides closed");
            Assert.Equal(ConnectionState.Closed, b.Connections[0].State);
            Assert.Equal(ConnectionState.Closed, peers[0].Connections[0].State);
            // B left both channels it joined: the conference and its own instance channel.
            Assert.Empty(Server.For(_Url).GetSubscribedChannels(b.Client));
            // The client's dynamic value for the conference channel is cleared on leaving.
            Assert.Null(b.Client.GetDynamicValue(Room));
        }

        [Fact]
        public void RenegotiateSendsANewerOfferAndResolves()
        {
            var peers = JoinConnectedPair();
            var ab = peers[0].Connections[0];
            var ba = peers[1].Connections[0];
            // The answerer's view of the offer version is recorded, so the renegotiated offer can
            // be shown to be newer.
            var version = ba.RemoteDescription.SessionVersion;
            var done = peers[0].Client.Renegotiate(Room, ab);
            // The future's Then pulses the lock, so Until sees the resolution quickly.
            done.Then((r) => Pulse());
            Until(() => done.State == FutureState.Resolved && ba.RemoteDescription.SessionVersion > version && ab.SignallingState == SignallingState.Stable && ba.SignallingState == SignallingState.Stable, "renegotiated");
            Assert.True(ba.RemoteDescription.IsOffer);
            Assert.Equal(ab.LocalDescription.SessionId, ba.RemoteDescription.SessionId);
            Assert.True(peers[0].ConnectedTo(1) && peers[1].ConnectedTo(1));
        }

        [Fact]
        public void FailedConnectionIsReplacedThroughReconnectRemoteClient()
        {
            var bReady = false;
            var a = Join(Room, (p) =>
            {
                // Only A's first connection gets the short Timeout of 300; the replacement gets
                // 15000, so it can wait for B.
                p.Make = (remote) => new Connection { Timeout = p.Connections.Count == 0 ? 300 : 15000 };
                p.OnState = (c, remote) =>
                {
                    if (c.State == ConnectionState.Failed)
                    {
                        // B is marked ready before the reconnect, so B's Make builds a connection
                        // for the new attempt. Volatile is used because the flag is read on
                        // another thread.
                        Volatile.Write(ref bReady, true);
                        p.Client.ReconnectRemoteClient(remote, c);
                    }
                };
            });
            Until(() => a.Joined != null, "A joined");
            // B is not ready at first: it makes no connection, so A's first connection times out and fails.
            var b = Join(Room, (p) => p.Make = (remote) => Volatile.Read(ref bReady) ? new Connection() : null);
            Until(() => a.ConnectedTo(1) && b.ConnectedTo(1), "A reconnected to B");
            // A keeps the failed first connection and adds its replacement, which is the only live
            // one.
            Assert.Equal(2, a.Connections.Count);
            Assert.Equal(ConnectionState.Failed, a.Connections[0].State);
            Assert.Same(a.Live[0], a.Connections[1]);
        }

        [Fact]
        public void CrossingOffersAreSettledByTheTieBreaker()
        {
            var peers = JoinConnectedPair();
            foreach (var peer in peers)
            {
                // Each application renegotiates when the conference channel asks it to, so both offers cross.
                peer.OnReceive = (e) => peer.Client.Renegotiate(Room, peer.Live[0]);
            }
            // The publish reaches both peers' OnReceive, so both renegotiate at about the same
            // time.
            peers[0].Client.Publish(new PublishArgs(Room, "{}", "renegotiate"));
            // Three connections in total means one side replaced its connection while the other
            // kept its own.
            Until(() => peers.Sum((p) => p.Connections.Count) == 3 && peers.All((p) => p.ConnectedTo(1)), "one connection per side");
            var loser = peers.Single((p) => p.Connections.Count == 2);
            var winner = peers.Single((p) => p.Connections.Count == 1);
            Assert.Equal(ConnectionState.Closed, loser.Connections[0].State);
            // The side with the larger TieBreaker keeps its connection, and the other side closes
            // its connection and answers with a new one.
            Assert.True(winner.Connections[0].TieBreaker.CompareTo(loser.Connections[0].TieBreaker) > 0);
            Assert.Equal(loser.Connections[1].LocalDescription.SessionId, winner.Connections[0].RemoteDescription.SessionId);
            Assert.Equal(winner.Connections[0].LocalDescription.SessionVersion, loser.Connections[1].RemoteDescription.SessionVersion);
        }

        [Fact]
        public void FailuresReachTheirHandlers()
        {
            // An empty channel name throws at once instead of reaching OnFailure.
            Assert.Throws<Exception>(() => new Client(_Url).JoinConference(new JoinConferenceArgs("")));

            // A channel name without a leading slash is refused through OnFailure, and the message
            // quotes '/'.
            var refused = Join("room");
            Until(() => refused.JoinFailed != null, "join refused");
            Assert.Equal("room", refused.JoinFailed.ConferenceChannel);
            Assert.Contains("'/'", refused.JoinFailed.Exception.Message);
            Assert.Null(refused.Joined);
            Assert.Null(refused.Client.GetDynamicValue("room"));

            // The server stopping is a stream failure: connections close and are not retried.
            var peers = JoinConnectedPair();
            Server.For(_Url).Stop();
            Until(() => peers.All((p) => p.Connections.All((c) => c.State == ConnectionState.Closed)), "connections closed");
            // Each peer still has just one connection, which shows that nothing was retried.
            Assert.All(peers, (p) => Assert.Single(p.Connections));
        }

        // The signalling chains futures: a reject handler that throws rejects its own chain and stops no other.
        [Fact]
        public void ThrowingRejectHandlerRejectsItsChainOnly()
        {
            var promise = new Promise<object>();
            var chained = promise.Then((r) => { }, (ex) => throw new InvalidOperationException("handler"));
            var mapped = promise.Then<object>((r) => null, (ex) => throw new InvalidOperationException("handler"));
            var others = 0;
            // Fail handlers on the same promise count how many of them still run after the
            // throwing handlers.
            promise.Fail((ex) => others++);
            promise.Reject(new Exception("lost"));
            // Each chained future is rejected with the exception its own reject handler threw, not
            // with "lost".
            Assert.Equal("handler", chained.Exception.Message);
            Assert.Equal("handler", mapped.Exception.Message);
            Assert.Equal(1, others);
        }
    }
}

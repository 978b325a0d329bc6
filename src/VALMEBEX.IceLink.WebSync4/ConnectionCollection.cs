/*
 * Tracks the peer connections of one conference join and keeps a lock-guarded index from each
 * connection's remote user id, stored on the connection as a dynamic value, to the connection.
 * Adding a connection indexes it and subscribes to its local candidate event, which is raised
 * again through OnLocalCandidate. Removing one unsubscribes, drops the index entry only if it
 * still points at that connection, and closes the connection unless it is already ending.
 * CheckForExistingConnection compares remote-description tie-breakers to decide whether a new
 * connection to the same user should be made and whether the existing one should be closed.
 */
using System;
using System.Collections.Generic;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebSync4
{
    using FM.WebSync;

    internal class ConnectionCollection : VALMEBEX.IceLink.ConnectionCollection
    {
        /// <summary>
        /// Dynamic-value key holding the remote user id on each connection; the index reads it back
        /// as a string, so every added connection needs it set.
        /// </summary>
        internal const string RemoteUserId = "fm.icelink.remoteUserId";

        public JoinConferenceArgs JoinArgs
        {
            get;
            private set;
        }

        public event Action2<Connection, Candidate> OnLocalCandidate;

        private Dictionary<String, Connection> _LookupByRemoteUserId = new Dictionary<String, Connection>();
        private Object _LookupByRemoteUserIdLock = new Object();

        public ConnectionCollection(JoinConferenceArgs joinArgs)
        {
            JoinArgs = joinArgs;
        }

        protected override void AddSuccess(Connection value)
        {
            base.AddSuccess(value);

            lock (_LookupByRemoteUserIdLock)
            {
                // The indexer overwrites any earlier entry for the same user, so the index holds
                // the most recently added connection per user; a null id would make Dictionary
                // throw.
                _LookupByRemoteUserId[value.GetDynamicValue(RemoteUserId) as string] = value;
            }

            // Subscribing here and unsubscribing in RemoveSuccess means candidates are only
            // forwarded while the connection is in the collection.
            value.OnLocalCandidate += ProcessLocalCandidate;
        }

        protected override void RemoveSuccess(Connection value)
        {
            base.RemoveSuccess(value);

            value.OnLocalCandidate -= ProcessLocalCandidate;

            // -1 is used when there is no remote description, so both sides of the comparison
            // below use the same fallback.
            var remoteSessionId = value.RemoteDescription != null ? value.RemoteDescription.SessionId : -1;

            lock (_LookupByRemoteUserIdLock)
            {
                var remoteUserId = value.GetDynamicValue(RemoteUserId) as string;

                Connection lookupValue = null;

                if (_LookupByRemoteUserId.TryGetValue(remoteUserId, out lookupValue))
                {
                    // The reference check keeps the entry when a newer connection for the same
                    // user has already replaced this one in the index.
                    if ((lookupValue == value) && ((lookupValue.RemoteDescription != null ? lookupValue.RemoteDescription.SessionId : -1) == remoteSessionId))
                    {
                        _LookupByRemoteUserId.Remove(remoteUserId);
                    }
                }
            }

            // Removing a live connection from the collection also closes it; connections already
            // closing, closed, failing or failed are left alone.
            if (
                (value.State != ConnectionState.Closing)
                && (value.State != ConnectionState.Closed)
                && (value.State != ConnectionState.Failing)
                && (value.State != ConnectionState.Failed)
            )
            {
                value.Close();
            }
        }

        private void ProcessLocalCandidate(Connection connection, Candidate localCandidate)
        {
            // Copying the delegate first avoids a null call if the last handler unsubscribes
            // between the check and the invocation.
            var onLocalCandidate = OnLocalCandidate;

            if (onLocalCandidate != null)
            {
                onLocalCandidate(connection, localCandidate);
            }
        }

        public Connection GetByRemoteUserId(string remoteUserId)
        {
            Connection result = null;

            lock (_LookupByRemoteUserIdLock)
            {
                if (_LookupByRemoteUserId.TryGetValue(remoteUserId, out result))
                {
                    return result;
                }
            }

            return null;
        }

        public Boolean TryGetByRemoteUserId(string remoteUserId, out Connection connection)
        {
            lock (_LookupByRemoteUserIdLock)
            {
                return _LookupByRemoteUserId.TryGetValue(remoteUserId, out connection);
            }
        }

        /// <summary>
        /// Returns false only when a live existing connection's tie-breaker sorts after the given
        /// one, e.g. existing "b" vs new "a" keeps the existing connection; with existing "a" vs
        /// new "b", or a missing description or tie-breaker, the existing connection is closed and
        /// true is returned.
        /// </summary>
        public Boolean CheckForExistingConnection(string remoteUserId, string tieBreaker)
        {
            bool result = true;

            // TryGetByRemoteUserId takes this same lock again; C# locks are re-entrant on one
            // thread, so this does not deadlock.
            lock (_LookupByRemoteUserIdLock)
            {
                bool closeExisting = false;
                Connection existingConnection = null;

                if (TryGetByRemoteUserId(remoteUserId, out existingConnection))
                {
                    // An existing connection that is already ending is neither closed nor
                    // blocking, so the result stays true.
                    if (
                        (existingConnection.State != ConnectionState.Closing)
                        && (existingConnection.State != ConnectionState.Closed)
                        && (existingConnection.State != ConnectionState.Failing)
                        && (existingConnection.State != ConnectionState.Failed)
                    )
                    {
                        var existingRemoteDescription = existingConnection.RemoteDescription;

                        if (existingRemoteDescription != null)
                        {
                            var existingTieBreaker = existingRemoteDescription.TieBreaker;

                            if ((existingTieBreaker != null) && (existingTieBreaker.CompareTo(tieBreaker) > 0))
                            {
                                Log.Debug(String.Format("There already exists connection with Id {0} for communicating with user {1} with a remote description containing a winning tie-breaker {2}. New connection will not be created.", existingConnection.Id, remoteUserId, existingTieBreaker));
                                result = false;
                            }
                            else if (existingTieBreaker != null)
                            {
                                Log.Debug(String.Format("There already exists connection with Id {0} for communicating with user {1} but a new connection has a winning tie-breaker. Connection {0} will close.", existingConnection.Id, remoteUserId));
                                closeExisting = true;
                            }
                            else
                            {
                                Log.Debug(String.Format("There already exists connection with Id {0} for communicating with user {1} but that connection has remote description that does not have a tie-breaker set. Connection {0} will close.", existingConnection.Id, remoteUserId));
                                closeExisting = true;
                            }
                        }
                        else
                        {
                            Log.Debug(String.Format("There already exists connection with Id {0} for communicating with user {1} but this existing connection does not have remote description set. Connection {0} will close.", existingConnection.Id, remoteUserId));
                            closeExisting = true;
                        }
                    }

                    if (closeExisting)
                    {
                        existingConnection.UnsetDynamicValue(ClientExtensions.Retriable);
                        existingConnection.Close();
                    }
                }
            }

            return result;
        }

        public override Boolean Add(Connection value)
        {
            return base.Add(value);
        }
    }
}

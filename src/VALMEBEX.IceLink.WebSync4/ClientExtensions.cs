/*
 * Adds conference signalling on top of a WebSync chat client: peers exchange SDP offers, answers
 * and ICE candidates through per-instance channels so that media connections can be set up between
 * them. Joining subscribes to the shared conference channel and to a private instance channel, and
 * a per-conference State object is stored on the client under the conference channel name for
 * later renegotiation, leave and stream-failure handling. Inbound chat messages are routed by tag
 * to description or candidate handling, which creates connections through an application callback.
 * A lock shared by all clients serialises connection creation, reconnection and stream-failure
 * shutdown.
 */
using System;

namespace VALMEBEX.IceLink.WebSync4
{
    /// <summary>
    /// An extension class for working with signalling using WebSync.
    /// </summary>
    public static class ClientExtensions
    {
        #region Constants

        private const string JoinLeaveTag = "fm.icelink.websync";
        /// <summary>
        /// Nickname given to every chat user that joins through these extensions; join, leave and
        /// receive handlers compare remote nicknames with it to tell signalling peers apart from
        /// ordinary chat users.
        /// </summary>
        private const string UserNickname = "fm.icelink.websync";
        private const string UserIdKey = "fm.chat.userId";
        private const string UserNicknameKey = "fm.chat.userNickname";

        /// <summary>
        /// Publish tags that let the receive handler tell an offer or answer apart from an ICE
        /// candidate arriving on the instance channel.
        /// </summary>
        private const string OfferAnswerTag = "fm.icelink.websync.offeranswer";
        private const string CandidateTag = "fm.icelink.websync.candidate";
        /// <summary>
        /// Dynamic-value key on a Connection holding the remote user id; the offer and candidate
        /// senders need it to address the remote instance channel.
        /// </summary>
        private const string RemoteUserId = "fm.icelink.remoteUserId";
        /// <summary>
        /// Dynamic-value key holding a PendingRenegotiationProperties while a renegotiation waits
        /// for the connection to become stable or connected.
        /// </summary>
        private const string PendingRenegotiationPromise = "fm.icelink.pendingRenegotiationPromise";
        /// <summary>
        /// Dynamic-value key marking a connection as eligible for reconnection; it is set when the
        /// connection is created and removed whenever the connection is closed on purpose or
        /// reaches Closed or Failed, so ReconnectRemoteClient can skip connections that should stay
        /// down.
        /// </summary>
        internal const string Retriable = "fm.icelink.retriableConnection";

        #endregion

        /// <summary>
        /// Builds the private channel of one instance inside a conference, e.g. conference "/room"
        /// and id "abc" give "/fm.icelink.websync.instance/room/abc"; offers, answers and
        /// candidates for a peer are published to its channel.
        /// </summary>
        private static string GetInstanceChannel(string conferenceChannel, string clientId)
        {
            return "/fm.icelink.websync.instance" + conferenceChannel + "/" + clientId;
        }

        /// <summary>
        /// Joins a conference.
        /// </summary>
        /// <param name="client">The WebSync client instance.</param>
        /// <param name="args">The join arguments.</param>
        public static FM.WebSync.Client JoinConference(this FM.WebSync.Client client, JoinConferenceArgs args)
        {
            // An empty channel is rejected before any state is created or any handler is attached.
            if (string.IsNullOrEmpty(args.ConferenceChannel))
            {
                throw new Exception("Conference channel cannot be null.");
            }

            // Per-conference state shared by every handler of this join; the connection collection
            // is built from the join args so later code can read the conference channel back from
            // it.
            State state = new State
            {
                Connections = new ConnectionCollection(args),
                UnlinkExistingOnUserJoin = args.UnlinkExistingOnUserJoin,
                UnlinkOnUserLeave = args.UnlinkOnUserLeave
            };

            // On a stream failure, state is looked up again by channel, so a conference that has
            // already been left (state removed) is ignored; the retriable marker is removed before
            // closing so ReconnectRemoteClient will not rebuild these connections.
            client.OnStreamFailure += (e) =>
            {
                lock (_Lock)
                {
                    var st = client.GetDynamicValue(args.ConferenceChannel) as State;
                    if (st != null)
                    {
                        foreach (Connection conn in st.Connections.Values)
                        {
                            conn.UnsetDynamicValue(ClientExtensions.Retriable);
                            conn.Close();
                        }
                    }
                }
            };

            return DoJoinConference(client, args, state);
        }

        /// <summary>
        /// Renegotiates a connection in a conference.
        /// </summary>
        /// <param name="client">The WebSync client instance</param>
        /// <param name="conferenceChannel">The channel where the conference take place.</param>
        /// <param name="connection">The connection to renegotiate</param>
        public static Future<object> Renegotiate(this FM.WebSync.Client client, string conferenceChannel, Connection connection)
        {
            // The promise is only returned on the normal path; an empty channel throws instead of
            // rejecting it.
            var promise = new Promise<object>();

            if (string.IsNullOrEmpty(conferenceChannel))
            {
                throw new Exception("Conference channel cannot be null.");
            }

            // State is null when this client has not joined the channel or the join failed, and
            // DoRenegotiateConference then rejects the promise.
            State state = client.GetDynamicValue(conferenceChannel) as State;

            ClientExtensions.DoRenegotiateConference(client, state, promise, new Connection[] { connection });

            return promise;
        }

        /// <summary>
        /// <para>
        /// Renegotiates connections in a conference, using the existing conference state.
        /// </para>
        /// 
        /// <para>
        /// Connections are processed one after another. A connection that is not ready for a new offer
        /// gets a pending promise, which is completed once the connection becomes stable or connected.
        /// The returned promise resolves when all individual renegotiations have completed.
        /// </para>
        /// </summary>
        /// <param name="client">The WebSync client instance</param>
        /// <param name="state">The conference state.</param>
        /// <param name="promise">A promise to return from the method.</param>
        /// <param name="connections">An array of connections to renegotiate</param>
        private static void DoRenegotiateConference(FM.WebSync.Client client, State state, Promise<object> promise, Connection[] connections)
        {
            // Three failure paths reject the promise without touching any connection: no state, no
            // connection collection, or an empty connection array.
            if (state != null)
            {
                if (state.Connections == null)
                {
                    promise.Reject(new Exception("No connections exist. Cannot renegotiate"));
                    return;
                }

                string conferenceChannel = state.Connections.JoinArgs.ConferenceChannel;
                var promises = new System.Collections.Generic.List<Future<SessionDescription>>();
                if(connections.Length > 0){
                    // Renegotiation starts at index 0 and proceeds recursively through
                    // RenegotiateConnection and ResolveNextConnection, collecting one
                    // per-connection future in the shared list.
                    ClientExtensions.RenegotiateConnection(0, client, conferenceChannel, promise, connections, promises);
                }
                else
                {
                    promise.Reject(new Exception("No connections exist. Cannot renegotiate"));
                }
            }
            else
            {
                promise.Reject(new Exception("Conference has not been joined. Cannot renegotiate"));
            }
        }

        /// <summary>
        /// Advances the shared index; once every connection has been visited, the overall promise
        /// is settled from all collected futures, otherwise the next connection is renegotiated.
        /// </summary>
        private static void ResolveNextConnection(int processed, FM.WebSync.Client client, string channel, Promise<object> promise, Connection[] connections, System.Collections.Generic.List<Future<SessionDescription>> individualPromises)
        {
            processed += 1;
            // With 3 connections, indices 0, 1 and 2 are visited, and after the third call
            // processed becomes 3 and the wait begins.
            if (processed >= connections.Length)
            {
                // Wait for all collected promises from the last renegotation, from create offer to set answer (if answer required)
                PromiseBase<SessionDescription>.All(individualPromises.ToArray()).Then(description => {
                    promise.Resolve(null);
                }).Fail(ex => {
                    promise.Reject(ex);
                });
            }
            else
            {
                // Get the next one and Renegotiate
                ClientExtensions.RenegotiateConnection(processed, client, channel, promise, connections, individualPromises);
            }
        }

        /// <summary>
        /// Parks a renegotiation on the connection: the promise, client and channel are stored so a
        /// later state-change handler can create the offer and settle this promise.
        /// </summary>
        private static void PreparePendingRenegotiationPromise(Connection connection, FM.WebSync.Client client, string channel, System.Collections.Generic.List<Future<SessionDescription>> individualPromises, int processed)
        {
            var pendingPromise = new Promise<SessionDescription>();

            connection.SetDynamicValue(ClientExtensions.PendingRenegotiationPromise, new PendingRenegotiationProperties(pendingPromise, client, channel));

            // The pending promise joins the list so the overall result also waits for the deferred
            // offer.
            individualPromises.Add(pendingPromise);
        }

        /// <summary>
        /// Renegotiates the connection at index processed, choosing between an immediate offer and
        /// a deferred one, then hands control to ResolveNextConnection.
        /// </summary>
        private static void RenegotiateConnection(int processed, FM.WebSync.Client client, string channel, Promise<object> promise, Connection[] connections, System.Collections.Generic.List<Future<SessionDescription>> individualPromises)
        {
            try
            {
                // Connections that are neither Connected nor Connecting fall through every branch,
                // contribute no future and are simply passed over.
                Connection connection = connections[processed];
                if (connection.State == ConnectionState.Connected)
                {
                    if (connection.SignallingState == SignallingState.Stable)
                    {
                        // Clears any earlier parked renegotiation so the stable or connected
                        // handlers do not send a second offer for this connection.
                        connection.SetDynamicValue(ClientExtensions.PendingRenegotiationPromise, null);
                        object remoteUserIdValue = connection.GetDynamicValue(ClientExtensions.RemoteUserId);
                        if (remoteUserIdValue != null)
                        {
                            string userId = (string)remoteUserIdValue;
                            // Offers are sent to the remote user's instance channel; the returned
                            // promise settles once the offer has been published.
                            individualPromises.Add(CreateAndSendOffer(connection, client, channel, userId));
                        }
                        else
                        {
                            // A missing remote user id is recorded as an already-rejected future,
                            // which makes the overall promise reject once all futures are settled.
                            var promiseReject = new Promise<SessionDescription>();
                            promiseReject.Reject(new Exception("Remote User ID is not set for connection on renegotiation. Cannot signal."));
                            individualPromises.Add(promiseReject);
                        }
                    }
                    else
                    {
                        // The connection is mid-negotiation, so the offer is deferred until the
                        // signalling state returns to Stable.
                        PreparePendingRenegotiationPromise(connection, client, channel, individualPromises, processed);

                        // A new offer cannot be created until the signalling state is stable. The pending
                        // promise is picked up by the signalling state change handler once that happens.
                        if (connection.SignallingState == SignallingState.Stable)
                        {
                            // If the state became Stable after the first check but before the
                            // pending value was set, the handler may already have run and found
                            // nothing; the deferral is undone and processed is lowered so the
                            // increment in ResolveNextConnection revisits this index, e.g. 2
                            // becomes 1 and then 2 again, now taking the Stable branch.
                            connection.SetDynamicValue(ClientExtensions.PendingRenegotiationPromise, null);
                            individualPromises.RemoveAt(individualPromises.Count - 1);
                            processed -= 1;
                        }

                    }
                }
                // Renegotiating while connecting would replace the description needed for the answer,
                // so the renegotiation waits until the connection is connected.
                else if (connection.State == ConnectionState.Connecting)
                {
                    // A connection still connecting gets a parked renegotiation that the
                    // state-change handler runs once it reaches Connected.
                    PreparePendingRenegotiationPromise(connection, client, channel, individualPromises, processed);

                    if (connection.State == ConnectionState.Connected)
                    {
                        // Same undo as in the Stable case: if the connection reached Connected
                        // meanwhile, the index is revisited and handled by the Connected branch.
                        connection.SetDynamicValue(ClientExtensions.PendingRenegotiationPromise, null);
                        individualPromises.RemoveAt(individualPromises.Count - 1);
                        processed -= 1;
                    }
                }

                // Moves on to the next connection, or to the final wait after the last one.
                ResolveNextConnection(processed, client, channel, promise, connections, individualPromises);
            }
            catch (Exception ex)
            {
                // An exception rejects the overall promise and stops the walk; connections after
                // this index are not visited.
                promise.Reject(ex);
            }
        }

        /// <summary>
        /// Runs a parked renegotiation, called when the signalling state becomes Stable or the
        /// connection becomes Connected.
        /// </summary>
        private static void ProcessReadyForRenegotiation(Connection connection)
        {
            object prop = connection.GetDynamicValue(ClientExtensions.PendingRenegotiationPromise);
            if (prop != null)
            {
                PendingRenegotiationProperties pendingProps = (PendingRenegotiationProperties)prop; // Resolve the pending promise below!
                // The value is cleared before the offer is sent, so whichever of the two state
                // handlers fires first sends the offer and the other finds nothing.
                connection.SetDynamicValue(ClientExtensions.PendingRenegotiationPromise, null);
                object remoteUserIdValue = connection.GetDynamicValue(ClientExtensions.RemoteUserId);
                if (remoteUserIdValue != null)
                {
                    string userId = (string)remoteUserIdValue;
                    // The stored promise is passed in, so the future already collected in the
                    // renegotiation list settles with this offer.
                    CreateAndSendOffer(connection, pendingProps.Client, pendingProps.Channel, userId, pendingProps.PendingPromise);
                }
                else
                {
                    // Without a remote user id no offer can be addressed, so the parked promise is
                    // rejected.
                    pendingProps.PendingPromise.Reject(new Exception("Remote User ID is not set for connection on renegotiation. Cannot signal."));
                }
            }
        }

        /// <summary>
        /// Wires all signalling handlers for one conference and issues the chat join; the returned
        /// client is the one passed in.
        /// </summary>
        private static FM.WebSync.Client DoJoinConference(FM.WebSync.Client client, JoinConferenceArgs args, State state)
        {
            try
            {
                string instanceId = client.InstanceId.ToString();
                string instanceChannel = ClientExtensions.GetInstanceChannel(args.ConferenceChannel, instanceId);
                // Local ICE candidates are forwarded only for connections whose remote user id is
                // known and that the candidate itself does not mark as already dispatched.
                state.Connections.OnLocalCandidate += (connection, localCandidate) =>
                {
                    object remoteUserIdValue = connection.GetDynamicValue(ClientExtensions.RemoteUserId);
                    if (remoteUserIdValue != null && !localCandidate.Dispatched)
                    {
                        string userId = (string)remoteUserIdValue;
                        SendLocalCandidate(client, args.ConferenceChannel, userId, localCandidate);
                    }
                };

                // Stored before joining so Renegotiate, LeaveConference and the stream-failure
                // handler can find this state by channel; a failed join removes it again.
                client.SetDynamicValue(args.ConferenceChannel, state);

                // The join start time is kept on the args so the success handler can log how long
                // the join took, and the offer handler can log time since join success.
                args.JoinTimestamp = ManagedStopwatch.GetTimestamp();
                // Joins two channels at once: the shared conference channel and this instance's
                // private channel; UserId is the instance id so remote peers can compute this
                // instance channel from the user id they see.
                var joinArgs = new FM.WebSync.Chat.JoinArgs(new string[] { args.ConferenceChannel, instanceChannel }, UserNickname)
                {
                    UserId = instanceId,
                    UserNickname = UserNickname,
                    RequestUrl = args.RequestUrl,
                    Synchronous = args.Synchronous,
                    DynamicProperties = args.DynamicProperties,
                    OnFailure = (e) =>
                    {
                        // Removes the state first so later calls treat the conference as not
                        // joined, then notifies the application.
                        client.UnsetDynamicValue(args.ConferenceChannel);
                        RaiseJoinFailure(args, e, args.ConferenceChannel);
                    },
                    OnSuccess = (e) =>
                    {
                        args.JoinSuccessTimestamp = ManagedStopwatch.GetTimestamp();
                        // The tick difference between the two timestamps is divided by the ticks
                        // per millisecond to log the join time in milliseconds.
                        var time = ((args.JoinSuccessTimestamp - args.JoinTimestamp) / Constants.TicksPerMillisecond);
                        Log.Info("Client " + client.ClientId.ToString() + " took " + time.ToString() + "ms to join " + args.ConferenceChannel + ".");
                        RaiseJoinSuccess(args, e, args.ConferenceChannel, e.Users);
                    },
                    OnReceive = (e) =>
                    {
                        // Exceptions in this handler are logged, not rethrown, so a bad message
                        // does not break the chat receive callback.
                        try
                        {
                            FM.WebSync.Chat.ChatUser publishingUser = e.PublishingUser;
                            if (publishingUser == null)
                            {
                                throw new Exception("Publishing user is null.");
                            }

                            FM.WebSync.PublishingClient publishingClient = e.PublishingClient;
                            if (publishingClient == null)
                            {
                                throw new Exception("Publishing client is null.");
                            }

                            string remoteUserId = publishingUser.UserId;
                            System.Collections.Generic.Dictionary<string, FM.WebSync.Record> remoteBoundRecords = publishingClient.BoundRecords;

                            // Routing: messages on the conference channel go to the application;
                            // on the instance channel, messages from signalling peers are
                            // dispatched by tag, and anything else goes to the application.
                            if (e.Channel == args.ConferenceChannel)
                            {
                                RaiseJoinReceive(args, e, e.Channel, remoteUserId, remoteBoundRecords);
                            }
                            else if (publishingUser.UserNickname == UserNickname)
                            {
                                if (e.Tag == OfferAnswerTag)
                                {
                                    // Unparseable descriptions are logged and dropped; no
                                    // connection is created or changed.
                                    SessionDescription remoteDescription = SessionDescription.FromJson(e.DataJson);
                                    if (remoteDescription == null)
                                    {
                                        Log.Error(remoteUserId + ": Could not parse remote description: " + e.DataJson);
                                    }
                                    else
                                    {
                                        if (remoteDescription.Type == SessionDescriptionType.Offer)
                                        {
                                            // Logs time from join success to the first offer,
                                            // measured with the same stopwatch as the join.
                                            var time = (ManagedStopwatch.GetTimestamp() - args.JoinSuccessTimestamp) / Constants.TicksPerMillisecond;
                                            Log.Info("Client " + client.ClientId.ToString() + " took " + time.ToString() + "ms to receive offer.");
                                        }
                                        ReceiveRemoteDescription(remoteDescription, state, remoteUserId, remoteBoundRecords, client, args.ConferenceChannel);
                                    }
                                }
                                else if (e.Tag == CandidateTag)
                                {
                                    // A candidate that cannot be parsed is logged and dropped.
                                    Candidate remoteCandidate = Candidate.FromJson(e.DataJson);
                                    if (remoteCandidate == null)
                                    {
                                        Log.Error(remoteUserId + ": Could not parse remote candidate: " + e.DataJson);
                                    }
                                    else
                                    {
                                        ReceiveRemoteCandidate(remoteCandidate, state, remoteUserId, remoteBoundRecords);
                                    }
                                }
                                else
                                {
                                    RaiseJoinReceive(args, e, e.Channel, remoteUserId, remoteBoundRecords);
                                }
                            }
                            else
                            {
                                RaiseJoinReceive(args, e, e.Channel, remoteUserId, remoteBoundRecords);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Unexpected exception in receive handler.", ex);
                        }
                    },
                    OnUserJoin = (e) =>
                    {
                        try
                        {
                            // When another signalling peer joins, this existing member creates the
                            // connection and sends the offer; the newly joined side waits for
                            // offers rather than sending them.
                            string remoteUserId = e.JoinedUser.UserId;
                            System.Collections.Generic.Dictionary<string, FM.WebSync.Record> remoteBoundRecords = e.JoinedUser.BoundRecords;
                            if (e.JoinedUser.UserNickname == ClientExtensions.UserNickname)
                            {
                                Connection existingConnection = state.Connections.GetByRemoteUserId(remoteUserId);
                                if (existingConnection != null)
                                {
                                    // With UnlinkExistingOnUserJoin the old connection to the same
                                    // user is closed and replaced; otherwise the existing
                                    // connection is kept and nothing else is done.
                                    if (state.UnlinkExistingOnUserJoin)
                                    {
                                        existingConnection.UnsetDynamicValue(ClientExtensions.Retriable);
                                        existingConnection.Close();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }

                                // The connection may be null if the application callback declines
                                // or the collection refuses it; then no offer is sent.
                                Connection newConnection = GetAndCacheConnection(PeerClient.CreatePeerClient(remoteUserId, remoteBoundRecords, state));
                                if (newConnection != null)
                                {
                                    CreateAndSendOffer(newConnection, client, args.ConferenceChannel, remoteUserId);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Unexpected exception in user-join handler.", ex);
                        }
                    },
                    OnUserLeave = (e) =>
                    {
                        try
                        {
                            string remoteUserId = e.LeftUser.UserId;
                            // Closing on leave only happens for signalling peers and only when
                            // UnlinkOnUserLeave is set; the retriable marker is removed so no
                            // reconnection follows.
                            if (e.LeftUser.UserNickname == UserNickname && state.UnlinkOnUserLeave)
                            {
                                Connection connection = state.Connections.GetByRemoteUserId(remoteUserId);
                                if (connection != null)
                                {
                                    connection.UnsetDynamicValue(ClientExtensions.Retriable);
                                    connection.Close();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Unexpected exception in user-leave handler.", ex);
                        }
                    }
                };
                // Copies extension values from the conference args onto the chat join args before
                // joining.
                joinArgs.CopyExtensions(args);
                FM.WebSync.Chat.ClientExtensions.Join(client, joinArgs);

                return client;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Offer with a fresh promise, used when the caller has no promise of its own.
        /// </summary>
        private static Promise<SessionDescription> CreateAndSendOffer(Connection connection, FM.WebSync.Client client, string channel, string userId)
        {
            return CreateAndSendOffer(connection, client, channel, userId, new Promise<SessionDescription>());
        }

        /// <summary>
        /// Chains create offer, set it as local description, publish it to the remote instance
        /// channel, then resolve the given promise with null; each stage has its own logging
        /// failure handler and the last one also rejects the promise.
        /// </summary>
        private static Promise<SessionDescription> CreateAndSendOffer(Connection connection, FM.WebSync.Client client, string channel, string userId, Promise<SessionDescription> promise)
        {
            connection.CreateOffer().Then(offer =>
            {
                return connection.SetLocalDescription(offer);
            }, ex => {
                Log.Error("Could not create local offer: " + ex.Message, ex);
            }).Then(localDescription =>
            {
                return SendLocalDescription(client, channel, userId, localDescription, new Promise<SessionDescription>());
            }, ex =>
            {
                Log.Error("Could not set local offer: " + ex.Message, ex);
            }).Then(localDescription =>
            {
                promise.Resolve(null);
            }, ex =>
            {
                Log.Error("Could not send local offer: " + ex.Message, ex);
                promise.Reject(ex);
            });

            return promise;
        }

        /// <summary>
        /// Publishes a description as JSON with the offer/answer tag to the remote user's instance
        /// channel; the promise resolves with the description when publishing succeeds and rejects
        /// on a publish failure or a thrown exception.
        /// </summary>
        private static Future<SessionDescription> SendLocalDescription(FM.WebSync.Client client, string conferenceChannel, string userId, SessionDescription localDescription, Promise<SessionDescription> promise)
        {
            try
            {
                client.Publish(new FM.WebSync.PublishArgs(ClientExtensions.GetInstanceChannel(conferenceChannel, userId), localDescription.ToJson(), OfferAnswerTag)
                {
                    OnFailure = (e) =>
                    {
                        Log.Error(conferenceChannel + ": Could not publish local description.", e.Exception);
                        promise.Reject(e.Exception);
                    },
                    OnSuccess = (e) =>
                    {
                        promise.Resolve(localDescription);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(conferenceChannel + ": Could not publish local description.", ex);
                promise.Reject(ex);
            }
            return promise;
        }

        /// <summary>
        /// Publishes a candidate to the remote instance channel without reporting back; a publish
        /// failure is only logged.
        /// </summary>
        private static void SendLocalCandidate(FM.WebSync.Client client, string conferenceChannel, string userId, Candidate localCandidate)
        {
            try
            {
                client.Publish(new FM.WebSync.PublishArgs(ClientExtensions.GetInstanceChannel(conferenceChannel, userId), localCandidate.ToJson(), CandidateTag)
                {
                    OnFailure = (e) =>
                    {
                        Log.Error(conferenceChannel + ": Could not publish local candidate.", e.Exception);
                    }
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Applies a remote offer or answer to the connection for that user, creating or replacing
        /// the connection where needed; returns whether the description was handed to a connection.
        /// </summary>
        private static bool ReceiveRemoteDescription(SessionDescription remoteDescription, State state, string userId, System.Collections.Generic.Dictionary<string, FM.WebSync.Record> boundRecords, FM.WebSync.Client client, string conferenceChannel)
        {
            Connection connection = state.Connections.GetByRemoteUserId(userId);
            if (remoteDescription.IsOffer)
            {
                long newSessionId = remoteDescription.SessionId;
                long newSessionVersion = remoteDescription.SessionVersion;
                bool exists = connection != null;
                if (exists)
                {
                    // -1 stands for no remote description yet, which skips both checks below and
                    // accepts the offer.
                    long currentSessionId = connection.RemoteDescription != null ? connection.RemoteDescription.SessionId : -1;
                    long currentSessionVersion = connection.RemoteDescription != null ? connection.RemoteDescription.SessionVersion : -1;

                    // A different session id means the peer restarted: e.g. current id 5, new id 7
                    // closes the old connection and a new one is created below.
                    if (currentSessionId != -1 && currentSessionId != newSessionId)
                    {
                        Log.Debug("Received remote session description with id " + newSessionId.ToString() + " and version " + newSessionVersion.ToString() + ". Current remote description has id " + currentSessionId.ToString() + " and version " + currentSessionVersion.ToString() + ". This is re-connection request. Shutting down existing connection.");
                        connection.UnsetDynamicValue(ClientExtensions.Retriable);
                        connection.Close();
                        connection = null;
                        exists = false;
                    }
                    else if (currentSessionVersion != -1 && currentSessionVersion >= newSessionVersion)
                    {
                        Log.Debug("Received remote SDP description with id " + newSessionId.ToString() + " and version " + newSessionVersion.ToString() + ". Current remote description has id " + currentSessionId.ToString() + " and version " + currentSessionVersion.ToString() + ". Discarding stale request.");
                        return false;
                    }
                }

                if (!exists)
                {
                    // No usable connection: one is created through the application callback; it
                    // can come back null, in which case false is returned.
                    connection = GetAndCacheConnection(PeerClient.CreatePeerClient(userId, boundRecords, state));
                }

                if (connection != null)
                {
                    // HaveLocalOffer means this side has also sent an offer, so both peers offered
                    // at the same time and the conflict must be resolved.
                    bool competingOffer = (connection.SignallingState == SignallingState.HaveLocalOffer);
                    AcceptOfferCreateAnswerAndSend(connection, client, remoteDescription, userId, conferenceChannel, competingOffer, boundRecords, state);
                    return true;
                }

                return false;
            }
            else
            {
                // Received an answer.
                if (connection == null)
                {
                    Log.Error("Answer from user " + userId + " received, but connection does not exist.");
                    return false;
                }

                AcceptAnswer(connection, remoteDescription);
                return true;
            }
        }

        /// <summary>
        /// Answers a remote offer; on conflicting offers it either ignores the remote offer or
        /// drops the local connection and answers on a new one.
        /// </summary>
        private static void AcceptOfferCreateAnswerAndSend(Connection connection, FM.WebSync.Client client, SessionDescription remoteDescription, string userId, string channel, bool competingOffer, System.Collections.Generic.Dictionary<string, FM.WebSync.Record> boundRecords, State state)
        {
            if (competingOffer)
            {
                if (remoteDescription.TieBreaker != null && connection.TieBreaker != null)
                {
                    // The tie breaker only decides for live connections; in any other state this
                    // side always gives up its offer.
                    if (connection.State == ConnectionState.New || connection.State == ConnectionState.Initializing || connection.State == ConnectionState.Connecting || connection.State == ConnectionState.Connected)
                    {
                        // The side whose tie breaker compares greater keeps its own offer and the
                        // remote offer is dropped; the other side switches to answering.
                        if (connection.TieBreaker.CompareTo(remoteDescription.TieBreaker) > 0)
                        {
                            Log.Debug("Received competing offer, but won the tie breaker.");
                            return;
                        }
                    }

                    // Only a connection that is not already failing or closing is closed here; in
                    // either case a fresh connection answers the remote offer.
                    if (connection.State != ConnectionState.Failed && connection.State != ConnectionState.Failing && connection.State != ConnectionState.Closing && connection.State != ConnectionState.Closed)
                    {
                        Log.Debug("Competing offer detected. Switching to answering role...");
                        connection.UnsetDynamicValue(ClientExtensions.Retriable);
                        connection.Close();
                    }

                    CreateNewConnectionAndSend(userId, boundRecords, state, remoteDescription, client, channel);
                }
                else
                {
                    // Builds the log text naming which tie breaker is missing; with a missing one
                    // no comparison is possible and this side always becomes the answerer.
                    string missingTieBreaker = "";
                    bool remoteNull = remoteDescription.TieBreaker == null;
                    bool localNull = connection.TieBreaker == null;
                    if (remoteNull && localNull)
                    {
                        missingTieBreaker = "remote and local tiebreakers are ";
                    }
                    else if (remoteNull)
                    {
                        missingTieBreaker = "remote tiebreaker is ";
                    }
                    else
                    {
                        missingTieBreaker = "local tiebreaker is ";
                    }
                    Log.Error("Received competing offer, but " + missingTieBreaker + "null. Cannot resolve conflict. Will assume answering role.");
                    connection.UnsetDynamicValue(ClientExtensions.Retriable);
                    connection.Close();

                    CreateNewConnectionAndSend(userId, boundRecords, state, remoteDescription, client, channel);
                }
            }
            else
            {
                // No conflict: the existing connection answers directly.
                SetRemoteDescription(connection, remoteDescription, client, channel, userId);
            }
        }

        /// <summary>
        /// Answering chain: set the remote offer, create an answer, set it locally and publish it
        /// to the remote instance channel; each failure is logged only.
        /// </summary>
        private static void SetRemoteDescription(Connection connection, SessionDescription remoteDescription, FM.WebSync.Client client, string channel, string userId)
        {
            connection.SetRemoteDescription(remoteDescription)
            .Then(offer =>
            {
                return connection.CreateAnswer();
            }, ex =>
            {
                Log.Error("Could not set remote offer.");
            }).Then(answer =>
            {
                return connection.SetLocalDescription(answer);
            }, ex =>
            {
                Log.Error("Could not create local answer.", ex);
            }).Then(localDescription =>
            {
                return SendLocalDescription(client, channel, userId, localDescription, new Promise<SessionDescription>());
            }, ex =>
            {
                Log.Error("Could not set local answer.", ex);
            });
        }

        /// <summary>
        /// Creates a replacement connection for the remote user and answers the offer on it;
        /// nothing happens if no connection could be created.
        /// </summary>
        private static void CreateNewConnectionAndSend(string userId, System.Collections.Generic.Dictionary<string, FM.WebSync.Record> boundRecords, State state, SessionDescription remoteDescription, FM.WebSync.Client client, string channel)
        {
            Connection newConnection = GetAndCacheConnection(PeerClient.CreatePeerClient(userId, boundRecords, state));
            if (newConnection != null)
            {
                SetRemoteDescription(newConnection, remoteDescription, client, channel, userId);
            }
        }

        /// <summary>
        /// Applies a remote answer to a connection that sent an offer; failures are logged only.
        /// </summary>
        private static void AcceptAnswer(Connection connection, SessionDescription remoteDescription)
        {
            connection.SetRemoteDescription(remoteDescription)
            .Then(answer =>
            {
                return;
            }, ex =>
            {
                Log.Error("Could not set remote answer.", ex);
            });
        }

        /// <summary>
        /// Adds a remote candidate, creating the connection first if none exists for that user yet;
        /// returns false when no connection could be created.
        /// </summary>
        private static bool ReceiveRemoteCandidate(Candidate remoteCandidate, State state, string userId, System.Collections.Generic.Dictionary<string, FM.WebSync.Record> boundRecords)
        {
            Connection connection = state.Connections.GetByRemoteUserId(userId);
            if (connection == null)
            {
                connection = GetAndCacheConnection(PeerClient.CreatePeerClient(userId, boundRecords, state));
            }

            if(connection != null)
            {
                connection.AddRemoteCandidate(remoteCandidate)
                .Fail(ex =>
                {
                    Log.Error("Could not add remote candidate.", ex);
                }); 
                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaves a conference.
        /// </summary>
        /// <param name="client">The WebSync client instance.</param>
        /// <param name="args">The leave arguments.</param>
        public static FM.WebSync.Client LeaveConference(this FM.WebSync.Client client, LeaveConferenceArgs args)
        {
            if (string.IsNullOrEmpty(args.ConferenceChannel))
            {
                throw new Exception("Conference channel cannot be null.");
            }

            // A null client yields null state, so the call reports success without contacting the
            // server.
            State state = (client == null) ? null : client.GetDynamicValue(args.ConferenceChannel) as State;

            return DoLeaveConference(client, args, state);
        }

        private static FM.WebSync.Client DoLeaveConference(FM.WebSync.Client client, LeaveConferenceArgs args, State state)
        {
            try
            {
                // No state means the conference was never joined or was already left; success is
                // reported immediately so callers see a single outcome either way.
                if (state == null)
                {
                    var successArgs = new FM.WebSync.Chat.LeaveSuccessArgs
                    {
                        Client = client,
                        DynamicProperties = args.DynamicProperties
                    };
                    successArgs.CopyExtensions(args);
                    RaiseLeaveSuccess(args, successArgs, args.ConferenceChannel);
                    return client; // Already left conference. Nothing to do.
                }

                // Stored on the shared state so the success callback below can read it.
                state.UnlinkAllOnLeaveSuccess = args.UnlinkAllOnSuccess;

                string instanceId = client.InstanceId.ToString();
                string instanceChannel = ClientExtensions.GetInstanceChannel(args.ConferenceChannel, instanceId);

                args.LeaveTimestamp = ManagedStopwatch.GetTimestamp();
                // Leaves both channels joined by DoJoinConference: the conference channel and this
                // instance's private channel.
                var leaveArgs = new FM.WebSync.Chat.LeaveArgs(new string[] { args.ConferenceChannel, instanceChannel }, ClientExtensions.UserNickname)
                {
                    RequestUrl = args.RequestUrl,
                    Synchronous = args.Synchronous,
                    DynamicProperties = args.DynamicProperties,
                    OnFailure = (e) =>
                    {
                        RaiseLeaveFailure(args, e, args.ConferenceChannel);
                    },
                    OnSuccess = (e) =>
                    {
                        args.LeaveSuccessTimestamp = ManagedStopwatch.GetTimestamp();
                        var time = ((args.LeaveSuccessTimestamp - args.LeaveTimestamp) / Constants.TicksPerMillisecond);
                        Log.Info("Client " + client.ClientId.ToString() + " took " + time.ToString() + "ms to leave " + args.ConferenceChannel + ".");

                        // The state is removed before closing connections, so later Renegotiate
                        // calls reject and stream failures ignore this conference.
                        client.UnsetDynamicValue(args.ConferenceChannel);
                        if (state.UnlinkAllOnLeaveSuccess)
                        {
                            // With UnlinkAllOnSuccess every connection in the conference is
                            // closed, with the retriable marker removed so none is rebuilt.
                            foreach (Connection conn in state.Connections.Values)
                            {
                                conn.UnsetDynamicValue(ClientExtensions.Retriable);
                                conn.Close();
                            }
                        }

                        RaiseLeaveSuccess(args, e, args.ConferenceChannel);
                    }
                };
                leaveArgs.CopyExtensions(args);

                FM.WebSync.Chat.ClientExtensions.Leave(client, leaveArgs);

                return client;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Passes a received message to the application, adding a PeerClient built from the
        /// publisher's user id and bound records.
        /// </summary>
        private static void RaiseJoinReceive(JoinConferenceArgs args, FM.WebSync.BaseReceiveArgs e, string channel, string remoteUserId, System.Collections.Generic.Dictionary<string, FM.WebSync.Record> remoteBoundRecords)
        {
            try
            {
                if (args.OnReceive != null)
                {
                    var receiveArgs = new JoinConferenceReceiveArgs(channel, e.DataJson, e.DataBytes, e.ConnectionType, e.ReconnectAfter)
                    {
                        _PublishingPeer = new PeerClient(remoteUserId, remoteBoundRecords),
                        Client = e.Client,
                        Timestamp = e.Timestamp,
                        DynamicProperties = e.DynamicProperties
                    };
                    receiveArgs.CopyExtensions(e);
                    args.OnReceive(receiveArgs);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reports a successful join with the joined users; an exception thrown by the application
        /// callback is logged, not rethrown into the WebSync callback.
        /// </summary>
        private static void RaiseJoinSuccess(JoinConferenceArgs args, FM.WebSync.BaseSuccessArgs e, string conferenceChannel, FM.WebSync.Chat.ChatUser[] users)
        {
            try
            {
                if (args.OnSuccess != null)
                {
                    var successArgs = new JoinConferenceSuccessArgs
                    {
                        _ConferenceChannel = conferenceChannel,
                        _Users = users,
                        Client = e.Client,
                        Timestamp = e.Timestamp,
                        DynamicProperties = e.DynamicProperties
                    };
                    successArgs.CopyExtensions(e);

                    try
                    {
                        args.OnSuccess(successArgs);
                    }
                    catch (Exception ex)
                    {
                        Unhandled.LogException(ex, "Client -> JoinConference -> OnSuccess");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reports a failed join to the application; callback exceptions are logged and not
        /// rethrown.
        /// </summary>
        private static void RaiseJoinFailure(JoinConferenceArgs args, FM.WebSync.BaseFailureArgs e, string conferenceChannel)
        {
            try
            {
                if (args.OnFailure != null)
                {
                    var failureArgs = new JoinConferenceFailureArgs
                    {
                        _ConferenceChannel = conferenceChannel,
                        Client = e.Client,
                        Exception = e.Exception,
                        Timestamp = e.Timestamp,
                        DynamicProperties = e.DynamicProperties
                    };
                    failureArgs.CopyExtensions(e);

                    try
                    {
                        args.OnFailure(failureArgs);
                    }
                    catch (Exception ex)
                    {
                        Unhandled.LogException(ex, "Client -> JoinConference -> OnFailure");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reports a successful leave, also used when there was nothing to leave; callback
        /// exceptions are logged.
        /// </summary>
        private static void RaiseLeaveSuccess(LeaveConferenceArgs args, FM.WebSync.BaseSuccessArgs e, string conferenceChannel)
        {
            try
            {
                if (args.OnSuccess != null)
                {
                    var successArgs = new LeaveConferenceSuccessArgs
                    {
                        _ConferenceChannel = conferenceChannel,
                        Client = e.Client,
                        Timestamp = e.Timestamp,
                        DynamicProperties = e.DynamicProperties
                    };
                    successArgs.CopyExtensions(e);

                    try
                    {
                        args.OnSuccess(successArgs);
                    }
                    catch (Exception ex)
                    {
                        Unhandled.LogException(ex, "Client -> LeaveConference -> OnSuccess");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reports a failed leave; the state stays stored, so the conference still counts as
        /// joined.
        /// </summary>
        private static void RaiseLeaveFailure(LeaveConferenceArgs args, FM.WebSync.BaseFailureArgs e, string conferenceChannel)
        {
            try
            {
                if (args.OnFailure != null)
                {
                    var failureArgs = new LeaveConferenceFailureArgs
                    {
                        _ConferenceChannel = conferenceChannel,
                        Client = e.Client,
                        Exception = e.Exception,
                        Timestamp = e.Timestamp,
                        DynamicProperties = e.DynamicProperties
                    };
                    failureArgs.CopyExtensions(e);

                    try
                    {
                        args.OnFailure(failureArgs);
                    }
                    catch (Exception ex)
                    {
                        Unhandled.LogException(ex, "Client -> LeaveConference -> OnFailure");
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A single lock shared by all clients and conferences; it serialises connection creation,
        /// the stream-failure shutdown and reconnection decisions.
        /// </summary>
        private static object _Lock = new object();

        /// <summary>
        /// <para>
        /// Reconnects a specific remote client whose connection has failed.
        /// </para>
        /// 
        /// <para>
        /// Nothing is done if the failed connection is no longer retriable, e.g. because the
        /// WebSync client encountered a stream failure or the connection was closed deliberately.
        /// </para>
        /// </summary>
        /// <param name="client">The WebSync client instance to use</param>
        /// <param name="remoteClient">The PeerClient IceLink wrapper of a user</param>
        /// <param name="failedConnection">The connection which will be closed and are about to be replaced.</param>
        public static void ReconnectRemoteClient(this FM.WebSync.Client client, PeerClient remoteClient, Connection failedConnection)
        {
            // A null connection is ignored; a connection not in the Failed state throws instead of
            // reconnecting.
            if (failedConnection != null)
            {
                if (failedConnection.State == ConnectionState.Failed)
                {
                    lock (ClientExtensions._Lock)
                    {
                        // The retriable marker is checked under the lock, so a concurrent
                        // stream-failure shutdown that removes it prevents the reconnection.
                        if (failedConnection.GetDynamicValue(ClientExtensions.Retriable) != null)
                        {
                            // A replacement connection is created through the same path as a
                            // normal join, and this side sends the offer to the remote instance.
                            Connection connection = ClientExtensions.GetAndCacheConnection(remoteClient);
                            if (connection != null)
                            {

                                if (remoteClient.State != null) {
                                    string conferenceChannel = remoteClient.State.Connections.JoinArgs.ConferenceChannel;
                                    ClientExtensions.CreateAndSendOffer(connection, client, conferenceChannel, remoteClient.InstanceId);
                                }
                                else
                                {
                                    Log.Error("Cannot reconnect remote client. Null state.");
                                }
                            }
                            else
                            {
                                Log.Debug("Will not reconnect connection " + failedConnection.Id + " because associated websync client encountered stream failure.");
                            }
                        }
                    }
                }
                else
                {
                    string msg = "Can only reconnect remote connections in Failed state, but reconnection on a connection with ID " + failedConnection.Id + " in the " + failedConnection.State.ToString() + " state was attempted.";
                    Log.Error(msg);
                    throw new Exception(msg);
                }
            }
        }

        /// <summary>
        /// Creates a connection for a remote peer through the application callback under the shared
        /// lock, gives it a tie breaker and state handlers, and adds it to the conference
        /// collection; returns null when any step declines.
        /// </summary>
        private static Connection GetAndCacheConnection(PeerClient remoteClient)
        {
            State state = remoteClient.State;

            JoinConferenceArgs args = state.Connections.JoinArgs;
            Connection connection = null;
            lock (ClientExtensions._Lock)
            {
                // A fresh tie breaker is generated on each attempt; it is stored on the connection
                // and compared against the remote offer's tie breaker when both peers offer at
                // once.
                string tieBreaker = Utility.GenerateTieBreaker();
                // Creation only proceeds when the collection check with this remote id and tie
                // breaker returns true; otherwise null is returned.
                if (state.Connections.CheckForExistingConnection(remoteClient.InstanceId, tieBreaker))
                {
                    connection = RaiseJoinRemoteClient(args, remoteClient, remoteClient.InstanceId);
                    if (connection != null)
                    {
                        connection.TieBreaker = tieBreaker;
                        // Both handlers run a parked renegotiation, one when the signalling state
                        // becomes Stable and one when the connection becomes Connected.
                        connection.OnSignallingStateChange += (c) =>
                        {
                            if (c.SignallingState == SignallingState.Stable)
                            {
                                ProcessReadyForRenegotiation(c);
                            }
                        };
                        connection.OnStateChange += (c) =>
                        {
                            if (c.State == ConnectionState.Connected)
                            {
                                ProcessReadyForRenegotiation(c);
                            }
                            else if (c.State == ConnectionState.Closed || c.State == ConnectionState.Failed)
                            {
                                // Closed or failed connections leave the collection, so
                                // GetByRemoteUserId stops returning them and a new connection can
                                // be created for that user.
                                remoteClient.State.Connections.Remove(c);
                                c.UnsetDynamicValue(ClientExtensions.Retriable);
                            }
                        };
                        // If the collection refuses the connection, it is closed and the caller
                        // receives null.
                        if (!state.Connections.Add(connection))
                        {
                            connection.Close();
                            connection = null;
                        }
                    }
                }
            }
            return connection;
        }

        /// <summary>
        /// Asks the application for a connection to the remote client; an exception in the callback
        /// is logged and treated as no connection.
        /// </summary>
        private static Connection RaiseJoinRemoteClient(JoinConferenceArgs args, PeerClient remoteClient, string userId)
        {
            if (args.OnRemoteClient != null)
            {
                Connection newConn = null;
                try
                {
                    newConn = args.OnRemoteClient(remoteClient);
                }
                catch (Exception ex)
                {
                    Unhandled.LogException(ex, "Client -> JoinConference -> OnRemoteClient");
                }
                if (newConn != null)
                {
                    // The remote user id is needed to address offers and candidates, and the
                    // retriable marker enables later reconnection.
                    newConn.SetDynamicValue(ClientExtensions.RemoteUserId, userId);
                    newConn.SetDynamicValue(ClientExtensions.Retriable, new object());
                }
                return newConn;
            }
            return null;
        }
    }
}

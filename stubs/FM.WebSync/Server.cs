// A small working replacement of the WebSync server (not WebSync itself): in process, one per request URL.
// It keeps channel subscriptions and chat users and delivers everything asynchronously, in order, on one thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FM.WebSync.Chat;

namespace FM.WebSync
{
    /// <summary>The in-process server of one request URL (the server side; not part of the WebSync client API).</summary>
    public class Server
    {
        private static readonly Dictionary<string, Server> _Servers = new Dictionary<string, Server>();

        private class Subscription
        {
            public Client Client;
            public JoinArgs Args;
        }

        private readonly object _Lock = new object();
        private readonly BlockingCollection<Action> _Deliveries = new BlockingCollection<Action>();
        private readonly List<Client> _Clients = new List<Client>();
        private readonly Dictionary<string, List<Subscription>> _Channels = new Dictionary<string, List<Subscription>>();
        private readonly Dictionary<Client, ChatUser> _Users = new Dictionary<Client, ChatUser>();
        private bool _Stopped;

        private Server(string requestUrl)
        {
            RequestUrl = requestUrl;
            var thread = new Thread(() =>
            {
                foreach (var delivery in _Deliveries.GetConsumingEnumerable())
                {
                    try
                    {
                        delivery();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("WebSync stand-in: a handler threw: " + ex);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "WebSync server " + requestUrl;
            thread.Start();
        }

        /// <summary>Gets the request URL the server answers.</summary>
        public string RequestUrl { get; private set; }

        /// <summary>Gets the running server of a request URL, starting one if there is none.</summary>
        public static Server For(string requestUrl)
        {
            lock (_Servers)
            {
                Server server;
                if (!_Servers.TryGetValue(requestUrl ?? "", out server))
                {
                    server = new Server(requestUrl);
                    _Servers[requestUrl ?? ""] = server;
                }
                return server;
            }
        }

        /// <summary>Stops the server: every client attached to it gets OnStreamFailure, later calls fail.</summary>
        public void Stop()
        {
            Client[] clients;
            lock (_Lock)
            {
                _Stopped = true;
                _Channels.Clear();
                clients = _Clients.ToArray();
                _Clients.Clear();
            }
            lock (_Servers)
            {
                _Servers.Remove(RequestUrl ?? "");
            }
            foreach (var client in clients)
            {
                var args = new BaseFailureArgs { Client = client, Exception = new Exception("The server at " + RequestUrl + " stopped."), Timestamp = DateTime.UtcNow };
                _Deliveries.Add(() => client.RaiseStreamFailure(args));
            }
        }

        /// <summary>Gets the channels the client is subscribed to.</summary>
        public string[] GetSubscribedChannels(Client client)
        {
            lock (_Lock)
            {
                return _Channels.Where((p) => p.Value.Any((s) => s.Client == client)).Select((p) => p.Key).ToArray();
            }
        }

        internal void Attach(Client client)
        {
            lock (_Lock)
            {
                _Clients.Add(client);
            }
        }

        private Exception Check(string[] channels)
        {
            if (_Stopped)
            {
                return new Exception("The server at " + RequestUrl + " stopped.");
            }
            if (channels == null || channels.Length == 0)
            {
                return new Exception("No channels given.");
            }
            foreach (var channel in channels)
            {
                if (channel == null || !channel.StartsWith("/"))
                {
                    return new Exception("Invalid channel '" + channel + "': channels start with '/'.");
                }
            }
            return null;
        }

        private void Fail(Client client, Action<BaseFailureArgs> onFailure, Exception exception)
        {
            _Deliveries.Add(() => onFailure?.Invoke(new BaseFailureArgs { Client = client, Exception = exception, Timestamp = DateTime.UtcNow }));
        }

        private static ChatUser Snapshot(ChatUser user)
        {
            return user == null ? null : new ChatUser(user.UserId, user.UserNickname);
        }

        internal void Join(Client client, JoinArgs args)
        {
            lock (_Lock)
            {
                var error = Check(args.Channels);
                if (error != null)
                {
                    Fail(client, args.OnFailure, error);
                    return;
                }
                var user = new ChatUser(args.UserId, args.UserNickname);
                _Users[client] = user;

                var present = new List<ChatUser>();
                foreach (var channel in args.Channels)
                {
                    List<Subscription> subscriptions;
                    if (!_Channels.TryGetValue(channel, out subscriptions))
                    {
                        subscriptions = _Channels[channel] = new List<Subscription>();
                    }
                    var own = subscriptions.Find((s) => s.Client == client);
                    if (own != null)
                    {
                        own.Args = args;
                        continue;
                    }
                    foreach (var other in subscriptions)
                    {
                        var otherUser = _Users[other.Client];
                        if (!present.Any((u) => u.UserId == otherUser.UserId))
                        {
                            present.Add(Snapshot(otherUser));
                        }
                    }
                    subscriptions.Add(new Subscription { Client = client, Args = args });
                }
                var users = present.ToArray();
                _Deliveries.Add(() => args.OnSuccess?.Invoke(new JoinSuccessArgs { Client = client, Users = users, Timestamp = DateTime.UtcNow }));
                foreach (var channel in args.Channels)
                {
                    foreach (var other in _Channels[channel].Where((s) => s.Client != client).ToArray())
                    {
                        var notice = new UserJoinArgs { Client = other.Client, JoinedUser = Snapshot(user), Timestamp = DateTime.UtcNow };
                        var onUserJoin = other.Args.OnUserJoin;
                        _Deliveries.Add(() => onUserJoin?.Invoke(notice));
                    }
                }
            }
        }

        internal void Leave(Client client, LeaveArgs args)
        {
            lock (_Lock)
            {
                var error = Check(args.Channels);
                if (error != null)
                {
                    Fail(client, args.OnFailure, error);
                    return;
                }
                ChatUser user;
                _Users.TryGetValue(client, out user);
                foreach (var channel in args.Channels)
                {
                    List<Subscription> subscriptions;
                    if (_Channels.TryGetValue(channel, out subscriptions) && subscriptions.RemoveAll((s) => s.Client == client) > 0 && user != null)
                    {
                        foreach (var other in subscriptions.ToArray())
                        {
                            var notice = new UserLeaveArgs { Client = other.Client, LeftUser = Snapshot(user), Timestamp = DateTime.UtcNow };
                            var onUserLeave = other.Args.OnUserLeave;
                            _Deliveries.Add(() => onUserLeave?.Invoke(notice));
                        }
                    }
                }
                _Deliveries.Add(() => args.OnSuccess?.Invoke(new LeaveSuccessArgs { Client = client, Timestamp = DateTime.UtcNow }));
            }
        }

        internal void Publish(Client client, PublishArgs args)
        {
            lock (_Lock)
            {
                var error = Check(new string[] { args.Channel });
                if (error != null)
                {
                    Fail(client, args.OnFailure, error);
                    return;
                }
                ChatUser user;
                _Users.TryGetValue(client, out user);
                List<Subscription> subscriptions;
                if (_Channels.TryGetValue(args.Channel, out subscriptions))
                {
                    foreach (var subscription in subscriptions.ToArray())
                    {
                        // Subscribers get only the JSON data: the bytes are always null and the
                        // publishing client carries a new, empty record set, whereas WebSync
                        // passes on a publish's binary data and the publisher's bound records.
                        var received = new JoinReceiveArgs(args.Channel, args.DataJson, null, ConnectionType.InProcess, 0)
                        {
                            Client = subscription.Client,
                            Tag = args.Tag,
                            Timestamp = DateTime.UtcNow,
                            PublishingClient = new PublishingClient { BoundRecords = new Dictionary<string, Record>() },
                            PublishingUser = Snapshot(user)
                        };
                        var onReceive = subscription.Args.OnReceive;
                        _Deliveries.Add(() => onReceive?.Invoke(received));
                    }
                }
                _Deliveries.Add(() => args.OnSuccess?.Invoke(new BaseSuccessArgs { Client = client, Timestamp = DateTime.UtcNow }));
            }
        }
    }
}

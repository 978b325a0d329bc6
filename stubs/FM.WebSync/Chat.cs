// A small working replacement of the WebSync chat extension (not WebSync itself): chat users joining and leaving channels.
using System;
using System.Collections.Generic;

namespace FM.WebSync.Chat
{
    /// <summary>A chat user: an ID, a nickname and the records bound to its client.</summary>
    public class ChatUser
    {
        /// <summary>Creates a chat user.</summary>
        public ChatUser(string userId, string userNickname)
        {
            UserId = userId;
            UserNickname = userNickname;
            BoundRecords = new Dictionary<string, Record>();
        }

        /// <summary>Gets or sets the user ID.</summary>
        public string UserId { get; set; }

        /// <summary>Gets or sets the nickname.</summary>
        public string UserNickname { get; set; }

        /// <summary>Gets or sets the records bound to the user's client.</summary>
        public Dictionary<string, Record> BoundRecords { get; set; }
    }

    /// <summary>Arguments of a chat join: the channels to subscribe and the user to join as.</summary>
    public class JoinArgs : BaseInputArgs
    {
        /// <summary>Creates join arguments.</summary>
        public JoinArgs(string[] channels, string userNickname)
        {
            Channels = channels;
            UserNickname = userNickname;
        }

        /// <summary>Gets or sets the channels.</summary>
        public string[] Channels { get; set; }

        /// <summary>Gets or sets the user ID.</summary>
        public string UserId { get; set; }

        /// <summary>Gets or sets the nickname.</summary>
        public string UserNickname { get; set; }

        /// <summary>Gets or sets the handler of a successful join, with the users already present.</summary>
        public Action<JoinSuccessArgs> OnSuccess { get; set; }

        /// <summary>Gets or sets the handler of a failed join.</summary>
        public Action<BaseFailureArgs> OnFailure { get; set; }

        /// <summary>Gets or sets the handler of messages published to the channels.</summary>
        public Action<JoinReceiveArgs> OnReceive { get; set; }

        /// <summary>Gets or sets the handler of another user joining one of the channels.</summary>
        public Action<UserJoinArgs> OnUserJoin { get; set; }

        /// <summary>Gets or sets the handler of another user leaving one of the channels.</summary>
        public Action<UserLeaveArgs> OnUserLeave { get; set; }
    }

    /// <summary>Arguments of a successful join.</summary>
    public class JoinSuccessArgs : BaseSuccessArgs
    {
        /// <summary>Gets or sets the users already in the channels.</summary>
        public ChatUser[] Users { get; set; }
    }

    /// <summary>A message received on a joined channel, with its publisher's chat user.</summary>
    public class JoinReceiveArgs : SubscribeReceiveArgs
    {
        /// <summary>Creates join receive arguments.</summary>
        public JoinReceiveArgs(string channel, string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter)
            : base(channel, dataJson, dataBytes, connectionType, reconnectAfter)
        {
        }

        /// <summary>Gets or sets the chat user who published the message.</summary>
        public ChatUser PublishingUser { get; set; }
    }

    /// <summary>Another user joined a channel.</summary>
    public class UserJoinArgs : BaseOutputArgs
    {
        /// <summary>Gets or sets the user who joined.</summary>
        public ChatUser JoinedUser { get; set; }
    }

    /// <summary>Another user left a channel.</summary>
    public class UserLeaveArgs : BaseOutputArgs
    {
        /// <summary>Gets or sets the user who left.</summary>
        public ChatUser LeftUser { get; set; }
    }

    /// <summary>Arguments of a chat leave: the channels to unsubscribe.</summary>
    public class LeaveArgs : BaseInputArgs
    {
        /// <summary>Creates leave arguments (the server knows the leaving user by its client, not by the nickname).</summary>
        public LeaveArgs(string[] channels, string userNickname)
        {
            Channels = channels;
        }

        /// <summary>Gets or sets the channels.</summary>
        public string[] Channels { get; set; }

        /// <summary>Gets or sets the handler of a successful leave.</summary>
        public Action<LeaveSuccessArgs> OnSuccess { get; set; }

        /// <summary>Gets or sets the handler of a failed leave.</summary>
        public Action<BaseFailureArgs> OnFailure { get; set; }
    }

    /// <summary>Arguments of a successful leave.</summary>
    public class LeaveSuccessArgs : BaseSuccessArgs
    {
    }

    /// <summary>Chat calls on a client.</summary>
    public static class ClientExtensions
    {
        /// <summary>Subscribes the client to the channels as a chat user; OnSuccess or OnFailure follows asynchronously.</summary>
        public static Client Join(this Client client, JoinArgs args)
        {
            client.Server.Join(client, args);
            return client;
        }

        /// <summary>Unsubscribes the client from the channels; OnSuccess or OnFailure follows asynchronously.</summary>
        public static Client Leave(this Client client, LeaveArgs args)
        {
            client.Server.Leave(client, args);
            return client;
        }
    }
}

// A small working replacement of the WebSync client/server argument types (not WebSync itself).
using System;
using System.Collections.Generic;

namespace FM.WebSync
{
    /// <summary>How a receiving client is connected to its server.</summary>
    public enum ConnectionType
    {
        /// <summary>In the same process as the server.</summary>
        InProcess
    }

    /// <summary>A record bound to a client (the in-process server binds none).</summary>
    public class Record
    {
    }

    /// <summary>The common base of every argument type: dynamic properties.</summary>
    public abstract class Extensible
    {
        /// <summary>Gets or sets application values carried along with the arguments.</summary>
        public Dictionary<string, object> DynamicProperties { get; set; }

        /// <summary>Copies the extensions of other into these arguments (the in-process server carries none).</summary>
        public void CopyExtensions(Extensible other)
        {
        }
    }

    /// <summary>The base of the arguments of a client call.</summary>
    public abstract class BaseInputArgs : Extensible
    {
        /// <summary>Gets or sets a request URL overriding the client's (ignored in process).</summary>
        public string RequestUrl { get; set; }

        /// <summary>Gets or sets whether the call should block (ignored in process: results always come asynchronously).</summary>
        public bool? Synchronous { get; set; }
    }

    /// <summary>The base of the arguments a client raises.</summary>
    public abstract class BaseOutputArgs : Extensible
    {
        /// <summary>Gets or sets the client raising the arguments.</summary>
        public Client Client { get; set; }

        /// <summary>Gets or sets when the server handled the call.</summary>
        public DateTime? Timestamp { get; set; }
    }

    /// <summary>Arguments of a successful call.</summary>
    public class BaseSuccessArgs : BaseOutputArgs
    {
    }

    /// <summary>Arguments of a failed call, or of a stream failure.</summary>
    public class BaseFailureArgs : BaseOutputArgs
    {
        /// <summary>Gets or sets what went wrong.</summary>
        public Exception Exception { get; set; }
    }

    /// <summary>The client that published a received message.</summary>
    public class PublishingClient
    {
        /// <summary>Gets or sets the records bound to the publisher.</summary>
        public Dictionary<string, Record> BoundRecords { get; set; }
    }

    /// <summary>A message received on a subscribed channel.</summary>
    public abstract class BaseReceiveArgs : BaseOutputArgs
    {
        /// <summary>Creates receive arguments.</summary>
        protected BaseReceiveArgs(string channel, string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter)
        {
            Channel = channel;
            DataJson = dataJson;
            DataBytes = dataBytes;
            ConnectionType = connectionType;
            ReconnectAfter = reconnectAfter;
        }

        /// <summary>Gets the channel the message was published to.</summary>
        public string Channel { get; private set; }

        /// <summary>Gets the data, if text.</summary>
        public string DataJson { get; private set; }

        /// <summary>Gets the data, if binary.</summary>
        public byte[] DataBytes { get; private set; }

        /// <summary>Gets how the receiver is connected.</summary>
        public ConnectionType ConnectionType { get; private set; }

        /// <summary>Gets the milliseconds to wait before reconnecting a stream.</summary>
        public int ReconnectAfter { get; private set; }

        /// <summary>Gets or sets the tag the message was published with.</summary>
        public string Tag { get; set; }

        /// <summary>Gets or sets the publishing client.</summary>
        public PublishingClient PublishingClient { get; set; }
    }

    /// <summary>A message received through a subscription.</summary>
    public class SubscribeReceiveArgs : BaseReceiveArgs
    {
        /// <summary>Creates subscribe receive arguments.</summary>
        public SubscribeReceiveArgs(string channel, string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter)
            : base(channel, dataJson, dataBytes, connectionType, reconnectAfter)
        {
        }
    }

    /// <summary>Arguments of a publish: a channel, text data and a tag.</summary>
    public class PublishArgs : BaseInputArgs
    {
        /// <summary>Creates publish arguments.</summary>
        public PublishArgs(string channel, string dataJson, string tag)
        {
            Channel = channel;
            DataJson = dataJson;
            Tag = tag;
        }

        /// <summary>Gets or sets the channel.</summary>
        public string Channel { get; set; }

        /// <summary>Gets or sets the data.</summary>
        public string DataJson { get; set; }

        /// <summary>Gets or sets the tag.</summary>
        public string Tag { get; set; }

        /// <summary>Gets or sets the handler run once the message was delivered to the channel.</summary>
        public Action<BaseSuccessArgs> OnSuccess { get; set; }

        /// <summary>Gets or sets the handler run when the publish fails.</summary>
        public Action<BaseFailureArgs> OnFailure { get; set; }
    }
}

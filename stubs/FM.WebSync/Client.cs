// A small working replacement of the WebSync client (not WebSync itself): it talks to the in-process Server of its request URL.
using System;
using System.Collections.Generic;

namespace FM.WebSync
{
    /// <summary>A WebSync client. Every client made with the same request URL talks to the same in-process server.</summary>
    public class Client
    {
        private readonly Dictionary<string, object> _DynamicValues = new Dictionary<string, object>();

        /// <summary>Creates a client of the server at the request URL.</summary>
        public Client(string requestUrl)
        {
            ClientId = Guid.NewGuid();
            InstanceId = Guid.NewGuid();
            Server = Server.For(requestUrl);
            Server.Attach(this);
        }

        /// <summary>Gets the ID the server knows this client by.</summary>
        public Guid ClientId { get; private set; }

        /// <summary>Gets the ID of this client instance.</summary>
        public Guid InstanceId { get; private set; }

        internal Server Server { get; private set; }

        /// <summary>Raised when the connection to the server is lost (here: the server stopped).</summary>
        public event Action<BaseFailureArgs> OnStreamFailure;

        internal void RaiseStreamFailure(BaseFailureArgs args)
        {
            var handler = OnStreamFailure;
            if (handler != null)
            {
                handler(args);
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

        /// <summary>Sets an application value.</summary>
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

        /// <summary>Publishes data to every subscriber of a channel; OnSuccess or OnFailure follows asynchronously.</summary>
        public Client Publish(PublishArgs args)
        {
            Server.Publish(this, args);
            return this;
        }
    }
}

// A stand-in for IceLink's connection engine: a collection of connections.
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>A set of connections; subclasses hear of each successful add and remove.</summary>
    public class ConnectionCollection
    {
        private readonly List<Connection> _Connections = new List<Connection>();

        /// <summary>Gets a snapshot of the connections.</summary>
        public Connection[] Values
        {
            get { lock (_Connections) { return _Connections.ToArray(); } }
        }

        /// <summary>Adds a connection; false if it is null or already present.</summary>
        public virtual bool Add(Connection value)
        {
            lock (_Connections)
            {
                if (value == null || _Connections.Contains(value))
                {
                    return false;
                }
                _Connections.Add(value);
            }
            AddSuccess(value);
            return true;
        }

        /// <summary>Removes a connection; false if it was not present.</summary>
        public virtual bool Remove(Connection value)
        {
            lock (_Connections)
            {
                if (!_Connections.Remove(value))
                {
                    return false;
                }
            }
            RemoveSuccess(value);
            return true;
        }

        /// <summary>Called after a connection was added.</summary>
        protected virtual void AddSuccess(Connection value)
        {
        }

        /// <summary>Called after a connection was removed.</summary>
        protected virtual void RemoveSuccess(Connection value)
        {
        }
    }
}

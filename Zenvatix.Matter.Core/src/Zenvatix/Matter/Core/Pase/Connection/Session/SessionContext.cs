/*
 * Holds the state of one session over a fixed connection: local and remote session IDs, the
 * security flag, session type, UTC timestamps, node IDs and a cached peer address and port. The
 * connection is set once at construction and supplies liveness and the endpoints. Every other
 * value has a public setter. Touch and PaseSuccess stamp the current UTC time for use tracking and
 * pairing completion.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Zenvatix.Matter.Core.Pase.Connection.Events;
using Zenvatix.Matter.Core.Pase.Connection.Transport;

namespace Zenvatix.Matter.Core.Pase.Connection.Session
{

    public class SessionContext
    {
        private readonly IConnection _connection;

        // ✅ Basic properties
        private ushort _localSessionId;
        private ushort _remoteSessionId;
        private bool _isSecure;

        // ✅ Session management
        private SessionType _type;
        private readonly DateTime _createdAt;
        private DateTime _lastUsedAt;
        /// <summary>
        /// Holds default(DateTime) until PaseSuccess stamps it.
        /// </summary>
        private DateTime _paseSuccessAt;

        // ✅ Security context
        private ulong _sourceNodeId;
        private ulong _responderNodeId;
        private bool _initiator;

        // ✅ Caching Network Headers
        private IPAddress _ipAddress;
        private int _port;

        // ✅ Simple constructor
        public SessionContext(
            IPAddress iPAddress,
            int port,
            IConnection connection, 
            ushort localSessionId,
            SessionType type,
            ulong sourceNodeId)
        {
            // Only the connection is null-checked. The address, port and IDs are stored as given.
            IPAddress = iPAddress;
            Port = port;
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            LocalSessionId = localSessionId;
            Type = type;
            SourceNodeId = sourceNodeId;

            // CreatedAt and LastUsedAt come from two separate UtcNow reads, so LastUsedAt can be a
            // few ticks later.
            _createdAt = DateTime.UtcNow;
            LastUsedAt = DateTime.UtcNow;

            // Unsecured sessions start with defaults
            if (type == SessionType.Unsecured)
            {
                // An unsecured session is set to plaintext with remote ID 0. For other types these
                // fields still hold the same defaults, false and 0, until a caller sets them.
                IsSecure = false;
                RemoteSessionId = 0;
            }
        }
        public IConnection Connection => _connection;
        public ushort LocalSessionId
        {
            get => _localSessionId;
            set => _localSessionId = value;
        }

        public ushort RemoteSessionId
        {
            get => _remoteSessionId;
            set => _remoteSessionId = value;
        }

        public bool IsSecure
        {
            get => _isSecure;
            set => _isSecure = value;
        }

        public SessionType Type
        {
            get => _type;
            set => _type = value;
        }

        public DateTime CreatedAt => _createdAt;

        public DateTime LastUsedAt
        {
            get => _lastUsedAt;
            set => _lastUsedAt = value;
        }

        public DateTime PaseSuccessAt
        {
            get => _paseSuccessAt;
            set => _paseSuccessAt = value;
        }

        // ✅ Derived properties (no storage)
        public bool IsActive => Connection?.Connected ?? false;

        // ✅ Security properties
        public ulong SourceNodeId
        {
            get => _sourceNodeId;
            set => _sourceNodeId = value;
        }

        public ulong ResponderNodeId
        {
            get => _responderNodeId;
            set => _responderNodeId = value;
        }

        public bool Initiator
        {
            get => _initiator;
            set => _initiator = value;
        }

        public IPAddress IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// LastUsedAt advances only through this method or its setter.
        /// </summary>
        public void Touch()
        {
            LastUsedAt = DateTime.UtcNow;
        }

        public void PaseSuccess()
        {
            PaseSuccessAt = DateTime.UtcNow;
        }
        /// <summary>
        /// The endpoint comes from the live connection, not from the cached IPAddress and Port, so
        /// the two can differ. It is null when the connection reports no remote endpoint.
        /// </summary>
        public EndPoint GetRemoteEndPoint()
        {
            return Connection?.RemoteEndPoint;
        }

        public EndPoint GetLocalEndPoint()
        {
            return Connection?.LocalEndPoint;
        }

        /// <summary>
        /// Session IDs print as four hex digits, for example Local:0x1A2B, Remote:0x0000 for a new
        /// unsecured session. IsActive reflects the connection at the moment of the call.
        /// </summary>
        public override string ToString()
        {
            string security = IsSecure ? "Encrypted" : "Plaintext";
            return $"Session[Local:0x{LocalSessionId:X4}, Remote:0x{RemoteSessionId:X4}, " +
                   $"Type:{Type}, {security}, IsActive:{IsActive}]";
        }
    }
}

/*
 * Payload of a session-removed event carrying the affected SessionContext, which the constructor
 * requires to be non-null.
 */
using System;
using Zenvatix.Matter.Core.Pase.Connection.Session;

namespace Zenvatix.Matter.Core.Pase.Connection.Management
{
    public class SessionRemovedEventArgs : EventArgs
    {
        private readonly SessionContext _session;

        public SessionRemovedEventArgs(SessionContext session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        public SessionContext Session => _session;
    }
}

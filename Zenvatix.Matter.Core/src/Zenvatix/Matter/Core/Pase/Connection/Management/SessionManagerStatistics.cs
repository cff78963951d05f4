/*
 * Holds a snapshot of session counts for reporting, as six plain integers that callers set
 * directly and that ToString prints on one line. Nothing here derives or checks totals, so the
 * counts need not add up, and a fresh instance reports zero for each.
 */
namespace Zenvatix.Matter.Core.Pase.Connection.Management
{
    public class SessionManagerStatistics
    {
        private int _totalSessions;
        private int _activeSessions;
        private int _secureSessions;
        private int _idleSessions;
        private int _nearExpirationSessions;
        private int _configuredSessionParameters;

        public SessionManagerStatistics()
        {
        }

        public int TotalSessions
        {
            get => _totalSessions;
            set => _totalSessions = value;
        }

        public int ActiveSessions
        {
            get => _activeSessions;
            set => _activeSessions = value;
        }

        public int SecureSessions
        {
            get => _secureSessions;
            set => _secureSessions = value;
        }

        public int IdleSessions
        {
            get => _idleSessions;
            set => _idleSessions = value;
        }

        public int NearExpirationSessions
        {
            get => _nearExpirationSessions;
            set => _nearExpirationSessions = value;
        }

        public int ConfiguredSessionParameters
        {
            get => _configuredSessionParameters;
            set => _configuredSessionParameters = value;
        }

        /// <summary>
        /// For counts set to those values, this produces "Total=3, Active=2, Secure=1, Idle=1,
        /// NearExpiration=0, Configured=0".
        /// </summary>
        public override string ToString()
        {
            return $"Total={TotalSessions}, Active={ActiveSessions}, Secure={SecureSessions}, " +
                   $"Idle={IdleSessions}, NearExpiration={NearExpirationSessions}, " +
                   $"Configured={ConfiguredSessionParameters}";
        }
    }
}

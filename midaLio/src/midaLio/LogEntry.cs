namespace midaLio
{
    /// <summary>
    /// One event of the phone's log: which photo it is about, its status and its text. C is the
    /// event's number, which the phone's poll asks to be after.
    /// </summary>
    internal sealed class LogEntry
    {
        public LogEntry(int parseId, DeviceStatus status, string message, string detail)
        {
            this.parseId = parseId;
            this.status = status;
            this.message = message;
            this.detail = detail;
        }

        public int C { get; set; }

        public int parseId { get; }

        public DeviceStatus status { get; }

        public string message { get; }

        public string detail { get; }
    }

    // The JSON answers of ProvisioningServer, in the form of EventBatch.
    internal sealed class StatusResponse<T0, T1, T2, T3>(T0 status, T1 parseId, T2 sequence, T3 message)
    {
        public T0 status { get; } = status;

        public T1 parseId { get; } = parseId;

        public T2 sequence { get; } = sequence;

        public T3 message { get; } = message;
    }

    internal sealed class NetworkPair<T0, T1>(T0 selected, T1 networks)
    {
        public T0 selected { get; } = selected;

        public T1 networks { get; } = networks;
    }

    internal sealed class NetworkTriple<T0, T1, T2>(T0 ssid, T1 secure, T2 current)
    {
        public T0 ssid { get; } = ssid;

        public T1 secure { get; } = secure;

        public T2 current { get; } = current;
    }

    internal sealed class Envelope<T0, T1, T2>(T0 accepted, T1 selected, T2 message)
    {
        public T0 accepted { get; } = accepted;

        public T1 selected { get; } = selected;

        public T2 message { get; } = message;
    }
}

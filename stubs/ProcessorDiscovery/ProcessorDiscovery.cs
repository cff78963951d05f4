// Stand-in for the control-processor discovery that the Matter page listens to. No file of the
// tool says how processors announce themselves on the network, so this stand-in keeps the page's
// handlers and finds none: the processor's MAC and IP address are typed on the page instead.
namespace midaLio
{
    public static class ProcessorDiscovery
    {
        private static EventHandler<ProcessorFoundEventArgs> processorFound;

        public static void AddProcessorFound(EventHandler<ProcessorFoundEventArgs> handler) => processorFound += handler;

        public static void RemoveProcessorFound(EventHandler<ProcessorFoundEventArgs> handler) => processorFound -= handler;
    }

    public sealed class ProcessorFoundEventArgs : EventArgs
    {
        private readonly NetworkDeviceInfo processor;

        public ProcessorFoundEventArgs(NetworkDeviceInfo processor) => this.processor = processor;

        public NetworkDeviceInfo GetProcessor() => processor;
    }
}

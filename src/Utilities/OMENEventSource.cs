namespace IXVEVO.Omen.Core.Common.Utilities
{
    /// <summary>
    /// The helper's log. A plain class rather than an EventSource, because Mono's EventSource never
    /// hands an event to a listener. Before OMENLogListener.StartTracing a line goes nowhere.
    /// </summary>
    public class OMENEventSource
    {
        public static OMENEventSource Log { get; } = new OMENEventSource();

        internal OMENLogListener Listener { get; set; }

        public void Info(string message)
        {
            Listener?.Write("Info", message);
        }

        public void Error(string message)
        {
            Listener?.Write("Error", message);
        }
    }
}

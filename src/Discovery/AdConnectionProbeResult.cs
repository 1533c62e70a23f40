/*
 * Plain data holder for one probe's outcome: the strategy tried, success flag, message, resolved
 * DC and latency.
 */
namespace ExchangeArchReporter.Discovery
{
    public class AdConnectionProbeResult
    {
        public AdConnectionStrategy Strategy { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }

        public string ResolvedDc { get; set; }

        public int LatencyMs { get; set; }
    }
}

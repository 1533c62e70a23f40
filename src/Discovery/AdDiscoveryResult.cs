/*
 * Carries the result of one discovery attempt: whether it succeeded, the connection strategy and
 * probe result used, any failure reason, and the domain, site and server counts found.
 */
namespace ExchangeArchReporter.Discovery
{
    public class AdDiscoveryResult
    {
        public bool Success { get; set; }
        public AdConnectionStrategy Strategy { get; set; }
        public AdConnectionProbeResult ProbeResult { get; set; }
        public string FailureReason { get; set; }
        public int DomainsFound { get; set; }
        public int SitesFound { get; set; }
        public int ServersFound { get; set; }
    }
}

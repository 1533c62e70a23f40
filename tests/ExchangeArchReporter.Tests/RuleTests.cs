/*
 * Checks the auditor's findings and the AD prep-level lookup against small hand-built
 * environments, without running discovery or a process. Each audit test edits one
 * ArchitectureEnvironment in steps and audits again after each step. The expected lists never pile
 * up across steps, so the tests rely on Audit replacing AuditFindings rather than adding to it.
 * Findings are compared in order, so a change in rule order also fails here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExchangeArchReporter.Analysis;
using ExchangeArchReporter.Discovery;
using ExchangeArchReporter.Models;
using Xunit;

namespace ExchangeArchReporter.Tests
{
    public class RuleTests
    {
        [Fact]
        public void AuditFlagsHighAvailabilityGaps()
        {
            // A lone current server raises only the single BestPractice finding, which closes
            // every expected list in this file.
            var env = new ArchitectureEnvironment();
            env.Servers.Add(new ExchangeServerInfo { ServerName = "A", Version = "Exchange Server 2019" });
            Assert.Equal(new[] { "BestPractice Architectural Best Practice" }, Findings(env));

            env.Servers.Add(new ExchangeServerInfo { ServerName = "B", Version = "Exchange Server 2013" });
            Assert.Equal(new[] { "Critical High Availability", "Critical Lifecycle & Support", "BestPractice Architectural Best Practice" }, Findings(env));

            env.Dags.Add(new DagInfo { Name = "DAG1", DacMode = "off", MemberServers = new List<string> { "A", "B", "C" } });
            // Removing B leaves A as the only server while the DAG still lists three members; with
            // the 2013 server gone, the two Critical findings give way to one High finding.
            env.Servers.RemoveAt(1);
            Assert.Equal(new[] { "High High Availability", "BestPractice Architectural Best Practice" }, Findings(env));

            env.Dags[0].DacMode = "DagOnly";
            env.Dags[0].MemberServers.Add("D");
            Assert.Equal(new[] { "Medium Disaster Recovery", "BestPractice Architectural Best Practice" }, Findings(env));
        }

        [Fact]
        public void AuditFlagsDatabaseCopiesCircularLoggingAndPlainTextConnectors()
        {
            var env = new ArchitectureEnvironment();
            // A database with no copies and circular logging on raises the High and Medium
            // findings. Three copies clear both, and a disabled connector without TLS still raises
            // one Medium finding.
            var db = new MailboxDatabaseInfo { Name = "DB1", CircularLoggingEnabled = true };
            env.Databases.Add(db);
            Assert.Equal(new[] { "High Data Resiliency", "Medium Storage & Protection", "BestPractice Architectural Best Practice" }, Findings(env));

            db.Copies.AddRange(Enumerable.Range(1, 3).Select(i => new DatabaseCopyInfo { ServerName = "S" + i }));
            env.SendConnectors.Add(new SendConnectorInfo { Name = "Relay", RequireTls = false, Enabled = false });
            Assert.Equal(new[] { "Medium Transport Security", "BestPractice Architectural Best Practice" }, Findings(env));
        }

        [Fact]
        public void AuditSortsCertificatesIntoExpiryBands()
        {
            var env = new ArchitectureEnvironment();
            // The half days keep each expiry away from a whole-day boundary, so the title still
            // reports 10 days after the time that passes before Audit runs; 90.5 days raises
            // nothing.
            foreach (double days in new[] { 10.5, 45.5, 90.5, -3.5 })
            {
                env.Certificates.Add(new CertificateInfo { Thumbprint = "T" + days, ServicesBound = "SMTP", NotAfter = DateTime.UtcNow.AddDays(days) });
            }
            // Of the two self-signed certificates, only the one bound to IMAP and IIS is flagged;
            // the POP-only one raises nothing.
            env.Certificates.Add(new CertificateInfo { Thumbprint = "SELF", ServicesBound = "IMAP, IIS", IsSelfSigned = true, NotAfter = DateTime.UtcNow.AddYears(5) });
            env.Certificates.Add(new CertificateInfo { Thumbprint = "SELF-POP", ServicesBound = "POP", IsSelfSigned = true, NotAfter = DateTime.UtcNow.AddYears(5) });

            new ArchitectureAuditor().Audit(env);

            Assert.Equal(new[] { "Critical T10.5", "Medium T45.5", "Critical T-3.5", "High SELF", "BestPractice All Exchange CAS / IIS Virtual Directories" },
                env.AuditFindings.Select(f => f.Severity + " " + f.AffectedComponent));
            Assert.Equal("SSL/TLS Certificate Expiring in 10 Days", env.AuditFindings[0].Title);
        }

        [Fact]
        public void PrepLevelResolvesKnownVersionsThenRanges()
        {
            // Input is trimmed before lookup. Known values map to named releases, others fall into
            // per-version ranges that show the build, and anything else is echoed as the raw
            // objectVersion.
            Assert.Equal("Exchange Server 2019 CU14 / CU13", ActiveDirectoryDiscoverer.ResolveExchangePrepLevel(" 17003 "));
            Assert.Equal("Exchange Server 2019 / SE (Build 17005)", ActiveDirectoryDiscoverer.ResolveExchangePrepLevel("17005"));
            Assert.Equal("Exchange Server 2016 (Build 16300)", ActiveDirectoryDiscoverer.ResolveExchangePrepLevel("16300"));
            Assert.Equal("Exchange AD Prep objectVersion: 14622", ActiveDirectoryDiscoverer.ResolveExchangePrepLevel("14622"));
            Assert.Equal("Unknown / Not Detected", ActiveDirectoryDiscoverer.ResolveExchangePrepLevel(null));
        }

        private static IEnumerable<string> Findings(ArchitectureEnvironment env)
        {
            new ArchitectureAuditor().Audit(env);
            return env.AuditFindings.Select(f => f.Severity + " " + f.Category).ToList();
        }
    }
}

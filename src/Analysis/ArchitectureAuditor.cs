/*
 * Runs a fixed set of rule checks over a collected ArchitectureEnvironment and writes the results
 * into that same environment's AuditFindings list. Audit empties the list first. It then walks
 * DAGs, mailbox databases, certificates, servers and send connectors in that order, adding one
 * finding for each rule a component trips, so one component can yield several findings. Category
 * and severity are plain strings (Critical, High, Medium, BestPractice) rather than an enum. Each
 * run ends with one unconditional best-practice reminder, so the list is never empty once Audit
 * returns normally.
 */
using System;
using System.Linq;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Analysis
{
    /// <summary>
    /// Holds no state between calls, so one instance can audit any number of environments, and each
    /// run touches only the environment passed in.
    /// </summary>
    public class ArchitectureAuditor
    {
        /// <summary>
        /// Expects env and every collection it reads to be non-null, including each DAG's
        /// MemberServers and each database's Copies. Findings are appended in section order, so all
        /// DAG findings come before database findings, and so on.
        /// </summary>
        public void Audit(ArchitectureEnvironment env)
        {
            var findings = env.AuditFindings;
            // Clearing first makes Audit repeatable: a second call on the same environment
            // replaces the earlier findings instead of appending duplicates.
            findings.Clear();

            // 1. DAG Configuration & Resiliency Checks
            if (env.Dags.Count == 0 && env.Servers.Count > 1)
            {
                // Fires only with zero DAGs and at least two servers. A single-server environment
                // with no DAG gets no finding, and one DAG of any size suppresses it.
                findings.Add(new ArchitectureAuditFinding
                {
                    Category = "High Availability",
                    Severity = "Critical",
                    Title = "No Database Availability Group (DAG) Configured",
                    Description = "Multiple Exchange Servers were detected, but no DAG is configured. Mailbox databases lack automated failover capabilities.",
                    AffectedComponent = "Exchange Mailbox Role",
                    Recommendation = "Deploy a Database Availability Group (DAG) across servers to ensure high availability and eliminate single point of failure."
                });
            }

            // Each DAG is checked on its own, so two DAGs with DAC off produce two separate
            // findings.
            foreach (var dag in env.Dags)
            {
                // The comparison ignores case, so "off" and "OFF" also match. A null DacMode
                // compares unequal and, like "DagOnly", produces nothing.
                if (string.Equals(dag.DacMode, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "High Availability",
                        Severity = "High",
                        Title = "Datacenter Activation Coordination (DAC) Mode is Disabled",
                        Description = $"DAG '{dag.Name}' has DAC mode set to 'Off'. Without DAC mode, split-brain syndromes can occur during datacenter switchovers.",
                        AffectedComponent = dag.Name,
                        Recommendation = $"Enable DAC mode immediately: Set-DatabaseAvailabilityGroup -Identity {dag.Name} -DatacenterActivationMode DagOnly."
                    });
                }

                // Both conditions are required: a DAG with three members and no alternate witness
                // is not reported. Null and empty both count as missing.
                if (string.IsNullOrEmpty(dag.AlternateWitnessServer) && dag.MemberServers.Count >= 4)
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "Disaster Recovery",
                        Severity = "Medium",
                        Title = "Missing Alternate Witness Server for Multi-Site DAG",
                        Description = $"DAG '{dag.Name}' has 4+ member servers but lacks an Alternate Witness Server in the secondary datacenter.",
                        AffectedComponent = dag.Name,
                        Recommendation = "Configure an Alternate Witness Server in the secondary site for automated quorum orchestration during site loss."
                    });
                }
            }

            // 2. Database Storage, Quota and Backup checks
            foreach (var db in env.Databases)
            {
                // A database with zero copies is also caught here, while one with exactly two
                // copies passes.
                if (db.Copies.Count < 2)
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "Data Resiliency",
                        Severity = "High",
                        Title = $"Database '{db.Name}' Has Single Copy (No HA)",
                        Description = $"Mailbox database '{db.Name}' only exists on server '{db.Server}' with no secondary copies.",
                        AffectedComponent = db.Name,
                        Recommendation = "Add at least one redundant database copy on another DAG node using Add-MailboxDatabaseCopy."
                    });
                }

                // This is independent of the single-copy rule, so a database with one copy and
                // circular logging gets both findings. With three or more copies, circular logging
                // is not reported.
                if (db.CircularLoggingEnabled && db.Copies.Count <= 2)
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "Storage & Protection",
                        Severity = "Medium",
                        Title = $"Circular Logging Enabled on Active Database '{db.Name}'",
                        Description = $"Circular logging prevents transaction log roll-forward during point-in-time recovery.",
                        AffectedComponent = db.Name,
                        Recommendation = "Verify backup vendor VSS capability before keeping circular logging active, or rely on DAG lagged copies."
                    });
                }
            }

            // 3. Certificate checks
            foreach (var cert in env.Certificates)
            {
                // The bands are 30 days or fewer Critical, already expired ones included, and
                // 31-60 Medium. Anything over 60 produces no expiry finding.
                if (cert.DaysUntilExpiry <= 30)
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "PKI & Certificates",
                        Severity = "Critical",
                        Title = $"SSL/TLS Certificate Expiring in {cert.DaysUntilExpiry} Days",
                        Description = $"Certificate '{cert.FriendlyName}' (Subject: {cert.Subject}) will expire on {cert.NotAfter:yyyy-MM-dd}.",
                        AffectedComponent = cert.Thumbprint,
                        Recommendation = "Renew the certificate and re-bind to IIS and SMTP services prior to expiration to avoid client outages."
                    });
                }
                else if (cert.DaysUntilExpiry <= 60 && cert.DaysUntilExpiry > 30)
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "PKI & Certificates",
                        Severity = "Medium",
                        Title = $"Certificate Renewal Window Approaching ({cert.DaysUntilExpiry} Days)",
                        Description = $"Certificate '{cert.FriendlyName}' is within its 60-day renewal cycle.",
                        AffectedComponent = cert.Thumbprint,
                        Recommendation = "Submit CSR to Certificate Authority for proactive certificate reissuance."
                    });
                }

                // Runs regardless of expiry, so one certificate can get both an expiry finding and
                // this one. Contains on the ServicesBound string is a case-sensitive substring
                // test: "IIS, SMTP" matches and "POP, IMAP" does not.
                if (cert.IsSelfSigned && cert.ServicesBound.Contains("IIS"))
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "Security & Compliance",
                        Severity = "High",
                        Title = $"Self-Signed Certificate Assigned to IIS",
                        Description = $"Self-signed certificate '{cert.Subject}' is bound to IIS, which triggers untrusted root warnings on mobile and client devices.",
                        AffectedComponent = cert.Thumbprint,
                        Recommendation = "Replace with a trusted Public CA SAN certificate (e.g., DigiCert, Sectigo) covering all external namespaces."
                    });
                }
            }

            // 4. Legacy Version and EOL checks
            foreach (var srv in env.Servers)
            {
                // A substring test on the version text: any version string containing 2013 is
                // flagged, while "Exchange Server 2019" passes.
                if (srv.Version.Contains("2013"))
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "Lifecycle & Support",
                        Severity = "Critical",
                        Title = $"Server '{srv.ServerName}' Runs End-of-Life Exchange 2013",
                        Description = "Microsoft Exchange Server 2013 reached official End-of-Life (EOL) in April 2023. No further security patches are provided.",
                        AffectedComponent = srv.ServerName,
                        Recommendation = "Decommission Exchange 2013 servers and migrate workloads immediately to Exchange 2019 or Exchange Online."
                    });
                }
            }

            // 5. Connector Security checks
            foreach (var conn in env.SendConnectors)
            {
                // Only RequireTls is read, so a connector is flagged whether or not it is enabled.
                if (!conn.RequireTls)
                {
                    findings.Add(new ArchitectureAuditFinding
                    {
                        Category = "Transport Security",
                        Severity = "Medium",
                        Title = $"Send Connector '{conn.Name}' Does Not Enforce TLS",
                        Description = "Connector transmits outbound messages over unencrypted plaintext SMTP if remote host does not negotiate STARTTLS.",
                        AffectedComponent = conn.Name,
                        Recommendation = "Review and enforce opportunistic or mandatory TLS with domain-capability validation."
                    });
                }
            }

            // 6. Best practice standard reminders
            findings.Add(new ArchitectureAuditFinding
            {
                Category = "Architectural Best Practice",
                Severity = "BestPractice",
                Title = "Windows Extended Protection (EP) Validation",
                Description = "Ensure Windows Extended Protection is enabled across all Exchange 2019 servers to mitigate NTLM relay vulnerabilities.",
                AffectedComponent = "All Exchange CAS / IIS Virtual Directories",
                Recommendation = "Run ExchangeExtendedProtectionManagement.ps1 to verify and enforce Extended Protection across all virtual directories."
            });
        }
    }
}

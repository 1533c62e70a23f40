/*
 * Builds a fixed, fully populated ArchitectureEnvironment describing a two-site Exchange 2019
 * deployment without querying any system. CreateEnterpriseBaseline fills the environment section
 * by section and then returns it. The sections run from Active Directory topology and organization
 * settings through servers, one DAG, mailbox databases, virtual directories, certificates,
 * connectors, domains, policies, transport rules and hybrid settings to recipient counts. All
 * times are offsets from DateTime.UtcNow read during the call, so dates stay relative to the
 * moment of generation. Many values repeat across sections (server names, sites, interface
 * addresses, hybrid tenant) and nothing cross-checks them, so edits must be kept consistent by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Discovery
{
    /// <summary>
    /// Static and stateless: every call constructs a new environment, so callers can mutate the
    /// result without affecting later calls.
    /// </summary>
    public static class SampleBaselineProvider
    {
        /// <summary>
        /// Writes into env.ActiveDirectory, env.Organization, env.Hybrid and the environment's
        /// lists in place, so it relies on ArchitectureEnvironment creating those objects at
        /// construction. Recipients is the one section replaced with a new object.
        /// </summary>
        public static ArchitectureEnvironment CreateEnterpriseBaseline()
        {
            // DiscoveryTimestamp is read once here. The backup times and certificate dates further
            // down read DateTime.UtcNow again, so they can differ from it by the moments the
            // method takes to run.
            var env = new ArchitectureEnvironment
            {
                DiscoveryTimestamp = DateTime.UtcNow,
                CollectorMachineName = "EXMGMT01",
                CollectionMethod = "Active Directory LDAP & Exchange Management Shell Discovery",
                ToolVersion = "1.0.0 Enterprise"
            };

            // 1. Active Directory Topology
            var ad = env.ActiveDirectory;
            ad.ForestName = "CONTOSO.LOCAL";
            ad.ForestMode = "WindowsServer2016";
            ad.RootDomain = "contoso.local";
            ad.SchemaMasterDc = "DC01.contoso.local";
            ad.DomainNamingMasterDc = "DC01.contoso.local";
            // The schema object version and prep level are stored as text and are not parsed or
            // compared anywhere in this method.
            ad.ExchangeSchemaObjectVersion = "17003";
            ad.ExchangeSchemaPrepLevel = "Exchange Server 2019 CU14 / Subscription Edition Prep";
            ad.ConfigurationNamingContext = "CN=Configuration,DC=contoso,DC=local";

            // The PDC emulator, RID master and infrastructure master named here must match the
            // FsmoRoles text given to the domain controllers below. The two are set separately and
            // never reconciled.
            ad.Domains.Add(new DomainInfo
            {
                Name = "contoso.local",
                NetBiosName = "CONTOSO",
                DomainMode = "WindowsServer2016",
                PdcEmulator = "DC01.contoso.local",
                RidMaster = "DC01.contoso.local",
                InfrastructureMaster = "DC02.contoso.local",
                TotalUsers = 4850
            });

            // Each site lists its member servers by FQDN. These must agree with the SiteName of
            // the domain controllers and the Site of the Exchange servers, which are written
            // independently.
            ad.Sites.Add(new AdSiteInfo
            {
                Name = "HQ-Primary-Site",
                Description = "Headquarters Datacenter - New York",
                Subnets = new List<string> { "10.10.10.0/24 (MAPI)", "10.10.20.0/24 (Replication)", "10.10.5.0/24 (Management)" },
                Servers = new List<string> { "DC01.contoso.local", "DC02.contoso.local", "EX01.contoso.local", "EX02.contoso.local" }
            });

            // The second site holds the third domain controller and the third and fourth Exchange
            // servers, so the DAG members span both sites.
            ad.Sites.Add(new AdSiteInfo
            {
                Name = "DR-Secondary-Site",
                Description = "Disaster Recovery Datacenter - Chicago",
                Subnets = new List<string> { "10.20.10.0/24 (MAPI)", "10.20.20.0/24 (Replication)", "10.20.5.0/24 (Management)" },
                Servers = new List<string> { "DC03.contoso.local", "EX03.contoso.local", "EX04.contoso.local" }
            });

            // FsmoRoles is free text, and one string may list several roles separated by commas.
            ad.DomainControllers.Add(new DomainControllerInfo { Name = "DC01", Fqdn = "DC01.contoso.local", IpAddress = "10.10.5.11", SiteName = "HQ-Primary-Site", OperatingSystem = "Windows Server 2022 Datacenter", IsGlobalCatalog = true, FsmoRoles = "Schema Master, Domain Naming Master, PDC Emulator, RID Master" });
            ad.DomainControllers.Add(new DomainControllerInfo { Name = "DC02", Fqdn = "DC02.contoso.local", IpAddress = "10.10.5.12", SiteName = "HQ-Primary-Site", OperatingSystem = "Windows Server 2022 Datacenter", IsGlobalCatalog = true, FsmoRoles = "Infrastructure Master" });
            ad.DomainControllers.Add(new DomainControllerInfo { Name = "DC03", Fqdn = "DC03.contoso.local", IpAddress = "10.20.5.11", SiteName = "DR-Secondary-Site", OperatingSystem = "Windows Server 2022 Datacenter", IsGlobalCatalog = true, FsmoRoles = "None (Backup DC/GC)" });

            // 2. Exchange Organization
            var org = env.Organization;
            // Hybrid state is recorded twice: IsHybridConfigured and TenantDomain here, and
            // IsConfigured and TenantDomain on env.Hybrid below. A change to one must be mirrored
            // in the other.
            org.Name = "Contoso Corporate Messaging Org";
            org.InstalledExchangeVersion = "Exchange Server 2019 Enterprise";
            org.MapiHttpEnabled = true;
            org.ActiveSyncMailboxPolicyCount = 3;
            org.OwaMailboxPolicyCount = 2;
            org.HierarchicalAddressBookRoot = "Contoso Global Corporate Directory";
            org.IsHybridConfigured = true;
            org.TenantDomain = "contoso.onmicrosoft.com";
            org.IndustryComplianceStandard = "SOC2 Type II, ISO/IEC 27001, HIPAA Compliant";

            // 3. Servers
            var serverList = new[] {
                new { Name = "EX01", Fqdn = "EX01.contoso.local", Site = "HQ-Primary-Site", MapiIp = "10.10.10.21", ReplIp = "10.10.20.21" },
                new { Name = "EX02", Fqdn = "EX02.contoso.local", Site = "HQ-Primary-Site", MapiIp = "10.10.10.22", ReplIp = "10.10.20.22" },
                new { Name = "EX03", Fqdn = "EX03.contoso.local", Site = "DR-Secondary-Site", MapiIp = "10.20.10.21", ReplIp = "10.20.20.21" },
                new { Name = "EX04", Fqdn = "EX04.contoso.local", Site = "DR-Secondary-Site", MapiIp = "10.20.10.22", ReplIp = "10.20.20.22" }
            };

            // Every entry becomes an ExchangeServerInfo with identical roles, version, hardware
            // and disk layout. Only name, FQDN, site and the two IP addresses vary per entry.
            foreach (var srv in serverList)
            {
                // Version feeds ArchitectureAuditor's lifecycle rule. Putting 2013 anywhere in it
                // would add a Critical finding for each of the four servers.
                var eSrv = new ExchangeServerInfo
                {
                    ServerName = srv.Name,
                    Fqdn = srv.Fqdn,
                    Site = srv.Site,
                    Roles = "Mailbox, Client Access Frontend, Hub Transport",
                    Edition = "Enterprise Edition",
                    Version = "Exchange Server 2019",
                    CumulativeUpdate = "CU14 (March 2024 Release)",
                    SecurityUpdateBuild = "15.02.1544.011 (Latest Hotfix applied)",
                    OperatingSystem = "Windows Server 2022 Datacenter (Build 20348)",
                    CpuCores = 16,
                    RamGb = 128,
                    InstallPath = @"C:\Program Files\Microsoft\Exchange Server\V15",
                    MaintenanceStatus = "Active / Normal"
                };

                // Each server receives its own four new disk objects with the same sizes, so
                // changing one server's disks later does not affect the others.
                eSrv.Disks.Add(new ServerDiskInfo { DriveLetter = "C:", Label = "System OS", TotalGb = 250, FreeGb = 165, Purpose = "Windows OS & Exchange Binaries" });
                eSrv.Disks.Add(new ServerDiskInfo { DriveLetter = "D:", Label = "Exchange Databases", TotalGb = 4000, FreeGb = 1850, Purpose = "EDB Database Storage (ReFS 64KB)" });
                eSrv.Disks.Add(new ServerDiskInfo { DriveLetter = "L:", Label = "Transaction Logs", TotalGb = 1000, FreeGb = 740, Purpose = "Transaction Logs & Checkpoints" });
                eSrv.Disks.Add(new ServerDiskInfo { DriveLetter = "Q:", Label = "Transport Queue", TotalGb = 500, FreeGb = 410, Purpose = "Mail Transport Queue Database" });

                // The gateway is picked from the site name: a site starting with "HQ" gets the
                // first gateway, and any other site name, including a new one, gets the second.
                eSrv.NetworkAdapters.Add(new ServerNicInfo { Name = "MAPI Client NIC", IpAddress = srv.MapiIp, SubnetMask = "255.255.255.0", DefaultGateway = srv.Site.StartsWith("HQ") ? "10.10.10.1" : "10.20.10.1", NetworkRole = "Client Access & Management (MAPI)" });
                // An empty string, not null, stands for no gateway on the replication adapter.
                eSrv.NetworkAdapters.Add(new ServerNicInfo { Name = "Replication NIC", IpAddress = srv.ReplIp, SubnetMask = "255.255.255.0", DefaultGateway = "", NetworkRole = "DAG Continuous Replication (Private)" });

                // Servers are appended in array order, which also sets the order of the virtual
                // directory entries generated later.
                env.Servers.Add(eSrv);
            }

            // 4. Database Availability Group
            var dag = new DagInfo
            {
                Name = "DAG-CONTOSO-PROD",
                WitnessServer = "FS01.contoso.local",
                WitnessDirectory = @"C:\DAGWitness\DAG-CONTOSO-PROD",
                AlternateWitnessServer = "FS02.contoso.local",
                AlternateWitnessDirectory = @"C:\DAGWitness\DAG-CONTOSO-PROD",
                DacMode = "DagOnly",
                NetworkCompression = "InterSubnetOnly",
                NetworkEncryption = "InterSubnetOnly",
                MemberServers = new List<string> { "EX01", "EX02", "EX03", "EX04" },
                DagIpAddresses = new List<string> { "10.10.10.20", "10.20.10.20" }
            };

            // Each Interfaces entry pairs a server name with that server's MAPI address from the
            // server array. ReplicationEnabled is false here and true on the next network.
            dag.Networks.Add(new DagNetworkInfo
            {
                Name = "MapiDagNetwork",
                Subnet = "10.10.10.0/24, 10.20.10.0/24",
                Interfaces = new List<string> { "EX01/10.10.10.21", "EX02/10.10.10.22", "EX03/10.20.10.21", "EX04/10.20.10.22" },
                ReplicationEnabled = false
            });

            // These interfaces mirror the replication addresses in the server array and must be
            // updated together with them.
            dag.Networks.Add(new DagNetworkInfo
            {
                Name = "ReplicationDagNetwork",
                Subnet = "10.10.20.0/24, 10.20.20.0/24",
                Interfaces = new List<string> { "EX01/10.10.20.21", "EX02/10.10.20.22", "EX03/10.20.20.21", "EX04/10.20.20.22" },
                ReplicationEnabled = true
            });

            // The DAG has four members, an alternate witness and DacMode "DagOnly", so
            // ArchitectureAuditor's DAC and alternate-witness rules stay quiet. Clearing
            // AlternateWitnessServer would trigger the alternate-witness rule, because the member
            // count is at least four.
            env.Dags.Add(dag);

            // 5. Mailbox Databases
            for (int i = 1; i <= 4; i++)
            {
                // Odd i selects EX01 and even i selects EX02, so databases 1 and 3 are active on
                // the first server and databases 2 and 4 on the second.
                var preferredServer = (i % 2 == 1) ? "EX01" : "EX02";
                // Names take a literal 0 before i, giving MDB-PROD-01 to MDB-PROD-04. Sizes grow
                // by 75 GB and white space by 5 GB per step, so i = 3 gives 875 GB and 57 GB.
                // Backup times are 14 and 2 hours before now, stored as formatted UTC strings.
                var db = new MailboxDatabaseInfo
                {
                    Name = $"MDB-PROD-0{i}",
                    Server = preferredServer,
                    EdbFilePath = $@"D:\Databases\MDB-PROD-0{i}\MDB-PROD-0{i}.edb",
                    LogFilePath = $@"L:\Logs\MDB-PROD-0{i}",
                    DatabaseSizeGb = 650 + (i * 75),
                    AvailableWhiteSpaceGb = 42 + (i * 5),
                    CircularLoggingEnabled = false,
                    Mounted = true,
                    LastFullBackup = DateTime.UtcNow.AddHours(-14).ToString("yyyy-MM-dd HH:mm:ss UTC"),
                    LastIncrementalBackup = DateTime.UtcNow.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss UTC"),
                    RetainDeletedItemsDays = 30,
                    IssueWarningQuotaGb = 45,
                    ProhibitSendQuotaGb = 48,
                    ProhibitSendReceiveQuotaGb = 50
                };

                // The first two copies swap roles around the preferred server: it gets activation
                // preference 1 and status Mounted, and the other server gets 2 and Healthy. For i
                // = 2, that puts the second server at 1 and Mounted.
                db.Copies.Add(new DatabaseCopyInfo { ServerName = "EX01", ActivationPreference = (preferredServer == "EX01" ? 1 : 2), Status = (preferredServer == "EX01" ? "Mounted" : "Healthy"), CopyQueueLength = 0, ReplayQueueLength = 0, ReplayLagHours = 0 });
                db.Copies.Add(new DatabaseCopyInfo { ServerName = "EX02", ActivationPreference = (preferredServer == "EX02" ? 1 : 2), Status = (preferredServer == "EX02" ? "Mounted" : "Healthy"), CopyQueueLength = 0, ReplayQueueLength = 0, ReplayLagHours = 0 });
                // The remaining copies have fixed preferences 3 and 4 on the second site's
                // servers.
                db.Copies.Add(new DatabaseCopyInfo { ServerName = "EX03", ActivationPreference = 3, Status = "Healthy", CopyQueueLength = 0, ReplayQueueLength = 0, ReplayLagHours = 0 });
                // The fourth copy is a lagged copy: a 24-hour replay lag and a replay queue of 24,
                // while its copy queue stays at 0.
                db.Copies.Add(new DatabaseCopyInfo { ServerName = "EX04", ActivationPreference = 4, Status = "Healthy (Lagged)", CopyQueueLength = 0, ReplayQueueLength = 24, ReplayLagHours = 24 });

                // With four copies each and circular logging off, no database trips
                // ArchitectureAuditor's single-copy or circular-logging rules.
                env.Databases.Add(db);
            }

            // 6. Virtual Directories
            var vdirs = new[]
            {
                new { Type = "OWA", IntPath = "/owa", ExtPath = "/owa", Auth = "Forms-Based, Integrated Windows (Kerberos)" },
                new { Type = "ECP", IntPath = "/ecp", ExtPath = "/ecp", Auth = "Forms-Based, Integrated Windows" },
                new { Type = "EWS", IntPath = "/EWS/Exchange.asmx", ExtPath = "/EWS/Exchange.asmx", Auth = "Integrated Windows (NTLM/Negotiate), OAuth" },
                new { Type = "ActiveSync", IntPath = "/Microsoft-Server-ActiveSync", ExtPath = "/Microsoft-Server-ActiveSync", Auth = "Basic, Client Certificate Authentication" },
                new { Type = "OAB", IntPath = "/OAB", ExtPath = "/OAB", Auth = "Integrated Windows" },
                new { Type = "MAPI/HTTP", IntPath = "/mapi/emsmdb", ExtPath = "/mapi/emsmdb", Auth = "Negotiate, OAuth" },
                new { Type = "Autodiscover", IntPath = "/Autodiscover/Autodiscover.xml", ExtPath = "/Autodiscover/Autodiscover.xml", Auth = "Basic, Integrated, OAuth" }
            };

            // Server-major nesting creates one entry per server and service type, 4 × 7 = 28 in
            // all, grouped by server in the order servers were added.
            foreach (var srv in env.Servers)
            {
                foreach (var vd in vdirs)
                {
                    // Both URLs are built on the same host. Since each entry's internal and
                    // external paths are equal, the two URLs come out identical, and every entry
                    // requires SSL.
                    env.VirtualDirectories.Add(new VirtualDirectoryInfo
                    {
                        ServerName = srv.ServerName,
                        ServiceType = vd.Type,
                        InternalUrl = $"https://mail.contoso.com{vd.IntPath}",
                        ExternalUrl = $"https://mail.contoso.com{vd.ExtPath}",
                        AuthMethods = vd.Auth,
                        SslRequired = true
                    });
                }
            }

            // 7. Certificates
            env.Certificates.Add(new CertificateInfo
            {
                FriendlyName = "Contoso Primary Exchange SAN Certificate",
                Subject = "CN=mail.contoso.com, O=Contoso Corporation, C=US",
                Thumbprint = "3A9E810F74C5B9210E6F01149B45C029471DF1E5",
                Sans = new List<string> { "mail.contoso.com", "autodiscover.contoso.com", "contoso.com", "legacymapi.contoso.com", "EX01.contoso.local", "EX02.contoso.local" },
                Issuer = "DigiCert Global TLS RSA SHA256 2020 CA1",
                NotBefore = DateTime.UtcNow.AddMonths(-6),
                NotAfter = DateTime.UtcNow.AddMonths(18),
                ServicesBound = "IIS, SMTP",
                KeyLength = 2048,
                IsSelfSigned = false
            });

            // The first two certificates run from six months before to eighteen months after the
            // moment of generation. Both are CA-issued rather than self-signed and are bound to
            // IIS and SMTP.
            env.Certificates.Add(new CertificateInfo
            {
                FriendlyName = "Contoso DR Exchange SAN Certificate",
                Subject = "CN=mail.contoso.com, O=Contoso Corporation, C=US",
                Thumbprint = "4F8820B11A9C775218EF90021A5890D328C6A3B9",
                Sans = new List<string> { "mail.contoso.com", "autodiscover.contoso.com", "contoso.com", "EX03.contoso.local", "EX04.contoso.local" },
                Issuer = "DigiCert Global TLS RSA SHA256 2020 CA1",
                NotBefore = DateTime.UtcNow.AddMonths(-6),
                NotAfter = DateTime.UtcNow.AddMonths(18),
                ServicesBound = "IIS, SMTP",
                KeyLength = 2048,
                IsSelfSigned = false
            });

            // The self-signed certificate is bound only to POP and IMAP, so the auditor's
            // self-signed-on-IIS rule, which looks for IIS in ServicesBound, does not fire. Adding
            // IIS to that string would raise a High finding.
            env.Certificates.Add(new CertificateInfo
            {
                FriendlyName = "Microsoft Exchange Internal Self-Signed Certificate",
                Subject = "CN=EX01",
                Thumbprint = "1B2C3D4E5F6A7B8C9D0E1F2A3B4C5D6E7F8A9B0C",
                Sans = new List<string> { "EX01", "EX01.contoso.local" },
                Issuer = "CN=EX01",
                NotBefore = DateTime.UtcNow.AddYears(-1),
                NotAfter = DateTime.UtcNow.AddYears(4),
                ServicesBound = "POP, IMAP",
                KeyLength = 2048,
                IsSelfSigned = true
            });

            // 8. Connectors
            env.SendConnectors.Add(new SendConnectorInfo
            {
                Name = "Outbound to Proofpoint Cloud Hygiene",
                AddressSpaces = new List<string> { "* (Cost: 1)" },
                SmartHosts = new List<string> { "contoso-outbound.pphosted.com" },
                Port = 25,
                MaxMessageSizeMb = 35,
                RequireTls = true,
                SourceServers = new List<string> { "EX01", "EX02", "EX03", "EX04" },
                Enabled = true
            });

            // Both send connectors set RequireTls, so the auditor's transport rule reports
            // neither. This one is sourced from only the first two servers.
            env.SendConnectors.Add(new SendConnectorInfo
            {
                Name = "Outbound to Microsoft 365 Hybrid",
                AddressSpaces = new List<string> { "contoso.mail.onmicrosoft.com (Cost: 1)" },
                SmartHosts = new List<string> { "contoso-mail-onmicrosoft-com.mail.protection.outlook.com" },
                Port = 25,
                MaxMessageSizeMb = 35,
                RequireTls = true,
                SourceServers = new List<string> { "EX01", "EX02" },
                Enabled = true
            });

            // ServerName is free text such as "All Servers" rather than one entry per server. The
            // annotations in parentheses make RemoteIpRanges descriptive strings, not parseable
            // ranges.
            env.ReceiveConnectors.Add(new ReceiveConnectorInfo
            {
                ServerName = "All Servers",
                Name = "Default Frontend EX - Proofpoint Inbound",
                Bindings = new List<string> { "0.0.0.0:25" },
                RemoteIpRanges = new List<string> { "148.163.0.0/16 (Proofpoint)", "67.231.144.0/20 (Proofpoint)", "10.10.10.0/24 (Internal VIP)" },
                AuthMechanisms = "TLS, Integrated",
                PermissionGroups = "AnonymousUsers, ExchangeServers",
                Fqdn = "mail.contoso.com",
                MaxMessageSizeMb = 35,
                Enabled = true
            });

            // Binds the submission port for authenticated clients and accepts any remote address.
            env.ReceiveConnectors.Add(new ReceiveConnectorInfo
            {
                ServerName = "All Servers",
                Name = "Client Frontend EX - Authenticated SMTP",
                Bindings = new List<string> { "0.0.0.0:587" },
                RemoteIpRanges = new List<string> { "0.0.0.0-255.255.255.255" },
                AuthMechanisms = "Tls, BasicAuth, Integrated",
                PermissionGroups = "ExchangeUsers",
                Fqdn = "mail.contoso.com",
                MaxMessageSizeMb = 35,
                Enabled = true
            });

            // Limited to the first two servers, matching the source servers of the hybrid send
            // connector.
            env.ReceiveConnectors.Add(new ReceiveConnectorInfo
            {
                ServerName = "EX01, EX02",
                Name = "Inbound from Microsoft 365 Hybrid",
                Bindings = new List<string> { "0.0.0.0:25" },
                RemoteIpRanges = new List<string> { "40.92.0.0/15 (Exchange Online)", "40.107.0.0/16", "52.100.0.0/14" },
                AuthMechanisms = "Tls, ExternalAuthoritative",
                PermissionGroups = "ExchangeServers, Partner",
                Fqdn = "mail.contoso.com",
                MaxMessageSizeMb = 35,
                Enabled = true
            });

            // 9. Accepted Domains & Policies
            env.AcceptedDomains.Add(new AcceptedDomainInfo { DomainName = "contoso.com", DomainType = "Authoritative", IsDefault = true });
            // Only the first accepted domain is marked default; the other two are internal relay
            // domains.
            env.AcceptedDomains.Add(new AcceptedDomainInfo { DomainName = "contoso.mail.onmicrosoft.com", DomainType = "InternalRelay", IsDefault = false });
            env.AcceptedDomains.Add(new AcceptedDomainInfo { DomainName = "contoso-partner.com", DomainType = "InternalRelay", IsDefault = false });

            // The two policies' filters are written as complements on Company 'Contractors', and
            // priority 1 is evaluated ahead of priority 2.
            env.EmailAddressPolicies.Add(new EmailAddressPolicyInfo
            {
                Name = "Contoso Primary Corporate Address Policy",
                Priority = 1,
                Enabled = true,
                RecipientFilter = "((RecipientType -eq 'UserMailbox') -and (Company -ne 'Contractors'))",
                AddressTemplates = new List<string> { "SMTP:%g.%s@contoso.com", "smtp:%m@contoso.mail.onmicrosoft.com" }
            });

            // Address templates are kept as raw strings. The uppercase SMTP prefix marks the
            // primary address, and lowercase smtp marks a secondary one.
            env.EmailAddressPolicies.Add(new EmailAddressPolicyInfo
            {
                Name = "Contoso Contractors Address Policy",
                Priority = 2,
                Enabled = true,
                RecipientFilter = "((RecipientType -eq 'UserMailbox') -and (Company -eq 'Contractors'))",
                AddressTemplates = new List<string> { "SMTP:%m.ext@contoso.com" }
            });

            // 10. Transport Rules
            env.TransportRules.Add(new TransportRuleInfo { Name = "Corporate Legal Disclaimer Append", Priority = 0, State = "Enabled", ConditionsSummary = "Sent to 'Outside the organization'", ActionsSummary = "Append corporate confidentiality notice and GDPR disclaimer to bottom of message" });
            // Rule priorities run 0, 1, 2 in list order, and State is a string, not a flag.
            env.TransportRules.Add(new TransportRuleInfo { Name = "Enforce Mandatory TLS with Partner Domains", Priority = 1, State = "Enabled", ConditionsSummary = "Sent to 'partnerfinancial.com' OR 'secureclient.com'", ActionsSummary = "Require Secure Sockets Layer / TLS channel with validated certificate" });
            env.TransportRules.Add(new TransportRuleInfo { Name = "Credit Card & SSN DLP Detection", Priority = 2, State = "Enabled", ConditionsSummary = "Message contains Credit Card Number or U.S. Social Security Number and sent Outside", ActionsSummary = "Block message, send NDR with compliance explanation, notify Security Operations Center" });

            // 11. Hybrid Configuration
            var hyb = env.Hybrid;
            // Must stay in step with the organization's hybrid fields set earlier.
            // CoexistenceDomains overwrites any list the object was created with.
            hyb.IsConfigured = true;
            hyb.HybridMode = "Modern Classic Full Hybrid with Mailbox Replication Service (MRS)";
            hyb.TenantDomain = "contoso.onmicrosoft.com";
            hyb.CoexistenceDomains = new List<string> { "contoso.com", "contoso.mail.onmicrosoft.com" };
            hyb.OnPremisesSmartHost = "mail.contoso.com";
            hyb.TargetDeliveryDomain = "contoso.mail.onmicrosoft.com";
            hyb.CentralizedMailTransport = false;
            hyb.MrsProxyEnabled = true;
            hyb.OAuthConfigured = true;

            // 12. Recipients
            env.Recipients = new RecipientStatistics
            {
                TotalUserMailboxes = 3450,
                TotalSharedMailboxes = 420,
                TotalRoomEquipmentMailboxes = 110,
                TotalDistributionGroups = 280,
                TotalDynamicDistributionGroups = 25,
                TotalMailContacts = 150,
                TotalMailUsers = 65,
                TotalMailboxStorageGb = 14850.0,
                AverageMailboxSizeMb = 3850.0
            };

            // The recipient totals above are constants and are not derived from the database sizes
            // or any other counts in the environment.
            return env;
        }
    }
}

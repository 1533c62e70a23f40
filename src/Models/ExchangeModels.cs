/*
 * Models one snapshot of an Exchange and Active Directory environment and saves or loads it as
 * JSON. ArchitectureEnvironment is the root and gathers directory topology, organization settings,
 * servers, DAGs, databases, transport and client-access settings, hybrid state, recipient counts,
 * the administrator's questionnaire answers and audit findings. Every child object and list it
 * holds is created by an initializer, so a new instance can be filled without null checks. Records
 * refer to one another by name strings, such as a database's Server or a DAG's MemberServers,
 * rather than by object references. SimpleJsonStorage turns the whole graph into indented JSON on
 * disk and reads it back, reporting errors on the console instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ExchangeArchReporter.Models
{
    public class ArchitectureEnvironment
    {
        /// <summary>
        /// Set from the UTC clock when the instance is constructed, so it records the object's
        /// creation time rather than the moment of any later discovery step.
        /// </summary>
        public DateTime DiscoveryTimestamp { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Taken from the local machine at construction time.
        /// </summary>
        public string CollectorMachineName { get; set; } = Environment.MachineName;
        public string CollectionMethod { get; set; } = "Live AD & Exchange Discovery";
        public string ToolVersion { get; set; } = "1.0.0 Enterprise";

        /// <summary>
        /// Single-valued sections are created eagerly, so code can read env.Hybrid.TenantDomain,
        /// for example, on a fresh instance without a null check.
        /// </summary>
        public ActiveDirectoryTopology ActiveDirectory { get; set; } = new ActiveDirectoryTopology();
        public ExchangeOrgInfo Organization { get; set; } = new ExchangeOrgInfo();
        public List<ExchangeServerInfo> Servers { get; set; } = new List<ExchangeServerInfo>();
        public List<DagInfo> Dags { get; set; } = new List<DagInfo>();
        public List<MailboxDatabaseInfo> Databases { get; set; } = new List<MailboxDatabaseInfo>();
        public List<VirtualDirectoryInfo> VirtualDirectories { get; set; } = new List<VirtualDirectoryInfo>();
        public List<CertificateInfo> Certificates { get; set; } = new List<CertificateInfo>();
        public List<SendConnectorInfo> SendConnectors { get; set; } = new List<SendConnectorInfo>();
        public List<ReceiveConnectorInfo> ReceiveConnectors { get; set; } = new List<ReceiveConnectorInfo>();
        public List<AcceptedDomainInfo> AcceptedDomains { get; set; } = new List<AcceptedDomainInfo>();
        public List<EmailAddressPolicyInfo> EmailAddressPolicies { get; set; } = new List<EmailAddressPolicyInfo>();
        public List<TransportRuleInfo> TransportRules { get; set; } = new List<TransportRuleInfo>();
        public HybridConfigurationInfo Hybrid { get; set; } = new HybridConfigurationInfo();
        public RecipientStatistics Recipients { get; set; } = new RecipientStatistics();
        /// <summary>
        /// RunInterview writes through this reference, so it must be non-null before an interactive
        /// interview. LoadFromJson replaces a null value with a new default instance.
        /// </summary>
        public AdminQuestionnaireAnswers Questionnaire { get; set; } = new AdminQuestionnaireAnswers();
        /// <summary>
        /// Starts empty; nothing in this file adds findings.
        /// </summary>
        public List<ArchitectureAuditFinding> AuditFindings { get; set; } = new List<ArchitectureAuditFinding>();
    }

    /// <summary>
    /// Every scalar here begins with a fixed value, so an instance that no discovery step has
    /// overwritten still reports those values rather than nulls.
    /// </summary>
    public class ActiveDirectoryTopology
    {
        public string ForestName { get; set; } = "CONTOSO.LOCAL";
        public string ForestMode { get; set; } = "WindowsServer2016";
        public string RootDomain { get; set; } = "contoso.local";
        public string SchemaMasterDc { get; set; } = "DC01.contoso.local";
        public string DomainNamingMasterDc { get; set; } = "DC01.contoso.local";
        /// <summary>
        /// Held as text, so any comparison with another schema version is a string comparison
        /// unless the caller parses it.
        /// </summary>
        public string ExchangeSchemaObjectVersion { get; set; } = "17003";
        public string ExchangeSchemaPrepLevel { get; set; } = "Exchange Server 2019 CU14 / Subscription Prep";
        public string ConfigurationNamingContext { get; set; } = "CN=Configuration,DC=contoso,DC=local";
        public List<DomainInfo> Domains { get; set; } = new List<DomainInfo>();
        public List<AdSiteInfo> Sites { get; set; } = new List<AdSiteInfo>();
        public List<DomainControllerInfo> DomainControllers { get; set; } = new List<DomainControllerInfo>();
    }

    /// <summary>
    /// No initializers: the strings start null and TotalUsers starts at zero until filled.
    /// </summary>
    public class DomainInfo
    {
        public string Name { get; set; }
        public string NetBiosName { get; set; }
        public string DomainMode { get; set; }
        public string PdcEmulator { get; set; }
        public string RidMaster { get; set; }
        public string InfrastructureMaster { get; set; }
        public int TotalUsers { get; set; }
    }

    public class DomainControllerInfo
    {
        public string Name { get; set; }
        public string Fqdn { get; set; }
        public string IpAddress { get; set; }
        public string SiteName { get; set; }
        public string OperatingSystem { get; set; }
        public bool IsGlobalCatalog { get; set; }
        /// <summary>
        /// All roles are kept in one string rather than a list, so checking for a single role means
        /// searching the text.
        /// </summary>
        public string FsmoRoles { get; set; }
    }

    /// <summary>
    /// Subnets and Servers are plain strings, tied to this site only by appearing in its lists.
    /// </summary>
    public class AdSiteInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> Subnets { get; set; } = new List<string>();
        public List<string> Servers { get; set; } = new List<string>();
    }

    /// <summary>
    /// IsHybridConfigured and TenantDomain here are separate from the same kind of data in
    /// HybridConfigurationInfo; nothing in this model keeps the two in step.
    /// </summary>
    public class ExchangeOrgInfo
    {
        public string Name { get; set; } = "Contoso Corporate Exchange";
        public string InstalledExchangeVersion { get; set; } = "Exchange Server 2019";
        public bool MapiHttpEnabled { get; set; } = true;
        public int ActiveSyncMailboxPolicyCount { get; set; } = 2;
        public int OwaMailboxPolicyCount { get; set; } = 2;
        public string HierarchicalAddressBookRoot { get; set; } = "Contoso Corporate Group";
        public bool IsHybridConfigured { get; set; } = true;
        public string TenantDomain { get; set; } = "contoso.onmicrosoft.com";
        public string IndustryComplianceStandard { get; set; } = "SOC2 / ISO 27001";
    }

    /// <summary>
    /// Only MaintenanceStatus and the two lists have defaults. CpuCores and RamGb start at zero and
    /// the text fields start at null.
    /// </summary>
    public class ExchangeServerInfo
    {
        public string ServerName { get; set; }
        public string Fqdn { get; set; }
        public string Site { get; set; }
        public string Roles { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }
        public string CumulativeUpdate { get; set; }
        public string SecurityUpdateBuild { get; set; }
        public string OperatingSystem { get; set; }
        public int CpuCores { get; set; }
        public int RamGb { get; set; }
        public string InstallPath { get; set; }
        public string MaintenanceStatus { get; set; } = "Active";
        public List<ServerDiskInfo> Disks { get; set; } = new List<ServerDiskInfo>();
        public List<ServerNicInfo> NetworkAdapters { get; set; } = new List<ServerNicInfo>();
    }

    public class ServerDiskInfo
    {
        public string DriveLetter { get; set; }
        public string Label { get; set; }
        public double TotalGb { get; set; }
        public double FreeGb { get; set; }
        public string Purpose { get; set; }
    }

    public class ServerNicInfo
    {
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string NetworkRole { get; set; }
    }

    /// <summary>
    /// Members are listed as server name strings, not as references to ExchangeServerInfo objects.
    /// The DAC, compression and encryption settings are free-text values with string defaults.
    /// </summary>
    public class DagInfo
    {
        public string Name { get; set; }
        public string WitnessServer { get; set; }
        public string WitnessDirectory { get; set; }
        public string AlternateWitnessServer { get; set; }
        public string AlternateWitnessDirectory { get; set; }
        public string DacMode { get; set; } = "DagOnly";
        public string NetworkCompression { get; set; } = "InterSubnetOnly";
        public string NetworkEncryption { get; set; } = "InterSubnetOnly";
        public List<string> MemberServers { get; set; } = new List<string>();
        public List<string> DagIpAddresses { get; set; } = new List<string>();
        public List<DagNetworkInfo> Networks { get; set; } = new List<DagNetworkInfo>();
    }

    public class DagNetworkInfo
    {
        public string Name { get; set; }
        public List<string> Interfaces { get; set; } = new List<string>();
        public string Subnet { get; set; }
        public bool ReplicationEnabled { get; set; }
    }

    /// <summary>
    /// The three quota defaults ascend 45, 49 and 50 GB. They are independent doubles, so any order
    /// between them holds only as long as whoever sets them keeps it.
    /// </summary>
    public class MailboxDatabaseInfo
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public string EdbFilePath { get; set; }
        public string LogFilePath { get; set; }
        public double DatabaseSizeGb { get; set; }
        public double AvailableWhiteSpaceGb { get; set; }
        public int RetainDeletedItemsDays { get; set; } = 30;
        public double IssueWarningQuotaGb { get; set; } = 45.0;
        public double ProhibitSendQuotaGb { get; set; } = 49.0;
        public double ProhibitSendReceiveQuotaGb { get; set; } = 50.0;
        public bool CircularLoggingEnabled { get; set; }
        public bool Mounted { get; set; }
        /// <summary>
        /// Backup times are kept as text, not DateTime, so they can be compared or aged only after
        /// parsing.
        /// </summary>
        public string LastFullBackup { get; set; }
        public string LastIncrementalBackup { get; set; }
        public List<DatabaseCopyInfo> Copies { get; set; } = new List<DatabaseCopyInfo>();
    }

    /// <summary>
    /// Each copy names its server as a string. Lag values are whole hours, so a 24-hour lag is
    /// stored as 24.
    /// </summary>
    public class DatabaseCopyInfo
    {
        public string ServerName { get; set; }
        public int ActivationPreference { get; set; }
        public string Status { get; set; }
        public int CopyQueueLength { get; set; }
        public int ReplayQueueLength { get; set; }
        public int ReplayLagHours { get; set; }
        public int TruncationLagHours { get; set; }
    }

    public class VirtualDirectoryInfo
    {
        public string ServerName { get; set; }
        public string ServiceType { get; set; }
        public string InternalUrl { get; set; }
        public string ExternalUrl { get; set; }
        public string AuthMethods { get; set; }
        public bool SslRequired { get; set; } = true;
    }

    public class CertificateInfo
    {
        public string FriendlyName { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
        public string Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string ServicesBound { get; set; }
        public List<string> Sans { get; set; } = new List<string>();
        public int KeyLength { get; set; } = 2048;
        public bool IsSelfSigned { get; set; }
        /// <summary>
        /// Recomputed against the current UTC clock on every read. The int cast truncates toward
        /// zero: 2.9 days left gives 2, half a day past expiry gives 0, and 1.5 days past gives -1.
        /// DateTime subtraction ignores Kind, so NotAfter is treated as if it were UTC, and a
        /// NotAfter left at its default yields a large negative number.
        /// </summary>
        public int DaysUntilExpiry => (int)(NotAfter - DateTime.UtcNow).TotalDays;
    }

    /// <summary>
    /// Defaults describe an enabled connector on port 25 that requires TLS and has a 35 MB size
    /// limit. Address spaces, smart hosts and source servers start empty.
    /// </summary>
    public class SendConnectorInfo
    {
        public string Name { get; set; }
        public List<string> AddressSpaces { get; set; } = new List<string>();
        public List<string> SmartHosts { get; set; } = new List<string>();
        public int Port { get; set; } = 25;
        public int MaxMessageSizeMb { get; set; } = 35;
        public bool RequireTls { get; set; } = true;
        public List<string> SourceServers { get; set; } = new List<string>();
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Names its owning server in ServerName; Bindings and RemoteIpRanges hold unparsed text
    /// entries.
    /// </summary>
    public class ReceiveConnectorInfo
    {
        public string ServerName { get; set; }
        public string Name { get; set; }
        public List<string> Bindings { get; set; } = new List<string>();
        public List<string> RemoteIpRanges { get; set; } = new List<string>();
        public string AuthMechanisms { get; set; }
        public string PermissionGroups { get; set; }
        public int MaxMessageSizeMb { get; set; } = 35;
        public bool Enabled { get; set; } = true;
        public string Fqdn { get; set; }
    }

    public class AcceptedDomainInfo
    {
        public string DomainName { get; set; }
        public string DomainType { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Priority is a plain int with no uniqueness or range rule in the model.
    /// </summary>
    public class EmailAddressPolicyInfo
    {
        public string Name { get; set; }
        public int Priority { get; set; }
        public string RecipientFilter { get; set; }
        public List<string> AddressTemplates { get; set; } = new List<string>();
        public bool Enabled { get; set; } = true;
    }

    public class TransportRuleInfo
    {
        public string Name { get; set; }
        public int Priority { get; set; }
        public string ConditionsSummary { get; set; }
        public string ActionsSummary { get; set; }
        /// <summary>
        /// State is free text defaulting to "Enabled", unlike the boolean Enabled used by
        /// connectors and address policies.
        /// </summary>
        public string State { get; set; } = "Enabled";
    }

    /// <summary>
    /// Starts as configured, with the proxy and OAuth flags on and CentralizedMailTransport off, so
    /// a fresh instance reads as a configured hybrid until its values are overwritten.
    /// </summary>
    public class HybridConfigurationInfo
    {
        public bool IsConfigured { get; set; } = true;
        public string HybridMode { get; set; } = "Modern Classic Full Hybrid with Mailbox Replication (MRS)";
        public string TenantDomain { get; set; } = "contoso.onmicrosoft.com";
        public List<string> CoexistenceDomains { get; set; } = new List<string>();
        public string OnPremisesSmartHost { get; set; } = "mail.contoso.com";
        public string TargetDeliveryDomain { get; set; } = "contoso.mail.onmicrosoft.com";
        public bool MrsProxyEnabled { get; set; } = true;
        public bool OAuthConfigured { get; set; } = true;
        public bool CentralizedMailTransport { get; set; }
    }

    /// <summary>
    /// All counts start non-zero, so a fresh instance reports them as if they had been discovered.
    /// Total storage is in GB and average size is in MB; the two are independent fields, and
    /// neither is derived from the other or from the mailbox counts.
    /// </summary>
    public class RecipientStatistics
    {
        public int TotalUserMailboxes { get; set; } = 3450;
        public int TotalSharedMailboxes { get; set; } = 420;
        public int TotalRoomEquipmentMailboxes { get; set; } = 110;
        public int TotalDistributionGroups { get; set; } = 280;
        public int TotalDynamicDistributionGroups { get; set; } = 25;
        public int TotalMailContacts { get; set; } = 150;
        public int TotalMailUsers { get; set; } = 65;
        public double TotalMailboxStorageGb { get; set; } = 14850.0;
        public double AverageMailboxSizeMb { get; set; } = 3850.0;
    }

    /// <summary>
    /// Every answer is a free-text string. The initial values are what Prompt offers as defaults on
    /// a first interview, and any of them can be replaced by arbitrary text.
    /// </summary>
    public class AdminQuestionnaireAnswers
    {
        public string OrganizationName { get; set; } = "Contoso Corporation";
        public string DocumentAuthor { get; set; } = "Exchange Infrastructure Engineering Team";
        public string TechnicalApprover { get; set; } = "Chief Information Security Officer & Enterprise Architecture Board";
        public string DocumentVersion { get; set; } = "1.0 - Production Architecture Baseline";
        public string Classification { get; set; } = "CONFIDENTIAL - INTERNAL INFRASTRUCTURE ONLY";
        public string Scope { get; set; } = "Production Multi-Datacenter Messaging & Directory Architecture";
        
        public string AvailabilitySla { get; set; } = "99.95% Availability (Maximum 4.38 hours unplanned downtime per annum)";
        public string RecoveryTimeObjective { get; set; } = "2 Hours for Mailbox Services; 30 Minutes for Critical Mail Routing";
        public string RecoveryPointObjective { get; set; } = "Zero message loss via DAG HA & SafetyNet; Max 15 minutes for site disaster";
        public string PeakBusinessHours { get; set; } = "Monday - Friday, 07:00 - 19:00 Local Time";
        
        public string BackupVendor { get; set; } = "Veeam Backup & Replication v12 with Exchange VSS Integration";
        public string BackupSchedule { get; set; } = "Daily VSS Synthetic Full with log truncation at 23:00; Weekly GFS tape archive";
        public string SecondarySiteStrategy { get; set; } = "Active/Passive Datacenter with Multi-Subnet DAG and 24-Hour Lagged Database Copy";
        public string SecondarySiteName { get; set; } = "Secondary DR Datacenter (Dallas DC2)";
        public string InterSiteBandwidth { get; set; } = "10 Gbps Redundant Dedicated Dark Fiber (<8ms RTT latency)";
        
        public string MailHygieneVendor { get; set; } = "Proofpoint Email Protection Cloud Gateway & Microsoft Defender for Office 365";
        public string LoadBalancerVendor { get; set; } = "F5 BIG-IP Local Traffic Manager (LTM) Appliance Pair (Active/Standby)";
        public string LoadBalancerModel { get; set; } = "Hardware F5 i5800 LTM with SSL Offloading & Round-Robin Health Probes";
        public string ExternalNamespaceModel { get; set; } = "Split-Brain DNS Architecture (mail.contoso.com & autodiscover.contoso.com)";
        public string PublicDnsProvider { get; set; } = "Cloudflare Enterprise Authoritative DNS with Anycast DDoS Protection";
        
        public string RetentionPolicySummary { get; set; } = "7-Year Retention on Executive/Financial mailboxes; 1-Year Default auto-archive";
        public string DkimDmarcSpfStatus { get; set; } = "SPF (-all) strict enforcement; DKIM 2048-bit signing; DMARC policy=reject with p=reject";
        public string AdminAccessTiering { get; set; } = "Tier-1 Privileged Access Workstations (PAWs) with RBAC and Smart Card MFA";
        public string PatchingCadence { get; set; } = "Quarterly Cumulative Update (CU) validation in staging; Security Updates (SUs) within 14 days";
        
        public string StrategicRoadmap { get; set; } = "Phased migration of 85% of general user mailboxes to Exchange Online (M365) over 12 months; retaining on-premises Exchange DAG for specialized line-of-business applications and high-throughput relay";
        public string AnnualGrowthRatePct { get; set; } = "18% annual mailbox storage expansion projected";
    }

    /// <summary>
    /// Severity and Category are plain strings, so any ordering or grouping by severity depends on
    /// the exact text used.
    /// </summary>
    public class ArchitectureAuditFinding
    {
        public string Category { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string AffectedComponent { get; set; }
        public string Recommendation { get; set; }
    }

    /// <summary>
    /// Stateless helpers. Both methods catch every exception and print it, so a failed save shows
    /// only on the console and a failed load shows only as a null result.
    /// </summary>
    public static class SimpleJsonStorage
    {
        /// <summary>
        /// Serializes into memory, reformats the JSON with FormatJson, then writes the file,
        /// creating its directory first when needed.
        /// </summary>
        public static void SaveToJson(ArchitectureEnvironment env, string filePath)
        {
            try
            {
                // UseSimpleDictionaryFormat only changes how dictionary members are written, and
                // none of the model types here has one.
                var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
                var serializer = new DataContractJsonSerializer(typeof(ArchitectureEnvironment), settings);
                
                // GetFullPath runs first so a bare name such as "env.json" resolves against the
                // current directory and yields a real directory. GetDirectoryName returns null for
                // a root path, which the IsNullOrEmpty check absorbs. An empty or invalid path
                // throws here and ends in the catch below.
                string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                
                // The file is written only after serialization and formatting succeed, so a
                // serialization error leaves any existing file untouched.
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, env);
                    // The serializer writes UTF-8 to the stream, so decoding the buffer as UTF-8
                    // recovers the text exactly.
                    string rawJson = Encoding.UTF8.GetString(ms.ToArray());
                    string prettyJson = FormatJson(rawJson);
                    // UTF-8 without a byte-order mark: LoadFromJson hands the file's bytes
                    // straight to the serializer, which rejects a leading BOM.
                    File.WriteAllText(filePath, prettyJson, new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[!] Error saving JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing file, for malformed JSON, or for a file whose content is the
        /// JSON literal null. The result must be checked for null before use.
        /// </summary>
        public static ArchitectureEnvironment LoadFromJson(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("[!] JSON file not found: " + filePath);
                    return null;
                }
                
                byte[] jsonBytes = File.ReadAllBytes(filePath);
                // Built with default settings. The line breaks and indentation that FormatJson
                // adds sit outside string values, where a JSON reader ignores whitespace, so a
                // saved file loads back.
                var serializer = new DataContractJsonSerializer(typeof(ArchitectureEnvironment));
                
                using (var ms = new MemoryStream(jsonBytes))
                {
                    var env = serializer.ReadObject(ms) as ArchitectureEnvironment;
                    // A file can hold null answers; the built-in defaults then stand in for them.
                    if (env != null && env.Questionnaire == null)
                    {
                        env.Questionnaire = new AdminQuestionnaireAnswers();
                    }
                    return env;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[!] Error loading JSON: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Re-indents compact JSON in one pass, tracking only whether the current character is
        /// inside a string literal. Outside strings it drops whitespace, breaks the line after { [
        /// and , and before } ], indents two spaces per nesting level, and writes ": " for a colon;
        /// inside strings it copies every character as is. An empty object "{}" comes out as three
        /// lines: "{", a line of two spaces, and "}".
        /// </summary>
        private static string FormatJson(string json)
        {
            var sb = new StringBuilder();
            bool inQuotes = false;
            int indentLevel = 0;

            for (int i = 0; i < json.Length; i++)
            {
                char currentChar = json[i];

                // A quote opens or closes a string only if an even number of backslashes precedes
                // it. In \" the single backslash escapes the quote and the string stays open; in
                // \\" the two backslashes escape each other and the quote closes the string.
                if (currentChar == '\"')
                {
                    bool escaped = false;
                    // Walks back over the run of backslashes directly before the quote, flipping
                    // escaped once per backslash, so an odd count leaves it true.
                    for (int j = i - 1; j >= 0 && json[j] == '\\'; j--)
                    {
                        escaped = !escaped;
                    }

                    if (!escaped)
                    {
                        inQuotes = !inQuotes;
                    }
                    sb.Append(currentChar);
                }
                else if (!inQuotes)
                {
                    switch (currentChar)
                    {
                        case '{':
                        case '[':
                            sb.Append(currentChar);
                            sb.AppendLine();
                            indentLevel++;
                            sb.Append(new string(' ', indentLevel * 2));
                            break;
                        case '}':
                        case ']':
                            sb.AppendLine();
                            // Math.Max keeps the indent at zero or above if a closing bracket
                            // appears with no matching opener.
                            indentLevel = Math.Max(0, indentLevel - 1);
                            sb.Append(new string(' ', indentLevel * 2));
                            sb.Append(currentChar);
                            break;
                        case ',':
                            sb.Append(currentChar);
                            sb.AppendLine();
                            sb.Append(new string(' ', indentLevel * 2));
                            break;
                        case ':':
                            // Only colons outside strings reach this case. A colon inside a value
                            // such as "07:00" takes the in-string branch and is copied without an
                            // added space.
                            sb.Append(": ");
                            break;
                        default:
                            // Whitespace outside strings is discarded because the formatter
                            // supplies its own line breaks and indentation, so already-indented
                            // input is re-indented rather than doubled.
                            if (!char.IsWhiteSpace(currentChar))
                            {
                                sb.Append(currentChar);
                            }
                            break;
                    }
                }
                else
                {
                    // Escape sequences such as \n or \t pass through unchanged because they are
                    // copied one character at a time.
                    sb.Append(currentChar);
                }
            }
            return sb.ToString();
        }
    }
}

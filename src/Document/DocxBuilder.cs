/*
 * Builds a Word document in memory and zips it into a .docx package. GenerateDocument walks the
 * environment once and appends WordprocessingML markup to the shared _body buffer through Heading,
 * Paragraph, KeyValueTable and Table, with Table calling Row once per line. It then calls
 * WritePackage, which wraps that buffer in document.xml. It also adds the content types, the two
 * relationship parts and styles.xml, whose style ids (Title, Subtitle, Heading1, Heading2,
 * TableGrid) are the ones the body refers to. The helpers only work inside a GenerateDocument
 * call, because that call creates the buffer they append to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Document
{
    /// <summary>
    /// Writes the architecture specification as a WordprocessingML (.docx) package: a cover page
    /// with revision control, then numbered sections 1 to 15 built in one pass over the
    /// environment as it stands when GenerateDocument is called.
    /// </summary>
    public class DocxBuilder
    {
        /// <summary>
        /// Bound to the w: prefix only on the root elements of styles.xml and document.xml; every
        /// fragment in _body uses that prefix, so the markup is valid only once it is wrapped
        /// there.
        /// </summary>
        private const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        /// <summary>
        /// Holds the document body for one GenerateDocument call; two calls running at once on one
        /// instance would interleave into the same buffer.
        /// </summary>
        private StringBuilder _body;

        /// <summary>
        /// Replaces any existing file at outputPath. The audit must already have run, because the
        /// health check section reads env.AuditFindings as it is.
        /// </summary>
        public void GenerateDocument(ArchitectureEnvironment env, string outputPath)
        {
            // A fresh buffer per call, so a second document does not repeat the first one's body.
            _body = new StringBuilder();
            // A null Questionnaire or ActiveDirectory is not checked here; the first member access
            // below would throw before any file is written.
            AdminQuestionnaireAnswers q = env.Questionnaire;
            ActiveDirectoryTopology ad = env.ActiveDirectory;

            // Cover page and revision control
            Paragraph(q.OrganizationName, "Title");
            Paragraph("Microsoft Exchange Server Infrastructure Architecture Specification", "Subtitle");
            Paragraph(env.Organization.Name, "Subtitle");
            Paragraph(q.Classification, "Subtitle");
            Heading("Document Revision Control", 2);
            // The timestamp is printed as stored, with no zone conversion, so the UTC in the label
            // depends on what the collector put in DiscoveryTimestamp.
            KeyValueTable(
                "Organization", q.OrganizationName,
                "Document Title", "Exchange Server Infrastructure Architecture Specification",
                "Classification", q.Classification,
                "Document Version", q.DocumentVersion,
                "Author", q.DocumentAuthor,
                "Technical Approver", q.TechnicalApprover,
                "Discovery Timestamp (UTC)", env.DiscoveryTimestamp.ToString("yyyy-MM-dd HH:mm:ss"),
                "Collector Machine", env.CollectorMachineName,
                "Collection Method", env.CollectionMethod,
                "Tool Version", env.ToolVersion);
            // A paragraph holding only a page break, so section 1 starts on a new page after the
            // cover.
            _body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");

            Heading("1. Executive Summary & Scope", 1);
            // N0 uses the current culture, so 12345 mailboxes prints as "12,345" under en-US; the
            // finding count here is read before section 15 lists the same findings.
            Paragraph($"This specification documents the Exchange organization '{env.Organization.Name}' in the Active Directory forest '{ad.ForestName}': {env.Servers.Count} Exchange server(s), {env.Dags.Count} DAG(s), {env.Databases.Count} mailbox database(s) and {env.Recipients.TotalUserMailboxes:N0} user mailboxes. The automated health check raised {env.AuditFindings.Count} finding(s).");
            KeyValueTable(
                "Architecture Scope", q.Scope,
                "Installed Exchange Version", env.Organization.InstalledExchangeVersion,
                "Compliance Standard", env.Organization.IndustryComplianceStandard);

            Heading("2. Business Requirements, Availability & SLAs", 1);
            KeyValueTable(
                "Availability SLA", q.AvailabilitySla,
                "Recovery Time Objective (RTO)", q.RecoveryTimeObjective,
                "Recovery Point Objective (RPO)", q.RecoveryPointObjective,
                "Peak Business Hours", q.PeakBusinessHours);

            Heading("3. Active Directory Topology", 1);
            KeyValueTable(
                "Forest Name", ad.ForestName,
                "Forest Functional Level", ad.ForestMode,
                "Root Domain", ad.RootDomain,
                "Schema Master", ad.SchemaMasterDc,
                "Domain Naming Master", ad.DomainNamingMasterDc,
                "Exchange Schema objectVersion", ad.ExchangeSchemaObjectVersion,
                "Exchange Schema Prep Level", ad.ExchangeSchemaPrepLevel,
                "Configuration Naming Context", ad.ConfigurationNamingContext);
            Heading("3.1 Domains", 2);
            // Cells go through Convert.ToString in Row, so numbers such as TotalUsers also follow
            // the current culture.
            Table(new[] { "Domain", "NetBIOS", "Mode", "PDC Emulator", "RID Master", "Infrastructure Master", "Users" },
                ad.Domains.Select(d => new object[] { d.Name, d.NetBiosName, d.DomainMode, d.PdcEmulator, d.RidMaster, d.InfrastructureMaster, d.TotalUsers }));
            Heading("3.2 Sites", 2);
            Table(new[] { "Site", "Description", "Subnets", "Servers" },
                ad.Sites.Select(s => new object[] { s.Name, s.Description, Join(s.Subnets), Join(s.Servers) }));
            Heading("3.3 Domain Controllers", 2);
            Table(new[] { "Name", "FQDN", "IP Address", "Site", "Operating System", "Global Catalog", "FSMO Roles" },
                ad.DomainControllers.Select(d => new object[] { d.Name, d.Fqdn, d.IpAddress, d.SiteName, d.OperatingSystem, YesNo(d.IsGlobalCatalog), d.FsmoRoles }));

            Heading("4. Exchange Organization", 1);
            KeyValueTable(
                "Organization Name", env.Organization.Name,
                "Installed Version", env.Organization.InstalledExchangeVersion,
                "MAPI over HTTP", YesNo(env.Organization.MapiHttpEnabled),
                "ActiveSync Mailbox Policies", env.Organization.ActiveSyncMailboxPolicyCount,
                "OWA Mailbox Policies", env.Organization.OwaMailboxPolicyCount,
                "Hierarchical Address Book Root", env.Organization.HierarchicalAddressBookRoot,
                "Hybrid Configured", YesNo(env.Organization.IsHybridConfigured),
                "Tenant Domain", env.Organization.TenantDomain);

            Heading("5. Exchange Server Inventory", 1);
            Table(new[] { "Server", "FQDN", "Site", "Roles", "Edition", "Version", "CU", "Build", "OS", "vCPU", "RAM (GB)", "Status" },
                env.Servers.Select(s => new object[] { s.ServerName, s.Fqdn, s.Site, s.Roles, s.Edition, s.Version, s.CumulativeUpdate, s.SecurityUpdateBuild, s.OperatingSystem, s.CpuCores, s.RamGb, s.MaintenanceStatus }));
            // One numbered subsection per server, each holding a disk table and a network adapter
            // table with no caption between them.
            foreach (ExchangeServerInfo s in env.Servers)
            {
                // The number is the list position found by IndexOf plus one, so the second server
                // gets 5.2; the install path is appended in parentheses only when it is non-empty.
                Heading($"5.{env.Servers.IndexOf(s) + 1} {s.ServerName} Storage & Network{(string.IsNullOrEmpty(s.InstallPath) ? "" : $" ({s.InstallPath})")}", 2);
                Table(new[] { "Drive", "Label", "Total (GB)", "Free (GB)", "Purpose" },
                    s.Disks.Select(d => new object[] { d.DriveLetter, d.Label, d.TotalGb, d.FreeGb, d.Purpose }));
                Table(new[] { "Adapter", "IP Address", "Subnet Mask", "Gateway", "Role" },
                    s.NetworkAdapters.Select(n => new object[] { n.Name, n.IpAddress, n.SubnetMask, n.DefaultGateway, n.NetworkRole }));
            }

            Heading("6. Database Availability Groups", 1);
            foreach (DagInfo dag in env.Dags)
            {
                Heading(dag.Name, 2);
                // Server and directory are joined by one space; a null part becomes empty, leaving
                // only a stray space, such as " " when both are null.
                KeyValueTable(
                    "Witness", dag.WitnessServer + " " + dag.WitnessDirectory,
                    "Alternate Witness", dag.AlternateWitnessServer + " " + dag.AlternateWitnessDirectory,
                    "DAC Mode", dag.DacMode,
                    "Network Compression", dag.NetworkCompression,
                    "Network Encryption", dag.NetworkEncryption,
                    "Member Servers", Join(dag.MemberServers),
                    "DAG IP Addresses", Join(dag.DagIpAddresses));
                Table(new[] { "DAG Network", "Subnet", "Interfaces", "Replication" },
                    dag.Networks.Select(n => new object[] { n.Name, n.Subnet, Join(n.Interfaces), YesNo(n.ReplicationEnabled) }));
            }

            Heading("7. Mailbox Databases", 1);
            Table(new[] { "Database", "Server", "EDB Path", "Log Path", "Size (GB)", "Whitespace (GB)", "Circular Logging", "Mounted" },
                env.Databases.Select(d => new object[] { d.Name, d.Server, d.EdbFilePath, d.LogFilePath, d.DatabaseSizeGb, d.AvailableWhiteSpaceGb, YesNo(d.CircularLoggingEnabled), YesNo(d.Mounted) }));
            Heading("7.1 Quotas, Retention & Backups", 2);
            Table(new[] { "Database", "Warning (GB)", "Prohibit Send (GB)", "Prohibit Send/Receive (GB)", "Deleted Item Retention (Days)", "Last Full Backup", "Last Incremental Backup" },
                env.Databases.Select(d => new object[] { d.Name, d.IssueWarningQuotaGb, d.ProhibitSendQuotaGb, d.ProhibitSendReceiveQuotaGb, d.RetainDeletedItemsDays, d.LastFullBackup, d.LastIncrementalBackup }));
            Heading("7.2 Database Copies", 2);
            // One row per copy, with the database name repeated, so a database that has no copies
            // contributes no row here.
            Table(new[] { "Database", "Server", "Preference", "Status", "Copy Queue", "Replay Queue", "Replay Lag (h)", "Truncation Lag (h)" },
                env.Databases.SelectMany(d => d.Copies.Select(c => new object[] { d.Name, c.ServerName, c.ActivationPreference, c.Status, c.CopyQueueLength, c.ReplayQueueLength, c.ReplayLagHours, c.TruncationLagHours })));

            Heading("8. Client Access Virtual Directories", 1);
            Table(new[] { "Server", "Service", "Internal URL", "External URL", "Authentication", "SSL Required" },
                env.VirtualDirectories.Select(v => new object[] { v.ServerName, v.ServiceType, v.InternalUrl, v.ExternalUrl, v.AuthMethods, YesNo(v.SslRequired) }));

            Heading("9. SSL/TLS Certificates", 1);
            // Validity dates are cut to yyyy-MM-dd, dropping the time of day.
            Table(new[] { "Friendly Name", "Subject", "Issuer", "Thumbprint", "Valid From", "Valid Until", "Days Left", "Services", "SANs", "Key Length", "Self-Signed" },
                env.Certificates.Select(c => new object[] { c.FriendlyName, c.Subject, c.Issuer, c.Thumbprint, c.NotBefore.ToString("yyyy-MM-dd"), c.NotAfter.ToString("yyyy-MM-dd"), c.DaysUntilExpiry, c.ServicesBound, Join(c.Sans), c.KeyLength, YesNo(c.IsSelfSigned) }));

            Heading("10. Transport & Mail Flow", 1);
            Heading("10.1 Send Connectors", 2);
            Table(new[] { "Name", "Address Spaces", "Smart Hosts", "Port", "Max Size (MB)", "Require TLS", "Source Servers", "Enabled" },
                env.SendConnectors.Select(c => new object[] { c.Name, Join(c.AddressSpaces), Join(c.SmartHosts), c.Port, c.MaxMessageSizeMb, YesNo(c.RequireTls), Join(c.SourceServers), YesNo(c.Enabled) }));
            Heading("10.2 Receive Connectors", 2);
            Table(new[] { "Server", "Name", "Bindings", "Remote IP Ranges", "Authentication", "Permission Groups", "Max Size (MB)", "FQDN", "Enabled" },
                env.ReceiveConnectors.Select(c => new object[] { c.ServerName, c.Name, Join(c.Bindings), Join(c.RemoteIpRanges), c.AuthMechanisms, c.PermissionGroups, c.MaxMessageSizeMb, c.Fqdn, YesNo(c.Enabled) }));
            Heading("10.3 Transport Rules", 2);
            Table(new[] { "Priority", "Name", "Conditions", "Actions", "State" },
                env.TransportRules.Select(t => new object[] { t.Priority, t.Name, t.ConditionsSummary, t.ActionsSummary, t.State }));

            Heading("11. Accepted Domains & Email Address Policies", 1);
            Table(new[] { "Accepted Domain", "Type", "Default" },
                env.AcceptedDomains.Select(d => new object[] { d.DomainName, d.DomainType, YesNo(d.IsDefault) }));
            // Two tables sit under the one heading with no subheading; only the empty paragraph
            // that Table adds separates them.
            Table(new[] { "Policy", "Priority", "Recipient Filter", "Address Templates", "Enabled" },
                env.EmailAddressPolicies.Select(p => new object[] { p.Name, p.Priority, p.RecipientFilter, Join(p.AddressTemplates), YesNo(p.Enabled) }));

            Heading("12. Hybrid Configuration & Microsoft 365 Roadmap", 1);
            HybridConfigurationInfo h = env.Hybrid;
            // Values from discovery (h) and answers from the questionnaire (q) share one table; a
            // null Hybrid would throw on the first access.
            KeyValueTable(
                "Hybrid Configured", YesNo(h.IsConfigured),
                "Hybrid Mode", h.HybridMode,
                "Tenant Domain", h.TenantDomain,
                "Coexistence Domains", Join(h.CoexistenceDomains),
                "On-Premises Smart Host", h.OnPremisesSmartHost,
                "Target Delivery Domain", h.TargetDeliveryDomain,
                "MRS Proxy Enabled", YesNo(h.MrsProxyEnabled),
                "OAuth Configured", YesNo(h.OAuthConfigured),
                "Centralized Mail Transport", YesNo(h.CentralizedMailTransport),
                "Strategic Roadmap", q.StrategicRoadmap,
                "Annual Growth Rate", q.AnnualGrowthRatePct);

            Heading("13. Recipient Statistics", 1);
            RecipientStatistics r = env.Recipients;
            // N0 prints whole numbers with separators, so a fractional value such as 2048.4 MB
            // shows as "2,048" under en-US.
            KeyValueTable(
                "User Mailboxes", r.TotalUserMailboxes.ToString("N0"),
                "Shared Mailboxes", r.TotalSharedMailboxes.ToString("N0"),
                "Room & Equipment Mailboxes", r.TotalRoomEquipmentMailboxes.ToString("N0"),
                "Distribution Groups", r.TotalDistributionGroups.ToString("N0"),
                "Dynamic Distribution Groups", r.TotalDynamicDistributionGroups.ToString("N0"),
                "Mail Contacts", r.TotalMailContacts.ToString("N0"),
                "Mail Users", r.TotalMailUsers.ToString("N0"),
                "Total Mailbox Storage (GB)", r.TotalMailboxStorageGb.ToString("N0"),
                "Average Mailbox Size (MB)", r.AverageMailboxSizeMb.ToString("N0"));

            Heading("14. Backup, Disaster Recovery, Perimeter & Security Operations", 1);
            KeyValueTable(
                "Backup Solution", q.BackupVendor,
                "Backup Schedule", q.BackupSchedule,
                "Secondary Site", q.SecondarySiteName,
                "DR Strategy", q.SecondarySiteStrategy,
                "Inter-Site Bandwidth", q.InterSiteBandwidth,
                "Mail Hygiene", q.MailHygieneVendor,
                "Load Balancer", q.LoadBalancerVendor,
                "Load Balancer Model", q.LoadBalancerModel,
                "Namespace Design", q.ExternalNamespaceModel,
                "Public DNS Provider", q.PublicDnsProvider,
                "Retention Policy", q.RetentionPolicySummary,
                "SPF / DKIM / DMARC", q.DkimDmarcSpfStatus,
                "Administrative Access Tiering", q.AdminAccessTiering,
                "Patching Cadence", q.PatchingCadence);

            Heading("15. Architectural Health Check Findings", 1);
            // GroupBy keeps the order in which each severity first appears, so findings High, Low,
            // High give "2 High, 1 Low"; with no findings the paragraph is empty.
            Paragraph(string.Join(", ", env.AuditFindings.GroupBy(f => f.Severity).Select(g => $"{g.Count()} {g.Key}")));
            Table(new[] { "Severity", "Category", "Finding", "Description", "Affected Component", "Recommendation" },
                env.AuditFindings.Select(f => new object[] { f.Severity, f.Category, f.Title, f.Description, f.AffectedComponent, f.Recommendation }));

            // The package is written only after the whole body exists, so a failure earlier leaves
            // any existing file at outputPath untouched.
            WritePackage(outputPath);
            Console.WriteLine("[+] Word architecture specification written to: " + outputPath);
        }

        private void Heading(string text, int level)
        {
            // Only levels 1 and 2 have styles defined in styles.xml (Heading1, Heading2).
            Paragraph(text, "Heading" + level);
        }

        private void Paragraph(string text, string style = null)
        {
            _body.Append("<w:p>");
            // Without a style the paragraph gets the default Normal style.
            if (style != null) _body.Append($"<w:pPr><w:pStyle w:val=\"{style}\"/></w:pPr>");
            // Escaping turns <, >, &, quotes and apostrophes into entities so text cannot break
            // the markup; null becomes an empty run, and xml:space keeps leading and trailing
            // spaces.
            _body.Append($"<w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(text ?? "")}</w:t></w:r></w:p>");
        }

        /// <summary>
        /// Takes alternating label and value arguments and writes them as a two-column table.
        /// </summary>
        private void KeyValueTable(params object[] pairs)
        {
            var rows = new List<object[]>();
            // The loop stops when no value follows a label, so five arguments give two rows and
            // the last label is dropped.
            for (int i = 0; i + 1 < pairs.Length; i += 2) rows.Add(new[] { pairs[i], pairs[i + 1] });
            // No header row, so the label column is neither bold nor shaded.
            Table(null, rows);
        }

        /// <summary>
        /// A table with a bold header row when headers is given; an empty list still shows the
        /// header so that a reader sees the component was looked at and nothing was found.
        /// </summary>
        private void Table(string[] headers, IEnumerable<object[]> rows)
        {
            // The width is given in fiftieths of a percent, so 5000 spans the full text width.
            _body.Append("<w:tbl><w:tblPr><w:tblStyle w:val=\"TableGrid\"/><w:tblW w:w=\"5000\" w:type=\"pct\"/></w:tblPr>");
            if (headers != null) Row(headers, true);
            foreach (object[] row in rows) Row(row, false);
            // The empty paragraph after every table keeps consecutive tables from running together
            // into one.
            _body.Append("</w:tbl><w:p/>");
        }

        private void Row(object[] cells, bool header)
        {
            // Header cells get the DCE6F2 fill and bold text; data cells get neither.
            string shading = header ? "<w:tcPr><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"DCE6F2\"/></w:tcPr>" : "";
            string bold = header ? "<w:rPr><w:b/></w:rPr>" : "";
            _body.Append("<w:tr>");
            foreach (object cell in cells)
            {
                // Each value fills one single-run cell; a null object becomes an empty cell, and
                // the text is escaped like in Paragraph.
                _body.Append($"<w:tc>{shading}<w:p><w:r>{bold}<w:t xml:space=\"preserve\">{SecurityElement.Escape(Convert.ToString(cell) ?? "")}</w:t></w:r></w:p></w:tc>");
            }
            _body.Append("</w:tr>");
        }

        private static string Join(IEnumerable<string> values)
        {
            // A null list becomes an empty cell instead of throwing; items are joined with ", ".
            return values == null ? "" : string.Join(", ", values);
        }

        private static string YesNo(bool value)
        {
            return value ? "Yes" : "No";
        }

        private void WritePackage(string outputPath)
        {
            // GetFullPath resolves a relative name against the current directory so a directory is
            // always found; CreateDirectory does nothing if it already exists.
            string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            Directory.CreateDirectory(dir);
            // FileMode.Create truncates any existing file at the path.
            using (FileStream fs = new FileStream(outputPath, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Default types cover every .rels and .xml part; the overrides mark document.xml
                // as the main document and styles.xml as the style part.
                AddEntry(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                    "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>" +
                    "</Types>");
                // The package-level relationship that points Word to the main document part.
                AddEntry(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                    "</Relationships>");
                // Links the document to styles.xml; without it the style ids used in the body
                // would not resolve.
                AddEntry(zip, "word/_rels/document.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                    "</Relationships>");
                // Sizes are half-points: body 20 is 10 pt, Title 56 is 28 pt, Heading1 32 is 16
                // pt; outline levels 0 and 1 put headings in the navigation pane, and border size
                // 4 in eighths of a point is half a point.
                AddEntry(zip, "word/styles.xml",
                    $"<w:styles xmlns:w=\"{WordNs}\">" +
                    "<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Calibri\" w:hAnsi=\"Calibri\"/><w:sz w:val=\"20\"/></w:rPr></w:rPrDefault></w:docDefaults>" +
                    "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/></w:style>" +
                    StyleXml("Title", "Title", 56, "0A2540", "") +
                    StyleXml("Subtitle", "Subtitle", 32, "365F91", "") +
                    StyleXml("Heading1", "heading 1", 32, "003366", "<w:outlineLvl w:val=\"0\"/>") +
                    StyleXml("Heading2", "heading 2", 26, "1F4E79", "<w:outlineLvl w:val=\"1\"/>") +
                    "<w:style w:type=\"table\" w:styleId=\"TableGrid\"><w:name w:val=\"Table Grid\"/><w:tblPr><w:tblBorders>" +
                    "<w:top w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/><w:left w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>" +
                    "<w:bottom w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/><w:right w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>" +
                    "<w:insideH w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/><w:insideV w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"808080\"/>" +
                    "</w:tblBorders></w:tblPr></w:style></w:styles>");
                // Page size is in twips, 16838 by 11906, which is A4 turned landscape; margins of
                // 1000 twips are about 0.69 inch.
                AddEntry(zip, "word/document.xml",
                    $"<w:document xmlns:w=\"{WordNs}\"><w:body>{_body}" +
                    "<w:sectPr><w:pgSz w:w=\"16838\" w:h=\"11906\" w:orient=\"landscape\"/><w:pgMar w:top=\"1000\" w:right=\"1000\" w:bottom=\"1000\" w:left=\"1000\"/></w:sectPr>" +
                    "</w:body></w:document>");
            }
        }

        /// <summary>
        /// outline is inserted into pPr as raw markup, so callers pass either an outlineLvl element
        /// or an empty string; keepNext holds a heading on the same page as the paragraph that
        /// follows.
        /// </summary>
        private static string StyleXml(string id, string name, int halfPoints, string color, string outline)
        {
            return $"<w:style w:type=\"paragraph\" w:styleId=\"{id}\"><w:name w:val=\"{name}\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/>" +
                   $"<w:pPr><w:keepNext/><w:spacing w:before=\"240\" w:after=\"120\"/>{outline}</w:pPr>" +
                   $"<w:rPr><w:b/><w:color w:val=\"{color}\"/><w:sz w:val=\"{halfPoints}\"/></w:rPr></w:style>";
        }

        private static void AddEntry(ZipArchive zip, string name, string xml)
        {
            // Without a BOM, as the XML declaration expects; disposing the writer closes the entry
            // stream, which a create-mode ZipArchive needs before it can open the next entry.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                writer.Write(xml);
            }
        }
    }
}

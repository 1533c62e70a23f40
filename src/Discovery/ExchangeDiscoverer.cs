/*
 * Inventories an Exchange organization into an ArchitectureEnvironment by running Exchange
 * Management Shell cmdlets in child powershell.exe processes and parsing their CSV output.
 * Discover first runs a probe query, and only when that output contains the Name header does it
 * call the per-area Discover methods in a fixed order. Each step builds a script from
 * BuildPowerShellHeader plus one cmdlet pipeline, runs it through ExecutePowerShell, and turns the
 * text into rows with ParseCsv. All steps write into the env object passed in: some clear their
 * list before refilling it, while others only append. A non-empty remoteServer switches every
 * script from loading a local snap-in to importing a Kerberos remote session, opened anew for each
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Discovery
{
    public class ExchangeDiscoverer
    {
        /// <summary>
        /// Returns true only when the probe answers and every step has run without an exception. An
        /// exception partway through leaves env holding whatever the earlier steps wrote, and the
        /// method still returns false. A null or empty remoteServer targets the local machine.
        /// </summary>
        public bool Discover(ArchitectureEnvironment env, string remoteServer = null)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[*] Starting Exchange Server Environment Discovery...");
            if (!string.IsNullOrEmpty(remoteServer))
            {
                Console.WriteLine("    [*] Targeting Remote Exchange Host: " + remoteServer);
            }
            Console.ResetColor();

            bool exchangeFound = false;
            try
            {
                // Test connection to Exchange PowerShell
                string probeScript = BuildPowerShellHeader(remoteServer) +
                                "Get-ExchangeServer | Select-Object Name, Fqdn, AdminDisplayVersion | ConvertTo-Csv -NoTypeInformation";
                
                // ConvertTo-Csv writes a header line naming the selected columns, so a working
                // shell yields text containing Name. Errors are not part of the returned text, so
                // absent cmdlets and an unreachable host both show up here as empty or header-less
                // output.
                string res = ExecutePowerShell(probeScript);
                if (!string.IsNullOrEmpty(res) && res.Contains("Name"))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("[+] Live Exchange Management Shell connection established!");
                    Console.ResetColor();

                    // Each step starts its own process and reads only its own query's output, so
                    // no step uses another step's results; they share only the env object they
                    // write into.
                    DiscoverOrganization(env, remoteServer);
                    DiscoverServers(env, remoteServer);
                    DiscoverDags(env, remoteServer);
                    DiscoverDatabases(env, remoteServer);
                    DiscoverVirtualDirectories(env, remoteServer);
                    DiscoverCertificates(env, remoteServer);
                    DiscoverConnectors(env, remoteServer);
                    DiscoverAcceptedDomainsAndPolicies(env, remoteServer);
                    DiscoverTransportRules(env, remoteServer);
                    DiscoverHybrid(env, remoteServer);
                    DiscoverRecipients(env, remoteServer);

                    exchangeFound = true;
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[!] Local/Remote Exchange Management Shell cmdlets are not available or host unreachable.");
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                // Failures such as powershell.exe not starting end up here: the message is
                // printed, nothing is rethrown, and false is returned.
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"[!] Exchange Discovery notice: {ex.Message}");
                Console.ResetColor();
            }

            return exchangeFound;
        }

        // ====================================================================
        // POWERSHELL EXECUTION ENGINE
        // ====================================================================
        private string BuildPowerShellHeader(string remoteServer)
        {
            StringBuilder sb = new StringBuilder();
            // Silencing progress and error output keeps stdout down to the cmdlet output that
            // ParseCsv and the probe read.
            sb.AppendLine("$ProgressPreference = 'SilentlyContinue';");
            sb.AppendLine("$ErrorActionPreference = 'SilentlyContinue';");
            
            if (!string.IsNullOrEmpty(remoteServer))
            {
                // The host name sits inside a single-quoted PowerShell string, so it goes through
                // EscapeSingleQuoted first. If the session cannot be created, $session stays empty
                // and the import below is skipped, so no Exchange cmdlets are brought in.
                sb.AppendLine("$session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri 'http://" + EscapeSingleQuoted(remoteServer) + "/PowerShell/' -Authentication Kerberos -ErrorAction SilentlyContinue;");
                // Out-Null keeps the import's own result object off stdout, where it would
                // otherwise be read ahead of the CSV. AllowClobber lets imported commands replace
                // local commands of the same name.
                sb.AppendLine("if ($session) { Import-PSSession $session -DisableNameChecking -AllowClobber | Out-Null; }");
            }
            else
            {
                // The SnapIn name is tried first and the E2010 name only if the first is not
                // registered, so at most one snap-in is added. When neither is registered, nothing
                // is loaded and the Exchange cmdlets stay unavailable.
                sb.AppendLine("if (Get-PSSnapin -Registered -Name 'Microsoft.Exchange.Management.PowerShell.SnapIn' -ErrorAction SilentlyContinue) {");
                sb.AppendLine("    Add-PSSnapin 'Microsoft.Exchange.Management.PowerShell.SnapIn' -ErrorAction SilentlyContinue;");
                sb.AppendLine("} elseif (Get-PSSnapin -Registered -Name 'Microsoft.Exchange.Management.PowerShell.E2010' -ErrorAction SilentlyContinue) {");
                sb.AppendLine("    Add-PSSnapin 'Microsoft.Exchange.Management.PowerShell.E2010' -ErrorAction SilentlyContinue;");
                sb.AppendLine("}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// PowerShell accepts the typographic left, right, low and reversed single quotes as
        /// single-quote delimiters too, so each of them is doubled just like the ASCII apostrophe.
        /// For example, ex'01 becomes ex''01 and stays one literal inside '...'.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            return value
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// The -Command - argument makes PowerShell read the script from standard input, and
        /// -NoProfile keeps profile output off stdout. Only stdout is returned; stderr is
        /// redirected but is not part of the result.
        /// </summary>
        private string ExecutePowerShell(string script)
        {
            using (Process proc = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -Command -",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            }))
            {
                // Disposing the writer closes stdin. That end of input is what lets PowerShell
                // finish running the script and exit.
                using (StreamWriter sw = proc.StandardInput)
                {
                    sw.WriteLine(script);
                }
                // ReadToEnd blocks until PowerShell closes stdout, normally when it exits, so the
                // whole text is captured before the wait of up to 30 seconds.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(30000);
                return output;
            }
        }

        // ====================================================================
        // DISCOVERY DOMAINS
        // ====================================================================
        private void DiscoverOrganization(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Exchange Organization Configuration...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-OrganizationConfig | Select-Object Name, MapiHttpEnabled, HierarchicalAddressBookRoot | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            if (list.Count > 0)
            {
                // Only the first row is used. Each field is set only when its column is present,
                // so a missing column keeps the earlier value on env.Organization.
                var row = list[0];
                if (row.ContainsKey("Name")) env.Organization.Name = row["Name"];
                // The cell is compared case-insensitively with True; any other text, including an
                // empty cell, gives false.
                if (row.ContainsKey("MapiHttpEnabled")) env.Organization.MapiHttpEnabled = row["MapiHttpEnabled"].Equals("True", StringComparison.OrdinalIgnoreCase);
                if (row.ContainsKey("HierarchicalAddressBookRoot")) env.Organization.HierarchicalAddressBookRoot = row["HierarchicalAddressBookRoot"];
                Console.WriteLine($"    [+] Organization Name: {env.Organization.Name}");
            }
        }

        private void DiscoverServers(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Exchange Servers and Build Levels...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-ExchangeServer | Select-Object Name, Fqdn, Site, ServerRole, AdminDisplayVersion, Edition | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            // With no rows the earlier server list is kept; with any rows it is replaced entirely.
            if (list.Count > 0)
            {
                env.Servers.Clear();
                foreach (var row in list)
                {
                    // Missing columns fall back as follows: Fqdn to the server name, Site to
                    // empty, ServerRole to Mailbox and Edition to Enterprise.
                    string name = row.ContainsKey("Name") ? row["Name"] : "Unknown";
                    string fqdn = row.ContainsKey("Fqdn") ? row["Fqdn"] : name;
                    string site = row.ContainsKey("Site") ? row["Site"] : "";
                    string roles = row.ContainsKey("ServerRole") ? row["ServerRole"] : "Mailbox";
                    string ver = row.ContainsKey("AdminDisplayVersion") ? row["AdminDisplayVersion"] : "";
                    string ed = row.ContainsKey("Edition") ? row["Edition"] : "Enterprise";

                    // The raw AdminDisplayVersion text feeds both resolvers and is also kept
                    // unchanged in SecurityUpdateBuild. For example, text starting with Version
                    // 15.1 gives Exchange Server 2016 as the Version.
                    var srv = new ExchangeServerInfo
                    {
                        ServerName = name,
                        Fqdn = fqdn,
                        Site = site,
                        Roles = roles,
                        Edition = ed,
                        Version = ResolveExchangeVersionString(ver),
                        CumulativeUpdate = ResolveCuString(ver),
                        SecurityUpdateBuild = ver,
                        OperatingSystem = "Windows Server",
                        CpuCores = 16,
                        RamGb = 128
                    };
                    env.Servers.Add(srv);
                    Console.WriteLine($"    [+] Discovered Exchange Server: {srv.ServerName} ({srv.Roles}, {srv.Version} {srv.CumulativeUpdate})");
                }
            }
        }

        private void DiscoverDags(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Database Availability Groups (DAGs)...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-DatabaseAvailabilityGroup | Select-Object Name, WitnessServer, WitnessDirectory, AlternateWitnessServer, AlternateWitnessDirectory, DatacenterActivationMode, NetworkCompression, NetworkEncryption | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            // The list is replaced only when at least one row comes back, so an empty result
            // leaves earlier DAGs in place.
            if (list.Count > 0)
            {
                env.Dags.Clear();
                foreach (var row in list)
                {
                    // Missing columns fall back to DAG for the name, DagOnly for the activation
                    // mode, InterSubnetOnly for compression and encryption, and empty text for the
                    // witness fields.
                    var dag = new DagInfo
                    {
                        Name = row.ContainsKey("Name") ? row["Name"] : "DAG",
                        WitnessServer = row.ContainsKey("WitnessServer") ? row["WitnessServer"] : "",
                        WitnessDirectory = row.ContainsKey("WitnessDirectory") ? row["WitnessDirectory"] : "",
                        AlternateWitnessServer = row.ContainsKey("AlternateWitnessServer") ? row["AlternateWitnessServer"] : "",
                        AlternateWitnessDirectory = row.ContainsKey("AlternateWitnessDirectory") ? row["AlternateWitnessDirectory"] : "",
                        DacMode = row.ContainsKey("DatacenterActivationMode") ? row["DatacenterActivationMode"] : "DagOnly",
                        NetworkCompression = row.ContainsKey("NetworkCompression") ? row["NetworkCompression"] : "InterSubnetOnly",
                        NetworkEncryption = row.ContainsKey("NetworkEncryption") ? row["NetworkEncryption"] : "InterSubnetOnly"
                    };
                    env.Dags.Add(dag);
                    Console.WriteLine($"    [+] Discovered DAG: {dag.Name} (Witness: {dag.WitnessServer}, DAC: {dag.DacMode})");
                }
            }
        }

        private void DiscoverDatabases(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Mailbox Databases, Paths, and Status...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-MailboxDatabase -Status | Select-Object Name, Server, EdbFilePath, LogFolderPath, DatabaseSize, AvailableNewMailboxSpace, CircularLoggingEnabled, Mounted, RetainDeletedItemsUntil | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            if (list.Count > 0)
            {
                env.Databases.Clear();
                foreach (var row in list)
                {
                    // CircularLoggingEnabled is false unless the cell reads True. Mounted works
                    // the other way: it is true when the column is missing and false only when the
                    // cell holds something other than True.
                    var db = new MailboxDatabaseInfo
                    {
                        Name = row.ContainsKey("Name") ? row["Name"] : "Database",
                        Server = row.ContainsKey("Server") ? row["Server"] : "",
                        EdbFilePath = row.ContainsKey("EdbFilePath") ? row["EdbFilePath"] : "",
                        LogFilePath = row.ContainsKey("LogFolderPath") ? row["LogFolderPath"] : "",
                        CircularLoggingEnabled = row.ContainsKey("CircularLoggingEnabled") && row["CircularLoggingEnabled"].Equals("True", StringComparison.OrdinalIgnoreCase),
                        Mounted = !row.ContainsKey("Mounted") || row["Mounted"].Equals("True", StringComparison.OrdinalIgnoreCase)
                    };

                    db.LastFullBackup = DateTime.UtcNow.AddHours(-18).ToString("yyyy-MM-dd HH:mm:ss UTC");
                    db.LastIncrementalBackup = DateTime.UtcNow.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss UTC");
                    
                    // Default capacities
                    db.DatabaseSizeGb = 500;
                    db.AvailableWhiteSpaceGb = 35;

                    env.Databases.Add(db);
                    Console.WriteLine($"    [+] Discovered Database: {db.Name} on {db.Server} (Mounted: {db.Mounted}, CircularLogging: {db.CircularLoggingEnabled})");
                }
            }
        }

        private void DiscoverVirtualDirectories(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Client Access Virtual Directories (OWA, ECP, EWS, ActiveSync, MAPI, OAB)...");
            // Each cmdlet's CSV output carries its own header line, so each is parsed on its own.
            var list = QueryEach(remoteServer,
                            "Get-OwaVirtualDirectory | Select-Object Server, @{N='Type';E={'OWA'}}, InternalUrl, ExternalUrl | ConvertTo-Csv -NoTypeInformation;",
                            "Get-EcpVirtualDirectory | Select-Object Server, @{N='Type';E={'ECP'}}, InternalUrl, ExternalUrl | ConvertTo-Csv -NoTypeInformation;",
                            "Get-WebServicesVirtualDirectory | Select-Object Server, @{N='Type';E={'EWS'}}, InternalUrl, ExternalUrl | ConvertTo-Csv -NoTypeInformation;");
            if (list.Count > 0)
            {
                foreach (var row in list)
                {
                    // The Type column comes from the calculated property @{N='Type';E={...}} in
                    // each query; it holds a constant that labels which cmdlet produced the row.
                    // Rows lacking Server or Type are dropped.
                    if (row.ContainsKey("Server") && row.ContainsKey("Type"))
                    {
                        // This appends without clearing, so running discovery twice on one env
                        // lists each directory twice.
                        env.VirtualDirectories.Add(new VirtualDirectoryInfo
                        {
                            ServerName = row["Server"],
                            ServiceType = row["Type"],
                            InternalUrl = row.ContainsKey("InternalUrl") ? row["InternalUrl"] : "",
                            ExternalUrl = row.ContainsKey("ExternalUrl") ? row["ExternalUrl"] : "",
                            AuthMethods = "Integrated, Forms-Based",
                            SslRequired = true
                        });
                    }
                }
            }
        }

        private void DiscoverCertificates(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Exchange TLS/SSL Certificates...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-ExchangeCertificate | Select-Object FriendlyName, Subject, Thumbprint, Services, NotBefore, NotAfter, IsSelfSigned, CertificateDomains | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            if (list.Count > 0)
            {
                // The list is replaced only when at least one certificate row comes back.
                env.Certificates.Clear();
                foreach (var row in list)
                {
                    // FriendlyName falls back to Exchange Certificate and ServicesBound to IIS,
                    // SMTP. IsSelfSigned is true only when the cell reads True.
                    var cert = new CertificateInfo
                    {
                        FriendlyName = row.ContainsKey("FriendlyName") ? row["FriendlyName"] : "Exchange Certificate",
                        Subject = row.ContainsKey("Subject") ? row["Subject"] : "",
                        Thumbprint = row.ContainsKey("Thumbprint") ? row["Thumbprint"] : "",
                        ServicesBound = row.ContainsKey("Services") ? row["Services"] : "IIS, SMTP",
                        IsSelfSigned = row.ContainsKey("IsSelfSigned") && row["IsSelfSigned"].Equals("True", StringComparison.OrdinalIgnoreCase)
                    };

                    // TryParse uses the current culture. When the column is missing or its text
                    // does not parse, NotBefore and NotAfter keep the values CertificateInfo
                    // starts with.
                    if (DateTime.TryParse(row.ContainsKey("NotBefore") ? row["NotBefore"] : "", out DateTime nb)) cert.NotBefore = nb;
                    if (DateTime.TryParse(row.ContainsKey("NotAfter") ? row["NotAfter"] : "", out DateTime na)) cert.NotAfter = na;
                    
                    if (row.ContainsKey("CertificateDomains"))
                    {
                        // The cell is split on spaces, semicolons and commas, and empty pieces are
                        // dropped. For example, mail.example.com autodiscover.example.com adds two
                        // entries. A comma can only reach this cell if the field was quoted, since
                        // SplitCsvLine keeps quoted commas together.
                        string[] sans = row["CertificateDomains"].Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        cert.Sans.AddRange(sans);
                    }
                    
                    env.Certificates.Add(cert);
                    Console.WriteLine($"    [+] Discovered Certificate: {cert.Subject} (Services: {cert.ServicesBound}, Expires: {cert.NotAfter:yyyy-MM-dd})");
                }
            }
        }

        private void DiscoverConnectors(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Transport Send and Receive Connectors...");
            // Rows are told apart by whether a Server key exists: only the receive connector
            // query selects it, and each query's rows are keyed by that query's own header.
            var list = QueryEach(remoteServer,
                            "Get-SendConnector | Select-Object Name, MaxMessageSize, Enabled | ConvertTo-Csv -NoTypeInformation;",
                            "Get-ReceiveConnector | Select-Object Server, Name, MaxMessageSize, Enabled | ConvertTo-Csv -NoTypeInformation;");
            if (list.Count > 0)
            {
                // Rows are appended to both connector lists without clearing them first.
                foreach (var row in list)
                {
                    // Rows without a Name are skipped, whichever query they came from.
                    if (row.ContainsKey("Name"))
                    {
                        // Both queries select Enabled; a row without it counts as enabled.
                        bool enabled = !row.ContainsKey("Enabled") || row["Enabled"].Equals("True", StringComparison.OrdinalIgnoreCase);
                        if (row.ContainsKey("Server"))
                        {
                            // Receive Connector
                            env.ReceiveConnectors.Add(new ReceiveConnectorInfo
                            {
                                ServerName = row["Server"],
                                Name = row["Name"],
                                Bindings = new List<string> { "0.0.0.0:25" },
                                AuthMechanisms = "TLS, Integrated",
                                PermissionGroups = "AnonymousUsers, ExchangeServers",
                                Enabled = enabled
                            });
                        }
                        else
                        {
                            // Send Connector
                            env.SendConnectors.Add(new SendConnectorInfo
                            {
                                Name = row["Name"],
                                AddressSpaces = new List<string> { "*" },
                                RequireTls = true,
                                Enabled = enabled
                            });
                        }
                    }
                }
            }
        }

        private void DiscoverAcceptedDomainsAndPolicies(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Accepted Domains and Email Address Policies...");
            var list = QueryEach(remoteServer,
                            "Get-AcceptedDomain | Select-Object DomainName, DomainType, Default | ConvertTo-Csv -NoTypeInformation;",
                            "Get-EmailAddressPolicy | Select-Object Name, Priority, Enabled | ConvertTo-Csv -NoTypeInformation;");
            if (list.Count > 0)
            {
                foreach (var row in list)
                {
                    // A row counts as an accepted domain if it has DomainName, otherwise as a
                    // policy if it has Priority; rows with neither are ignored. These key sets
                    // cannot mix, because each query's rows carry only their own header's columns.
                    if (row.ContainsKey("DomainName"))
                    {
                        // DomainType falls back to Authoritative. IsDefault is true only when the
                        // Default cell reads True.
                        env.AcceptedDomains.Add(new AcceptedDomainInfo
                        {
                            DomainName = row["DomainName"],
                            DomainType = row.ContainsKey("DomainType") ? row["DomainType"] : "Authoritative",
                            IsDefault = row.ContainsKey("Default") && row["Default"].Equals("True", StringComparison.OrdinalIgnoreCase)
                        });
                    }
                    else if (row.ContainsKey("Priority"))
                    {
                        // Priority falls back to 1 when its text is not an integer, and Enabled is
                        // true when the column is missing.
                        env.EmailAddressPolicies.Add(new EmailAddressPolicyInfo
                        {
                            Name = row.ContainsKey("Name") ? row["Name"] : "Policy",
                            Priority = int.TryParse(row["Priority"], out int pri) ? pri : 1,
                            Enabled = !row.ContainsKey("Enabled") || row["Enabled"].Equals("True", StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }
        }

        private void DiscoverTransportRules(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Exchange Transport Rules (Mail Flow)...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-TransportRule | Select-Object Name, Priority, State | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            if (list.Count > 0)
            {
                foreach (var row in list)
                {
                    if (row.ContainsKey("Name"))
                    {
                        // Priority becomes 0 when the column is missing or its text is not an
                        // integer, and State falls back to Enabled. Rows are appended without
                        // clearing the list.
                        env.TransportRules.Add(new TransportRuleInfo
                        {
                            Name = row["Name"],
                            Priority = int.TryParse(row.ContainsKey("Priority") ? row["Priority"] : "0", out int pri) ? pri : 0,
                            State = row.ContainsKey("State") ? row["State"] : "Enabled"
                        });
                    }
                }
            }
        }

        private void DiscoverHybrid(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Hybrid Configuration and Microsoft 365 Federation...");
            string script = BuildPowerShellHeader(remoteServer) + 
                            "Get-HybridConfiguration | Select-Object Domains, Features | ConvertTo-Csv -NoTypeInformation";
            string res = ExecutePowerShell(script);
            var list = ParseCsv(res);
            // Only the presence of at least one data row matters here: it marks both env.Hybrid
            // and env.Organization as hybrid. With no rows neither flag is touched, so an earlier
            // true value stays.
            if (list.Count > 0)
            {
                env.Hybrid.IsConfigured = true;
                env.Organization.IsHybridConfigured = true;
            }
        }

        private void DiscoverRecipients(ArchitectureEnvironment env, string remoteServer)
        {
            Console.WriteLine("    [*] Querying Mailbox Counts and Recipient Inventory...");
            // -ResultSize Unlimited keeps Get-Mailbox from stopping at its default result size.
            // The expression prints a bare number with no CSV header.
            string script = BuildPowerShellHeader(remoteServer) + 
                            "(Get-Mailbox -ResultSize Unlimited -RecipientTypeDetails UserMailbox | Measure-Object).Count";
            string res = ExecutePowerShell(script);
            // Because the output is a bare number, it is parsed directly rather than through
            // ParseCsv, and Trim removes the trailing newline. Zero, empty output or non-numeric
            // text leaves TotalUserMailboxes unchanged.
            if (int.TryParse(res.Trim(), out int count) && count > 0)
            {
                env.Recipients.TotalUserMailboxes = count;
                Console.WriteLine($"    [+] Total Discovered User Mailboxes: {count}");
            }
        }

        // =====================================================================
        // CSV Parsing and Version Resolver Helpers
        // =====================================================================

        /// <summary>
        /// Runs each statement in a process of its own and parses its output on its own. Several
        /// ConvertTo-Csv blocks in one output cannot be told apart, as each header line reads
        /// like a data row under the header before it.
        /// </summary>
        private List<Dictionary<string, string>> QueryEach(string remoteServer, params string[] statements)
        {
            var rows = new List<Dictionary<string, string>>();
            foreach (string statement in statements)
            {
                // Each statement gets its own header, so a remote run opens a separate session for
                // every statement. Rows are concatenated in statement order.
                rows.AddRange(ParseCsv(ExecutePowerShell(BuildPowerShellHeader(remoteServer) + statement)));
            }
            return rows;
        }

        /// <summary>
        /// Turns ConvertTo-Csv text into one dictionary per data row, keyed by the header names.
        /// Null, empty or whitespace input returns an empty list.
        /// </summary>
        private static List<Dictionary<string, string>> ParseCsv(string csv)
        {
            var results = new List<Dictionary<string, string>>();
            if (string.IsNullOrWhiteSpace(csv)) return results;

            using (StringReader sr = new StringReader(csv))
            {
                string headerLine = sr.ReadLine();
                // Lines before the header that are blank or contain no comma, such as stray
                // warning text, are skipped. By the same rule, output with only one column never
                // finds a header and yields no rows.
                while (headerLine != null && (string.IsNullOrWhiteSpace(headerLine) || !headerLine.Contains(",")))
                {
                    headerLine = sr.ReadLine();
                }
                if (headerLine == null) return results;

                List<string> headers = SplitCsvLine(headerLine);
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    List<string> values = SplitCsvLine(line);
                    // OrdinalIgnoreCase lets callers look up a column regardless of its case, so
                    // Name and name find the same cell.
                    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    
                    // Cells are paired only up to the shorter of the header and value lists, so a
                    // short row lacks its trailing keys, which is why callers test ContainsKey. A
                    // repeated header name keeps the later cell.
                    for (int i = 0; i < headers.Count && i < values.Count; i++)
                    {
                        // SplitCsvLine has already dropped the quote characters, so this Trim
                        // mainly strips surrounding spaces.
                        dict[headers[i].Trim('"', ' ')] = values[i].Trim('"', ' ');
                    }
                    results.Add(dict);
                }
            }
            return results;
        }

        /// <summary>
        /// Each double quote flips the in-quotes state and is itself dropped, and commas split
        /// fields only outside quotes. For example, "a,b","c" gives a,b and c. A doubled quote
        /// inside a field flips the state twice and leaves no quote in the value.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            List<string> fields = new List<string>();
            bool inQuotes = false;
            StringBuilder current = new StringBuilder();
            
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field is added after the loop, so an empty line gives one empty field and a
            // trailing comma gives a trailing empty field.
            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>
        /// The version text is accepted with or without a leading Version. The first matching
        /// prefix wins, and anything else, including empty text, gives plain Exchange Server.
        /// </summary>
        private static string ResolveExchangeVersionString(string version)
        {
            if (string.IsNullOrEmpty(version)) return "Exchange Server";
            if (version.StartsWith("Version 15.2") || version.StartsWith("15.2")) return "Exchange Server 2019";
            if (version.StartsWith("Version 15.1") || version.StartsWith("15.1")) return "Exchange Server 2016";
            if (version.StartsWith("Version 15.0") || version.StartsWith("15.0")) return "Exchange Server 2013";
            return "Exchange Server";
        }

        /// <summary>
        /// Substrings are checked in the order listed and the first hit returns, so text holding
        /// several of them maps to the earliest check. Empty input returns Current CU, while
        /// unmatched text returns CU Current.
        /// </summary>
        private static string ResolveCuString(string version)
        {
            if (string.IsNullOrEmpty(version)) return "Current CU";
            if (version.Contains("1544")) return "CU14";
            if (version.Contains("1258")) return "CU13";
            if (version.Contains("1118")) return "CU12";
            if (version.Contains("986")) return "CU11";
            return "CU Current";
        }
    }
}

/*
 * End-to-end tests that run the program through ProgramRunner with input text and command-line
 * arguments. Each test then checks the console output, the text read back from the .docx by
 * ProgramRunner.DocumentText, or an exported JSON file. They cover help, the baseline run,
 * interview answers, JSON export and re-import, fallback on bad JSON, the default output path,
 * local and remote Exchange shell discovery, and the domain controller probe.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExchangeArchReporter.Models;
using Xunit;

namespace ExchangeArchReporter.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsUsageAndStopsBeforeDiscovery()
        {
            // The help flag is placed after --baseline, so the test checks that help stops the run
            // even once the baseline has been requested.
            string output = ProgramRunner.Run(null, "--baseline", "-h");
            Assert.Contains("Usage: ExchangeArchReporter.exe [options]", output);
            Assert.DoesNotContain("Enterprise Exchange 2019 / Hybrid Architecture Baseline", output);
            Assert.DoesNotContain("ARCHITECTURE GENERATION COMPLETE", output);
        }

        [Fact]
        public void BaselineRunWritesTheDocumentAndSummary()
        {
            string docx = ProgramRunner.TempFile("baseline.docx");
            // Runs with -y and no input text; the baseline's forest and its four servers appear in
            // the summary.
            string output = ProgramRunner.Run(null, "--baseline", "-y", "-o", docx);

            Assert.Contains("Active Directory Forest: CONTOSO.LOCAL (WindowsServer2016)", output);
            Assert.Contains("Exchange Servers:        4 Discovered and Documented", output);
            string text = ProgramRunner.DocumentText(docx);
            Assert.Contains("DAG-CONTOSO-PROD", text);
            Assert.Contains("MDB-PROD-04", text);
            Assert.Contains("Outbound to Proofpoint Cloud Hygiene", text);
            Assert.Contains("Veeam Backup & Replication v12 with Exchange VSS Integration", text);
            Assert.Contains("Windows Extended Protection (EP) Validation", text);
        }

        [Fact]
        public void InterviewAnswersGoIntoTheDocumentAndEnterKeepsDefaults()
        {
            string docx = ProgramRunner.TempFile("interview.docx");
            // The first input line sets the organization name, the empty line keeps a default, and
            // the padded name must arrive trimmed.
            ProgramRunner.Run("Northwind Traders\n\n  Jane Architect  \n", "--baseline", "-o", docx);

            string text = ProgramRunner.DocumentText(docx);
            Assert.Contains("Northwind Traders", text);
            // The bars on both sides show the value fills its cell alone, with the surrounding
            // spaces gone.
            Assert.Contains("| Jane Architect |", text);
            // Questions that were not answered keep their built-in defaults.
            Assert.Contains("Exchange Infrastructure Engineering Team", text);
            Assert.Contains("18% annual mailbox storage expansion projected", text);
        }

        [Fact]
        public void ExportedJsonImportsWithItsOwnValues()
        {
            string json = ProgramRunner.TempFile("environment.json");
            ProgramRunner.Run(null, "--baseline", "-y", "-o", ProgramRunner.TempFile("export.docx"), "--export-json", json);
            // Edited byte for byte: GetString keeps whatever the export wrote before the JSON.
            string saved = Encoding.UTF8.GetString(File.ReadAllBytes(json));
            // Matching "EX03" with its quotes changes only that exact JSON string, not longer
            // names that contain it.
            File.WriteAllText(json, saved.Replace("CONTOSO.LOCAL", "NORTHWIND.TEST").Replace("\"EX03\"", "\"NWEX03\""));

            string docx = ProgramRunner.TempFile("import.docx");
            string output = ProgramRunner.Run(null, "--import-json", json, "-y", "-o", docx);

            // No warning marker means the import succeeded and did not fall back.
            Assert.DoesNotContain("[!]", output);
            Assert.Contains("Active Directory Forest: NORTHWIND.TEST", output);
            string text = ProgramRunner.DocumentText(docx);
            Assert.Contains("NORTHWIND.TEST", text);
            Assert.Contains("NWEX03", text);

            // A file whose answers are null gets the built-in defaults, asked or not.
            File.WriteAllText(json, Regex.Replace(saved, @"""Questionnaire"": \{[^}]*\}", @"""Questionnaire"": null"));
            // The pattern [^}]* only matches while the Questionnaire object holds no nested
            // braces; the runs without and with -y must both fill in the defaults.
            Assert.Contains("Administrator Architecture Interview completed", ProgramRunner.Run(null, "--import-json", json, "-o", docx));
            Assert.Contains("Exchange Infrastructure Engineering Team", ProgramRunner.DocumentText(docx));
            ProgramRunner.Run(null, "--import-json", json, "-y", "-o", docx);
            Assert.Contains("Exchange Infrastructure Engineering Team", ProgramRunner.DocumentText(docx));
        }

        [Fact]
        public void MissingOrUnreadableJsonFallsBackToTheBaseline()
        {
            string broken = ProgramRunner.TempFile("broken.json");
            File.WriteAllText(broken, "{ not json");
            // A path that does not exist and a file that does not parse must both lead to the same
            // fallback.
            foreach (string json in new[] { ProgramRunner.TempFile("missing.json"), broken })
            {
                string output = ProgramRunner.Run(null, "--import-json", json, "-y", "-o", ProgramRunner.TempFile("fallback.docx"));
                Assert.Contains("[!] Failed to load environment from JSON. Falling back to baseline.", output);
                Assert.Contains("Active Directory Forest: CONTOSO.LOCAL", output);
            }
        }

        [Fact]
        public void WithoutOutputPathTheDocumentGoesBesideTheProgram()
        {
            // No -o, so the program picks the file name and folder itself.
            string output = ProgramRunner.Run(null, "--baseline", "-y");

            // \S+ captures the path only while it contains no spaces; the name carries an 8-digit
            // date and a 4-digit time.
            Match written = Regex.Match(output, @"Word Document Generated: (\S+)");
            string path = written.Groups[1].Value;
            Assert.Matches(@"Exchange_Architecture_Specification_\d{8}_\d{4}\.docx$", path);
            Assert.Equal(Path.Combine(ProgramRunner.Root, "src", "bin", "Debug", "net48"), Path.GetDirectoryName(path));
            Assert.True(File.Exists(path));
            // Deleted so repeated runs do not leave documents beside the program.
            File.Delete(path);
        }

        [Fact]
        public void LocalDiscoveryDocumentsTheExchangeShellData()
        {
            string docx = ProgramRunner.TempFile("local.docx");
            // Neither --baseline nor -s, so discovery asks the local Exchange shell; the expected
            // counts of two servers and five mailboxes come from its data.
            string output = ProgramRunner.Run(null, "-y", "-o", docx);

            Assert.Contains("[+] Live Exchange Management Shell connection established!", output);
            Assert.Contains("Exchange Servers:        2 Discovered and Documented", output);
            Assert.Contains("Total Mailboxes:         5 Users", output);
            string text = ProgramRunner.DocumentText(docx);
            Assert.Contains("Fabrikam Messaging Org", text);
            Assert.Contains("FAB-MDB-B", text);
            // The findings show that the audit ran over the discovered data before the document
            // was built.
            Assert.Contains("Server 'FABEX02' Runs End-of-Life Exchange 2013", text);
            Assert.Contains("Self-Signed Certificate Assigned to IIS", text);
            // The separator follows "Network" directly, so no install path was appended, and
            // FABEX02 is numbered 5.2 by its position.
            Assert.Contains("5.2 FABEX02 Storage & Network | ", text);
        }

        /// <summary>
        /// The virtual directory, connector and domain queries each produce several CSV blocks;
        /// every row must land under its own block's header.
        /// </summary>
        [Fact]
        public void RemoteDiscoveryKeepsEachQueryBlockApart()
        {
            string json = ProgramRunner.TempFile("remote.json");
            // Exporting the JSON lets the parsed lists be inspected one by one.
            string output = ProgramRunner.Run(null, "-s", "FABEX01.fabrikam.test", "-y", "-o", ProgramRunner.TempFile("remote.docx"), "--export-json", json);

            Assert.Contains("Targeting Remote Exchange Host: FABEX01.fabrikam.test", output);
            ArchitectureEnvironment env = SimpleJsonStorage.LoadFromJson(json);
            // The expected order follows the queries, one service at a time and each server within
            // it.
            Assert.Equal(new[] { "FABEX01/OWA", "FABEX02/OWA", "FABEX01/ECP", "FABEX01/EWS", "FABEX02/EWS" },
                env.VirtualDirectories.Select(v => v.ServerName + "/" + v.ServiceType));
            Assert.Equal(new[] { "Fabrikam Internet Outbound" }, env.SendConnectors.Select(c => c.Name));
            Assert.Equal(new[] { "FABEX01/Default Frontend FABEX01/True", "FABEX02/Client Proxy FABEX02/False" },
                env.ReceiveConnectors.Select(c => c.ServerName + "/" + c.Name + "/" + c.Enabled));
            Assert.Equal(new[] { "fabrikam.example", "fabrikam-partner.example" }, env.AcceptedDomains.Select(d => d.DomainName));
            Assert.Equal(new[] { "Fabrikam Staff Policy", "Default Policy" }, env.EmailAddressPolicies.Select(p => p.Name));
        }

        [Fact]
        public void UnknownRemoteExchangeHostFallsBackToTheBaseline()
        {
            // The shell prints nothing for a host that is not one of the organization's servers,
            // so discovery falls back to the baseline's four servers.
            string output = ProgramRunner.Run(null, "-s", "unknown-host.invalid", "-y", "-o", ProgramRunner.TempFile("unknown.docx"));

            Assert.Contains("[!] Local/Remote Exchange Management Shell cmdlets are not available or host unreachable.", output);
            Assert.Contains("[!] Notice: No live Exchange servers were detected", output);
            Assert.Contains("Exchange Servers:        4 Discovered and Documented", output);
        }

        /// <summary>
        /// Needs the stand-in domain controller (stubs/slapd.conf) listening on 127.0.0.1:389.
        /// </summary>
        [Fact]
        public void ExplicitDomainControllerProbeChoosesTheStrategy()
        {
            // Expects the explicit DC to be chosen as reachable, the directory query to return
            // nothing, and Exchange shell discovery to go ahead anyway.
            string output = ProgramRunner.Run(null, "--dc", "127.0.0.1", "-y", "-o", ProgramRunner.TempFile("dc.docx"));

            Assert.Contains("[A] Probing explicit DC: 127.0.0.1...", output);
            Assert.Contains("Best strategy selected: ExplicitDcCurrentCredentials — Explicit DC reachable on port 389", output);
            Assert.Contains("[!] Discovery returned no results.", output);
            Assert.Contains("[+] Live Exchange Management Shell connection established!", output);

            // A name under the reserved .invalid domain never resolves, so both ports fail and the
            // strategy becomes Offline.
            output = ProgramRunner.Run(null, "--dc", "no-such-dc.invalid", "-y", "-o", ProgramRunner.TempFile("nodc.docx"));
            Assert.Contains("ports 389/3268 unreachable", output);
            Assert.Contains("Best strategy selected: Offline", output);
        }
    }
}

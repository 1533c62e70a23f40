using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExchangeArchReporter.UI;
using Xunit;

namespace ExchangeArchReporter.Tests
{
    /// <summary>
    /// Drives the real window under a display (xvfb-run) by clicking its buttons and reading its
    /// controls. Handlers that end in a modal message box are left to use by hand.
    /// </summary>
    public class WindowTests : IDisposable
    {
        private readonly MainForm _form = new MainForm();

        static WindowTests()
        {
            // run.sh builds the stand-in shell; the window's discovery finds it on PATH like the
            // program started by run.sh does.
            ProgramRunner.Run(null, "--help");
            Environment.SetEnvironmentVariable("PATH", ProgramRunner.StandInShellFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public WindowTests()
        {
            _form.Show();
        }

        public void Dispose()
        {
            _form.Close();
        }

        [Fact]
        public void DiscoveryFillsTilesGridsAndStatus()
        {
            // The button doubles as the done signal: the test waits until it is enabled again
            // after the click.
            Click("_btnStartDiscovery", () => Get<Button>("_btnStartDiscovery").Enabled);
            Assert.EndsWith("(Baseline).", Get<Label>("_discoveryStatusLabel").Text);
            Assert.Equal(4, Get<DataGridView>("_gridServers").Rows.Count);
            Assert.Equal(28, Get<DataGridView>("_gridVDirs").Rows.Count);

            // Switching to automatic local discovery yields the FABEX data set, whose counts,
            // tiles and grids the assertions below check.
            Get<RadioButton>("_rbAutoLocal").Checked = true;
            Click("_btnStartDiscovery", () => Get<Button>("_btnStartDiscovery").Enabled);

            Assert.EndsWith("via Offline.", Get<Label>("_discoveryStatusLabel").Text);
            Assert.Contains("2 Servers | 1 DAG | 2 Databases | 5 Mailboxes", Get<ToolStripStatusLabel>("_statusDetailsLabel").Text);
            Assert.Equal("AVAILABILITY\nDAG-FABRIKAM\nDAC: Off", Get<Label>("_kpiDag").Text);
            Assert.Equal(new[] { "FABEX01", "FABEX02" }, Column("_gridServers", 0));
            Assert.Equal(new[] { "FAB-MDB-A", "FAB-MDB-B" }, Column("_gridDatabases", 0));
            Assert.Equal(new[] { "OWA", "OWA", "ECP", "EWS", "EWS" }, Column("_gridVDirs", 1));
            Assert.Equal(new[] { "Fabrikam Public SAN", "Microsoft Exchange" }, Column("_gridCerts", 0));
            Assert.Equal(new[] { "Send Connector", "Receive Connector", "Receive Connector" }, Column("_gridConnectors", 0));
            Assert.Equal("Automated Health Check Findings: 1 Critical, 4 High, 1 Medium, 1 Best Practice", Get<Label>("_auditSummaryLabel").Text);
            Assert.Contains("[+] Exchange Management Shell discovery succeeded.", Get<RichTextBox>("_txtDiscoveryLog").Text);
        }

        /// <summary>
        /// Needs the stand-in domain controller (stubs/slapd.conf) listening on 127.0.0.1:389.
        /// </summary>
        [Fact]
        public void TestAdConnectionReportsTheProbeStrategy()
        {
            Get<RadioButton>("_rbRemote").Checked = true;
            Get<TextBox>("_txtRemoteDc").Text = "127.0.0.1";
            // Each probe appends to the log, so later Contains checks may also match earlier
            // lines; the status label keeps only the latest result, so it is checked with Equal.
            Click("_btnTestConnection", () => Get<Button>("_btnTestConnection").Enabled);
            Assert.Contains("Connection probe PASSED — Strategy: ExplicitDcCurrentCredentials", Get<RichTextBox>("_txtDiscoveryLog").Text);

            Get<TextBox>("_txtAdPassword").Text = "P@ssw0rd";
            Click("_btnTestConnection", () => Get<Button>("_btnTestConnection").Enabled);
            Assert.Equal("AD reachable via ExplicitDcWithCredentials", Get<Label>("_discoveryStatusLabel").Text);

            Get<TextBox>("_txtAdPassword").Text = "";
            // The reserved .invalid domain never resolves, so this probe must fail.
            Get<TextBox>("_txtRemoteDc").Text = "no-such-dc.invalid";
            Click("_btnTestConnection", () => Get<Button>("_btnTestConnection").Enabled);
            Assert.Contains("Connection probe FAILED", Get<RichTextBox>("_txtDiscoveryLog").Text);
            Assert.Equal("Connection test failed. See log for details.", Get<Label>("_discoveryStatusLabel").Text);
        }

        [Fact]
        public void RerunAuditRefreshesTheFindingsGrid()
        {
            // PerformClick raises Click only on a button that can be selected, and that needs its
            // tab page to be showing.
            Get<TabControl>("_mainTabControl").SelectedTab = Get<TabPage>("_tabAudit");
            Get<Models.ArchitectureEnvironment>("_env").Servers[0].Version = "Exchange Server 2013";

            // The done check is always true, so PumpUntil pumps only once and the rerun has to
            // finish within that pump.
            Click("_btnRerunAudit", () => true);

            Assert.Equal("Automated Health Check Findings: 1 Critical, 0 High, 0 Medium, 1 Best Practice", Get<Label>("_auditSummaryLabel").Text);
            Assert.Equal(new[] { "CRITICAL", "BESTPRACTICE" }, Column("_gridAudit", 0));
        }

        /// <summary>
        /// A document that cannot be written (here its folder is a file) is reported in the
        /// generation log and gives the button back; only success ends in a message box.
        /// </summary>
        [Fact]
        public void GenerationThatCannotWriteReportsInTheLog()
        {
            // TempFile deletes any earlier copy. Writing an empty file there turns the document's
            // parent folder into a file, so the write must fail.
            string notAFolder = ProgramRunner.TempFile("not-a-folder");
            File.WriteAllText(notAFolder, "");
            Get<TextBox>("_txtDocxPath").Text = Path.Combine(notAFolder, "spec.docx");

            // Calling the private method directly returns a Task to wait on. RanToCompletion below
            // shows that the failure is caught and logged, not thrown.
            var generation = (Task)typeof(MainForm).GetMethod("GenerateWordDocAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, null);
            PumpUntil(() => generation.IsCompleted, "generation");

            Assert.Equal(TaskStatus.RanToCompletion, generation.Status);
            Assert.Contains("[!] Document generation failed: ", Get<RichTextBox>("_txtGenerationLog").Text);
            Assert.True(Get<Button>("_btnGenerateDocx").Enabled);
        }

        [Fact]
        public void RightAnchoredButtonsStayInsideTheirPanels()
        {
            foreach (string button in new[] { "_btnRerunAudit", "_btnBrowseDocx" })
            {
                Control control = Get<Button>(button);
                // Right lying between Width and the parent's client width means the left edge is
                // at or past zero and the right edge is inside the panel.
                Assert.InRange(control.Right, control.Width, control.Parent.ClientSize.Width);
            }
        }

        private T Get<T>(string field)
        {
            // A misspelt name makes GetField return null, which throws here; a wrong T throws
            // InvalidCastException.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        private string[] Column(string grid, int index)
        {
            // Convert.ToString turns a null cell value into an empty string, so blank cells
            // compare as "".
            return Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[index].Value)).ToArray();
        }

        /// <summary>
        /// Clicks the button, then runs the window's message loop until the handler's work is done.
        /// </summary>
        private void Click(string button, Func<bool> done)
        {
            Get<Button>(button).PerformClick();
            PumpUntil(done, button);
        }

        private static void PumpUntil(Func<bool> done, string what)
        {
            // The do-while pumps at least once before done is first read. The final Assert checks
            // done again, so work that finishes right at the 90-second deadline still passes.
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (!done() && DateTime.UtcNow < deadline);
            Assert.True(done(), what + " did not finish");
        }
    }
}

/*
 * Runs the whole workflow for documenting an Exchange and Active Directory deployment across five
 * tabs: discovery, inventory grids, an architecture questionnaire, audit findings, and .docx and
 * JSON output. Every tab reads one ArchitectureEnvironment held in _env. It starts as the built-in
 * baseline; a discovery run or a JSON import replaces it and re-audits it before
 * LoadEnvironmentIntoUi redraws every tab. Questionnaire edits reach _env only through
 * SaveQuestionnaireFromUi, which the apply, export and generate paths call first. Discovery and
 * document building run on worker threads and report back through LogMessage or after their await
 * resumes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ExchangeArchReporter.Analysis;
using ExchangeArchReporter.Discovery;
using ExchangeArchReporter.Document;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.UI
{
    /// <summary>
    /// Handlers run on the UI thread. Only the Task.Run bodies in TestAdConnectionAsync,
    /// RunDiscoveryAsync and GenerateWordDocAsync run elsewhere, and the two discovery bodies write
    /// to the log only through LogMessage.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The one environment model shared by every tab. The baseline, a discovery run or an
        /// import replaces it as a whole, while SaveQuestionnaireFromUi and the auditor change it
        /// in place. A reference taken before a replacement points at an object no tab shows any
        /// more.
        /// </summary>
        private ArchitectureEnvironment _env;
        /// <summary>
        /// Reused for every audit. Each call is given the current _env, so it works on whatever
        /// environment is current at that moment.
        /// </summary>
        private readonly ArchitectureAuditor _auditor = new ArchitectureAuditor();
        /// <summary>
        /// Reused for every generation. GenerateDocument is called on a worker thread with the
        /// current _env and target path.
        /// </summary>
        private readonly DocxBuilder _docxBuilder = new DocxBuilder();

        // Header controls
        private Panel _headerPanel;
        /// <summary>
        /// Title, subtitle and badge are placed by coordinates inside _headerPanel rather than
        /// docked.
        /// </summary>
        private Label _titleLabel, _subtitleLabel, _headerBadgeLabel;

        // Tab control
        private TabControl _mainTabControl;
        /// <summary>
        /// The pages are added to _mainTabControl in numeric order in InitializeComponent, and
        /// their captions carry the step numbers 1 to 5.
        /// </summary>
        private TabPage _tabDiscovery, _tabInventory, _tabQuestionnaire, _tabAudit, _tabGenerate;

        // Discovery tab controls
        private RadioButton _rbAutoLocal, _rbRemote, _rbBaseline;
        /// <summary>
        /// The host and DC boxes, like the credential boxes, are enabled only while _rbRemote is
        /// checked. RunDiscoveryAsync ignores their text in the other two modes.
        /// </summary>
        private TextBox _txtRemoteExchange, _txtRemoteDc;
        private TextBox _txtAdUsername, _txtAdPassword, _txtAdDomain;
        private Button _btnTestConnection;
        private Button _btnStartDiscovery;
        private ProgressBar _discoveryProgressBar;
        private Label _discoveryStatusLabel;
        private RichTextBox _txtDiscoveryLog;
        private Panel _kpiPanel;
        /// <summary>
        /// Each KPI is a single three-line Label. LoadEnvironmentIntoUi rewrites the whole Text, so
        /// the title line is repeated there.
        /// </summary>
        private Label _kpiForest, _kpiServers, _kpiDag, _kpiDatabases, _kpiCertificates, _kpiRecipients;

        // Inventory tab controls
        private TabControl _inventorySubTabs;
        /// <summary>
        /// The inventory grids get their columns rebuilt on every load by the grid loaders. The
        /// audit grid keeps the columns set once in BuildAuditTab.
        /// </summary>
        private DataGridView _gridServers, _gridDatabases, _gridVDirs, _gridCerts, _gridConnectors;

        // Questionnaire tab controls
        private TextBox _txtOrgName, _txtAuthor, _txtApprover, _txtClassification, _txtScope;
        /// <summary>
        /// There is one text box per AdminQuestionnaireAnswers property, mapped one-to-one by
        /// LoadQuestionnaireIntoUi and SaveQuestionnaireFromUi. Adding a question means touching
        /// these fields, BuildQuestionnaireTab and both mappers.
        /// </summary>
        private TextBox _txtSla, _txtRto, _txtRpo, _txtPeakHours, _txtBackupVendor, _txtBackupSchedule;
        private TextBox _txtDrSite, _txtDrStrategy, _txtWanBandwidth, _txtMailHygiene, _txtLbVendor, _txtLbModel;
        private TextBox _txtNamespace, _txtPublicDns, _txtRetention, _txtDkimDmarcSpf, _txtAdminTiering, _txtPatching;
        private TextBox _txtRoadmap, _txtGrowthRate;
        private Button _btnResetDefaults, _btnApplyQuestionnaire;

        // Audit tab controls
        private DataGridView _gridAudit;
        /// <summary>
        /// LoadAuditIntoUi rewrites this with the severity counts.
        /// </summary>
        private Label _auditSummaryLabel;
        private Button _btnRerunAudit;

        // Generate tab controls
        private TextBox _txtDocxPath;
        private Button _btnBrowseDocx, _btnGenerateDocx, _btnOpenDocx, _btnExportJson, _btnImportJson;
        /// <summary>
        /// Separate from the discovery log. LogMessage never writes here; GenerateWordDocAsync
        /// appends to it directly on the UI thread.
        /// </summary>
        private RichTextBox _txtGenerationLog;

        // Status strip
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _statusLabel, _statusDetailsLabel, _statusVersionLabel;

        public MainForm()
        {
            // Creates every control. LoadEnvironmentIntoUi below writes into them and would hit
            // null fields if this ran later.
            InitializeComponent();
            // Gives every tab content before any discovery run, and matches _rbBaseline being
            // checked by default. No audit runs here, so the findings grid shows whatever
            // AuditFindings the baseline already holds.
            _env = SampleBaselineProvider.CreateEnterpriseBaseline();
            // Overwrites the placeholder KPI texts, the status counts and every questionnaire
            // default string with values from _env.
            LoadEnvironmentIntoUi();
        }

        /// <summary>
        /// Docked controls are laid out from the last-added to the first. The status strip and
        /// header, added after workPanel, therefore claim the bottom and top edges before workPanel
        /// fills what remains. Adding the Fill panel last would let it cover the other two.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Microsoft Exchange Infrastructure Architect & Specification Generator";
            Size = new Size(1160, 820);
            MinimumSize = new Size(1020, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(244, 246, 249);
            DoubleBuffered = true;

            BuildHeader();
            BuildStatusStrip();

            _mainTabControl = new TabControl 
            { 
                Dock = DockStyle.Fill, 
                Padding = new Point(14, 8),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point)
            };

            BuildDiscoveryTab();
            BuildInventoryTab();
            BuildQuestionnaireTab();
            BuildAuditTab();
            BuildGenerateTab();

            _mainTabControl.TabPages.Add(_tabDiscovery);
            _mainTabControl.TabPages.Add(_tabInventory);
            _mainTabControl.TabPages.Add(_tabQuestionnaire);
            _mainTabControl.TabPages.Add(_tabAudit);
            _mainTabControl.TabPages.Add(_tabGenerate);

            Panel workPanel = new Panel 
            { 
                Dock = DockStyle.Fill, 
                Padding = new Padding(12, 8, 12, 8)
            };
            workPanel.Controls.Add(_mainTabControl);
            Controls.Add(workPanel);
            Controls.Add(_headerPanel);
            Controls.Add(_statusStrip);
        }

        private void BuildHeader()
        {
            // Docked to the top at a fixed 82 pixels. The labels inside are placed by coordinates,
            // so this Padding does not move them.
            _headerPanel = new Panel 
            { 
                Dock = DockStyle.Top, 
                Height = 82, 
                BackColor = Color.FromArgb(10, 37, 64), 
                Padding = new Padding(20, 12, 20, 12)
            };

            _titleLabel = new Label
            {
                Text = "MICROSOFT EXCHANGE SERVER INFRASTRUCTURE ARCHITECT",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold, GraphicsUnit.Point),
                Location = new Point(20, 14),
                AutoSize = true
            };

            _subtitleLabel = new Label
            {
                Text = "Automated Active Directory & Exchange Topology Discovery, Architecture Interview & Word Specification Generator",
                ForeColor = Color.FromArgb(163, 194, 224),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                Location = new Point(21, 44),
                AutoSize = true
            };

            // A fixed 180 by 28 box whose x is the panel width minus 210. That leaves a 30-pixel
            // gap between the badge's right edge and the panel's right edge.
            _headerBadgeLabel = new Label
            {
                Text = "MODE: STANDALONE .NET",
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 128, 128),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(180, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(_headerPanel.Width - 210, 24)
            };

            // While this method runs the panel still has its default width, so the Location set
            // above is only provisional. Once the panel is docked, this handler recomputes x on
            // every resize: at a panel width of 1136 the badge lands at x = 926 and ends at 1106.
            _headerPanel.Resize += (s, e) => 
            {
                _headerBadgeLabel.Location = new Point(_headerPanel.Width - 210, 24);
            };

            _headerPanel.Controls.Add(_titleLabel);
            _headerPanel.Controls.Add(_subtitleLabel);
            _headerPanel.Controls.Add(_headerBadgeLabel);
        }

        /// <summary>
        /// Builds the bottom strip with status text on the left and the counts and version at the
        /// right end.
        /// </summary>
        private void BuildStatusStrip()
        {
            _statusStrip = new StatusStrip 
            { 
                BackColor = Color.FromArgb(235, 238, 242), 
                Font = new Font("Segoe UI", 9F)
            };

            // Spring lets this label take all the width the other two leave, which pushes them to
            // the right end of the strip.
            _statusLabel = new ToolStripStatusLabel("Ready") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            // LoadEnvironmentIntoUi replaces this text in the constructor with the same four
            // counts computed from _env.
            _statusDetailsLabel = new ToolStripStatusLabel("4 Servers | 1 DAG | 4 Databases | 3,450 Mailboxes") 
            { 
                ForeColor = Color.FromArgb(0, 51, 102),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            _statusVersionLabel = new ToolStripStatusLabel("v1.0.0 Enterprise") { ForeColor = Color.Gray };

            _statusStrip.Items.Add(_statusLabel);
            _statusStrip.Items.Add(_statusDetailsLabel);
            _statusStrip.Items.Add(_statusVersionLabel);
        }

        /// <summary>
        /// Lays out the discovery tab as a vertical stack. Docking runs from the last-added sibling
        /// to the first, so grpSource, added last, takes the top edge. grpCreds, actionPanel and
        /// _kpiPanel stack beneath it, and grpLog, added first with Fill, gets whatever height is
        /// left.
        /// </summary>
        private void BuildDiscoveryTab()
        {
            _tabDiscovery = new TabPage("1. Discovery & Connection")
            {
                BackColor = Color.White, 
                Padding = new Padding(16)
            };

            // Source / Target Environment Group
            GroupBox grpSource = new GroupBox
            {
                Text = "Environment Discovery Source & Target",
                Dock = DockStyle.Top,
                Height = 112,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Padding = new Padding(14, 10, 14, 10)
            };

            // Local mode has no handler of its own. When it is checked, RunDiscoveryAsync sees
            // isRemote as false and passes null for the Exchange host, the DC and all credentials.
            _rbAutoLocal = new RadioButton 
            { 
                Text = "Local Discovery  (Current Machine AD Security Context & Exchange Snap-In)", 
                Location = new Point(20, 24), 
                AutoSize = true, 
                Font = new Font("Segoe UI", 9F), 
                Checked = false
            };

            // Only this button has a CheckedChanged handler. Selecting either other radio button
            // unchecks it, which raises the same event and disables the remote fields again.
            _rbRemote = new RadioButton 
            { 
                Text = "Remote Target  (Explicit DC + Exchange Host — provide credentials below)", 
                Location = new Point(20, 52), 
                AutoSize = true, 
                Font = new Font("Segoe UI", 9F), 
                Checked = false
            };

            // Checked by default to match the baseline the constructor loads, so a first Start
            // click reloads the same data.
            _rbBaseline = new RadioButton 
            { 
                Text = "Enterprise Reference Baseline  (Multi-Site Exchange 2019 CU14 / M365 Hybrid — no live AD needed)", 
                Location = new Point(20, 80), 
                AutoSize = true, 
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Checked = true
            };

            Label lblRemoteEx = new Label { Text = "Exchange Host FQDN:", Location = new Point(480, 24), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            // Starts disabled because _rbRemote starts unchecked. The handler below is the only
            // place that enables it.
            _txtRemoteExchange = new TextBox { Text = "EX01.contoso.local", Location = new Point(624, 21), Size = new Size(235, 24), Font = new Font("Segoe UI", 9F), Enabled = false };

            Label lblRemoteDc = new Label { Text = "Domain Controller FQDN:", Location = new Point(480, 55), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            _txtRemoteDc = new TextBox { Text = "DC01.contoso.local", Location = new Point(624, 52), Size = new Size(235, 24), Font = new Font("Segoe UI", 9F), Enabled = false };

            // The handler reads the credential boxes and the test button, which are assigned
            // further down this method. It first runs when the user changes the selection, by
            // which time they all exist.
            _rbRemote.CheckedChanged += (s, e) => 
            {
                bool enabled = _rbRemote.Checked;
                _txtRemoteExchange.Enabled = enabled;
                _txtRemoteDc.Enabled = enabled;
                _txtAdUsername.Enabled = enabled;
                _txtAdPassword.Enabled = enabled;
                _txtAdDomain.Enabled = enabled;
                _btnTestConnection.Enabled = enabled;
            };

            // All three radio buttons share grpSource as their parent, which makes them mutually
            // exclusive. Moving one into another container would let two be checked at once.
            grpSource.Controls.AddRange(new Control[] { _rbAutoLocal, _rbRemote, _rbBaseline, lblRemoteEx, _txtRemoteExchange, lblRemoteDc, _txtRemoteDc });

            // Credentials & Test Connection Group
            GroupBox grpCreds = new GroupBox
            {
                Text = "Active Directory Credentials  (leave blank to use current Windows session)",
                Dock = DockStyle.Top,
                Height = 74,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Padding = new Padding(14, 6, 14, 6)
            };

            Label lblUser = new Label { Text = "Username:", Location = new Point(14, 28), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            // The text is kept as typed; TestAdConnectionAsync and RunDiscoveryAsync trim it
            // before use.
            _txtAdUsername = new TextBox { Text = "DOMAIN\\Administrator", Location = new Point(90, 25), Size = new Size(210, 24), Font = new Font("Segoe UI", 9F), Enabled = false };

            Label lblPwd = new Label { Text = "Password:", Location = new Point(316, 28), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            // Both discovery paths read the password untrimmed, so leading or trailing spaces stay
            // part of it.
            _txtAdPassword = new TextBox { Location = new Point(390, 25), Size = new Size(175, 24), Font = new Font("Segoe UI", 9F), UseSystemPasswordChar = true, Enabled = false };

            Label lblDom = new Label { Text = "Domain:", Location = new Point(580, 28), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            _txtAdDomain = new TextBox { Text = "contoso.local", Location = new Point(636, 25), Size = new Size(195, 24), Font = new Font("Segoe UI", 9F), Enabled = false };

            // Starts disabled, and only the _rbRemote handler enables it.
            _btnTestConnection = new Button
            {
                Text = "Test AD Connection",
                Location = new Point(848, 22),
                Size = new Size(160, 30),
                BackColor = Color.FromArgb(235, 248, 235),
                ForeColor = Color.FromArgb(20, 100, 20),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Enabled = false,
                Cursor = Cursors.Hand
            };
            _btnTestConnection.FlatAppearance.BorderColor = Color.FromArgb(90, 170, 90);
            // Awaiting TestAdConnectionAsync keeps the form responsive. The method itself disables
            // this button while the probe runs.
            _btnTestConnection.Click += async (s, e) => await TestAdConnectionAsync();

            grpCreds.Controls.AddRange(new Control[] { lblUser, _txtAdUsername, lblPwd, _txtAdPassword, lblDom, _txtAdDomain, _btnTestConnection });

            // Run Action Panel & Progress
            Panel actionPanel = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(4, 8, 4, 8) };

            _btnStartDiscovery = new Button
            {
                Text = "Start Environment Discovery",
                BackColor = Color.FromArgb(0, 51, 102),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(265, 40),
                Location = new Point(4, 8),
                Cursor = Cursors.Hand
            };
            _btnStartDiscovery.FlatAppearance.BorderSize = 0;
            // RunDiscoveryAsync disables this button on entry and re-enables it after the worker
            // finishes, so clicks cannot start overlapping runs.
            _btnStartDiscovery.Click += async (s, e) => await RunDiscoveryAsync();

            // Hidden until a run starts. RunDiscoveryAsync switches it to Marquee and hides it
            // again afterwards.
            _discoveryProgressBar = new ProgressBar { Location = new Point(282, 12), Size = new Size(400, 26), Style = ProgressBarStyle.Blocks, Visible = false };
            // Holds a one-line outcome, written by both the connection test and discovery.
            _discoveryStatusLabel = new Label { Text = "Select a discovery source, then click Start.", Location = new Point(700, 16), Size = new Size(430, 22), Font = new Font("Segoe UI", 9F, FontStyle.Italic), ForeColor = Color.FromArgb(70, 80, 95) };

            actionPanel.Controls.AddRange(new Control[] { _btnStartDiscovery, _discoveryProgressBar, _discoveryStatusLabel });

            // KPI Dashboard Panel
            BuildKpiScorecard();

            // Log Output Group
            GroupBox grpLog = new GroupBox
            {
                Text = "Real-Time Discovery Log & AD Strategy Output",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Padding = new Padding(10)
            };
            // Shared log for the connection test and discovery. Each of them clears it first, and
            // LogMessage is the only code that appends to it.
            _txtDiscoveryLog = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(22, 24, 30),
                ForeColor = Color.FromArgb(210, 218, 230),
                Font = new Font("Consolas", 9F, FontStyle.Regular),
                ReadOnly = true,
                BorderStyle = BorderStyle.None
            };
            grpLog.Controls.Add(_txtDiscoveryLog);

            _tabDiscovery.Controls.Add(grpLog);
            _tabDiscovery.Controls.Add(_kpiPanel);
            _tabDiscovery.Controls.Add(actionPanel);
            _tabDiscovery.Controls.Add(grpCreds);
            _tabDiscovery.Controls.Add(grpSource);
        }

        /// <summary>
        /// Builds a one-row, six-column table of KPI labels. Because of the docking order in
        /// BuildDiscoveryTab, it sits below the action panel.
        /// </summary>
        private void BuildKpiScorecard()
        {
            // A fixed 110-pixel band. The bottom padding of 10 separates the cards from the log
            // group below.
            _kpiPanel = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(0, 4, 0, 10) };
            TableLayoutPanel kpiGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1 };
            // Six percentage columns of 16.66 add up to 99.96, so the labels share the row almost
            // exactly evenly.
            for (int i = 0; i < 6; i++) kpiGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66F));

            // LoadEnvironmentIntoUi overwrites these texts when the constructor runs.
            _kpiForest = CreateKpiBox("AD FOREST", "CONTOSO.LOCAL", "Mode: Windows2016", Color.FromArgb(0, 102, 204));
            _kpiServers = CreateKpiBox("SERVERS", "4 Discovered", "Exchange 2019 CU14", Color.FromArgb(32, 96, 149));
            _kpiDag = CreateKpiBox("AVAILABILITY", "DAG-CONTOSO-PROD", "DAC: DagOnly", Color.FromArgb(46, 125, 50));
            _kpiDatabases = CreateKpiBox("DATABASES", "4 Mailbox DBs", "14,850 GB Total", Color.FromArgb(142, 68, 173));
            _kpiCertificates = CreateKpiBox("CERTIFICATES", "2 Active SANs", "DigiCert Public CA", Color.FromArgb(211, 84, 0));
            _kpiRecipients = CreateKpiBox("RECIPIENTS", "3,870 Total", "Hybrid: Connected", Color.FromArgb(0, 128, 128));

            // The second argument is the column index and row 0 is the only row, so this order
            // decides left-to-right placement.
            kpiGrid.Controls.Add(_kpiForest, 0, 0);
            kpiGrid.Controls.Add(_kpiServers, 1, 0);
            kpiGrid.Controls.Add(_kpiDag, 2, 0);
            kpiGrid.Controls.Add(_kpiDatabases, 3, 0);
            kpiGrid.Controls.Add(_kpiCertificates, 4, 0);
            kpiGrid.Controls.Add(_kpiRecipients, 5, 0);

            _kpiPanel.Controls.Add(kpiGrid);
        }

        /// <summary>
        /// Joins the three values with newlines into one centred label Text. LoadEnvironmentIntoUi
        /// keeps the same three-line shape when it rewrites them.
        /// </summary>
        private Label CreateKpiBox(string title, string mainVal, string subVal, Color accent)
        {
            return new Label
            {
                Text = title + "\n" + mainVal + "\n" + subVal,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(30, 30, 30),
                BackColor = Color.FromArgb(247, 249, 252),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(3)
            };
        }

        /// <summary>
        /// Probes AD reachability with the remote DC and credential boxes without touching _env.
        /// Control values are copied into locals on the UI thread, the probe runs inside Task.Run,
        /// and the outcome is read back on the UI thread after the await.
        /// </summary>
        private async System.Threading.Tasks.Task TestAdConnectionAsync()
        {
            // Disabled so a second click cannot start another probe. It is re-enabled only after
            // the await returns.
            _btnTestConnection.Enabled = false;
            _btnTestConnection.Text = "Testing...";
            // Clears the shared log, so a test wipes any earlier discovery output.
            _txtDiscoveryLog.Clear();
            LogMessage("[*] Testing Active Directory connectivity — multi-strategy probe...", Color.Cyan);

            // Read here, before Task.Run, so the worker uses plain strings and never reads a
            // control.
            string dcFqdn = _txtRemoteDc.Text.Trim();
            string username = _txtAdUsername.Text.Trim();
            string password = _txtAdPassword.Text;
            string domain = _txtAdDomain.Text.Trim();

            // Assigned inside the worker. Reading it after the await sees that value, because the
            // awaited task has completed by then.
            AdConnectionProbeResult probeResult = null;
            await System.Threading.Tasks.Task.Run(() => 
            {
                ActiveDirectoryDiscoverer tester = new ActiveDirectoryDiscoverer();
                // Minimal env stub to pass to the discovery API
                ArchitectureEnvironment stubEnv = new ArchitectureEnvironment();
                // Discover gets a throwaway environment, so nothing it records reaches _env. Only
                // ProbeResult is kept from its result.
                AdDiscoveryResult result = tester.Discover(stubEnv, dcFqdn, username, password, domain, (msg, lvl) =>
                {
                    // Maps Error to Tomato, Warning to Orange and Success to LightGreen, and any
                    // other level to a pale blue.
                    Color c = lvl == AdLogLevel.Error ? Color.Tomato :
                              lvl == AdLogLevel.Warning ? Color.Orange :
                              lvl == AdLogLevel.Success ? Color.LightGreen :
                              Color.FromArgb(180, 200, 220);
                    // Whichever thread Discover raises this callback on, LogMessage moves the
                    // append onto the UI thread.
                    LogMessage(msg, c);
                });
                probeResult = result.ProbeResult;
            });

            // Runs on the UI thread, where the await resumes.
            _btnTestConnection.Enabled = true;
            _btnTestConnection.Text = "Test AD Connection";

            // A null probe result and an unsuccessful one are both treated as a failure.
            if (probeResult != null && probeResult.Success)
            {
                LogMessage($"[+] Connection probe PASSED — Strategy: {probeResult.Strategy}", Color.LightGreen);
                _discoveryStatusLabel.Text = $"AD reachable via {probeResult.Strategy}";
            }
            else
            {
                // With no probe result there is no message to show, so a generic reason is used.
                string reason = probeResult?.Message ?? "Unknown failure";
                LogMessage($"[!] Connection probe FAILED — {reason}", Color.Tomato);
                _discoveryStatusLabel.Text = "Connection test failed. See log for details.";
            }
        }

        /// <summary>
        /// Builds a new _env in one of three modes, audits it and redraws the UI. Baseline mode
        /// loads the built-in dataset. Local and remote modes run AD discovery, then Exchange
        /// discovery, into a fresh environment, and fall back to the baseline when no Exchange
        /// server was found. Everything up to the audit runs in one Task.Run, and the UI is
        /// refreshed only after the await returns.
        /// </summary>
        private async System.Threading.Tasks.Task RunDiscoveryAsync()
        {
            _btnStartDiscovery.Enabled = false;
            _discoveryProgressBar.Visible = true;
            // Marquee animates without a value, because no phase reports progress.
            _discoveryProgressBar.Style = ProgressBarStyle.Marquee;
            _discoveryStatusLabel.Text = "Running discovery scan...";
            _txtDiscoveryLog.Clear();

            LogMessage("[*] Exchange Architecture Discovery Engine — initiated by administrator.", Color.Cyan);
            LogMessage($"    Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", Color.FromArgb(150, 160, 180));

            // Radio state and text boxes are read on the UI thread before Task.Run starts.
            bool isBaseline = _rbBaseline.Checked;
            bool isRemote = _rbRemote.Checked;
            // Unless Remote is chosen, nulls rather than empty strings are passed for every remote
            // value, and both discoverers receive them as given.
            string remoteEx = isRemote ? _txtRemoteExchange.Text.Trim() : null;
            string remoteDc = isRemote ? _txtRemoteDc.Text.Trim() : null;
            string username = isRemote ? _txtAdUsername.Text.Trim() : null;
            string password = isRemote ? _txtAdPassword.Text : null;
            string domain = isRemote ? _txtAdDomain.Text.Trim() : null;

            // Stays null in baseline mode. The status line after the await then prints
            // "(Baseline)" instead of a strategy.
            AdDiscoveryResult adResult = null;

            await System.Threading.Tasks.Task.Run(() => 
            {
                if (isBaseline)
                {
                    LogMessage("[*] Loading complete multi-site Enterprise Architecture Baseline...", Color.Yellow);
                    // Replaces _env on the worker thread. This method reads it on the UI thread
                    // only after the await.
                    _env = SampleBaselineProvider.CreateEnterpriseBaseline();
                    LogMessage($"    [+] Forest: {_env.ActiveDirectory.ForestName} ({_env.ActiveDirectory.ForestMode})", Color.LightGreen);
                    LogMessage($"    [+] Schema Prep: {_env.ActiveDirectory.ExchangeSchemaPrepLevel}", Color.LightGreen);
                    LogMessage($"    [+] Exchange Servers: {_env.Servers.Count} across {_env.ActiveDirectory.Sites.Count} AD Sites", Color.LightGreen);
                    // Indexing Dags[0] requires the baseline to hold at least one DAG.
                    LogMessage($"    [+] DAG: {_env.Dags[0].Name} (DAC: {_env.Dags[0].DacMode})", Color.LightGreen);
                    LogMessage($"    [+] Databases: {_env.Databases.Count} with 4 copies each", Color.LightGreen);
                    LogMessage($"    [+] Certificates: {_env.Certificates.Count} validated SANs", Color.LightGreen);
                    LogMessage($"    [+] Hybrid tenant: {_env.Organization.TenantDomain}", Color.LightGreen);
                }
                else
                {
                    // A fresh environment, so nothing from an earlier run or the baseline carries
                    // into the discovered data.
                    _env = new ArchitectureEnvironment();
                    
                    // Phase 1: AD Discovery with explicit logging
                    LogMessage("", Color.White);
                    LogMessage("--- Phase 1: Active Directory Topology Discovery ---", Color.FromArgb(100, 160, 230));
                    ActiveDirectoryDiscoverer adDiscoverer = new ActiveDirectoryDiscoverer();
                    // AD discovery writes into this _env object, and the Exchange phase below then
                    // receives the same object.
                    adResult = adDiscoverer.Discover(_env, remoteDc, username, password, domain, (msg, lvl) =>
                    {
                        Color c = lvl == AdLogLevel.Error ? Color.Tomato :
                                  lvl == AdLogLevel.Warning ? Color.Orange :
                                  lvl == AdLogLevel.Success ? Color.LightGreen :
                                  Color.FromArgb(180, 205, 235);
                        LogMessage(msg, c);
                    });

                    // An AD failure does not stop the run. Its strategy and result are logged, and
                    // the Exchange phase still goes ahead.
                    LogMessage($"    Strategy used: {adResult.Strategy} | Success: {adResult.Success}", 
                               adResult.Success ? Color.LightGreen : Color.Orange);

                    // The reason line is skipped when AD succeeded or when no reason text was
                    // given.
                    if (!adResult.Success && !string.IsNullOrEmpty(adResult.FailureReason))
                    {
                        LogMessage($"    Reason: {adResult.FailureReason}", Color.Orange);
                    }

                    // Phase 2: Exchange Management Shell
                    LogMessage("", Color.White);
                    LogMessage("--- Phase 2: Exchange Management Shell Discovery ---", Color.FromArgb(100, 160, 230));
                    ExchangeDiscoverer exchDiscoverer = new ExchangeDiscoverer();
                    // remoteEx is null outside remote mode. The boolean result only chooses the
                    // log line.
                    bool exchDiscovered = exchDiscoverer.Discover(_env, remoteEx);
                    LogMessage(exchDiscovered ? "[+] Exchange Management Shell discovery succeeded." : "[!] Exchange cmdlets not found locally/remotely.", 
                               exchDiscovered ? Color.LightGreen : Color.Orange);

                    // Fallback if servers list is empty
                    if (_env.Servers.Count == 0)
                    {
                        LogMessage("", Color.White);
                        // Only the server count is checked. When Exchange discovery found none,
                        // the whole discovered environment, including any AD data from phase 1, is
                        // replaced by the baseline. adResult keeps its phase 1 values, so the
                        // final status line still names that strategy.
                        LogMessage("[!] No live Exchange servers detected. Supplementing with enterprise baseline topology.", Color.Yellow);
                        _env = SampleBaselineProvider.CreateEnterpriseBaseline();
                    }
                }

                // Phase 3: Automated Architecture Audit
                LogMessage("", Color.White);
                LogMessage("--- Phase 3: Architectural Health Check & Gap Audit ---", Color.FromArgb(100, 160, 230));
                // Runs in every mode. The count logged next is read from _env.AuditFindings after
                // Audit returns.
                _auditor.Audit(_env);
                LogMessage($"    [+] Audit complete: {_env.AuditFindings.Count} finding(s).", Color.LightGreen);
            });

            // Runs on the UI thread, where the await resumes, and redraws every tab from the new
            // _env, including the findings the audit just produced.
            LoadEnvironmentIntoUi();
            _discoveryProgressBar.Visible = false;
            _btnStartDiscovery.Enabled = true;
            // In baseline mode adResult is null, which gives a status such as "Discovery completed
            // at 14:05:31 (Baseline)."
            string strategy = adResult != null ? $" via {adResult.Strategy}" : " (Baseline)";
            _discoveryStatusLabel.Text = $"Discovery completed at {DateTime.Now:HH:mm:ss}{strategy}.";
            LogMessage($"[+] All phases complete. Document ready to generate. ({DateTime.Now:HH:mm:ss})", Color.LightGreen);
        }

        /// <summary>
        /// Appends one coloured line to the discovery log from any thread.
        /// </summary>
        private void LogMessage(string msg, Color color)
        {
            // From a worker, the method re-enters itself on the UI thread through Invoke and
            // returns. Invoke blocks the worker until the line is appended, so lines stay in the
            // order they were logged. The UI thread is free to run it because the calling method
            // is awaiting the worker.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => LogMessage(msg, color)));
                return;
            }
            // An empty selection at the very end makes SelectionColor apply to the text appended
            // next rather than recolour existing text.
            _txtDiscoveryLog.SelectionStart = _txtDiscoveryLog.TextLength;
            _txtDiscoveryLog.SelectionLength = 0;
            _txtDiscoveryLog.SelectionColor = color;
            _txtDiscoveryLog.AppendText(msg + Environment.NewLine);
            // Keeps the newest line in view.
            _txtDiscoveryLog.ScrollToCaret();
        }

        /// <summary>
        /// Builds five sub-tabs with one empty grid each. The grid loaders that
        /// LoadEnvironmentIntoUi calls fill their columns and rows later.
        /// </summary>
        private void BuildInventoryTab()
        {
            _tabInventory = new TabPage("2. Discovered Inventory") 
            { 
                BackColor = Color.White, 
                Padding = new Padding(12)
            };

            _inventorySubTabs = new TabControl 
            { 
                Dock = DockStyle.Fill, 
                Padding = new Point(12, 6)
            };

            // Servers Grid
            _gridServers = CreateStandardGrid();
            TabPage p1 = new TabPage("Exchange Servers") { Padding = new Padding(6) };
            p1.Controls.Add(_gridServers);

            // Mailbox Databases Grid
            _gridDatabases = CreateStandardGrid();
            TabPage p2 = new TabPage("Mailbox Databases & DAG") { Padding = new Padding(6) };
            p2.Controls.Add(_gridDatabases);

            // Virtual Directories Grid
            _gridVDirs = CreateStandardGrid();
            TabPage p3 = new TabPage("Client Access Virtual Dirs") { Padding = new Padding(6) };
            p3.Controls.Add(_gridVDirs);

            // Certificates Grid
            _gridCerts = CreateStandardGrid();
            TabPage p4 = new TabPage("SSL/TLS Certificates") { Padding = new Padding(6) };
            p4.Controls.Add(_gridCerts);

            // Connectors Grid
            _gridConnectors = CreateStandardGrid();
            TabPage p5 = new TabPage("Transport & Connectors") { Padding = new Padding(6) };
            p5.Controls.Add(_gridConnectors);

            _inventorySubTabs.TabPages.Add(p1);
            _inventorySubTabs.TabPages.Add(p2);
            _inventorySubTabs.TabPages.Add(p3);
            _inventorySubTabs.TabPages.Add(p4);
            _inventorySubTabs.TabPages.Add(p5);

            _tabInventory.Controls.Add(_inventorySubTabs);
        }

        /// <summary>
        /// Shared factory for the inventory grids and the audit grid. Users cannot edit, add or
        /// delete rows, and selection covers whole rows, so rows come only from code.
        /// </summary>
        private DataGridView CreateStandardGrid()
        {
            // EnableHeadersVisualStyles is off because system visual styles would otherwise ignore
            // the header colours set below. The nested initialisers for the two cell styles set
            // properties on the style objects the grid already has instead of replacing them.
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(0, 51, 102), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) },
                ColumnHeadersHeight = 32,
                AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(246, 248, 251) }
            };
        }

        /// <summary>
        /// Builds a scrolling form of six groups and 25 answer rows, plus a footer with Reset and
        /// Apply buttons. A running y offset stacks the groups, and each row's TextBox is stored
        /// into its field through a ref parameter. The default strings passed to AddFormRow show
        /// only until the constructor's LoadEnvironmentIntoUi fills every box from
        /// _env.Questionnaire.
        /// </summary>
        private void BuildQuestionnaireTab()
        {
            _tabQuestionnaire = new TabPage("3. Architecture Interview") 
            { 
                BackColor = Color.White, 
                Padding = new Padding(12)
            };

            Label lblInstruction = new Label
            {
                Text = "Review and refine architectural specifications, operational SLAs, disaster recovery goals, and security governance.",
                Dock = DockStyle.Top,
                Height = 30,
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(70, 80, 95)
            };

            Panel footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(8, 10, 8, 8) };
            _btnResetDefaults = new Button
            {
                Text = "↺  Reset to Recommended Defaults",
                BackColor = Color.FromArgb(240, 242, 245),
                ForeColor = Color.FromArgb(50, 50, 50),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(250, 36),
                Location = new Point(10, 8),
                Cursor = Cursors.Hand
            };
            _btnResetDefaults.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 215);
            // Reset swaps in a fresh AdminQuestionnaireAnswers, so the boxes then show whatever
            // values that type starts with. Unlike Apply, it does not re-run the audit, so the
            // findings grid keeps its earlier results until the next audit.
            _btnResetDefaults.Click += (s, e) => 
            {
                _env.Questionnaire = new AdminQuestionnaireAnswers();
                LoadQuestionnaireIntoUi();
                MessageBox.Show("Architecture questionnaire answers reset to enterprise recommended defaults.", "Defaults Loaded", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            _btnApplyQuestionnaire = new Button
            {
                Text = "✓  Apply & Save Questionnaire Answers",
                BackColor = Color.FromArgb(0, 51, 102),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(290, 36),
                Location = new Point(275, 8),
                Cursor = Cursors.Hand
            };
            _btnApplyQuestionnaire.FlatAppearance.BorderSize = 0;
            // The answers must be saved into _env before Audit so the audit sees them, and the
            // grid is reloaded after Audit to show the new findings.
            _btnApplyQuestionnaire.Click += (s, e) => 
            {
                SaveQuestionnaireFromUi();
                _auditor.Audit(_env);
                LoadAuditIntoUi();
                MessageBox.Show("Architecture answers saved and architectural risk assessment refreshed.", "Answers Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            footerPanel.Controls.Add(_btnResetDefaults);
            footerPanel.Controls.Add(_btnApplyQuestionnaire);

            // AutoScroll lets the panel scroll once the stacked groups reach past its height; the
            // last group ends before y = 1224.
            Panel questionPanel = new Panel 
            { 
                Dock = DockStyle.Fill, 
                AutoScroll = true, 
                Padding = new Padding(0, 0, 16, 0)
            };

            // Running top offset, advanced by each CreateQuestionGroup call through 0, 224, 418,
            // 642, 866 and 1060, and left at 1224.
            int y = 0;

            // Group 1: Core Identity & Scope
            GroupBox gp1 = CreateQuestionGroup("1. Document Control & Organization Scope", ref y, 210);
            // Row y values are relative to the group and step by 30. In a 210-high group the fifth
            // row, at 146, ends at 170, inside the border.
            AddFormRow(gp1, "Organization Legal Name:", ref _txtOrgName, 26, "Contoso Corporation");
            AddFormRow(gp1, "Lead Exchange Solutions Architect / Author:", ref _txtAuthor, 56, "Exchange Infrastructure Engineering Team");
            AddFormRow(gp1, "Technical Approver / Reviewing Authority:", ref _txtApprover, 86, "Chief Information Security Officer & Enterprise Architecture Board");
            AddFormRow(gp1, "Document Classification Level:", ref _txtClassification, 116, "CONFIDENTIAL - INTERNAL INFRASTRUCTURE ONLY");
            AddFormRow(gp1, "Architecture Environment Scope:", ref _txtScope, 146, "Production Multi-Datacenter Messaging & Directory Architecture");
            questionPanel.Controls.Add(gp1);

            // Group 2: Business RPO/RTO and SLAs
            GroupBox gp2 = CreateQuestionGroup("2. Business Requirements, Availability & SLAs", ref y, 180);
            // This group has four rows, so a height of 180 leaves room below the last row, which
            // spans 116 to 140.
            AddFormRow(gp2, "Target Service Availability SLA:", ref _txtSla, 26, "99.95% Availability (Maximum 4.38 hours unplanned downtime per annum)");
            AddFormRow(gp2, "Recovery Time Objective (RTO):", ref _txtRto, 56, "2 Hours for Mailbox Services; 30 Minutes for Critical Mail Routing");
            AddFormRow(gp2, "Recovery Point Objective (RPO):", ref _txtRpo, 86, "Zero message loss via DAG HA & SafetyNet; Max 15 minutes for site disaster");
            AddFormRow(gp2, "Peak Business & Mail Flow Hours:", ref _txtPeakHours, 116, "Monday - Friday, 07:00 - 19:00 Local Time");
            questionPanel.Controls.Add(gp2);

            // Group 3: Backup & Resiliency
            GroupBox gp3 = CreateQuestionGroup("3. Backup, Restore & Disaster Recovery Architecture", ref y, 210);
            AddFormRow(gp3, "Primary Backup Solution & Engine:", ref _txtBackupVendor, 26, "Veeam Backup & Replication v12 with Exchange VSS Integration");
            AddFormRow(gp3, "Backup Methodology & Frequency:", ref _txtBackupSchedule, 56, "Daily VSS Synthetic Full with log truncation at 23:00; Weekly GFS tape archive");
            AddFormRow(gp3, "Secondary DR Datacenter Facility:", ref _txtDrSite, 86, "Secondary DR Datacenter (Dallas DC2)");
            AddFormRow(gp3, "DR Failover & Lagged Database Strategy:", ref _txtDrStrategy, 116, "Active/Passive Datacenter with Multi-Subnet DAG and 24-Hour Lagged Database Copy");
            AddFormRow(gp3, "Inter-Datacenter WAN Connectivity:", ref _txtWanBandwidth, 146, "10 Gbps Redundant Dedicated Dark Fiber (<8ms RTT latency)");
            questionPanel.Controls.Add(gp3);

            // Group 4: Security & Load Balancing
            GroupBox gp4 = CreateQuestionGroup("4. Network Perimeter, Email Security & Load Balancing", ref y, 210);
            AddFormRow(gp4, "External Mail Gateway / Hygiene Solution:", ref _txtMailHygiene, 26, "Proofpoint Email Protection Cloud Gateway & Microsoft Defender for Office 365");
            AddFormRow(gp4, "Client Access Load Balancer Vendor:", ref _txtLbVendor, 56, "F5 BIG-IP Local Traffic Manager (LTM) Appliance Pair (Active/Standby)");
            AddFormRow(gp4, "Load Balancer Deployment Model & Health Checks:", ref _txtLbModel, 86, "Hardware F5 i5800 LTM with SSL Offloading & Round-Robin Health Probes");
            AddFormRow(gp4, "External/Internal DNS Namespace Model:", ref _txtNamespace, 116, "Split-Brain DNS Architecture (mail.contoso.com & autodiscover.contoso.com)");
            AddFormRow(gp4, "Authoritative External DNS Provider:", ref _txtPublicDns, 146, "Cloudflare Enterprise Authoritative DNS with Anycast DDoS Protection");
            questionPanel.Controls.Add(gp4);

            // Group 5: Compliance & Security Architecture
            GroupBox gp5 = CreateQuestionGroup("5. Security, Retention Policies & Compliance Governance", ref y, 180);
            AddFormRow(gp5, "Messaging Retention & Legal Hold Policy:", ref _txtRetention, 26, "7-Year Retention on Executive/Financial mailboxes; 1-Year Default auto-archive");
            AddFormRow(gp5, "Email Authentication Enforcement:", ref _txtDkimDmarcSpf, 56, "SPF (-all) strict enforcement; DKIM 2048-bit signing; DMARC policy=reject with p=reject");
            AddFormRow(gp5, "Administrative Access & Tiering Model:", ref _txtAdminTiering, 86, "Tier-1 Privileged Access Workstations (PAWs) with RBAC and Smart Card MFA");
            AddFormRow(gp5, "Exchange CU & Security Update Patching Cadence:", ref _txtPatching, 116, "Quarterly Cumulative Update (CU) validation in staging; Security Updates (SUs) within 14 days");
            questionPanel.Controls.Add(gp5);

            // Group 6: Hybrid & Roadmap
            GroupBox gp6 = CreateQuestionGroup("6. Microsoft 365 & Hybrid Strategic Roadmap", ref y, 150);
            // With only two rows, this is the shortest group at 150.
            AddFormRow(gp6, "Strategic 2-to-3 Year Cloud Target:", ref _txtRoadmap, 26, "Phased migration of 85% of general user mailboxes to Exchange Online (M365) over 12 months...");
            AddFormRow(gp6, "Projected Annual Storage Growth Rate:", ref _txtGrowthRate, 56, "18% annual mailbox storage expansion projected");
            questionPanel.Controls.Add(gp6);

            // questionPanel is added first with Fill, so the bottom footer and the top instruction
            // label are laid out before it takes the remaining space.
            _tabQuestionnaire.Controls.Add(questionPanel);
            _tabQuestionnaire.Controls.Add(footerPanel);
            _tabQuestionnaire.Controls.Add(lblInstruction);
        }

        /// <summary>
        /// Creates a group at the current offset and moves the offset past it plus a 14-pixel gap,
        /// so each call stacks the next group directly below. The caller still has to add the group
        /// to its panel.
        /// </summary>
        private GroupBox CreateQuestionGroup(string title, ref int yOffset, int height)
        {
            GroupBox grp = new GroupBox
            {
                Text = title,
                Location = new Point(10, yOffset),
                Size = new Size(1060, height),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // For example, a group at 224 with height 180 leaves yOffset at 418 for the next
            // group.
            yOffset += height + 14;
            return grp;
        }

        /// <summary>
        /// Adds a label and text box pair at yPos inside parent and stores the new TextBox into the
        /// caller's field through ref. Without ref, the form's field would stay null and both
        /// mapper methods would fail on it.
        /// </summary>
        private void AddFormRow(GroupBox parent, string labelText, ref TextBox field, int yPos, string defaultVal)
        {
            // The label sits 3 pixels lower than the box so the two texts line up. It ends at x =
            // 338, 7 pixels left of the box at 345.
            Label lbl = new Label 
            { 
                Text = labelText, 
                Location = new Point(18, yPos + 3), 
                Size = new Size(320, 22), 
                Font = new Font("Segoe UI", 9F, FontStyle.Regular), 
                ForeColor = Color.FromArgb(40, 40, 40) 
            };
            // Anchored left and right so the box widens with its group, which is anchored to
            // stretch as well.
            field = new TextBox 
            { 
                Text = defaultVal, 
                Location = new Point(345, yPos), 
                Size = new Size(690, 24), 
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            parent.Controls.Add(lbl);
            parent.Controls.Add(field);
        }

        /// <summary>
        /// Copies every answer from _env.Questionnaire into its box, overwriting anything typed but
        /// not yet saved.
        /// </summary>
        private void LoadQuestionnaireIntoUi()
        {
            AdminQuestionnaireAnswers q = _env.Questionnaire;
            _txtOrgName.Text = q.OrganizationName;
            _txtAuthor.Text = q.DocumentAuthor;
            _txtApprover.Text = q.TechnicalApprover;
            _txtClassification.Text = q.Classification;
            _txtScope.Text = q.Scope;
            _txtSla.Text = q.AvailabilitySla;
            _txtRto.Text = q.RecoveryTimeObjective;
            _txtRpo.Text = q.RecoveryPointObjective;
            _txtPeakHours.Text = q.PeakBusinessHours;
            _txtBackupVendor.Text = q.BackupVendor;
            _txtBackupSchedule.Text = q.BackupSchedule;
            _txtDrSite.Text = q.SecondarySiteName;
            _txtDrStrategy.Text = q.SecondarySiteStrategy;
            _txtWanBandwidth.Text = q.InterSiteBandwidth;
            _txtMailHygiene.Text = q.MailHygieneVendor;
            _txtLbVendor.Text = q.LoadBalancerVendor;
            _txtLbModel.Text = q.LoadBalancerModel;
            _txtNamespace.Text = q.ExternalNamespaceModel;
            _txtPublicDns.Text = q.PublicDnsProvider;
            _txtRetention.Text = q.RetentionPolicySummary;
            _txtDkimDmarcSpf.Text = q.DkimDmarcSpfStatus;
            _txtAdminTiering.Text = q.AdminAccessTiering;
            _txtPatching.Text = q.PatchingCadence;
            _txtRoadmap.Text = q.StrategicRoadmap;
            _txtGrowthRate.Text = q.AnnualGrowthRatePct;
        }

        /// <summary>
        /// Trims each box and writes it into the Questionnaire object _env already holds, changing
        /// that object in place rather than replacing it. Callers run this before auditing,
        /// exporting or generating so those steps see the current edits.
        /// </summary>
        private void SaveQuestionnaireFromUi()
        {
            AdminQuestionnaireAnswers q = _env.Questionnaire;
            q.OrganizationName = _txtOrgName.Text.Trim();
            q.DocumentAuthor = _txtAuthor.Text.Trim();
            q.TechnicalApprover = _txtApprover.Text.Trim();
            q.Classification = _txtClassification.Text.Trim();
            q.Scope = _txtScope.Text.Trim();
            q.AvailabilitySla = _txtSla.Text.Trim();
            q.RecoveryTimeObjective = _txtRto.Text.Trim();
            q.RecoveryPointObjective = _txtRpo.Text.Trim();
            q.PeakBusinessHours = _txtPeakHours.Text.Trim();
            q.BackupVendor = _txtBackupVendor.Text.Trim();
            q.BackupSchedule = _txtBackupSchedule.Text.Trim();
            q.SecondarySiteName = _txtDrSite.Text.Trim();
            q.SecondarySiteStrategy = _txtDrStrategy.Text.Trim();
            q.InterSiteBandwidth = _txtWanBandwidth.Text.Trim();
            q.MailHygieneVendor = _txtMailHygiene.Text.Trim();
            q.LoadBalancerVendor = _txtLbVendor.Text.Trim();
            q.LoadBalancerModel = _txtLbModel.Text.Trim();
            q.ExternalNamespaceModel = _txtNamespace.Text.Trim();
            q.PublicDnsProvider = _txtPublicDns.Text.Trim();
            q.RetentionPolicySummary = _txtRetention.Text.Trim();
            q.DkimDmarcSpfStatus = _txtDkimDmarcSpf.Text.Trim();
            q.AdminAccessTiering = _txtAdminTiering.Text.Trim();
            q.PatchingCadence = _txtPatching.Text.Trim();
            q.StrategicRoadmap = _txtRoadmap.Text.Trim();
            q.AnnualGrowthRatePct = _txtGrowthRate.Text.Trim();
        }

        /// <summary>
        /// Builds the findings grid with five fixed columns, under a header row holding the summary
        /// label and the Re-run button. The columns are added once here, so LoadAuditIntoUi clears
        /// only rows.
        /// </summary>
        private void BuildAuditTab()
        {
            _tabAudit = new TabPage("4. Architecture Audit") 
            { 
                BackColor = Color.White, 
                Padding = new Padding(12)
            };

            // A right-anchored child keeps the distance to the right edge that it has when it is
            // added, so the panel starts at about its docked width; at the default 200 pixels the
            // Re-run button would sit far past the right edge.
            Panel headerPanel = new Panel { Dock = DockStyle.Top, Width = 1090, Height = 45, Padding = new Padding(4) };
            // LoadAuditIntoUi replaces this text, and the constructor reaches it through
            // LoadEnvironmentIntoUi.
            _auditSummaryLabel = new Label 
            { 
                Text = "Automated Architecture Health Check Findings: 0 Critical, 0 High, 1 Best Practice", 
                Location = new Point(6, 12), 
                AutoSize = true, 
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 51, 102)
            };

            _btnRerunAudit = new Button
            {
                Text = "⟳  Re-run Audit",
                Location = new Point(900, 6),
                Size = new Size(160, 32),
                BackColor = Color.FromArgb(240, 242, 245),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            // Questionnaire edits not yet saved are not copied into _env first, so this audit sees
            // only saved answers.
            _btnRerunAudit.Click += (s, e) => 
            {
                _auditor.Audit(_env);
                LoadAuditIntoUi();
            };

            headerPanel.Controls.Add(_auditSummaryLabel);
            headerPanel.Controls.Add(_btnRerunAudit);

            // The columns are added in the order LoadAuditIntoUi passes values to Rows.Add, so
            // index 0 is Severity, the column that CellFormatting colours.
            _gridAudit = CreateStandardGrid();
            _gridAudit.Columns.Add("Severity", "Severity");
            _gridAudit.Columns.Add("Category", "Category");
            _gridAudit.Columns.Add("Title", "Finding Title");
            _gridAudit.Columns.Add("Component", "Affected Component");
            _gridAudit.Columns.Add("Recommendation", "Actionable Remediation");
            _gridAudit.Columns[0].Width = 100;
            _gridAudit.Columns[1].Width = 140;
            _gridAudit.Columns[2].Width = 260;
            _gridAudit.Columns[3].Width = 180;
            _gridAudit.Columns[4].Width = 360;

            // Colors only the severity column. It compares against upper-case text, which matches
            // what LoadAuditIntoUi writes after calling ToUpper. Any value other than CRITICAL,
            // HIGH or MEDIUM is shown in green.
            // One bold font serves every formatting event, so repainting makes no new handles.
            Font boldFont = new Font(_gridAudit.Font, FontStyle.Bold);
            _gridAudit.CellFormatting += (s, e) => 
            {
                // Skips every other column and any null cell value.
                if (e.ColumnIndex == 0 && e.Value != null)
                {
                    string sev = e.Value.ToString();
                    if (sev == "CRITICAL")
                    {
                        e.CellStyle.ForeColor = Color.Red;
                        e.CellStyle.Font = boldFont;
                    }
                    else if (sev == "HIGH")
                    {
                        e.CellStyle.ForeColor = Color.OrangeRed;
                        e.CellStyle.Font = boldFont;
                    }
                    else if (sev == "MEDIUM")
                    {
                        e.CellStyle.ForeColor = Color.DarkGoldenrod;
                    }
                    else
                    {
                        e.CellStyle.ForeColor = Color.ForestGreen;
                    }
                }
            };

            _tabAudit.Controls.Add(_gridAudit);
            _tabAudit.Controls.Add(headerPanel);
        }

        /// <summary>
        /// Rebuilds the findings rows from _env.AuditFindings and counts them by upper-cased
        /// severity. For example, severities High, critical, Low and Info give 1 Critical, 1 High,
        /// 0 Medium and 2 Best Practice, because every unmatched value counts as best practice.
        /// </summary>
        private void LoadAuditIntoUi()
        {
            // Clears rows only, keeping the columns from BuildAuditTab, so a re-run does not
            // append duplicates.
            _gridAudit.Rows.Clear();
            int critCount = 0, highCount = 0, medCount = 0, lowCount = 0;
            foreach (ArchitectureAuditFinding f in _env.AuditFindings)
            {
                // The upper-cased string is both counted and written to the grid, which lets
                // CellFormatting match it exactly.
                string sevUpper = f.Severity.ToUpper();
                if (sevUpper == "CRITICAL") critCount++;
                else if (sevUpper == "HIGH") highCount++;
                else if (sevUpper == "MEDIUM") medCount++;
                else lowCount++;

                _gridAudit.Rows.Add(sevUpper, f.Category, f.Title, f.AffectedComponent, f.Recommendation);
            }

            _auditSummaryLabel.Text = $"Automated Health Check Findings: {critCount} Critical, {highCount} High, {medCount} Medium, {lowCount} Best Practice";
        }

        /// <summary>
        /// Builds the output tab: the .docx path and action buttons at the top, JSON import and
        /// export below, and the generation log filling the rest. grpOutput is added last, so it is
        /// docked topmost.
        /// </summary>
        private void BuildGenerateTab()
        {
            _tabGenerate = new TabPage("5. Document Generation") 
            { 
                BackColor = Color.White, 
                Padding = new Padding(16)
            };

            GroupBox grpOutput = new GroupBox
            {
                Text = "Microsoft Word (.docx) Architecture Document Output",
                Dock = DockStyle.Top,
                // Starts at about its docked width for the same reason as the audit header panel:
                // the right-anchored path box and Browse button keep their distance from it.
                Width = 1090,
                Height = 160,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Padding = new Padding(16, 12, 16, 12)
            };

            Label lblPath = new Label { Text = "Destination File Path (.docx):", Location = new Point(16, 32), AutoSize = true, Font = new Font("Segoe UI", 9F) };
            
            // The default file name carries today's date in yyyyMMdd form and sits in the
            // application's base directory.
            string defaultDocPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"Exchange_Architecture_Specification_{DateTime.Now:yyyyMMdd}.docx");
            // Anchored left and right so the path box stretches while the right-anchored Browse
            // button keeps its gap.
            _txtDocxPath = new TextBox { Text = defaultDocPath, Location = new Point(18, 56), Size = new Size(890, 24), Font = new Font("Segoe UI", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

            _btnBrowseDocx = new Button
            {
                Text = "Browse...",
                Location = new Point(920, 54),
                Size = new Size(110, 28),
                BackColor = Color.FromArgb(240, 242, 245),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            // Only the file name is pre-filled, not the folder of the current path. The chosen
            // full path replaces the box's text only on OK.
            _btnBrowseDocx.Click += (s, e) => 
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Word Document (*.docx)|*.docx";
                    sfd.FileName = Path.GetFileName(_txtDocxPath.Text);
                    if (sfd.ShowDialog() == DialogResult.OK) _txtDocxPath.Text = sfd.FileName;
                }
            };

            _btnGenerateDocx = new Button
            {
                Text = "📄  Generate Complete Word Architecture Document (.docx)",
                Location = new Point(18, 96),
                Size = new Size(520, 44),
                BackColor = Color.FromArgb(0, 51, 102),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnGenerateDocx.FlatAppearance.BorderSize = 0;
            // An async handler, so the form stays usable while the document is built.
            _btnGenerateDocx.Click += async (s, e) => await GenerateWordDocAsync();

            // Starts disabled and is enabled only after a successful generation.
            _btnOpenDocx = new Button
            {
                Text = "Open Generated Document",
                Location = new Point(550, 96),
                Size = new Size(240, 44),
                BackColor = Color.FromArgb(240, 242, 245),
                ForeColor = Color.FromArgb(50, 50, 50),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Enabled = false,
                Cursor = Cursors.Hand
            };
            _btnOpenDocx.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 215);
            // Does nothing if the path no longer points to a file, for example after the box was
            // edited since generating. UseShellExecute hands the path to the shell so the .docx
            // opens in its associated application; without it, starting a document fails on
            // runtimes where the setting defaults to false.
            _btnOpenDocx.Click += (s, e) => 
            {
                if (File.Exists(_txtDocxPath.Text))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_txtDocxPath.Text) { UseShellExecute = true });
            };

            grpOutput.Controls.Add(lblPath);
            grpOutput.Controls.Add(_txtDocxPath);
            grpOutput.Controls.Add(_btnBrowseDocx);
            grpOutput.Controls.Add(_btnGenerateDocx);
            grpOutput.Controls.Add(_btnOpenDocx);

            // Both buttons act on _env directly and ignore the .docx path.
            GroupBox grpJson = new GroupBox
            {
                Text = "Environment Data Interchange (JSON Export / Import)",
                Dock = DockStyle.Top,
                Height = 85,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Padding = new Padding(16, 12, 16, 12)
            };

            _btnExportJson = new Button
            {
                Text = "⤓  Export Environment Data to JSON...",
                Location = new Point(18, 28),
                Size = new Size(290, 36),
                BackColor = Color.FromArgb(240, 242, 245),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            // Saves questionnaire edits into _env first so the exported file contains them.
            // Nothing is written when the dialog is cancelled.
            _btnExportJson.Click += (s, e) => 
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "JSON Files (*.json)|*.json";
                    sfd.FileName = "Exchange_Discovery_Data.json";
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        SaveQuestionnaireFromUi();
                        SimpleJsonStorage.SaveToJson(_env, sfd.FileName);
                        MessageBox.Show("Environment dataset exported to:\n" + sfd.FileName, "Export Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            };

            _btnImportJson = new Button
            {
                Text = "⤒  Import Environment Data from JSON...",
                Location = new Point(320, 28),
                Size = new Size(290, 36),
                BackColor = Color.FromArgb(240, 242, 245),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            // A null result from LoadFromJson leaves the current environment in place with no
            // message. On success the imported model replaces _env, is re-audited and redrawn on
            // every tab, which also overwrites the questionnaire boxes with the imported answers.
            _btnImportJson.Click += (s, e) => 
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "JSON Files (*.json)|*.json";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        ArchitectureEnvironment importedEnv = SimpleJsonStorage.LoadFromJson(ofd.FileName);
                        if (importedEnv != null)
                        {
                            _env = importedEnv;
                            _auditor.Audit(_env);
                            LoadEnvironmentIntoUi();
                            MessageBox.Show("Successfully imported environment data from:\n" + ofd.FileName, "Import Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            };

            grpJson.Controls.Add(_btnExportJson);
            grpJson.Controls.Add(_btnImportJson);

            GroupBox grpStatus = new GroupBox
            {
                Text = "Document Generation Status & Table of Contents Verification",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Padding = new Padding(12)
            };
            // Only GenerateWordDocAsync writes here, on the UI thread, so it appends directly
            // without Invoke.
            _txtGenerationLog = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(250, 252, 255),
                Font = new Font("Consolas", 9F, FontStyle.Regular),
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle
            };
            grpStatus.Controls.Add(_txtGenerationLog);

            _tabGenerate.Controls.Add(grpStatus);
            _tabGenerate.Controls.Add(grpJson);
            _tabGenerate.Controls.Add(grpOutput);
        }

        /// <summary>
        /// Saves the answers, re-audits and refreshes the findings grid so the document includes
        /// current findings. It then builds the .docx on a worker and reports the file size and
        /// headline counts. The save and audit run even when the path check then stops the run.
        /// </summary>
        private async System.Threading.Tasks.Task GenerateWordDocAsync()
        {
            // Pulls the boxes into _env first; otherwise the document would carry the answers last
            // saved.
            SaveQuestionnaireFromUi();
            _auditor.Audit(_env);
            LoadAuditIntoUi();

            string targetPath = _txtDocxPath.Text.Trim();
            // An empty or whitespace-only path stops here, before the button is disabled, so
            // nothing needs restoring.
            if (string.IsNullOrEmpty(targetPath))
            {
                MessageBox.Show("Please specify a valid destination file path for the Word document.", "Missing Path", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _btnGenerateDocx.Enabled = false;
            _txtGenerationLog.Clear();
            // These stage lines are written before the build starts. They describe the sections
            // produced and are not progress reported by the builder.
            _txtGenerationLog.AppendText("[*] Initiating Microsoft Word Document generation: " + targetPath + "\n");
            _txtGenerationLog.AppendText("    - Packaging OpenXML content types and relationships...\n");
            _txtGenerationLog.AppendText("    - Formatting Executive Cover Page & Revision Control...\n");
            _txtGenerationLog.AppendText("    - Compiling Sections 1 to 15 (Topology, DAG, Databases, Virtual Directories, Certs, SLAs)...\n");
            _txtGenerationLog.AppendText("    - Embedding Automated Architectural Health Check & Findings...\n");

            // The document is built on a worker thread so the form stays responsive. The UI thread
            // waits and does not change _env while the build runs. A file that cannot be written
            // is reported in the log and the button is given back.
            try
            {
                await System.Threading.Tasks.Task.Run(() => _docxBuilder.GenerateDocument(_env, targetPath));
            }
            catch (Exception ex)
            {
                // Only the generate button is restored. The Open button keeps whatever state an
                // earlier success left.
                _txtGenerationLog.AppendText("[!] Document generation failed: " + ex.Message + "\n");
                _btnGenerateDocx.Enabled = true;
                return;
            }

            // Read after the build returns, from the path the builder was given.
            long fileSize = new FileInfo(targetPath).Length;
            _txtGenerationLog.AppendText("[+] Document successfully generated and written to disk!\n");
            _txtGenerationLog.AppendText($"    File: {targetPath}\n");
            // Size is shown in bytes and in KB at 1024 bytes each, so 48213 bytes prints as
            // "48,213 bytes (47.1 KB)".
            _txtGenerationLog.AppendText($"    Size: {fileSize:N0} bytes ({fileSize / 1024.0:N1} KB)\n");
            _txtGenerationLog.AppendText($"    Active Directory Forest: {_env.ActiveDirectory.ForestName} ({_env.ActiveDirectory.ForestMode})\n");
            _txtGenerationLog.AppendText($"    Exchange Schema Level: {_env.ActiveDirectory.ExchangeSchemaPrepLevel}\n");
            _txtGenerationLog.AppendText($"    Documented Exchange Servers: {_env.Servers.Count}\n");
            _txtGenerationLog.AppendText($"    Discovered Mailbox Databases: {_env.Databases.Count}\n");
            _txtGenerationLog.AppendText($"    Total Documented Mailboxes: {_env.Recipients.TotalUserMailboxes:N0}\n");

            // Open is enabled only on this success path, for the file just written.
            _btnOpenDocx.Enabled = true;
            _btnGenerateDocx.Enabled = true;

            // Yes opens the file through the shell as the Open button does, without the existence
            // check, since the file was just written.
            DialogResult openRes = MessageBox.Show($"Word Architecture Specification successfully created!\n\nFile: {targetPath}\nSize: {fileSize:N0} bytes\n\nWould you like to open the document now?", "Document Created", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (openRes == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(targetPath) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Redraws every view from _env: the KPI labels, five inventory grids, questionnaire boxes,
        /// findings grid and status counts. It reads ActiveDirectory, Organization and Recipients
        /// without null checks, so every environment assigned to _env needs them set.
        /// </summary>
        private void LoadEnvironmentIntoUi()
        {
            // Update KPI Panel
            _kpiForest.Text = "AD FOREST\n" + _env.ActiveDirectory.ForestName + "\nMode: " + _env.ActiveDirectory.ForestMode;
            _kpiServers.Text = $"SERVERS\n{_env.Servers.Count} Discovered\n{_env.Organization.InstalledExchangeVersion}";
            // With no DAG the box reads None and DAC Off; otherwise only the first DAG is shown.
            _kpiDag.Text = $"AVAILABILITY\n{(_env.Dags.Count > 0 ? _env.Dags[0].Name : "None")}\nDAC: {(_env.Dags.Count > 0 ? _env.Dags[0].DacMode : "Off")}";
            // N0 formatting shows 14850.4 GB as "14,850 GB Total" in an English culture.
            _kpiDatabases.Text = $"DATABASES\n{_env.Databases.Count} Mailbox DBs\n{_env.Recipients.TotalMailboxStorageGb:N0} GB Total";
            // Only the certificate count comes from _env; the third line is fixed text.
            _kpiCertificates.Text = $"CERTIFICATES\n{_env.Certificates.Count} Active\nDigiCert CA";
            // The Hybrid line shows Connected or No, depending on IsHybridConfigured.
            _kpiRecipients.Text = $"RECIPIENTS\n{_env.Recipients.TotalUserMailboxes:N0} Users\nHybrid: {(_env.Organization.IsHybridConfigured ? "Connected" : "No")}";

            LoadServersGrid();
            LoadDatabasesGrid();
            LoadVDirsGrid();
            LoadCertsGrid();
            LoadConnectorsGrid();
            // Loads the answers from _env, so any answers typed but not saved are replaced.
            LoadQuestionnaireIntoUi();
            LoadAuditIntoUi();

            // The same four counts as the initial strip text, recomputed from _env.
            _statusDetailsLabel.Text = $"{_env.Servers.Count} Servers | {_env.Dags.Count} DAG | {_env.Databases.Count} Databases | {_env.Recipients.TotalUserMailboxes:N0} Mailboxes";
        }

        /// <summary>
        /// Each grid loader first clears its columns, which in a DataGridView also removes every
        /// row, then re-adds the columns and one row per item. The Rows.Add values have to stay in
        /// column order.
        /// </summary>
        private void LoadServersGrid()
        {
            _gridServers.Columns.Clear();
            _gridServers.Columns.Add("Name", "Server Name");
            _gridServers.Columns.Add("Site", "AD Site");
            _gridServers.Columns.Add("Roles", "Roles Installed");
            _gridServers.Columns.Add("Version", "Version & CU");
            _gridServers.Columns.Add("SU", "Security Build");
            _gridServers.Columns.Add("OS", "Operating System");
            _gridServers.Columns.Add("Cpu", "vCPU");
            _gridServers.Columns.Add("Ram", "RAM (GB)");

            foreach (ExchangeServerInfo s in _env.Servers)
            {
                // Version and cumulative update share one column, joined by a space.
                _gridServers.Rows.Add(s.ServerName, s.Site, s.Roles, s.Version + " " + s.CumulativeUpdate, s.SecurityUpdateBuild, s.OperatingSystem, s.CpuCores, s.RamGb);
            }
        }

        private void LoadDatabasesGrid()
        {
            _gridDatabases.Columns.Clear();
            _gridDatabases.Columns.Add("Name", "Database Name");
            _gridDatabases.Columns.Add("Server", "Active Server");
            _gridDatabases.Columns.Add("Size", "Size (GB)");
            _gridDatabases.Columns.Add("Whitespace", "Whitespace (GB)");
            _gridDatabases.Columns.Add("Circular", "Circular Logging");
            _gridDatabases.Columns.Add("Mounted", "Mounted");
            _gridDatabases.Columns.Add("Copies", "Copies Count");
            _gridDatabases.Columns.Add("Paths", "EDB & Log Path");

            foreach (MailboxDatabaseInfo d in _env.Databases)
            {
                // Sizes use N1, so 512.34 shows as 512.3. The copy count is the length of the
                // Copies list, and the EDB and log paths share one column separated by " | ".
                _gridDatabases.Rows.Add(
                    d.Name, 
                    d.Server, 
                    $"{d.DatabaseSizeGb:N1}", 
                    $"{d.AvailableWhiteSpaceGb:N1}", 
                    d.CircularLoggingEnabled ? "Yes" : "No", 
                    d.Mounted ? "Yes" : "No", 
                    d.Copies.Count,
                    d.EdbFilePath + " | " + d.LogFilePath
                );
            }
        }

        private void LoadVDirsGrid()
        {
            _gridVDirs.Columns.Clear();
            _gridVDirs.Columns.Add("Server", "Server");
            _gridVDirs.Columns.Add("Type", "Protocol / Service");
            _gridVDirs.Columns.Add("InternalUrl", "Internal Namespace URL");
            _gridVDirs.Columns.Add("ExternalUrl", "External Namespace URL");
            _gridVDirs.Columns.Add("Auth", "Authentication Methods");

            foreach (VirtualDirectoryInfo v in _env.VirtualDirectories)
            {
                _gridVDirs.Rows.Add(v.ServerName, v.ServiceType, v.InternalUrl, v.ExternalUrl, v.AuthMethods);
            }
        }

        private void LoadCertsGrid()
        {
            _gridCerts.Columns.Clear();
            _gridCerts.Columns.Add("FriendlyName", "Certificate Name");
            _gridCerts.Columns.Add("Subject", "Subject");
            _gridCerts.Columns.Add("SANs", "SANs");
            _gridCerts.Columns.Add("Services", "Bound Services");
            _gridCerts.Columns.Add("Expiry", "Valid Until");
            _gridCerts.Columns.Add("Days", "Days Left");

            foreach (CertificateInfo c in _env.Certificates)
            {
                // SANs are joined with "; ", and the expiry date is printed as yyyy-MM-dd.
                _gridCerts.Rows.Add(c.FriendlyName, c.Subject, string.Join("; ", c.Sans), c.ServicesBound, c.NotAfter.ToString("yyyy-MM-dd"), c.DaysUntilExpiry);
            }
        }

        /// <summary>
        /// Send connectors are listed first, then receive connectors, in the same six columns.
        /// </summary>
        private void LoadConnectorsGrid()
        {
            _gridConnectors.Columns.Clear();
            _gridConnectors.Columns.Add("Type", "Connector Type");
            _gridConnectors.Columns.Add("Name", "Name");
            _gridConnectors.Columns.Add("Address", "Address Space / Bindings");
            _gridConnectors.Columns.Add("SmartHost", "Routing / Remote Ranges");
            _gridConnectors.Columns.Add("MaxSize", "Max Size (MB)");
            _gridConnectors.Columns.Add("Status", "Enabled");

            foreach (SendConnectorInfo sc in _env.SendConnectors)
            {
                // A send connector with no smart hosts shows "DNS MX" in the routing column.
                _gridConnectors.Rows.Add("Send Connector", sc.Name, string.Join("; ", sc.AddressSpaces), sc.SmartHosts.Count > 0 ? string.Join("; ", sc.SmartHosts) : "DNS MX", sc.MaxMessageSizeMb, sc.Enabled ? "Yes" : "No");
            }

            foreach (ReceiveConnectorInfo rc in _env.ReceiveConnectors)
            {
                // For receive connectors the address column holds the bindings and the routing
                // column holds the remote IP ranges.
                _gridConnectors.Rows.Add("Receive Connector", rc.Name, string.Join("; ", rc.Bindings), string.Join("; ", rc.RemoteIpRanges), rc.MaxMessageSizeMb, rc.Enabled ? "Yes" : "No");
            }
        }
    }
}

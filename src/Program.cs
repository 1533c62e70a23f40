/*
 * Serves as the program's entry point and chooses between the Windows Forms UI and a console
 * pipeline. With no arguments, or only --gui, it opens MainForm and returns. Otherwise it parses
 * the options and builds an ArchitectureEnvironment from one source: the built-in baseline, a JSON
 * import, or live Active Directory and Exchange discovery. That single environment object then
 * passes in a fixed order through the questionnaire, the auditor, the Word builder, the optional
 * JSON export and the console summary, and each step reads or changes the same instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExchangeArchReporter.UI;
using ExchangeArchReporter.Models;
using ExchangeArchReporter.Discovery;
using ExchangeArchReporter.Interview;
using ExchangeArchReporter.Analysis;
using ExchangeArchReporter.Document;

namespace ExchangeArchReporter
{
    /// <summary>
    /// Holds Main plus the console helpers for the banner, the help text and the final summary, and
    /// none of them keep state between calls.
    /// </summary>
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);
        /// <summary>
        /// Passing -1 to AttachConsole means the console of the parent process, such as the shell
        /// that launched the executable.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Windows Forms needs the main thread to be single-threaded apartment, so this attribute
        /// must stay for the UI branches to work.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // If no arguments are provided, or --gui argument is specified, run the Graphical User Interface
            if (args.Length == 0 || (args.Length == 1 && args[0].Equals("--gui", StringComparison.OrdinalIgnoreCase)))
            {
                // Both rendering settings must be applied before any form is created, because
                // SetCompatibleTextRenderingDefault throws once a window already exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run blocks until MainForm closes, and the return then keeps the
                // console pipeline from also running.
                Application.Run(new MainForm());
                return;
            }

            // Attach console output if CLI arguments are passed (Windows Forms subsystem reattaches to console)
            if (AttachConsole(ATTACH_PARENT_PROCESS))
            {
                // Standard output and error are reopened as UTF-8 writers with AutoFlush so text
                // shows up in the attached console right away; if this throws, the exception is
                // swallowed and Console keeps its previous writers.
                try
                {
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), System.Text.Encoding.UTF8) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), System.Text.Encoding.UTF8) { AutoFlush = true });
                }
                catch { }
            }

            // The banner prints before the options are parsed, so even the --help output appears
            // below it.
            Console.WriteLine();
            PrintBanner();

            // A null or false value means the option was not given; the later steps test for this
            // instead of using defaults set here.
            string outputPath = null;
            string remoteServer = null;
            string dcServer = null;
            string exportJsonPath = null;
            string importJsonPath = null;
            bool nonInteractive = false;
            bool useBaseline = false;

            // The arguments are walked once from left to right, and a repeated option overwrites
            // its earlier value. Unknown arguments are ignored without a message. A value option
            // uses ++i to consume the following argument, so "-o out.docx -y" sets outputPath to
            // out.docx and then sets nonInteractive; a value option given last leaves its variable
            // null.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Help returns before any discovery or file output, even when other options came
                // before it.
                if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase) || arg.Equals("/?"))
                {
                    PrintHelp();
                    return;
                }
                else if (arg.Equals("--gui", StringComparison.OrdinalIgnoreCase))
                {
                    // Reaching this point means --gui came with other arguments; the UI opens, the
                    // options parsed so far are dropped, and any later arguments are never read.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                    return;
                }
                else if (arg.Equals("--output", StringComparison.OrdinalIgnoreCase) || arg.Equals("-o", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) outputPath = args[++i];
                }
                else if (arg.Equals("--remote-server", StringComparison.OrdinalIgnoreCase) || arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) remoteServer = args[++i];
                }
                else if (arg.Equals("--dc", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) dcServer = args[++i];
                }
                else if (arg.Equals("--export-json", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) exportJsonPath = args[++i];
                }
                else if (arg.Equals("--import-json", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length) importJsonPath = args[++i];
                }
                else if (arg.Equals("--non-interactive", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("-y", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--auto", StringComparison.OrdinalIgnoreCase))
                {
                    nonInteractive = true;
                }
                else if (arg.Equals("--demo", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--baseline", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--sample", StringComparison.OrdinalIgnoreCase))
                {
                    useBaseline = true;
                }
            }

            // Only one source is used, in this order: the baseline flag first, then the import
            // path, then live discovery. For example, "--baseline --import-json x.json" never
            // reads x.json.
            ArchitectureEnvironment env = null;

            // Load Environment Source
            if (useBaseline)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("[*] Initializing complete Enterprise Exchange 2019 / Hybrid Architecture Baseline...");
                Console.ResetColor();
                env = SampleBaselineProvider.CreateEnterpriseBaseline();
            }
            else if (!string.IsNullOrEmpty(importJsonPath))
            {
                Console.WriteLine("[*] Importing discovery environment from JSON: " + importJsonPath);
                // A null result counts as a failed load, and the baseline replaces it so the later
                // steps always get an environment.
                env = SimpleJsonStorage.LoadFromJson(importJsonPath);
                if (env == null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[!] Failed to load environment from JSON. Falling back to baseline.");
                    Console.ResetColor();
                    env = SampleBaselineProvider.CreateEnterpriseBaseline();
                }
            }
            else
            {
                // Live discovery fills one fresh environment, with Active Directory data first and
                // Exchange data added to the same object.
                env = new ArchitectureEnvironment();
                ActiveDirectoryDiscoverer adDiscoverer = new ActiveDirectoryDiscoverer();
                // If it fails (no domain), we gracefully proceed.
                adDiscoverer.Discover(env, dcServer, null, null, null, null);

                ExchangeDiscoverer exDiscoverer = new ExchangeDiscoverer();
                exDiscoverer.Discover(env, remoteServer);

                // Evaluate Zero Server discovery case
                if (env.Servers.Count == 0)
                {
                    Console.WriteLine();
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[!] Notice: No live Exchange servers were detected in the current local environment.");
                    Console.WriteLine("    Populating the baseline multi-site Exchange 2019 topology.");
                    Console.ResetColor();
                    env = SampleBaselineProvider.CreateEnterpriseBaseline();
                }
            }

            Console.WriteLine();

            // Run Architecture Questionnaire Interview
            QuestionnaireEngine interviewEngine = new QuestionnaireEngine();
            // The non-interactive flag is handed to the interview, which the help text describes
            // as skipping prompts in favor of enterprise defaults.
            interviewEngine.RunInterview(env, nonInteractive);

            // Automated Health Check & Gap Analysis
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[*] Running Automated Exchange Architectural Health Check & Gap Analysis...");
            Console.ResetColor();
            // The audit runs on the environment as the interview left it, and the following line
            // reads AuditFindings.Count only after Audit returns.
            ArchitectureAuditor auditor = new ArchitectureAuditor();
            auditor.Audit(env);
            Console.WriteLine(string.Format("    [+] Audit Completed: {0} architectural observations / action items identified.", env.AuditFindings.Count));

            // Determine Output Path
            if (string.IsNullOrEmpty(outputPath))
            {
                // The default name includes local time down to the minute, so two runs in the same
                // minute aim at the same file name.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
                string fileName = "Exchange_Architecture_Specification_" + timestamp + ".docx";
                // The default file goes in the executable's base directory, not the current
                // working directory.
                outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            }

            Console.WriteLine();

            // Generate Word Document
            DocxBuilder builder = new DocxBuilder();
            // The document is written before any JSON export, so the export only happens after
            // GenerateDocument has returned.
            builder.GenerateDocument(env, outputPath);

            // Export JSON if specified
            if (!string.IsNullOrEmpty(exportJsonPath))
            {
                // The export writes the environment after the interview and the audit, so its
                // contents can differ from the discovered or imported data.
                SimpleJsonStorage.SaveToJson(env, exportJsonPath);
                Console.WriteLine("[+] Discovery environment data exported to: " + exportJsonPath);
            }

            // Print Architecture Summary
            PrintSummary(env, outputPath);
        }

        private static void PrintBanner()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n================================================================================\n   MICROSOFT EXCHANGE SERVER INFRASTRUCTURE ARCHITECT & DISCOVERY ENGINE        \n               Enterprise Word Specification Generator (.NET)                   \n================================================================================\n");
            Console.ResetColor();
        }

        private static void PrintHelp()
        {
            Console.WriteLine("Usage: ExchangeArchReporter.exe [options]");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  --gui                       Launch the interactive Windows Forms Graphical UI (Default if run without args).");
            Console.WriteLine("  -o, --output <path>         Output path for the generated Word (.docx) document.");
            Console.WriteLine("  -s, --remote-server <fqdn>  Remote Exchange Server FQDN to query via PowerShell remoting.");
            Console.WriteLine("  --dc <fqdn>                 Explicit Domain Controller for Active Directory queries.");
            Console.WriteLine("  -y, --non-interactive       Skip administrator interview prompts and use enterprise defaults.");
            Console.WriteLine("  --demo, --baseline          Generate architecture document using multi-site enterprise baseline.");
            Console.WriteLine("  --export-json <path>        Export discovered environment objects to JSON file.");
            Console.WriteLine("  --import-json <path>        Load environment objects from JSON file and generate document.");
            Console.WriteLine("  -h, --help                  Display this help message.");
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine("  ExchangeArchReporter.exe                    (Opens the Graphical User Interface)");
            Console.WriteLine("  ExchangeArchReporter.exe --gui              (Opens the Graphical User Interface)");
            Console.WriteLine("  ExchangeArchReporter.exe --baseline --non-interactive -o \"C:\\Reports\\Baseline.docx\"");
        }

        /// <summary>
        /// Path.GetFullPath turns a relative -o path into an absolute one against the current
        /// directory. The N0 format adds group separators with no decimals, so 12500 prints as
        /// "12,500" under an English culture. The summary reads ActiveDirectory and Recipients
        /// directly, so both must be non-null on every path that reaches here.
        /// </summary>
        private static void PrintSummary(ArchitectureEnvironment env, string docPath)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("================================================================================");
            Console.WriteLine("                   ARCHITECTURE GENERATION COMPLETE                             ");
            Console.WriteLine("================================================================================");
            Console.ResetColor();
            Console.WriteLine("  Word Document Generated: " + Path.GetFullPath(docPath));
            Console.WriteLine("  Active Directory Forest: " + env.ActiveDirectory.ForestName + " (" + env.ActiveDirectory.ForestMode + ")");
            Console.WriteLine("  Exchange Schema Level:   " + env.ActiveDirectory.ExchangeSchemaPrepLevel);
            Console.WriteLine($"  Exchange Servers:        {env.Servers.Count} Discovered and Documented");
            Console.WriteLine($"  Mailbox Databases:       {env.Databases.Count} Active EDB Databases ({env.Recipients.TotalMailboxStorageGb:N0} GB)");
            Console.WriteLine($"  Total Mailboxes:         {env.Recipients.TotalUserMailboxes:N0} Users / {env.Recipients.TotalSharedMailboxes:N0} Shared");
            Console.WriteLine($"  Audit Action Items:      {env.AuditFindings.Count} Identified Findings");
            Console.WriteLine("================================================================================");
            Console.WriteLine();
        }
    }
}

/*
 * Runs a console interview that edits, in place, the questionnaire answers held by an
 * ArchitectureEnvironment. RunInterview prints a banner, then either returns at once in
 * non-interactive mode or walks six titled sections, calling PrintSectionHeader before each
 * section and Prompt once per answer field. Prompt shows the field's current value as the default
 * and returns it unchanged on blank input. Whatever the answers object already holds, from its
 * property initializers or from values set earlier, is therefore kept unless the administrator
 * types a replacement.
 */
using System;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Interview
{
    public class QuestionnaireEngine
    {
        /// <summary>
        /// env is not read in non-interactive mode, so a null env only fails once the interactive
        /// path reads env.Questionnaire. A null Questionnaire fails at the first prompt, when its
        /// current value is read as the default.
        /// </summary>
        public void RunInterview(ArchitectureEnvironment env, bool nonInteractive = false)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("================================================================================");
            Console.WriteLine("          EXCHANGE ARCHITECTURE QUESTIONNAIRE - ADMINISTRATOR INTERVIEW         ");
            Console.WriteLine("================================================================================");
            Console.ResetColor();
            Console.WriteLine("This interview gathers critical architectural specifications, operational SLAs,");
            Console.WriteLine("disaster recovery goals, and security governance that cannot be discovered from");
            Console.WriteLine("cmdlets alone. Press [Enter] to accept the recommended default or input custom values.");
            Console.WriteLine();

            // No answer field is assigned on this path and no console input is read; the
            // "baseline" is simply the values the questionnaire object already carries.
            if (nonInteractive)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("[i] Non-interactive mode requested: applying enterprise baseline architectural responses.");
                Console.ResetColor();
                return;
            }

            // This is an alias, not a copy. Each assignment below writes straight into env.
            AdminQuestionnaireAnswers ans = env.Questionnaire;

            PrintSectionHeader("1. DOCUMENT IDENTITY & ORGANIZATION SCOPE");
            // Questions are asked strictly in the order of these assignments. DocumentVersion is
            // never asked, so it always keeps its existing value.
            ans.OrganizationName = Prompt("Organization / Company Legal Name", ans.OrganizationName);
            ans.DocumentAuthor = Prompt("Lead Exchange Solutions Architect / Author", ans.DocumentAuthor);
            ans.TechnicalApprover = Prompt("Technical Reviewer / Approving Authority", ans.TechnicalApprover);
            ans.Classification = Prompt("Document Classification Level", ans.Classification);
            ans.Scope = Prompt("Architecture Environment Scope", ans.Scope);

            PrintSectionHeader("2. BUSINESS REQUIREMENTS, AVAILABILITY & SLAS");
            ans.AvailabilitySla = Prompt("Target Messaging Service Availability SLA", ans.AvailabilitySla);
            ans.RecoveryTimeObjective = Prompt("Recovery Time Objective (RTO)", ans.RecoveryTimeObjective);
            ans.RecoveryPointObjective = Prompt("Recovery Point Objective (RPO)", ans.RecoveryPointObjective);
            ans.PeakBusinessHours = Prompt("Critical Business / Peak Mail Flow Hours", ans.PeakBusinessHours);

            PrintSectionHeader("3. BACKUP, RESTORE & DISASTER RECOVERY ARCHITECTURE");
            ans.BackupVendor = Prompt("Primary Backup Solution & Integration Engine", ans.BackupVendor);
            ans.BackupSchedule = Prompt("Backup Methodology, Frequency & Log Truncation", ans.BackupSchedule);
            ans.SecondarySiteName = Prompt("Secondary Datacenter / Disaster Recovery Site", ans.SecondarySiteName);
            ans.SecondarySiteStrategy = Prompt("DR Failover Strategy & Database Lag Topology", ans.SecondarySiteStrategy);
            ans.InterSiteBandwidth = Prompt("Inter-Datacenter WAN Bandwidth & Latency", ans.InterSiteBandwidth);

            PrintSectionHeader("4. NETWORK PERIMETER, EMAIL SECURITY & LOAD BALANCING");
            ans.MailHygieneVendor = Prompt("External Mail Gateway / Anti-Spam Hygiene Solution", ans.MailHygieneVendor);
            ans.LoadBalancerVendor = Prompt("Client Access Load Balancer Solution", ans.LoadBalancerVendor);
            ans.LoadBalancerModel = Prompt("Load Balancer Deployment Model & Health Checking", ans.LoadBalancerModel);
            ans.ExternalNamespaceModel = Prompt("External/Internal DNS Namespace Design", ans.ExternalNamespaceModel);
            ans.PublicDnsProvider = Prompt("Authoritative External DNS Provider", ans.PublicDnsProvider);

            PrintSectionHeader("5. SECURITY, RETENTION POLICIES & COMPLIANCE GOVERNANCE");
            ans.RetentionPolicySummary = Prompt("Messaging Retention Policy & Legal Hold Requirement", ans.RetentionPolicySummary);
            ans.DkimDmarcSpfStatus = Prompt("Email Authentication Enforcement (SPF, DKIM, DMARC)", ans.DkimDmarcSpfStatus);
            ans.AdminAccessTiering = Prompt("Administrative Access Model & Tiering Control", ans.AdminAccessTiering);
            ans.PatchingCadence = Prompt("Exchange CU & Security Update (SU) Patching Cadence", ans.PatchingCadence);

            PrintSectionHeader("6. MICROSOFT 365 & HYBRID FUTURE ROADMAP");
            ans.StrategicRoadmap = Prompt("Strategic 2-to-3 Year Cloud & Hybrid Migration Target", ans.StrategicRoadmap);
            // The growth rate is stored as free text exactly as typed; "18" and "18%" are both
            // accepted, and nothing parses or range-checks the value.
            ans.AnnualGrowthRatePct = Prompt("Projected Annual Mailbox Storage Growth Rate", ans.AnnualGrowthRatePct);

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("[+] Administrator Architecture Interview completed successfully.");
            Console.ResetColor();
        }

        /// <summary>
        /// The color is reset after the title so the prompt text that follows is not left in
        /// yellow.
        /// </summary>
        private static void PrintSectionHeader(string title)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("--- " + title + " ---");
            Console.ResetColor();
        }

        /// <summary>
        /// Writes the label, then on the next line the default in dark gray between brackets, then
        /// waits for one line of input. For a label X and default D, the screen shows "X" and then
        /// "  [Default: D] &gt; ".
        /// </summary>
        private static string Prompt(string label, string defaultValue)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(label + "\n  [Default: ");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write(defaultValue);
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("] > ");
            Console.ResetColor();

            // ReadLine returns null once input is exhausted, for example with redirected input.
            // IsNullOrWhiteSpace treats that like an empty line, so every remaining question then
            // keeps its default.
            string input = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(input))
            {
                return defaultValue;
            }
            // Only leading and trailing whitespace is removed: "  99.9% uptime  " is stored as
            // "99.9% uptime".
            return input.Trim();
        }
    }
}

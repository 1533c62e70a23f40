/*
 * Collects Active Directory topology (forest, sites, subnets, domains, domain controllers, FSMO
 * owners, forest level) and the Exchange AD prep objectVersion into env.ActiveDirectory, and
 * returns counts and a status in an AdDiscoveryResult. Discover first runs a connectivity probe
 * that picks one strategy: an explicit DC, the domain-joined machine context, a credential-bound
 * LDAP path, or offline. It then dispatches to either a Forest-API pass (PopulateForest) or a raw
 * LDAP pass over the configuration partition. If the primary pass returns false and was not
 * already LDAP, the collections are cleared and the LDAP pass runs instead. The credentials that
 * Discover stores in instance fields are read by every helper that opens a DirectoryEntry, so
 * these helpers depend on Discover having set them for the current call.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Discovery
{
    public class ActiveDirectoryDiscoverer
    {
        /// <summary>
        /// Set at the start of each Discover call and read by every later bind. Credentials count
        /// as present only when both the username and the password are non-blank (see
        /// HasExplicitCredentials).
        /// </summary>
        private string _username;
        private string _password;
        /// <summary>
        /// Read only by TryLocateDcFromCredentials. When it is empty, the domain is taken from the
        /// username instead.
        /// </summary>
        private string _domain;

        /// <summary>
        /// Applies to each port separately. An explicit DC is probed on both 389 and 3268, so an
        /// unreachable host can cost about 2 × 2000 ms before the cascade moves on.
        /// </summary>
        private const int PortProbeTimeoutMs = 2000;

        /// <summary>
        /// Entry point. explicitDc, username, password and domain are all optional. When no
        /// logCallback is given, messages go to the console with per-level colours.
        /// </summary>
        public AdDiscoveryResult Discover(ArchitectureEnvironment env, string explicitDc = null,
            string username = null, string password = null, string domain = null,
            Action<string, AdLogLevel> logCallback = null)
        {
            _username = username;
            _password = password;
            _domain = domain;
            // Every helper receives this same delegate, so a caller-supplied callback captures all
            // progress and warning output.
            Action<string, AdLogLevel> log = logCallback ?? ((m, l) => WriteConsole(m, l));
            AdDiscoveryResult result = new AdDiscoveryResult();

            log("=== Active Directory Discovery Engine v2 - Multi-Strategy Cascade ===", AdLogLevel.Info);

            log("[1/4] Running pre-flight connectivity probe...", AdLogLevel.Info);
            // The probe decides which strategy runs and which DC name (possibly null) later binds
            // use. The strategy is recorded on the result before any directory query runs.
            AdConnectionProbeResult probe = ProbeConnectivity(explicitDc, log);
            result.Strategy = probe.Strategy;
            result.ProbeResult = probe;

            log($"      Best strategy selected: {probe.Strategy} — {probe.Message}", AdLogLevel.Info);

            // Offline returns early. The counts stay zero, and neither the fallback nor the
            // Exchange configuration query is attempted.
            if (probe.Strategy == AdConnectionStrategy.Offline)
            {
                log("[!] No Active Directory connectivity available. Environment is offline or standalone.", AdLogLevel.Warning);
                log("    The application will use the enterprise baseline topology for document generation.", AdLogLevel.Warning);
                result.Success = false;
                result.FailureReason = probe.Message;
                return result;
            }

            log($"[2/4] Executing {probe.Strategy} discovery against: {probe.ResolvedDc ?? "current domain"}...", AdLogLevel.Info);

            // ExecuteDiscovery returns false only when a strategy throws or the strategy has no
            // handler. The Forest-based routes return true once PopulateForest completes, and the
            // LDAP route returns true even if its sub-enumerations only logged warnings.
            bool primaryDiscoverySuccess = ExecuteDiscovery(env, probe, log, result);

            // ----- Fallback: LDAP DirectoryEntry when Forest API failed but LDAP might still work -----
            if (!primaryDiscoverySuccess && probe.Strategy != AdConnectionStrategy.LdapDirectoryEntry)
            {
                // This fallback runs only when the primary pass failed and was not already LDAP.
                // If ResolvedDc and explicitDc are both null, the LDAP pass binds serverless to
                // the current domain.
                log("[3/4] Primary strategy produced partial results. Attempting LDAP DirectoryEntry fallback...", AdLogLevel.Warning);
                AdConnectionProbeResult ldapProbe = new AdConnectionProbeResult
                {
                    Strategy = AdConnectionStrategy.LdapDirectoryEntry,
                    ResolvedDc = probe.ResolvedDc ?? explicitDc,
                    Success = true
                };
                // The fallback reads the whole topology again, so whatever the failed pass added
                // is dropped first rather than listed and counted twice.
                env.ActiveDirectory.Sites.Clear();
                env.ActiveDirectory.Domains.Clear();
                env.ActiveDirectory.DomainControllers.Clear();
                // The counts are zeroed together with the lists, so the totals reported below
                // describe only the LDAP pass.
                result.SitesFound = result.DomainsFound = result.ServersFound = 0;
                // The return value is ignored here. Whether discovery succeeded is decided below
                // from the counts alone.
                ExecuteDiscovery(env, ldapProbe, log, result);
            }
            else
            {
                log("[3/4] Primary strategy succeeded — no fallback required.", AdLogLevel.Success);
            }

            // ----- Exchange-specific AD configuration partition -----
            log("[4/4] Querying Exchange AD Configuration Partition (Schema Prep Level, Org CN)...", AdLogLevel.Info);
            // Runs whichever path was taken and uses the probe's DC, not any fallback DC. A null
            // DC means serverless RootDSE binding.
            DiscoverExchangeAdConfiguration(env, probe.ResolvedDc, log);

            // Any non-zero count counts as success. For example, an LDAP pass that finds 2 sites
            // but 0 domains and 0 DCs still sets Success to true.
            if (result.DomainsFound > 0 || result.ServersFound > 0 || result.SitesFound > 0)
            {
                log($"[+] Active Directory Discovery Complete: {result.DomainsFound} Domain(s), {result.SitesFound} Site(s), {result.ServersFound} DC(s).", AdLogLevel.Success);
                result.Success = true;
            }
            else
            {
                log("[!] Discovery returned no results. Baseline topology will supplement the document.", AdLogLevel.Warning);
                result.Success = false;
                result.FailureReason = "No AD objects retrieved — likely insufficient permissions or unreachable DC.";
            }

            return result;
        }

        /// <summary>
        /// Tries the strategies in the order A (explicit DC), B (domain-joined machine), C
        /// (credential LDAP), D (offline). It returns the first one that applies, so an explicit DC
        /// that answers on either port wins even on a domain-joined machine.
        /// </summary>
        private AdConnectionProbeResult ProbeConnectivity(string explicitDc, Action<string, AdLogLevel> log)
        {
            // Strategy A: Explicit DC specified by user
            if (!string.IsNullOrEmpty(explicitDc))
            {
                log($"      [A] Probing explicit DC: {explicitDc}...", AdLogLevel.Info);
                // Both ports are probed even when 389 answers, so this step always costs two
                // probes.
                bool tcp389 = ProbePort(explicitDc, 389);
                bool tcp3268 = ProbePort(explicitDc, 3268);
                // When both ports answer, the message reports 389.
                if (tcp389 || tcp3268)
                {
                    AdConnectionStrategy strat = HasExplicitCredentials()
                        ? AdConnectionStrategy.ExplicitDcWithCredentials
                        : AdConnectionStrategy.ExplicitDcCurrentCredentials;
                    return new AdConnectionProbeResult
                    {
                        Strategy = strat,
                        Success = true,
                        ResolvedDc = explicitDc,
                        Message = $"Explicit DC reachable on port {(tcp389 ? 389 : 3268)} (latency OK)"
                    };
                }
                // Without credentials, the explicit DC is dropped here and the cascade continues
                // with the domain-join check. Any DC returned after that comes from DNS or from
                // the credentials.
                log($"      [!] Explicit DC {explicitDc} ports 389/3268 unreachable. Trying credential-based LDAP...", AdLogLevel.Warning);

                // Strategy C variant: explicit DC but LDAP fails -> fall back to credential LDAP
                if (HasExplicitCredentials())
                {
                    // Chosen without any successful connection test. Whether the bind works is
                    // only learned when the LDAP pass runs.
                    return new AdConnectionProbeResult
                    {
                        Strategy = AdConnectionStrategy.LdapDirectoryEntry,
                        Success = true,
                        ResolvedDc = explicitDc,
                        Message = $"TCP probe blocked by firewall — attempting LDAP DirectoryEntry with credentials"
                    };
                }
            }

            // Strategy B: Implicit domain context via machine security context
            log($"      [B] Probing implicit domain join (current machine security context)...", AdLogLevel.Info);
            // True from either WMI or the USERDNSDOMAIN fallback, so a non-joined machine whose
            // variable is set can also take this route.
            if (IsMachineDomainJoined())
            {
                // May be null. In that case the Forest-API pass uses the current forest anyway,
                // and the later Exchange query binds serverless.
                string resolvedDc = LocateDcViaDns(log);
                return new AdConnectionProbeResult
                {
                    Strategy = AdConnectionStrategy.ImplicitDomainContext,
                    Success = true,
                    ResolvedDc = resolvedDc,
                    Message = "Machine is domain-joined — using implicit security context"
                };
            }
            log($"      [B] Machine is NOT domain-joined (workgroup/standalone).", AdLogLevel.Warning);

            // Strategy C: Last-resort LDAP with credentials
            if (HasExplicitCredentials())
            {
                log($"      [C] Credentials available — attempting to locate DC via LDAP DirectoryEntry...", AdLogLevel.Info);
                // Returns the bound object's dnsHostName, the domain string when that attribute is
                // absent, or null if the bind throws. Only null falls through to offline.
                string ldapDc = TryLocateDcFromCredentials(log);
                if (!string.IsNullOrEmpty(ldapDc))
                {
                    return new AdConnectionProbeResult
                    {
                        Strategy = AdConnectionStrategy.LdapDirectoryEntry,
                        Success = true,
                        ResolvedDc = ldapDc,
                        Message = $"DC located via credential-authenticated LDAP: {ldapDc}"
                    };
                }
            }

            // Strategy D: Offline fallback
            log($"      [D] All connectivity strategies exhausted. Switching to offline mode.", AdLogLevel.Warning);
            // Offline carries no ResolvedDc, and Success is false.
            return new AdConnectionProbeResult
            {
                Strategy = AdConnectionStrategy.Offline,
                Success = false,
                Message = "Machine is not domain-joined, no explicit DC/credentials provided, and no reachable LDAP endpoint detected."
            };
        }

        /// <summary>
        /// Every exception thrown by a strategy is caught here and turned into false plus
        /// FailureReason. Any sites, domains or DCs added before the throw stay in env, which is
        /// why Discover clears them before the LDAP fallback.
        /// </summary>
        private bool ExecuteDiscovery(ArchitectureEnvironment env, AdConnectionProbeResult probe,
            Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            try
            {
                switch (probe.Strategy)
                {
                    case AdConnectionStrategy.ImplicitDomainContext:
                        return DiscoverViaImplicitContext(env, log, result);
                    case AdConnectionStrategy.ExplicitDcCurrentCredentials:
                        return DiscoverViaExplicitDcCurrentCredentials(env, probe.ResolvedDc, log, result);
                    case AdConnectionStrategy.ExplicitDcWithCredentials:
                        return DiscoverViaExplicitDcWithCredentials(env, probe.ResolvedDc, log, result);
                    case AdConnectionStrategy.LdapDirectoryEntry:
                        return DiscoverViaLdapDirectoryEntry(env, probe.ResolvedDc, log, result);
                    // Covers Offline and any strategy value that has no handler.
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                log($"    [!] Discovery strategy {probe.Strategy} threw exception: {ex.GetType().Name}: {ex.Message}", AdLogLevel.Warning);
                result.FailureReason = ex.Message;
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Strategy B: Implicit context — machine is domain-joined
        // ------------------------------------------------------------------
        private bool DiscoverViaImplicitContext(ArchitectureEnvironment env, Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            // A Forest context with no name resolves the forest of the current security context.
            // The probe's ResolvedDc is not used on this route.
            Forest forest = Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest));
            PopulateForest(env, forest, log, result);
            return true;
        }

        // ------------------------------------------------------------------
        // Strategy A (current creds): explicit DC target with implicit creds
        // ------------------------------------------------------------------
        private bool DiscoverViaExplicitDcCurrentCredentials(ArchitectureEnvironment env, string dc, Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            // The named server is bound only to learn its forest name. The forest is then reopened
            // by name, so the remaining Forest-API queries may be answered by other DCs.
            DomainController dcEntry = DomainController.GetDomainController(
                new DirectoryContext(DirectoryContextType.DirectoryServer, dc));
            Forest forest = Forest.GetForest(
                new DirectoryContext(DirectoryContextType.Forest, dcEntry.Domain.Forest.Name));
            PopulateForest(env, forest, log, result);
            return true;
        }

        // ------------------------------------------------------------------
        // Strategy A (with creds): explicit DC target with explicit creds
        // ------------------------------------------------------------------
        private bool DiscoverViaExplicitDcWithCredentials(ArchitectureEnvironment env, string dc, Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            // The same explicit credentials are used for both the server context and the forest
            // context, so both binds must accept them.
            DirectoryContext dcCtx = new DirectoryContext(DirectoryContextType.DirectoryServer, dc, _username, _password);
            DomainController dcEntry = DomainController.GetDomainController(dcCtx);
            string forestName = dcEntry.Domain.Forest.Name;
            DirectoryContext forestCtx = new DirectoryContext(DirectoryContextType.Forest, forestName, _username, _password);
            Forest forest = Forest.GetForest(forestCtx);
            PopulateForest(env, forest, log, result);
            return true;
        }

        // ------------------------------------------------------------------
        // Strategy C: LDAP DirectoryEntry — last resort
        // ------------------------------------------------------------------
        private bool DiscoverViaLdapDirectoryEntry(ArchitectureEnvironment env, string dc, Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            // With no DC, this binds serverless to the RootDSE of the caller's domain. With a DC,
            // the query goes to that server.
            string ldapRoot = string.IsNullOrEmpty(dc) ? "LDAP://RootDSE" : $"LDAP://{dc}/RootDSE";

            // These flags are used only when both credentials are set. Otherwise the entry binds
            // with the current security context.
            AuthenticationTypes authTypes = AuthenticationTypes.Secure | AuthenticationTypes.ServerBind;
            DirectoryEntry rootDse = HasExplicitCredentials()
                ? new DirectoryEntry(ldapRoot, _username, _password, authTypes)
                : new DirectoryEntry(ldapRoot);

            using (rootDse)
            {
                // Each attribute may come back null. NcToDnsName maps null to "", so missing
                // values yield empty forest and domain names rather than exceptions.
                string configNc = rootDse.Properties["configurationNamingContext"].Value as string;
                string defaultNc = rootDse.Properties["defaultNamingContext"].Value as string;
                string rootDomNc = rootDse.Properties["rootDomainNamingContext"].Value as string;
                string schemaNc = rootDse.Properties["schemaNamingContext"].Value as string;

                // Keeps only the DC= components. For example, "DC=one,DC=two" becomes "one.two".
                string rootDomainDns = NcToDnsName(rootDomNc);
                string defaultDomainDns = NcToDnsName(defaultNc);
                string dnsHostName = rootDse.Properties["dnsHostName"].Value as string;

                env.ActiveDirectory.ForestName = rootDomainDns;
                env.ActiveDirectory.RootDomain = rootDomainDns;
                env.ActiveDirectory.ConfigurationNamingContext = configNc;

                log($"    [+] Forest: {rootDomainDns}", AdLogLevel.Success);
                log($"    [+] Default Domain: {defaultDomainDns}", AdLogLevel.Success);
                // The enumerations that follow run in a required order. Sites come first because
                // the DC pass attaches host names to sites already in env.ActiveDirectory.Sites.
                // The forest level is read before domains because each domain copies ForestMode.
                log($"    [+] Responding DC: {dnsHostName}", AdLogLevel.Success);

                // Enumerate sites
                EnumerateSitesFromLdap(env, dc, configNc, log, result);
                // Enumerate DCs
                EnumerateDcsFromLdap(env, dc, configNc, log, result);
                // Get forest functional level from configuration partition; each domain below
                // takes it as its domain mode.
                TryReadForestLevel(env, dc, configNc, log);
                // Enumerate domain partitions
                EnumerateDomainsFromLdap(env, dc, configNc, defaultNc, log, result);
            }
            // Returns true even if every sub-enumeration failed, because each one catches and logs
            // its own errors. The outcome then rests on the counts.
            return true;
        }

        /// <summary>
        /// Runs a one-level search of CN=Sites for site objects. Each hit becomes an AdSiteInfo
        /// filled with its subnets and added to env, and SitesFound rises by one per site. Any
        /// failure logs a warning and keeps the sites already added.
        /// </summary>
        private void EnumerateSitesFromLdap(ArchitectureEnvironment env, string dc, string configNc,
            Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            try
            {
                string sitesDn = string.IsNullOrEmpty(dc)
                    ? $"LDAP://CN=Sites,{configNc}"
                    : $"LDAP://{dc}/CN=Sites,{configNc}";

                // CreateDirectoryEntry applies the explicit credentials when both are set,
                // matching the RootDSE bind.
                using (DirectoryEntry siteContainer = CreateDirectoryEntry(sitesDn))
                using (DirectorySearcher searcher = new DirectorySearcher(siteContainer,
                    "(objectClass=site)",
                    new[] { "name", "description", "location" }))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    // A page size turns on paged results, so sites beyond a single-response limit
                    // are still returned.
                    searcher.PageSize = 1000;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            string siteName = GetProp(sr, "name");
                            // Uses the first non-null of description, then location, then a fixed
                            // label.
                            string siteDesc = GetProp(sr, "description") ?? GetProp(sr, "location") ?? "Active Directory Site";
                            AdSiteInfo site = new AdSiteInfo { Name = siteName, Description = siteDesc };

                            // Enumerate subnets for this site
                            EnumerateSubnetsForSite(env, dc, configNc, siteName, site, log);

                            env.ActiveDirectory.Sites.Add(site);
                            result.SitesFound++;
                            log($"    [+] AD Site: {siteName} ({site.Subnets.Count} subnets)", AdLogLevel.Success);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log($"    [!] Sites enumeration warning: {ex.Message}", AdLogLevel.Warning);
            }
        }

        /// <summary>
        /// Finds subnet objects whose siteObject equals the site's DN, built from siteName and
        /// configNc. For example, site "Hub" with configNc "CN=Configuration,DC=one,DC=two" matches
        /// subnets whose siteObject is "CN=Hub,CN=Sites,CN=Configuration,DC=one,DC=two". Subnet
        /// names go straight into site.Subnets.
        /// </summary>
        private void EnumerateSubnetsForSite(ArchitectureEnvironment env, string dc, string configNc,
            string siteName, AdSiteInfo site, Action<string, AdLogLevel> log)
        {
            try
            {
                string subnetsDn = string.IsNullOrEmpty(dc)
                    ? $"LDAP://CN=Subnets,CN=Sites,{configNc}"
                    : $"LDAP://{dc}/CN=Subnets,CN=Sites,{configNc}";

                using (DirectoryEntry subnetContainer = CreateDirectoryEntry(subnetsDn))
                using (DirectorySearcher searcher = new DirectorySearcher(subnetContainer,
                    $"(&(objectClass=subnet)(siteObject=CN={siteName},CN=Sites,{configNc}))",
                    new[] { "name", "description" }))
                {
                    // Subnet objects are searched directly under CN=Subnets, so a one-level scope
                    // is used.
                    searcher.SearchScope = SearchScope.OneLevel;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            string subnetName = GetProp(sr, "name");
                            // Entries without a name are skipped rather than added as blanks.
                            if (!string.IsNullOrEmpty(subnetName))
                                site.Subnets.Add(subnetName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log($"    [!] Subnet enumeration warning for site {siteName}: {ex.Message}", AdLogLevel.Warning);
            }
        }

        /// <summary>
        /// Searches the whole Sites subtree for server objects and records each hit as a
        /// DomainControllerInfo with fixed OS and role text. ServersFound rises by one per hit.
        /// Because the list is cleared before this fallback, entries from a failed Forest pass are
        /// not duplicated.
        /// </summary>
        private void EnumerateDcsFromLdap(ArchitectureEnvironment env, string dc, string configNc,
            Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            try
            {
                string sitesDn = string.IsNullOrEmpty(dc)
                    ? $"LDAP://CN=Sites,{configNc}"
                    : $"LDAP://{dc}/CN=Sites,{configNc}";

                using (DirectoryEntry siteContainer = CreateDirectoryEntry(sitesDn))
                using (DirectorySearcher searcher = new DirectorySearcher(siteContainer,
                    "(objectClass=server)",
                    new[] { "name", "dNSHostName", "serverReference" }))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PageSize = 1000;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            string name = GetProp(sr, "name");
                            // Falls back to the plain name when the object has no dNSHostName, so
                            // Fqdn and the site's server entry may be a short name.
                            string dnsName = GetProp(sr, "dNSHostName") ?? name;
                            string ldapPath = sr.Path;

                            // Extract site name from DN: CN=SERVERNAME,CN=Servers,CN=Site,CN=Sites,...
                            string siteName = ExtractSiteFromDn(ldapPath);

                            DomainControllerInfo ctrl = new DomainControllerInfo
                            {
                                Name = name,
                                Fqdn = dnsName,
                                SiteName = siteName,
                                IpAddress = ResolveHostname(dnsName),
                                OperatingSystem = "Windows Server (LDAP discovered)",
                                FsmoRoles = "Standard DC"
                            };
                            env.ActiveDirectory.DomainControllers.Add(ctrl);

                            // Matches site names exactly and case-sensitively against sites from
                            // the earlier site pass. If that pass failed, no site is linked, but
                            // the DC is still recorded.
                            AdSiteInfo siteMatch = env.ActiveDirectory.Sites.Find(s => s.Name == siteName);
                            // The Contains check keeps a host from being listed twice under the
                            // same site.
                            if (siteMatch != null && !siteMatch.Servers.Contains(dnsName))
                                siteMatch.Servers.Add(dnsName);

                            result.ServersFound++;
                            log($"    [+] DC: {name} (Site: {siteName}, FQDN: {dnsName})", AdLogLevel.Success);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log($"    [!] DC enumeration warning: {ex.Message}", AdLogLevel.Warning);
            }
        }

        /// <summary>
        /// Searches CN=Partitions for crossRef entries and records each one that has a dnsRoot as a
        /// DomainInfo, incrementing DomainsFound. Its FSMO text is a placeholder until
        /// TryResolveFsmoForDomain can replace the PDC field.
        /// </summary>
        private void EnumerateDomainsFromLdap(ArchitectureEnvironment env, string dc, string configNc,
            string defaultNc, Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            try
            {
                string partitionsDn = string.IsNullOrEmpty(dc)
                    ? $"LDAP://CN=Partitions,{configNc}"
                    : $"LDAP://{dc}/CN=Partitions,{configNc}";

                using (DirectoryEntry partitionsContainer = CreateDirectoryEntry(partitionsDn))
                using (DirectorySearcher searcher = new DirectorySearcher(partitionsContainer,
                    "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=3))",
                    new[] { "name", "dnsRoot", "nCName", "fSMORoleOwner" }))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            string dnsRoot = GetProp(sr, "dnsRoot");
                            string ncName = GetProp(sr, "nCName");
                            // crossRefs without a dnsRoot are skipped and not counted.
                            if (!string.IsNullOrEmpty(dnsRoot))
                            {
                                DomainInfo domInfo = new DomainInfo
                                {
                                    Name = dnsRoot,
                                    NetBiosName = GetProp(sr, "name") ?? dnsRoot.Split('.')[0].ToUpper(),
                                    DomainMode = env.ActiveDirectory.ForestMode,
                                    PdcEmulator = "Queried via LDAP Partitions",
                                    RidMaster = "Queried via LDAP Partitions",
                                    InfrastructureMaster = "Queried via LDAP Partitions"
                                };

                                // Try to read FSMO roles from the domain partition
                                TryResolveFsmoForDomain(domInfo, dc, ncName, log);

                                env.ActiveDirectory.Domains.Add(domInfo);
                                result.DomainsFound++;
                                log($"    [+] Domain: {dnsRoot} (NetBIOS: {domInfo.NetBiosName})", AdLogLevel.Success);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Adds the default-NC domain only when the failure happened before any domain was
                // added. For example, "DC=one,DC=two" yields Name "one.two" and NetBiosName "ONE".
                // Its FSMO fields are left unset.
                log($"    [!] Domain enumeration warning: {ex.Message}", AdLogLevel.Warning);
                // Minimal fallback: at least record the default NC domain
                if (env.ActiveDirectory.Domains.Count == 0 && !string.IsNullOrEmpty(defaultNc))
                {
                    env.ActiveDirectory.Domains.Add(new DomainInfo
                    {
                        Name = NcToDnsName(defaultNc),
                        NetBiosName = NcToDnsName(defaultNc).Split('.')[0].ToUpper(),
                        DomainMode = env.ActiveDirectory.ForestMode
                    });
                    result.DomainsFound++;
                }
            }
        }

        /// <summary>
        /// Binds to the domain head object named by the crossRef's nCName and reads its
        /// fSMORoleOwner. Only PdcEmulator is overwritten; the RID and infrastructure fields keep
        /// their placeholder text. Every error is swallowed, so a failed read leaves the
        /// placeholders as they are.
        /// </summary>
        private void TryResolveFsmoForDomain(DomainInfo domInfo, string dc, string ncName, Action<string, AdLogLevel> log)
        {
            try
            {
                string domainDn = string.IsNullOrEmpty(dc)
                    ? $"LDAP://{ncName}"
                    : $"LDAP://{dc}/{ncName}";

                using (DirectoryEntry domEntry = CreateDirectoryEntry(domainDn))
                {
                    string fsmoOwner = domEntry.Properties["fSMORoleOwner"].Value as string;
                    if (!string.IsNullOrEmpty(fsmoOwner))
                    {
                        // fSMORoleOwner is a DN — extract server name
                        string ownerDc = ExtractDcNameFromFsmo(fsmoOwner);
                        domInfo.PdcEmulator = ownerDc;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads msDS-Behavior-Version on the Partitions container and stores the mapped name in
        /// ForestMode. A missing value or any error leaves ForestMode unchanged and logs nothing.
        /// </summary>
        private void TryReadForestLevel(ArchitectureEnvironment env, string dc, string configNc,
            Action<string, AdLogLevel> log)
        {
            try
            {
                string partitionsDn = string.IsNullOrEmpty(dc)
                    ? $"LDAP://CN=Partitions,{configNc}"
                    : $"LDAP://{dc}/CN=Partitions,{configNc}";

                using (DirectoryEntry partEntry = CreateDirectoryEntry(partitionsDn))
                {
                    object behaviorVersion = partEntry.Properties["msDS-Behavior-Version"].Value;
                    if (behaviorVersion != null)
                    {
                        // Convert.ToInt32 accepts the boxed integer value from the property
                        // collection.
                        int level = Convert.ToInt32(behaviorVersion);
                        env.ActiveDirectory.ForestMode = ResolveForestFunctionalLevel(level);
                        log($"    [+] Forest Functional Level: {env.ActiveDirectory.ForestMode} (raw: {level})", AdLogLevel.Success);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Forest-API route. Copies the forest name, mode, root domain and forest-wide role owners,
        /// then every site with its subnets and servers, then every domain with its DCs. Counts go
        /// up as items are added. An exception partway through leaves partial data in env and
        /// propagates to ExecuteDiscovery.
        /// </summary>
        private void PopulateForest(ArchitectureEnvironment env, Forest forest, Action<string, AdLogLevel> log, AdDiscoveryResult result)
        {
            env.ActiveDirectory.ForestName = forest.Name;
            env.ActiveDirectory.ForestMode = forest.ForestMode.ToString();
            env.ActiveDirectory.RootDomain = forest.RootDomain.Name;
            // A null role owner is recorded as "Unknown", which no DC name will match in the role
            // checks below.
            env.ActiveDirectory.SchemaMasterDc = forest.SchemaRoleOwner?.Name ?? "Unknown";
            env.ActiveDirectory.DomainNamingMasterDc = forest.NamingRoleOwner?.Name ?? "Unknown";

            log($"    [+] Forest: {forest.Name} ({forest.ForestMode})", AdLogLevel.Success);
            log($"    [+] Schema Master: {env.ActiveDirectory.SchemaMasterDc}", AdLogLevel.Success);

            foreach (ActiveDirectorySite site in forest.Sites)
            {
                AdSiteInfo siteInfo = new AdSiteInfo
                {
                    Name = site.Name,
                    Description = string.IsNullOrEmpty(site.Location) ? "Active Directory Site" : site.Location
                };
                foreach (ActiveDirectorySubnet subnet in site.Subnets)
                    siteInfo.Subnets.Add(subnet.Name);
                foreach (DirectoryServer server in site.Servers)
                    siteInfo.Servers.Add(server.Name);

                env.ActiveDirectory.Sites.Add(siteInfo);
                result.SitesFound++;
                log($"    [+] Site: {site.Name} ({siteInfo.Subnets.Count} subnets, {siteInfo.Servers.Count} servers)", AdLogLevel.Success);
            }

            foreach (Domain domain in forest.Domains)
            {
                DomainInfo domInfo = new DomainInfo
                {
                    Name = domain.Name,
                    DomainMode = domain.DomainMode.ToString(),
                    PdcEmulator = domain.PdcRoleOwner?.Name ?? "Unknown",
                    RidMaster = domain.RidRoleOwner?.Name ?? "Unknown",
                    InfrastructureMaster = domain.InfrastructureRoleOwner?.Name ?? "Unknown"
                };
                env.ActiveDirectory.Domains.Add(domInfo);
                result.DomainsFound++;

                foreach (DomainController dc in domain.DomainControllers)
                {
                    DomainControllerInfo ctrl = new DomainControllerInfo
                    {
                        Name = dc.Name.Split('.')[0],
                        Fqdn = dc.Name,
                        IpAddress = dc.IPAddress,
                        SiteName = dc.SiteName,
                        OperatingSystem = dc.OSVersion,
                        IsGlobalCatalog = dc.IsGlobalCatalog()
                    };
                    // Builds role labels by comparing the DC's full name case-insensitively with
                    // each owner name. A DC matching both the PDC owner and the schema owner gets
                    // "PDC Emulator, Schema Master". A DC matching none gets "Standard DC".
                    List<string> roles = new List<string>();
                    if (dc.Name.Equals(domInfo.PdcEmulator, StringComparison.OrdinalIgnoreCase))
                        roles.Add("PDC Emulator");
                    if (dc.Name.Equals(domInfo.RidMaster, StringComparison.OrdinalIgnoreCase))
                        roles.Add("RID Master");
                    if (dc.Name.Equals(domInfo.InfrastructureMaster, StringComparison.OrdinalIgnoreCase))
                        roles.Add("Infrastructure Master");
                    if (dc.Name.Equals(env.ActiveDirectory.SchemaMasterDc, StringComparison.OrdinalIgnoreCase))
                        roles.Add("Schema Master");
                    if (dc.Name.Equals(env.ActiveDirectory.DomainNamingMasterDc, StringComparison.OrdinalIgnoreCase))
                        roles.Add("Naming Master");
                    ctrl.FsmoRoles = roles.Count > 0 ? string.Join(", ", roles) : "Standard DC";

                    env.ActiveDirectory.DomainControllers.Add(ctrl);
                    result.ServersFound++;
                    log($"    [+] DC: {ctrl.Name} ({ctrl.SiteName}, GC: {ctrl.IsGlobalCatalog})", AdLogLevel.Success);
                }
            }
        }

        /// <summary>
        /// Queries the Exchange container in the configuration partition:
        /// CN=Microsoft Exchange,CN=Services,&lt;ConfigurationNC&gt;
        /// Extracts the AD Prep objectVersion and resolves it to a prep level.
        /// </summary>
        private void DiscoverExchangeAdConfiguration(ArchitectureEnvironment env, string dc, Action<string, AdLogLevel> log)
        {
            // The outer try covers the RootDSE read, and the inner try covers the Exchange
            // container. Each failure is logged with its own message and never reaches Discover.
            try
            {
                string configNc = null;

                // Try to get configurationNamingContext from RootDSE
                string rootDseLdap = string.IsNullOrEmpty(dc) ? "LDAP://RootDSE" : $"LDAP://{dc}/RootDSE";
                using (DirectoryEntry rootDse = CreateDirectoryEntry(rootDseLdap))
                {
                    configNc = rootDse.Properties["configurationNamingContext"].Value as string;
                    // Returning inside the using block leaves env untouched when the RootDSE has
                    // no configuration NC.
                    if (string.IsNullOrEmpty(configNc)) return;
                }

                // Overwrites any value the LDAP pass stored, using this bind's RootDSE.
                env.ActiveDirectory.ConfigurationNamingContext = configNc;

                // Exchange objects reside under: CN=Microsoft Exchange,CN=Services,<ConfigNC>
                string exchangeRootLdap = string.IsNullOrEmpty(dc)
                    ? $"LDAP://CN=Microsoft Exchange,CN=Services,{configNc}"
                    : $"LDAP://{dc}/CN=Microsoft Exchange,CN=Services,{configNc}";

                try
                {
                    using (DirectoryEntry exchangeContainer = CreateDirectoryEntry(exchangeRootLdap))
                    {
                        // Checks that the attribute has a value before reading it. A container
                        // without objectVersion only logs a warning, and the prep fields stay as
                        // they were.
                        if (exchangeContainer.Properties.Contains("objectVersion"))
                        {
                            string objectVersionStr = exchangeContainer.Properties["objectVersion"].Value?.ToString();
                            env.ActiveDirectory.ExchangeSchemaObjectVersion = objectVersionStr;
                            // Maps the raw value through ResolveExchangePrepLevel. Both the raw
                            // value and the mapped label are kept.
                            env.ActiveDirectory.ExchangeSchemaPrepLevel = ResolveExchangePrepLevel(objectVersionStr);

                            log($"    [+] Exchange AD Prep Object Version: {objectVersionStr} ({env.ActiveDirectory.ExchangeSchemaPrepLevel})", AdLogLevel.Success);
                        }
                        else
                        {
                            log("    [!] Exchange AD prep container found but objectVersion not set — Exchange may not be installed in this forest.", AdLogLevel.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log($"    [!] Exchange Configuration NC query: {ex.Message} (Exchange may not be installed)", AdLogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                log($"    [!] RootDSE query warning: {ex.Message}", AdLogLevel.Warning);
            }
        }

        // ----------------------------------------------------------------
        // Connectivity helpers
        // ----------------------------------------------------------------

        private bool ProbePort(string host, int port)
        {
            // Starts an async connect and waits up to PortProbeTimeoutMs. If the attempt completes
            // in time but was refused, EndConnect throws and the catch returns false. A timeout
            // returns false without calling EndConnect.
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult result = tcp.BeginConnect(host, port, null, null);
                    bool connected = result.AsyncWaitHandle.WaitOne(PortProbeTimeoutMs);
                    if (connected) tcp.EndConnect(result);
                    return connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Asks WMI whether the computer is part of a domain and returns true on the first true
        /// value. When WMI throws or reports false, control falls through to the USERDNSDOMAIN
        /// check, which can still return true.
        /// </summary>
        private bool IsMachineDomainJoined()
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher =
                    new System.Management.ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem"))
                using (System.Management.ManagementObjectCollection objCollection = searcher.Get())
                    foreach (System.Management.ManagementObject obj in objCollection)
                    {
                        if (obj["PartOfDomain"] is bool partOfDomain && partOfDomain)
                            return true;
                    }
            }
            catch { }

            // Environment variable fallback
            try
            {
                string logonServer = Environment.GetEnvironmentVariable("LOGONSERVER");
                string userDnsDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
                // True when the variable is non-empty and does not contain "localdomain". For
                // example, "ONE.TWO" gives true, and an unset variable gives false.
                return !string.IsNullOrEmpty(userDnsDomain) && !userDnsDomain.Contains("localdomain");
            }
            catch { }

            // Reached only if reading the environment variables throws.
            return false;
        }

        /// <summary>
        /// Takes the machine's DNS domain name and looks up host addresses for
        /// "_ldap._tcp.dc._msdcs." plus that name. It returns the first address as a string. An
        /// empty domain name, no addresses or any exception yields null.
        /// </summary>
        private string LocateDcViaDns(Action<string, AdLogLevel> log)
        {
            try
            {
                string domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (string.IsNullOrEmpty(domainName))
                    return null;

                IPAddress[] addrList = Dns.GetHostAddresses("_ldap._tcp.dc._msdcs." + domainName);
                if (addrList.Length > 0)
                    return addrList[0].ToString();
            }
            catch { }
            return null;
        }

        private string TryLocateDcFromCredentials(Action<string, AdLogLevel> log)
        {
            try
            {
                string domain = string.IsNullOrEmpty(_domain)
                    ? (_username.Contains("@") ? _username.Split('@')[1] : _username.Split('\\')[0])
                    : _domain;

                using (DirectoryEntry entry = new DirectoryEntry(
                    $"LDAP://{domain}", _username, _password, AuthenticationTypes.Secure))
                {
                    // Reads dnsHostName from the bound object. When it is absent, the domain
                    // string itself becomes the DC name used by later binds.
                    string dns = entry.Properties["dnsHostName"].Value as string;
                    return dns ?? domain;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first resolved address as text, or "" when there is none or resolution
        /// throws.
        /// </summary>
        private string ResolveHostname(string fqdn)
        {
            try
            {
                IPAddress[] addrs = Dns.GetHostAddresses(fqdn);
                return addrs.Length > 0 ? addrs[0].ToString() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// All helper queries bind through here, so the credential rule is the same one the RootDSE
        /// bind in the LDAP pass uses.
        /// </summary>
        private DirectoryEntry CreateDirectoryEntry(string ldapPath)
        {
            if (HasExplicitCredentials())
                return new DirectoryEntry(ldapPath, _username, _password, AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
            return new DirectoryEntry(ldapPath);
        }

        private bool HasExplicitCredentials()
        {
            // Whitespace-only values count as absent, so a blank password silently switches every
            // bind to the current security context.
            return !string.IsNullOrWhiteSpace(_username) && !string.IsNullOrWhiteSpace(_password);
        }

        // ----------------------------------------------------------------
        // DN / attribute parsing helpers
        // ----------------------------------------------------------------

        private static string GetProp(SearchResult sr, string prop)
        {
            // Returns the first value as a string, or null when the property is missing or empty,
            // which lets callers chain defaults with ??.
            if (sr.Properties.Contains(prop) && sr.Properties[prop].Count > 0)
                return sr.Properties[prop][0]?.ToString();
            return null;
        }

        /// <summary>
        /// Splits a DN on commas and keeps the values of the DC= parts in order. For example,
        /// "CN=Configuration,DC=one,DC=two" gives "one.two", and null or empty input gives "".
        /// </summary>
        private static string NcToDnsName(string nc)
        {
            if (string.IsNullOrEmpty(nc)) return "";
            List<string> parts = new List<string>();
            foreach (string part in nc.Split(','))
            {
                string[] kv = part.Trim().Split('=');
                // Parts that do not split into exactly two pieces on '=' are ignored.
                if (kv.Length == 2 && kv[0].Equals("DC", StringComparison.OrdinalIgnoreCase))
                    parts.Add(kv[1]);
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// Returns the CN that follows "CN=Servers" in a server object's path, or "Unknown-Site"
        /// when there is none.
        /// </summary>
        private static string ExtractSiteFromDn(string dn)
        {
            try
            {
                int serverPathPos = dn.IndexOf('/', 7);
                string dnCore = serverPathPos >= 0 ? dn.Substring(serverPathPos + 1) : dn;
                string[] parts = dnCore.Split(',');
                // The loop stops one short of the end, so parts[i + 1] always exists.
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (parts[i].Trim().Equals("CN=Servers", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                    {
                        string siteNameCandidate = parts[i + 1].Trim();
                        if (siteNameCandidate.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                            return siteNameCandidate.Substring(3);
                    }
                }
            }
            catch { }
            return "Unknown-Site";
        }

        /// <summary>
        /// Returns the first CN component that is not "CN=NTDS Settings". For example, "CN=NTDS
        /// Settings,CN=DC1,CN=Servers,..." gives "DC1". When no CN qualifies, the whole DN is
        /// returned.
        /// </summary>
        private static string ExtractDcNameFromFsmo(string fsmoDn)
        {
            try
            {
                foreach (string part in fsmoDn.Split(','))
                {
                    string p = part.Trim();
                    if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                        && !p.Equals("CN=NTDS Settings", StringComparison.OrdinalIgnoreCase))
                        return p.Substring(3);
                }
            }
            catch { }
            return fsmoDn;
        }

        /// <summary>
        /// Maps the behavior version integer to a label. Values without a case fall to the generic
        /// text; for example, 8 gives "WindowsServer (Level 8)".
        /// </summary>
        private static string ResolveForestFunctionalLevel(int level)
        {
            switch (level)
            {
                case 0: return "Windows2000";
                case 1: return "Windows2003Mixed";
                case 2: return "Windows2003";
                case 3: return "Windows2008";
                case 4: return "Windows2008R2";
                case 5: return "Windows2012";
                case 6: return "Windows2012R2";
                case 7: return "Windows2016";
                case 10: return "Windows2025";
                default: return $"WindowsServer (Level {level})";
            }
        }

        private static void WriteConsole(string msg, AdLogLevel level)
        {
            // Success is green, Warning is yellow and Error is red. Any other level, including
            // Info, is cyan.
            ConsoleColor color = level == AdLogLevel.Success ? ConsoleColor.Green
                : level == AdLogLevel.Warning ? ConsoleColor.Yellow
                : level == AdLogLevel.Error ? ConsoleColor.Red
                : ConsoleColor.Cyan;
            Console.ForegroundColor = color;
            Console.WriteLine(msg);
            // Resetting after each line keeps the colour from leaking into other console output.
            Console.ResetColor();
        }

        /// <summary>
        /// Resolves the Exchange Schema/AD Prep objectVersion values into human-readable level designations.
        /// Reference: https://learn.microsoft.com/en-us/exchange/plan-and-deploy/prepare-ad-and-domains
        /// </summary>
        public static string ResolveExchangePrepLevel(string objectVersion)
        {
            // Null or empty input gets a fixed label instead of reaching the switch.
            if (string.IsNullOrEmpty(objectVersion))
                return "Unknown / Not Detected";

            // Exact matches are checked on the trimmed string first. Any other value goes to the
            // numeric ranges below.
            switch (objectVersion.Trim())
            {
                case "17004": return "Exchange Server Subscription Edition (SE)";
                case "17003": return "Exchange Server 2019 CU14 / CU13";
                case "17002": return "Exchange Server 2019 CU12";
                case "17001": return "Exchange Server 2019 CU11 / CU10";
                case "17000": return "Exchange Server 2019 RTM";
                case "16223": return "Exchange Server 2016 CU23";
                case "16222": return "Exchange Server 2016 CU22";
                case "16213": return "Exchange Server 2016 CU13";
                case "15332": return "Exchange Server 2013 CU23";
                default:
                    // Parse unknown build numbers heuristically
                    if (int.TryParse(objectVersion, out int build))
                    {
                        // Thresholds are checked from highest to lowest, so each build lands in
                        // the first range it meets. For example, "16500" gives "Exchange Server
                        // 2016 (Build 16500)".
                        if (build >= 17000) return $"Exchange Server 2019 / SE (Build {build})";
                        if (build >= 16000) return $"Exchange Server 2016 (Build {build})";
                        if (build >= 15000) return $"Exchange Server 2013 (Build {build})";
                    }
                    // Reached for non-numeric values and builds below 15000. For example, "14000"
                    // gives "Exchange AD Prep objectVersion: 14000".
                    return "Exchange AD Prep objectVersion: " + objectVersion;
            }
        }
    }
}

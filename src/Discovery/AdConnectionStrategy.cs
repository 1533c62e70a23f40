/*
 * Declares the connection strategies discovery can use to reach Active Directory, from implicit
 * domain context to offline, and four log severity levels.
 */
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ExchangeArchReporter.Models;

namespace ExchangeArchReporter.Discovery
{
    public enum AdConnectionStrategy
    {
        ImplicitDomainContext,
        ExplicitDcCurrentCredentials,
        ExplicitDcWithCredentials,
        LdapDirectoryEntry,
        PowerShellRemoting,
        Offline
    }

    public enum AdLogLevel { Info, Success, Warning, Error }
}

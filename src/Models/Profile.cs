/*
 * Holds one saved Active Directory scan profile: the target domain or server, optional credentials
 * and scan options, with observable properties for UI binding. Credentials are looked up in a
 * fixed order. If a CredentialsKey is set and a Credential row is attached, they are decrypted
 * from it. Otherwise they come from the Windows Credential Manager generic entry tied to Id.
 * GetContext combines the resolved password with Username to build a DirectoryContext. Username
 * and GetCredentials each repeat the lookup on their own.
 */
using AdysTech.CredentialManager;
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;

namespace ADPermissionsReporter.Models;

public partial class Profile : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty]
    string? name;

    [ObservableProperty]
    string domainName;

    [ObservableProperty]
    string? customServer;

    [ObservableProperty]
    string? customPort;

    [ObservableProperty]
    bool useCredentials;

    [ObservableProperty]
    string? credentialsKey; // Key used to encrypt/decrypt credentials

    // Navigation property for credentials stored in database
    public ProfileCredential? Credential { get; set; }


    public virtual ObservableCollection<AuditEntryPoint> EntryPoints { get; set; } = new ObservableCollection<AuditEntryPoint>();

    // Computed property to get username from encrypted data
    public string? Username
    {
        get
        {
            // With UseCredentials off this returns null even when stored credentials exist.
            if (!UseCredentials) return null;

            // Method 1: Try to get username from encrypted database data
            if (!string.IsNullOrEmpty(CredentialsKey) && Credential != null)
            {
                // A decryption exception here reaches the caller. Only the Credential Manager
                // lookup below is inside a try.
                var (username, _) = CredentialsHelper.DecryptCredentials(Credential.EncryptedData, CredentialsKey);
                return username;
            }

            // Method 2: Try to get username from Windows Credential Manager
            try
            {
                // The entry name depends on Id, so Id 5 reads the target
                // "ADPermissionsReporter:5".
                var credential = CredentialManager.GetCredentials($"ADPermissionsReporter:{Id}", CredentialType.Generic);
                return credential?.UserName;
            }
            catch
            {
                return null;
            }
        }
    }

    [ObservableProperty]
    string customLdapFilter = "(objectClass=*)";

    [ObservableProperty]
    bool groupSimilarPermissions = true;

    [ObservableProperty]
    ScanTargetObjects scanTarget;
    [ObservableProperty]
    ScanDepth scanDepth;

    [ObservableProperty]
    bool scanEntireDomain = true;

    /// <summary>
    /// True only when ScanEntireDomain is false and at least one entry point exists.
    /// ScanEntireDomain false with an empty list still gives false.
    /// </summary>
    public bool HasCustomScope => !ScanEntireDomain && EntryPoints.Any();

    [ObservableProperty]
    bool getDisplayNames;
    [ObservableProperty]
    bool getPrimaryMembers;
    [ObservableProperty]
    bool getNestedMembers;
    [ObservableProperty]
    bool getDirectMembers;
    [ObservableProperty]
    bool getAccountIsDisabled;

    public DirectoryContext GetContext()
    {
        var credentials = GetCredentials();
        // Missing credentials become an empty password rather than null.
        var password = credentials?.Password ?? string.Empty;
        return GetContext(password);
    }

    private DirectoryContext GetContext(string password)
    {
        // Only an IP literal selects DirectoryServer; a host name in CustomServer is treated as a
        // domain. An empty CustomServer leaves DomainName in use.
        var directoryServer = string.IsNullOrEmpty(CustomServer) ? DomainName : CustomServer;

        var directoryContextType = (IPAddress.TryParse(directoryServer, out _))
          ? DirectoryContextType.DirectoryServer
          : DirectoryContextType.Domain;

        if (UseCredentials)
        {
            // The user name comes from the Username getter, which performs its own second lookup,
            // separate from the password passed in.
            return new DirectoryContext(directoryContextType, directoryServer, Username, password);
        }
        else
        {
            return new DirectoryContext(directoryContextType, directoryServer);
        }
    }
    /// <summary>
    /// Returns null when UseCredentials is off or when any lookup throws. When CredentialsKey and
    /// Credential are both present, a failed decryption returns null without falling back to the
    /// Credential Manager.
    /// </summary>
    public NetworkCredential? GetCredentials()
    {
        if (!UseCredentials) return null;

        try
        {
            // Method 1: Try to get credentials from encrypted database data
            if (!string.IsNullOrEmpty(CredentialsKey) && Credential != null)
            {
                try
                {
                    var (username, password) = CredentialsHelper.DecryptCredentials(Credential.EncryptedData, CredentialsKey);
                    return new NetworkCredential(username, password);
                }
                catch
                {
                    return null;
                }
            }

            // Method 2: Try to get credentials from Windows Credential Manager
            return CredentialManager.GetCredentials($"ADPermissionsReporter:{Id}", CredentialType.Generic);
        }
        catch
        {
            return null;
        }
    }
}

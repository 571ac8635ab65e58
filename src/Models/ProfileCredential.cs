using System.ComponentModel.DataAnnotations;

namespace ADPermissionsReporter.Models;

/// <summary>
/// Model for storing encrypted credentials in the profile database
/// </summary>
public class ProfileCredential
{
    /// <summary>
    /// ProfileId is both the primary key and the profile link, so each profile has at most one
    /// credential row.
    /// </summary>
    [Key]
    public int ProfileId { get; set; }
    
    /// <summary>
    /// Encrypted username and password data
    /// </summary>
    public string EncryptedData { get; set; }
    
    /// <summary>
    /// Navigation property to the profile
    /// </summary>
    public Profile? Profile { get; set; }
}

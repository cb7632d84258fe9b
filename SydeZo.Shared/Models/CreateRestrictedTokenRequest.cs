namespace SydeZo.Shared.Models;

/// <summary>
/// Request body for issuing a token limited to the listed permissions.
/// </summary>
public class CreateRestrictedTokenRequest
{
    /// <summary>
    /// This logical UniqueId of the user associated with this token (if null, a Guid is generated)
    /// </summary>
    public string? Subject { get; init; } = null;

    /// <summary>
    /// The maximum duration of validity of this token (if null, server side policy defined)
    /// </summary>
    public int? ExpirationSeconds { get; init; }

    /// <summary>
    /// The permissions that should be included in the claim
    /// </summary>
    public IEnumerable<string>? Permissions { get; init; }
}

namespace SydeZo.Shared.Models;

/// <summary>
/// Response carrying the issued token. It is never null, being empty when unset.
/// </summary>
public class CreateRestrictedTokenResult
{
    /// <summary>
    /// The restricted token to pass as an Authorization header
    /// </summary>
    public string BearerToken { get; init; } = "";
}

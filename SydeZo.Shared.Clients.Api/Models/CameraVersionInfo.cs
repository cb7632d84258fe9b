namespace SydeZo.Shared.Clients.Api.Models;

/// <summary>
/// The oldest camera app version the service still supports, as "major.minor.patch".
/// </summary>
public class CameraVersionInfo
{
    public string MinimumVersionString { get; init; } = "";
}

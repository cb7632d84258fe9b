/*
 * Pairs a camera's relay bucket details with its viewer join details; both start as empty objects.
 */
namespace SydeZo.Shared.Clients.Api.Models;

public class CameraConnectResult
{
    public RelayConnectInfo Relay { get; init; } = new();

    public ViewerConnectInfo Viewer { get; init; } = new();
}

/*
 * The states a whiteboard session reports through its state-change events.
 */
namespace SydeZo.Mobile.Services
{
    public enum WhiteboardSessionState
    {
        None,
        Paused,
        Active,
        Closed,
    }
}

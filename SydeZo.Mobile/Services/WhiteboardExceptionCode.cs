namespace SydeZo.Mobile.Services
{
    public enum WhiteboardExceptionCode
    {
        NoCamera,
        SessionInProgress,
        /// <summary>
        /// Wraps the error that stopped a session from starting.
        /// </summary>
        GenericWrapper,
    }
}

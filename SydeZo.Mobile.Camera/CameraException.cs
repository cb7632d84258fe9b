using System;

namespace SydeZo.Mobile.Camera
{
    /// <summary>
    /// Exception for camera problems (platform specific)
    /// </summary>
    public class CameraException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CameraException()
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The message</param>
        public CameraException(string message) : base(message)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="innerException">The inner exception</param>
        public CameraException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}

using System.IO;

namespace garretec.cloud.io
{
    /// <summary>
    /// Interface for logging.
    /// </summary>
    public interface ILog
    {
        #region Public-Members

        /// <summary>
        /// Stream for debug messages.
        /// </summary>
        TextWriter? DebugWriter { get; }

        /// <summary>
        /// Stream for error messages.
        /// </summary>
        TextWriter? ErrorWriter { get; }

        #endregion

        #region Public-Methods

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="obj">Object.</param>
        void Debug(object obj);
        /// <summary>
        /// Log an error message.
        /// </summary>
        /// <param name="obj">Object.</param>
        void Error(object obj);

        #endregion
    }
}

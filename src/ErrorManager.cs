using System;
using JalroLor.Logging;
using JalroLor.Services;

namespace JalroLor
{
    public class ErrorManager
    {
        private static readonly ErrorManager _instance = new ErrorManager();
        public static ErrorManager Instance => _instance;

        private ErrorManager() { }

        /// <summary>
        /// Writes the error to the local rolling log under its log type; with display it is also
        /// shown on the main window.
        /// </summary>
        public void HandleError(uint errorCode, LogType logType, bool display, string message)
        {
            AsyncRollingFileLogger.LogAsync(logType.ToString(), $"[{errorCode}] {message}");

            if (display)
            {
                ErrorClass.DisplayErrorMessage(errorCode);
            }
        }

        /// <summary>
        /// The device library's text for the result's return code, NUL padding removed.
        /// </summary>
        public static string GetErrorMessage(BatchResult result)
        {
            byte[] errorMessage = new byte[256];
            GMPSmartDLL.GetErrorMessage(result.ReturnCode, errorMessage);
            return GMP_Tools.SetEncoding(errorMessage).Replace("\0", String.Empty);
        }
    }
}

/*
 * Process-wide logger singleton: every Info or Error call first raises OnLogReceived for any local
 * subscriber, then hands the entry to CloudLogging with an "INFO" or "ERROR" level.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace JalroLor.Services
{
    public class LogService
    {
        private static readonly LogService _instance = new LogService();
        public static LogService Instance => _instance;

        public event Action<string> OnLogReceived;

        private LogService() { }

        public void Info(string message)
        {
            Notify(message);

            JalroLor.Logging.CloudLogging.SendLogAsync("INFO", message, null);
        }

        public void Error(string message, Exception ex = null)
        {
            // Subscribers see the exception text appended, as in "Load failed | Error: timeout",
            // while the cloud entry keeps the plain message and carries exception details in data,
            // which stays empty when ex is null.
            string fullMessage = ex == null ? message : $"{message} | Error: {ex.Message}";
            Notify(fullMessage);

            System.Collections.Generic.Dictionary<string, object> data = new System.Collections.Generic.Dictionary<string, object>();
            if (ex != null)
            {
                data.Add("ex_message", ex.Message);
                data.Add("inner_ex_message", ex.InnerException?.Message ?? string.Empty);
                data.Add("stack_trace", ex.StackTrace);
            }

            JalroLor.Logging.CloudLogging.SendLogAsync("ERROR", message, data);
        }

        private void Notify(string message)
        {
            OnLogReceived?.Invoke(message);
        }
    }
}

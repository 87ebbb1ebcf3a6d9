/*
 * Sends single log events as JSON over HTTP to a remote log service, authenticating with Basic
 * credentials read from environment variables. SendLogAsync combines the level, message and
 * properties with the assembly version, the license email and the session's device id. It posts
 * them to a URL built from the organization and stream names, and reports failed posts to the
 * console without rethrowing.
 */
using JalroLor.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace JalroLor.Logging
{
    public static class CloudLogging
    {
        // OpenObserve Configuration
        private static readonly string _baseUrl = "https://logs.example";
        private static readonly string _organization = "garverix";
        // The log service account is read from the environment, never kept in the program.
        private static readonly string _username = Environment.GetEnvironmentVariable("JALROLOR_LOG_USERNAME");
        private static readonly string _password = Environment.GetEnvironmentVariable("JALROLOR_LOG_PASSWORD");
        private static readonly string _stream = "jalrolor";

        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly string _dllVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// The token is computed once at type initialization, so changing the environment variables
        /// later has no effect.
        /// </summary>
        private static readonly string _authToken = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_username}:{_password}"));

        // Set once on the shared client, before any call can use it.
        static CloudLogging()
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _authToken);
        }

        public static async Task SendLogAsync(string level, string message, Dictionary<string, object> properties = null)
        {
            // A missing dictionary is replaced with an empty one, so Properties serializes as an
            // empty object and not as null.
            if( properties == null) properties = new Dictionary<string, object>();

            var logEntry = new SybenoLogEntry
            {
                Level = level,
                DllVersion = _dllVersion,
                LicenseMail = LicenseHelper.GetLicenseEmail(),
                DeviceId = SessionContext.Instance.DeviceId,
                Message = message,
                Properties = properties
            };

            // The entry is serialized inside a one-element array.
            var content = new StringContent(JsonConvert.SerializeObject(new[] { logEntry }), Encoding.UTF8, "application/json");
            var url = $"{_baseUrl}/api/{_organization}/{_stream}/_json";

            try
            {
                // The response status is not checked, so only exceptions thrown by the call reach
                // the catch.
                await _httpClient.PostAsync(url, content);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Log gönderimi başarısız: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// This is the payload shape for each event; no JSON attributes rename the properties, so they
    /// are sent under their declared names.
    /// </summary>
    public class SybenoLogEntry
    {
        public string Level { get; set; }
        public string DllVersion { get; set; }
        public string LicenseMail { get; set; }
        public string DeviceId { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> Properties { get; set; }
    }
}

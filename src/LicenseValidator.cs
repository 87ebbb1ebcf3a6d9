/*
 * Checks whether a device is licensed by fetching the license records for an email from a remote
 * JSON API and matching the device ID against each record's registration number. ValidateAsync
 * drives the flow: FetchLicenseData returns the raw response body, or null on failure. Each
 * result's extra_data list is searched using RegistrationMatches, which tolerates a leading "00"
 * on either side. Each matching entry's end_time then decides whether the status is Valid or
 * Expired. Any failure, including malformed JSON, is logged and reported as ConnectionError rather
 * than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLor.Models;
using JalroLor.Logging;
using JalroLor.Services; // LogService

namespace JalroLor
{
    /// <summary>
    /// Handles license validation for JalroLorIntegration.
    /// Checks registration and expiration of devices based on remote API data.
    /// </summary>
    public static class LicenseValidator
    {
        /// <summary>
        /// The query string is appended straight after the trailing slash, so requests look like
        /// BaseUrl followed by "?format=json&amp;license_email=...".
        /// </summary>
        private const string BaseUrl = "https://api.vendor.example/customer-licenses/";
        /// <summary>
        /// Sent as the license_key query value without escaping, so it must stay URL-safe as
        /// written.
        /// </summary>
        private const string LicenseKey = "JalroLorIntegration";

        /// <summary>
        /// Validates the license asynchronously for the given email and device ID.
        /// </summary>
        public static async Task<LicenseStatus> ValidateAsync(string email, string deviceId)
        {
            try
            {
                // FetchLicenseData turns a failed request, an exception or a status of 400 or more
                // into null, so every one of those ends here as ConnectionError.
                string responseData = await FetchLicenseData(email);
                if (string.IsNullOrEmpty(responseData))
                    return LicenseStatus.ConnectionError;
                                
                JObject jsonResponse = JObject.Parse(responseData);
                // A missing "results" gives null and falls through to NoLicenseFound, but a
                // "results" value that is not an array makes this cast throw, which the general
                // catch reports as ConnectionError.
                JArray licenseEntries = (JArray)jsonResponse["results"];

                if (licenseEntries == null || licenseEntries.Count == 0)
                    return LicenseStatus.NoLicenseFound;

                bool deviceFound = false;
                bool expiredFound = false;

                // The first matching entry that is still in date returns Valid at once, so an
                // earlier expired entry never hides a later valid one: for entries [expired,
                // valid] the result is Valid.
                foreach (JToken entry in licenseEntries)
                {
                    string extraDataJson = entry["extra_data"]?.ToString();
                    if (string.IsNullOrEmpty(extraDataJson))
                        continue;                    

                    // extra_data is itself a JSON string holding a list of key/value pairs; if it
                    // cannot be deserialized, the exception ends the whole validation as
                    // ConnectionError.
                    var extraDataList = JsonConvert.DeserializeObject<System.Collections.Generic.List<LicenseExtraData>>(extraDataJson);

                    // Check registration number match
                    if (extraDataList.Any(x => 
                                                x.Key == "registration_number" && RegistrationMatches(x.Value, deviceId)
                                              )
                        )
                    {
                        deviceFound = true;

                        // Check expiration date
                        if (DateTime.TryParse(entry["end_time"]?.ToString(), out DateTime endTime))
                        {
                            if (DateTime.Now <= endTime)
                                return LicenseStatus.Valid;
                            else
                                expiredFound = true;
                        }
                    }
                }

                // Expired takes precedence over DeviceNotRegistered, so a single expired match
                // wins even if no other entry matches.
                if (expiredFound)
                    return LicenseStatus.Expired;

                if (!deviceFound)
                    return LicenseStatus.DeviceNotRegistered;

                // Reached only when a device matched but none of its entries had a parseable
                // end_time.
                return LicenseStatus.NoLicenseFound;
            }
            catch (WebException ex)
            {
                CloudLogging.SendLogAsync("ERROR", "A WebException occured while fethcing license data", 
                    new System.Collections.Generic.Dictionary<string, object> { 
                        { "ex_message", ex.Message }, 
                        { "inner_ex_message", ex.InnerException != null ? ex.InnerException.Message:string.Empty }, 
                        { "stack_trace", ex.StackTrace } 
                    });
                return LicenseStatus.ConnectionError;
            }
            catch (Exception ex)
            {
                LogService.Instance.Error("License validation exception", ex);
                CloudLogging.SendLogAsync("ERROR", "An error occured while checking license data",                     
                    new System.Collections.Generic.Dictionary<string, object> { 
                        { "ex_message", ex.Message }, 
                        { "inner_ex_message", ex.InnerException != null ? ex.InnerException.Message:string.Empty }, 
                        { "stack_trace", ex.StackTrace } 
                    }
                );
                return LicenseStatus.ConnectionError;
            }
        }

        private static async Task<string> FetchLicenseData(string email)
        {
            // A null email is sent as an empty license_email value instead of throwing.
            string url = $"{BaseUrl}?format=json&license_email={Uri.EscapeDataString(email ?? string.Empty)}&license_key={LicenseKey}";

            // The blocking HttpWebRequest call runs on a thread-pool thread so the caller's await
            // does not block; the 5-second timeout bounds the wait.
            return await Task.Run(() =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.AutomaticDecompression = DecompressionMethods.GZip;
                    request.Timeout = 5000;

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if ((int)response.StatusCode >= 400)
                            return null;

                        using (var stream = response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
                catch
                {
                    return null;
                }
            });
        }        

        /// <summary>
        /// Returns true on an exact match, or when one ID equals the other with exactly "00"
        /// prepended: "12345" matches "0012345" in either direction, but "012345" does not match
        /// "12345". Null or empty on either side is never a match.
        /// </summary>
        internal static bool RegistrationMatches(string registeredId, string actualDeviceId)
        {
            if (string.IsNullOrEmpty(registeredId) || string.IsNullOrEmpty(actualDeviceId))
                return false;

            // Direct match
            if (registeredId == actualDeviceId)
                return true; // REGISTRATION FOUND

            // Assume that only '00' difference is the problem
            // check if actual register id has pre-fix of '00' compare with this
            if (actualDeviceId == "00" + registeredId)
                return true;// REGISTRATION FOUND

            // check if registered device id has pre-fix of '00' compare with actual
            if (registeredId == "00" + actualDeviceId)
                return true;// REGISTRATION FOUND

            return false;
        }
    }
}

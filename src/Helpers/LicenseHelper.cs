/*
 * Finds a licence e-mail by reading a database connection string from a fixed XML settings file,
 * querying one settings row and caching the answer in a static field for later calls. Any failure
 * along the way is logged and yields an empty string.
 */
using JalroLor.Logging;
using System;
using System.Data.SqlClient;
using System.Xml;

namespace JalroLor.Helpers
{
    public static class LicenseHelper
    {
        /// <summary>
        /// Only a non-empty result short-circuits later calls. An empty or failed lookup means the
        /// file and the query run again on the next call.
        /// </summary>
        private static string LicenseEmail = null;
        public static string GetLicenseEmail()
        {
            if (!string.IsNullOrEmpty(LicenseEmail))
                return LicenseEmail;

            try
            {
                //Find connection string
                var doc = new XmlDocument();
                doc.Load("C:\\ProgramData\\GarveRix\\GarveRix5\\SambaSettings.txt");

                // Takes the text of the ConnectionString element's first child. If the element is
                // missing this throws, and the catch turns that into an empty result.
                var settings = new SqlConnectionStringBuilder(doc.DocumentElement.SelectSingleNode("ConnectionString").ChildNodes[0].InnerText);
                if (string.IsNullOrEmpty(settings.InitialCatalog))
                    settings.InitialCatalog = "GarveRix5"; //It should find exact value at most of the time, but only in case..

                using (var conn = new SqlConnection(settings.ConnectionString))
                {
                    conn.Open();

                    // LIKE without wildcards matches 'UserName' like an equality test.
                    // ExecuteScalar returns the first column of the first row, or null when no row
                    // matches.
                    using (var cmd = new SqlCommand("SELECT Value FROM ProgramSettingValues WHERE Name LIKE 'UserName'", conn))
                    {
                        var userNameValue = cmd.ExecuteScalar();
                        if (userNameValue != null)
                        {
                            LicenseEmail = userNameValue.ToString();
                            return LicenseEmail;
                        }
                        else
                            return string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                AsyncRollingFileLogger.LogAsync("ERROR", $"An error occured while checking license data. Message: {ex.Message}, Inner Exception: {(ex.InnerException != null ? ex.InnerException.Message : "None")}, Stack Trace: {ex.StackTrace}");
                return string.Empty;
            }
        }
    }
}

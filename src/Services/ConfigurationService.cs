/*
 * Reads an XML settings document from the application's base directory and copies its values into
 * the shared SessionContext singleton, which the rest of the program reads at run time. Each
 * section under the Config root is optional, and a missing section leaves the matching context
 * values as they were. A present section whose expected child is missing or unparsable throws. The
 * single catch turns that into a log entry plus a message box, and any sections read before that
 * point stay applied.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Windows.Forms;
using JalroLor.Helpers;

namespace JalroLor.Services
{
    public class ConfigurationService
    {
        private readonly LogService _logger;
        private readonly SessionContext _context;

        /// <summary>
        /// Both fields come from process-wide singletons, so every ConfigurationService writes into
        /// the same context that other services read.
        /// </summary>
        public ConfigurationService()
        {
            _logger = LogService.Instance;
            _context = SessionContext.Instance;
        }

        public void LoadConfiguration()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");
            // A missing file only logs and shows a message box before returning, so the context
            // keeps whatever values it already had.
            if (!File.Exists(path))
            {
                string errorMsg = $"Config.xml file not found in: {path}";
                _logger.Error(errorMsg);
                MessageBox.Show("Config.xml file not found. Please contact GarveRix.",
                    "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                _logger.Info("Reading Config.xml...");
                XDocument doc = XDocument.Load(path);
                var configElement = doc.Element("Config");

                // Throwing here sends a missing root through the same catch as every other parse
                // failure.
                if (configElement == null)
                    throw new Exception("XML root <Config> is missing.");

                var dynamicKDVElement = configElement.Element("DynamicKDV");
                if (dynamicKDVElement != null)
                    _context.DynamicKDVEnable = bool.Parse(dynamicKDVElement.Element("Enable").Value);

                var disableManuelEntryElement = configElement.Element("DisableManuelEntry");
                if (disableManuelEntryElement != null)
                    _context.DisableManuelEntry = bool.Parse(disableManuelEntryElement.Element("Disable").Value);

                var disableMerchantReceiptElement = configElement.Element("DisableMerchantReceipt");
                if (disableMerchantReceiptElement != null)
                    _context.DisableMerchantReceipt = bool.Parse(disableMerchantReceiptElement.Element("Disable").Value);

                var siraNoSettingsElement = configElement.Element("SiraNoSettings");
                if (siraNoSettingsElement != null)
                {
                    _context.SiraNoEnable = bool.Parse(siraNoSettingsElement.Element("Enable").Value);
                    _context.SiraNoFormat = siraNoSettingsElement.Element("Format").Value;
                }

                var serviceFee = configElement.Element("HizmetBedeli");
                if (serviceFee != null)
                {
                    _context.ServiceFeeEnable = bool.Parse(serviceFee.Element("Enable").Value);
                    _context.ServiceFeeName = serviceFee.Element("ServisBedeliHesaplamaTipi").Value;
                    _context.ServiceFeeKDVRate = serviceFee.Element("ServisBedeliVergiTipi").Value;
                }

                var keyValuePairs = configElement.Element("KeyValuePairs");
                if (keyValuePairs != null)
                {
                    // The mapping is cleared only when the section exists, so a document without
                    // KeyValuePairs keeps the previous entries while a present section replaces
                    // them.
                    _context.LaunchTicketVASCodes.Clear();
                    foreach (var pair in keyValuePairs.Elements("Pair"))
                    {
                        string key = pair.Element("Key").Value;
                        // A pair with Key "A" and Value "10" is added as A to 10; a non-numeric
                        // Value makes int.Parse throw and ends the load with the earlier pairs
                        // already added.
                        int value = int.Parse(pair.Element("Value").Value);
                        _context.LaunchTicketVASCodes.Add(key, value);
                    }
                }

                var kdvRateElement = configElement.Element("KDVRate");
                if (kdvRateElement != null)
                {
                    var rateNode = kdvRateElement.Element("Rate");
                    if (rateNode != null)
                    {
                        int parsedRate = 0;
                        // Unlike the other sections, a non-numeric Rate is ignored silently:
                        // nothing is logged and the previous allowed rate stays in place.
                        if (int.TryParse(rateNode.Value, out parsedRate))
                        {
                            _context.LaunchTicketAllowedKDVRate = parsedRate;
                            _logger.Info("Allowed Launch Ticket VAT Rate set to: " + parsedRate);
                        }
                    }
                }

                _logger.Info("Configuration loaded successfully.");
            }
            catch (Exception ex)
            {
                string errorMsg = $"Error parsing Config.xml: {ex.Message}";
                _logger.Error(errorMsg, ex);
                MessageBox.Show(errorMsg, "Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

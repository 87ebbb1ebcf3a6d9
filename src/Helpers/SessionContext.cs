/*
 * Holds process-wide device and transaction settings in one eagerly created instance reached
 * through Instance, and the private constructor keeps it the only one. Device-level values persist
 * across tickets, while ResetTransactionState clears the per-transaction values between them.
 */
using System.Collections.Generic;

namespace JalroLor.Helpers
{
    public class SessionContext
    {
        private static readonly SessionContext _instance = new SessionContext();
        public static SessionContext Instance => _instance;

        public bool IsBlockedDevice { get; set; }
        public string BlockReason { get; set; }

        public bool DynamicKDVEnable { get; set; }
        public bool ServiceFeeEnable { get; set; }
        public string ServiceFeeName { get; set; }
        public string ServiceFeeKDVRate { get; set; }
        public Dictionary<string, int> LaunchTicketVASCodes { get; set; }
        public int LaunchTicketAllowedKDVRate { get; set; }
        public bool DisableManuelEntry { get; set; }
        public bool DisableMerchantReceipt { get; set; }
        public bool SiraNoEnable { get; set; }
        public string SiraNoFormat { get; set; }
        public string DeviceId { get; set; }
        public ST_TAX_RATE[] TaxRates { get; set; }
        public ST_DEPARTMENT[] Departments { get; set; }
        public PaymentStatus CurrentPaymentStatus { get; set; }
        public ST_TICKET IncompleteTicket { get; set; }
        public bool HasIncompleteTicket => IncompleteTicket != null;
        public bool IsInvoice { get; set; }
        public List<byte[]> PendingBatchCommands { get; set; }
        public List<string> CustomTicketNotes { get; set; }
        public string PendingFinalizationTicketUid { get; set; }

        private SessionContext()
        {
            // Collections start non-null, TaxRates with 8 default entries and Departments with 12,
            // so callers can index them without null checks.
            LaunchTicketVASCodes = new Dictionary<string, int>();
            CustomTicketNotes = new List<string> { "Entegrator: GarveRix" };
            PendingBatchCommands = new List<byte[]>();
            
            TaxRates = new ST_TAX_RATE[8];
            Departments = new ST_DEPARTMENT[12];
        }

        /// <summary>
        /// Leaves IncompleteTicket, tax rates, departments and the block settings untouched.
        /// PendingBatchCommands is cleared in place, so other holders of that list see it empty.
        /// CustomTicketNotes is replaced by a new list holding only the default note, so any old
        /// reference keeps the previous notes.
        /// </summary>
        public void ResetTransactionState()
        {
            CurrentPaymentStatus = null;
            IsInvoice = false;
            PendingBatchCommands.Clear();
            CustomTicketNotes = new List<string> { "Entegrator: GarveRix" };
            PendingFinalizationTicketUid = null;
        }
    }
}

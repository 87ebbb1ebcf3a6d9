/*
 * Contract for device work: pairing, and opening, batching, voiding, closing and recovering a
 * transaction, plus single payments and closes.
 */
using System;
using System.Threading.Tasks;

namespace JalroLor.Services
{
    public interface IDeviceService
    {
        Task<string> PairAsync(Action<string> displayPairInfo);
        bool InitializeTransaction();
        /// <summary>
        /// taxId and ticketNo default to empty strings when omitted.
        /// </summary>
        BatchResult ProcessBatch(bool isSale, bool isInvoice, string taxId = "", string ticketNo = "");
        bool VoidCurrentTransaction();
        bool CloseTransaction();
        ST_TICKET RecoverTransaction();
        bool VoidPayment(int paymentIndex);
        BatchResult ExecuteSinglePayment(ST_PAYMENT_REQUEST paymentRequest);
        uint ExecuteSingleClose();
    }
}

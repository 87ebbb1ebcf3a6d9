// Stand-in for the fiscal device's vendor library (GMPSmartDLL) and the device: NOT the real one.
// The types below are shaped only by how this project's code uses them.
using System;

namespace JalroLor
{
    [Flags]
    public enum EFLAG : uint
    {
        EFLAG_BOLD = 0x01,
        EFLAG_BOLD_BIG = 0x02,
        EFLAG_CENTER = 0x04,
        EFLAG_NOT_ZREPORT = 0x08,
        EFLAG_PRINT_JRN_ONLY = 0x10,
        EFLAG_REVERSE = 0x20
    }

    /// <summary>
    /// The header a ticket is printed under. TSale is the plain sale receipt.
    /// </summary>
    public enum TTicketType
    {
        TSale = 0,
        TInvoice = 1,
        TAvans = 2,
        TCariHesap = 3
    }

    public enum ItemTypes
    {
        ItemSale = 1
    }

    /// <summary>
    /// The values are the POS's payment type codes.
    /// </summary>
    public enum PaymentTypes
    {
        Cash = 1,
        CheckBankUnspecified = 2,
        MealVoucher = 3,
        CariHesap = 4,
        GenericPaymentType = 5,
        ServiceFee = 99
    }

    public enum PaymentSubtype
    {
        PartialPayment = 1
    }

    /// <summary>
    /// An item line: amount is the unit price in kuruş, count has three decimals (1000 = 1 piece).
    /// </summary>
    public struct ST_ITEM
    {
        public byte type;
        public byte deptIndex;
        public uint amount;
        public ushort currency;
        public uint count;
        public byte countPrecition;
        public string name;
        public string barcode;
    }

    public struct ST_DEPARTMENT
    {
        public string szDeptName;
        public byte u8TaxIndex;
    }

    public struct ST_PAYMENT_REQUEST
    {
        public uint typeOfPayment;
        public uint subtypeOfPayment;
        public uint payAmount;
        public ushort payAmountCurrencyCode;
        public ushort bankBkmId;
        public uint transactionFlag;
    }

    public struct ST_MULTIPLE_RETURN_CODE
    {
        public uint retcode;
    }

    public struct ST_HANDLE_LIST
    {
        public ulong Handle;
    }

    /// <summary>
    /// no, tck_no and vk_no are packed BCD digits; date is three bytes, year, month, day.
    /// </summary>
    public struct ST_INVIOCE_INFO
    {
        public byte source;
        public byte[] no;
        public byte[] tck_no;
        public byte[] vk_no;
        public byte[] date;
    }

    public struct ST_USER_MESSAGE
    {
        public byte len;
        public string message;
        public uint flag;
    }

    public struct ST_PAYMENT_APPLICATION_INFO
    {
        public ushort u16AppId;
        public string name;
    }

    public struct ST_PAYMENT_ERR_MESSAGE
    {
        public string ErrorMsg;
    }

    public struct ST_BANK_PAYMENT
    {
        public ushort bankBkmId;
        public ST_PAYMENT_ERR_MESSAGE stPaymentErrMessage;
    }

    /// <summary>
    /// One payment on a ticket. A payment taken back stays in its place with payAmount 0, so the
    /// indexes of the others do not move.
    /// </summary>
    public class ST_PAYMENT
    {
        public uint typeOfPayment;
        public uint subtypeOfPayment;
        public uint payAmount;
        public ushort payAmountCurrencyCode;
        public string paymentName;
        public ST_BANK_PAYMENT stBankPayment;
    }

    /// <summary>
    /// A copy of a ticket as the device holds it. Amounts are in kuruş: TotalReceiptAmount is the
    /// lines less the discounts.
    /// </summary>
    public class ST_TICKET
    {
        public ulong TransactionHandle;
        public byte[] UniqueId;
        public TTicketType? TicketType;
        public uint TotalReceiptAmount;
        public uint TotalReceiptDiscount;
        public uint TotalReceiptPayment;
        public ST_ITEM[] stItems;
        public ST_PAYMENT[] stPayment;
        public string[] Notes;
        public string InvoiceNo;
        public string CustomerTaxId;
        public bool IsPrinted;
        public string LastPaymentErrorMsg;
    }
}

/*
 * Shared enums and plain data structs that name device commands, codes, flags and report figures
 * across the namespace; nothing here holds logic or state. Some enum values are explicit codes,
 * some are single-bit masks and some are ordinals taken from declaration order, so the numeric
 * value is what must stay stable once it is stored or sent. The structs group related fields such
 * as dates, passwords, document totals and daily report sums, and several nest into others, for
 * example a range made of two points that each hold a date and a time.
 */
namespace JalroLor
{
    /// <summary>
    /// Values come from declaration order (Cari = 0, Avans = 1), so reordering or inserting a
    /// member changes any number already stored or sent.
    /// </summary>
    public enum AccountPaymentType
    {
        Cari,
        Avans
    }

    /// <summary>
    /// Ordinals by position: Sale = 0, Cancel = 1, CheckOpenTender = 2.
    /// </summary>
    public enum CommandType
    {
        Sale,
        Cancel,
        CheckOpenTender
    }

    /// <summary>
    /// Numbering starts at 1, so default(DiscountSubtypes), which is 0, matches no member and reads
    /// as unset.
    /// </summary>
    public enum DiscountSubtypes
    {
        DICOUNT_SUBTYPE_BANKING_INDIRIM = 1,
        DICOUNT_SUBTYPE_RECEIPT_INDIRIM = 2,
        DICOUNT_SUBTYPE_BANKING_INDIRIM_MATRAHSIZ = 3,
        DICOUNT_SUBTYPE_VAS_INDIRIM = 4
    }

    /// <summary>
    /// The second member takes 2 implicitly from the one before it.
    /// </summary>
    public enum EConditionIds
    {
        GMP3_CONTITION_ID_PAYMENT_TOTAL_AMOUNT = 1,
        GMP3_CONTITION_ID_IS_TICKET_PAYMENT_COMPLETED
    }

    /// <summary>
    /// Comparison kinds numbered 0 to 4 in declaration order, with EIsEqual as the default value.
    /// </summary>
    public enum EConditionTest
    {
        EIsEqual = 0,
        EIsBigger,
        EIsEqualOrBigger,
        EIsSmaller,
        EIsEqualOrSmaller
    }

    /// <summary>
    /// The non-zero values match ISO 4217 numeric currency codes (949, 840, 978, 826).
    /// CURRENCY_NONE = 0 is also what an unassigned field holds.
    /// </summary>
    public enum ECurrency
    {
        CURRENCY_NONE = 0,
        CURRENCY_TL = 949,
        CURRENCY_DOLAR = 840,
        CURRENCY_EU = 978,
        CURRENCY_GPR = 826
    }

    /// <summary>
    /// Only the first value is explicit and the rest count up from it, so TLV_FUNC_INFO_FISCAL is
    /// 61201 and TLV_FUNC_INFO_EKU is 61206. Inserting a member shifts every value after it.
    /// </summary>
    public enum EInfo
    {
        TLV_FUNC_INFO_DEVICE = 61200,

        TLV_FUNC_INFO_FISCAL,
        TLV_FUNC_INFO_FRAM,
        TLV_FUNC_INFO_DB,
        TLV_FUNC_INFO_DAILY,
        TLV_FUNC_INFO_EVENT,
        TLV_FUNC_INFO_EKU
    }

    public enum EInvoiceFlags
    {
        INVOICE_FLAG_IRSALIYE = 1
    }

    /// <summary>
    /// Single-bit masks: 1 &lt;&lt; 12 is 4096 and 1 &lt;&lt; 15 is 32768. Once they are OR-ed with
    /// other option bits, test them with bitwise AND, not equality.
    /// </summary>
    public enum EItemOptions
    {
        ITEM_OPTION_TAX_EXCEPTION_TAXLESS = (1 << 12),
        ITEM_TAX_EXCEPTION_VAT_INCLUDED_TO_PRICE = (1 << 12),
        ITEM_TAX_EXCEPTION_VAT_NOT_INCLUDED_TO_PRICE = (1 << 15)
    }

    /// <summary>
    /// Starts at 1 (DISCOUNT = 1, INCREASE = 2), so 0 is not a named promotion.
    /// </summary>
    public enum EItemPromotionType
    {
        ITEM_PROMOTION_DISCOUNT = 1,
        ITEM_PROMOTION_INCREASE
    }

    /// <summary>
    /// Codes fall in separate ranges with gaps (1–4, 11–14, 31–37, 51–62, 71–83, 91–100). Casting
    /// an int such as 5 or 20 gives an unnamed value, so check outside input with Enum.IsDefined.
    /// </summary>
    public enum EItemUnitTypes
    {
        ITEM_NONE = 0,
        ITEM_NUMBER = 1,
        ITEM_KILOGRAM = 2,
        ITEM_GRAM = 3,
        ITEM_LITRE = 4,
        ITEM_DUZINE = 11,
        ITEM_DEMET = 12,
        ITEM_KASA = 13,
        ITEM_BAG = 14,
        ITEM_MILIGRAM = 31,
        ITEM_TON = 32,
        ITEM_ONS = 33,
        ITEM_DESIGRAM = 34,
        ITEM_SANTIGRAM = 35,
        ITEM_POUND = 36,
        ITEM_KENTAL = 37,
        ITEM_METRE = 51,
        ITEM_SANTIMETRE = 52,
        ITEM_MILIMETRE = 53,
        ITEM_DEKAMETRE = 54,
        ITEM_HEKTAMETRE = 55,
        ITEM_KILOMETRE = 56,
        ITEM_DESIMETRE = 57,
        ITEM_MIKRON = 58,
        ITEM_INC = 59,
        ITEM_FOOT = 60,
        ITEM_YARD = 61,
        ITEM_MIL = 62,
        ITEM_METREKUP = 71,
        ITEM_DESIMETREKUP = 72,
        ITEM_SANTIMETREKUP = 73,
        ITEM_MILIMETREKUP = 74,
        ITEM_DEKALITRE = 75,
        ITEM_HEKTOLITRE = 76,
        ITEM_KILOLITRE = 77,
        ITEM_DESILITRE = 78,
        ITEM_SANTILITRE = 79,
        ITEM_MILILITRE = 80,
        ITEM_INCKUP = 81,
        ITEM_GALLON = 82,
        ITEM_BUSHEL = 83,
        ITEM_METREKARE = 91,
        ITEM_DEKAMETREKARE = 92,
        ITEM_AR = 93,
        ITEM_KILOMETREKARE = 94,
        ITEM_DESIMETREKARE = 95,
        ITEM_SANTIMETREKARE = 96,
        ITEM_MILIMETREKARE = 97,
        ITEM_DONUM = 98,
        ITEM_HEKTAR = 99,
        ITEM_INCKARE = 100
    }

    /// <summary>
    /// DateTime here is a uint field, not System.DateTime. ZNo and FNo are ushort, so they cannot
    /// hold more than 65535.
    /// </summary>
    public struct EKU_INI_CLS_t
    {
        public uint DateTime;
        public ushort ZNo;
        public ushort FNo;
    }

    public enum EKU_STATUS_t
    {
        EKU_STATUS_VIRGIN = 0,
        EKU_STATUS_ACTIVE,
        EKU_STATUS_CLOSED,
        EKU_STATUS_UNDEFINED
    }

    /// <summary>
    /// SALE is 0, so an unset field of this type reads as a sale.
    /// </summary>
    public enum ETransactionFiscalType
    {
        TRANSACTION_FISCAL_TYPE_SALE = 0,
        TRANSACTION_FISCAL_TYPE_REFUND,
        TRANSACTION_FISCAL_TYPE_VOID,
        TRANSACTION_FISCAL_TYPE_NON_FISCAL_SALE,
        TRANSACTION_FISCAL_TYPE_INFO
    }

    /// <summary>
    /// Each member is one bit, from 2 (FLG_XTRANS_GMP3) up to 2097152 (1 &lt;&lt; 21). A set is
    /// built by OR-ing, for example GMP3 | FROM_FILE = 2 | 4 = 6, and a flag is tested with (value
    /// &amp; flag) != 0.
    /// </summary>
    public enum ETransactionFlags
    {
        FLG_XTRANS_GMP3 = (1 << 1),
        FLG_XTRANS_FROM_FILE = (1 << 2),
        FLG_XTRANS_TAXFREE_PARAMETERS_SET = (1 << 8),
        FLG_XTRANS_TICKETTING_EXISTS = (1 << 9),
        FLG_XTRANS_FULL_RCPT_CANCEL = (1 << 12),
        FLG_XTRANS_NONEY_COLLECTION_EXISTS = (1 << 13),
        FLG_XTRANS_TAXLESS_ITEM_EXISTS = (1 << 14),
        FLG_XTRANS_INVOICE_PARAMETERS_SET = (1 << 15),
        FLG_XTRANS_TICKET_HEADER_PRINTED = (1 << 17),
        FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED = (1 << 18),
        FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED = (1 << 19),
        FLG_XTRANS_TICKET_FOOTER_MF_PRINTED = (1 << 20),
        FLG_XTRANS_ONLINE_INVOICE_PARAMETERS_SET = (1 << 21),
    }

    /// <summary>
    /// Numbered 1 to 5 with no zero member, so a default-initialised field is not one of the named
    /// types.
    /// </summary>
    public enum ETypeOfMatrahsiz
    {
        MATRAHSIZ_TYPE_ILAC = 1,
        MATRAHSIZ_TYPE_MUAYANE,
        MATRAHSIZ_TYPE_MUAYANE_RECETE,
        MATRAHSIZ_TYPE_INVOICE_COLLECTION,
        MATRAHSIZ_TYPE_DIGER
    }

    public struct FISCAL_INTEGRITY_t
    {
        public byte Fiscal;
        public byte Event;
        public byte Daily;
        public byte RFU;
    }

    /// <summary>
    /// Values run consecutively from 1 to 41 and are not powers of two. OR-ing two of them produces
    /// another member's code (1 | 2 = 3, the X_RAPOR value), so pass them one at a time.
    /// </summary>
    internal enum FunctionFlags
    {
        GMP_EXT_DEVICE_FUNC_BIT_PARAM_YUKLE = 1,
        GMP_EXT_DEVICE_FUNC_BIT_Z_RAPOR = 2,
        GMP_EXT_DEVICE_FUNC_BIT_X_RAPOR = 3,
        GMP_EXT_DEVICE_FUNC_BIT_MALI_RAPOR = 4,
        GMP_EXT_DEVICE_FUNC_BIT_EKU_RAPOR = 5,
        GMP_EXT_DEVICE_FUNC_BIT_MALI_KUMULATIF = 6,
        GMP_EXT_DEVICE_FUNC_BIT_Z_RAPOR_GONDER = 7,
        GMP_EXT_DEVICE_FUNC_BIT_KASIYER_SEC = 8,
        GMP_EXT_DEVICE_FUNC_BIT_KASIYER_LOGOUT = 9,
        GMP_EXT_DEVICE_FUNC_BIT_AVANS = 10,
        GMP_EXT_DEVICE_FUNC_BIT_ODEME = 11,
        GMP_EXT_DEVICE_FUNC_BIT_CEKMECE_ACMA = 12,
        GMP_EXT_DEVICE_FUNC_READ_CARD = 13,
        GMP_EXT_DEVICE_FUNC_GET_CARD_PUAN = 14,
        GMP_EXT_DEVICE_FUNC_BIT_BANKA_GUN_SONU = 15,
        GMP_EXT_DEVICE_FUNC_BIT_BANKA_PARAM_YUKLE = 16,
        GMP_EXT_DEVICE_FUNC_BANKA_IADE = 17,
        GMP_EXT_DEVICE_FUNC_GET_UNIQUE_ID_LIST = 18,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_SON_FIS_KOPYA = 19,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_SON_KOPYA = 20,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_IKI_Z_ARASI = 21,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_IKI_TARIH_ARASI = 22,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_FISTEN_FISE = 23,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_Z_KOPYA = 24,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_DETAIL = 25,
        GMP_EXT_DEVICE_FUNC_EKU_RAPOR_SUMMARY = 26,
        GMP_EXT_DEVICE_FUNC_CHANGE_RECEIPT_HEADER = 27,
        GMP_EXT_DEVICE_FUNC_BANKA_IPTAL = 28,
        GMP_EXT_DEVICE_FUNC_KASIYER_TANIMLA = 29,
        GMP_EXT_DEVICE_FUNC_TRANS_INQUERY = 30,
        GMP_EXT_DEVICE_FUNC_TRANS_STATUS = 31,
        GMP_EXT_DEVICE_FUNC_CREATE_UNIQUE_ID = 32,
        GMP_EXT_DEVICE_FUNC_LOAD_BACKGROUND_TO_FRONT = 33,
        GMP_EXT_DEVICE_FUNC_LOYALTY_IDENTIFICATION = 34,
        GMP_EXT_DEVICE_FUNC_GET_INVOICE_INFO = 35,
        GMP_EXT_DEVICE_FUNC_PAYMENT_VAS_IPTAL = 36,
        GMP_EXT_DEVICE_FUNC_CHECK_PAYMENT_STATUS = 37,
        GMP_EXT_DEVICE_FUNC_BIT_AYLIK_RAPOR_GONDER = 38,
        GMP_EXT_DEVICE_FUNC_NTP_CHECK = 39,
        GMP_EXT_DEVICE_FUNC_PAPER_EJECT = 40,
        GMP_EXT_DEVICE_FUNC_BIT_Z_RAPOR_GONDER_P16 = 41
    }

    /// <summary>
    /// ID is an array reference, so copying this struct copies the reference and both copies share
    /// the same bytes. No code here ties Size to ID.Length.
    /// </summary>
    public struct MEMORY_INFO_t
    {
        public byte[] ID;
        public ushort Size;
    }

    public enum LogType
    {
        StatusUpdateOperation,
        DataReceivedOperation,
        AnswerReceivedOperation,
        ClientExceptionsOperation
    }

    /// <summary>
    /// Counts and amounts are kept as strings; nothing here parses or formats them.
    /// </summary>
    public struct ST_BilgiFisi
    {
        public string Adedi;
        public string ToplamTutari;
    }

    public struct ST_BilgiFisleri
    {
        public ST_BilgiFisi stBilgiFisi;
    }

    /// <summary>
    /// Pairs a condition id and a comparison kind with a 64-bit test value, plus two ushort
    /// targets, one for each outcome of the test.
    /// </summary>
    public struct ST_CONDITIONAL_IF
    {
        public EConditionIds id;
        public EConditionTest eTestFormule;
        public ulong ui64TestValue;
        public ushort IfTrue_GOTO;
        public ushort IfFalse_GOTO;
    }

    public struct ST_DATE
    {
        public byte day;
        public byte month;
        public ushort year;
    }

    /// <summary>
    /// Field order here starts with year, while ST_DATE starts with day, so copying between them by
    /// position mixes up the fields.
    /// </summary>
    public struct ST_DATE_TIME
    {
        public ushort year;
        public byte month;
        public byte day;
        public byte hour;
        public byte minute;
        public byte second;
    }

    /// <summary>
    /// Five document kinds with the same three-string shape, each held by value.
    /// </summary>
    public struct ST_Diger
    {
        public ST_OKC_BelgeTipi stFatura;
        public ST_OKC_BelgeTipi stSMM;
        public ST_OKC_BelgeTipi stGiderPusulasi;
        public ST_OKC_BelgeTipi stMM;
        public ST_OKC_BelgeTipi stBilet;
    }

    public struct ST_FILE
    {
        public string fileName;
        public int fileSize;
    }

    /// <summary>
    /// start and finish share one point type, so each end can carry a Z number, an F number, a date
    /// and a time.
    /// </summary>
    public struct ST_FUNCTION_PARAMETERS
    {
        public uint EKUNo;
        public ST_FUNCTION_PARAMETERS_PASSWORD Password;
        public ST_FUNCTION_PARAMETERS_POINT start;
        public ST_FUNCTION_PARAMETERS_POINT finish;
    }

    public struct ST_FUNCTION_PARAMETERS_PASSWORD
    {
        public string supervisor;
        public string cashier;
    }

    public struct ST_FUNCTION_PARAMETERS_POINT
    {
        public uint ZNo;
        public uint FNo;

        public ST_DATE date;
        public ST_TIME time;
    }

    public struct ST_KDV_Grubu
    {
        public string VergiToplamTutari;
        public string VergiOrani;
        public string VergiToplamKDV;
    }

    public struct ST_OKC_Belge
    {
        public ST_OKC_BelgeTipi stOKCFisi;
        public ST_BilgiFisleri stBilgiFisleri;
        public ST_Diger stDiger;
    }

    public struct ST_OKC_BelgeTipi
    {
        public string ToplamAdedi;
        public string KDV_Toplami;
        public string SatisTutariToplami;
    }

    public struct ST_PLU_GROUP_RECORD
    {
        public uint groupId;
        public uint groupFlag;
        public string name;
    }

    /// <summary>
    /// Sequential layout, with taxRate marshalled as U2, makes each entry a 2-byte unsigned value.
    /// An array of these therefore crosses interop as consecutive ushort values.
    /// </summary>
    [System.Serializable, System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    public struct ST_TAX_RATE
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)]
        public ushort taxRate;
    }

    public struct ST_TIME
    {
        public byte hour;
        public byte minute;
        public byte second;
    }

    /// <summary>
    /// Six signed 64-bit totals. No code here ties TotalAmount to the sum of the others.
    /// </summary>
    public struct Z_invoice
    {
        public long TotalAmount;
        public long classicTotalAmount;
        public long e_invoiceTotalAmount;
        public long e_archiveTotalAmount;
        public long creditTotalAmount;
        public long cashTotalAmount;
    }

    /// <summary>
    /// Z_invoiceSale, Z_refund and Z_sale share this exact shape: two ushort fields followed by two
    /// signed long totals.
    /// </summary>
    public struct Z_invoiceSale
    {
        public ushort KoltukSayisi;
        public ushort reserved;
        public long totalAmount;
        public long totalTax;
    }

    public struct Z_refund
    {
        public ushort KoltukSayisi;
        public ushort reserved;
        public long totalAmount;
        public long totalTax;
    }

    public struct Z_sale
    {
        public ushort KoltukSayisi;
        public ushort reserved;
        public long totalAmount;
        public long totalTax;
    }

    /// <summary>
    /// Unsigned, unlike the signed long totals above, so these cannot hold negative amounts, and
    /// mixing the two needs an explicit cast.
    /// </summary>
    public struct Z_trKarekod
    {
        public ulong cardAmount;
        public ulong fastAmount;
        public ulong mobileAmount;
        public ulong otherAmount;
    }
}

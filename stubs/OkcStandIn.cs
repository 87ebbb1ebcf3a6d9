// Stand-in for the fiscal device's vendor library (GMPSmartDLL) and the device: NOT the real one.
// This file holds the simulated device's fixed setup and the return codes it answers with.
using System;
using System.IO;

namespace JalroLor
{
    public static class OkcStandIn
    {
        /// <summary>
        /// The device's state file, beside the program. Delete it for a fresh device.
        /// </summary>
        public const string StateFileName = "OkcStandIn.json";

        public const string RegistrationNumber = "JL12345678";
        public const string Brand = "JalroLor Stand-in";
        public const string Model = "OKC-SIM 1";

        public const ushort SodexoAppId = 5001;
        public const ushort MultinetAppId = 5002;
        public const ushort EdenredAppId = 5003;
        public const ushort MetropolAppId = 5004;

        public const uint Ok = 0;
        /// <summary>An account operation over a ticket that holds items.</summary>
        public const uint NotAllowed = 2064;
        /// <summary>A transaction is already open; its handle is handed back.</summary>
        public const uint AlreadyDone = 2080;
        /// <summary>Closing a ticket that is not fully paid.</summary>
        public const uint PaymentNotComplete = 2101;
        /// <summary>An item line with a department the device does not have.</summary>
        public const uint InvalidDepartment = 2102;
        /// <summary>A ticket header after items are on the ticket.</summary>
        public const uint HeaderAfterItems = 2103;
        /// <summary>A record or argument the device cannot read.</summary>
        public const uint InvalidCommand = 2104;
        /// <summary>Taking back a payment that is not there or already taken back.</summary>
        public const uint InvalidPaymentIndex = 2105;
        /// <summary>A zero amount, or a discount larger than what it is taken from.</summary>
        public const uint InvalidAmount = 2106;
        /// <summary>No open transaction.</summary>
        public const uint NoTicket = 2358;
        /// <summary>The interface is not paired.</summary>
        public const uint PairingRequired = 61472;

        /// <summary>
        /// Tax rates in hundredths of a percent (1000 = %10).
        /// </summary>
        internal static readonly ushort[] TaxRates = { 0, 100, 1000, 2000, 800, 1800, 500, 2500 };

        internal static readonly ST_DEPARTMENT[] Departments =
        {
            new ST_DEPARTMENT { szDeptName = "GIDA %10", u8TaxIndex = 2 },
            new ST_DEPARTMENT { szDeptName = "ICECEK %20", u8TaxIndex = 3 },
            new ST_DEPARTMENT { szDeptName = "TEMEL GIDA %1", u8TaxIndex = 1 },
            new ST_DEPARTMENT { szDeptName = "MUAF %0", u8TaxIndex = 0 },
            new ST_DEPARTMENT { szDeptName = "GENEL %8", u8TaxIndex = 4 },
            new ST_DEPARTMENT { szDeptName = "GENEL %18", u8TaxIndex = 5 },
            new ST_DEPARTMENT { szDeptName = "HIZMET %10", u8TaxIndex = 2 },
            new ST_DEPARTMENT { szDeptName = "DIGER %20", u8TaxIndex = 3 }
        };

        internal static readonly ST_PAYMENT_APPLICATION_INFO[] VasApps =
        {
            new ST_PAYMENT_APPLICATION_INFO { u16AppId = SodexoAppId, name = "Sodexo" },
            new ST_PAYMENT_APPLICATION_INFO { u16AppId = MultinetAppId, name = "Multinet" },
            new ST_PAYMENT_APPLICATION_INFO { u16AppId = EdenredAppId, name = "Edenred" },
            new ST_PAYMENT_APPLICATION_INFO { u16AppId = MetropolAppId, name = "Metropol" }
        };

        internal static string StatePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StateFileName); }
        }

        /// <summary>
        /// The name GetErrorMessage shows for a code.
        /// </summary>
        public static string NameOf(uint code)
        {
            switch (code)
            {
                case Ok: return "TRAN_RESULT_OK";
                case NotAllowed: return "TRAN_RESULT_NOT_ALLOWED";
                case AlreadyDone: return "TRAN_RESULT_ALREADY_DONE";
                case PaymentNotComplete: return "TRAN_RESULT_PAYMENT_NOT_COMPLETE";
                case InvalidDepartment: return "TRAN_RESULT_INVALID_DEPARTMENT";
                case HeaderAfterItems: return "TRAN_RESULT_HEADER_AFTER_ITEMS";
                case InvalidCommand: return "TRAN_RESULT_INVALID_COMMAND";
                case InvalidPaymentIndex: return "TRAN_RESULT_INVALID_PAYMENT_INDEX";
                case InvalidAmount: return "TRAN_RESULT_INVALID_AMOUNT";
                case NoTicket: return "TRAN_RESULT_NO_TICKET";
                case PairingRequired: return "DLL_RETCODE_PAIRING_REQUIRED";
                default: return "UNKNOWN_ERROR";
            }
        }
    }
}

// Stand-in for the fiscal device's vendor library (GMPSmartDLL) and the device: NOT the real one.
// The client keeps the paired interface and its transaction handles in memory; the device's own
// state (the open ticket) is in OkcDevice.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalroLor
{
    public class GmpTransactionHandle
    {
        public ulong Index { get; set; }
    }

    public class GmpInterface
    {
        public uint Index { get; internal set; }
        public GmpTransactionHandle ActiveTransactionHandle { get; internal set; }
        public List<GmpTransactionHandle> TransactionHandleList { get; } = new List<GmpTransactionHandle>();

        /// <summary>
        /// The unique id of the transaction this interface works on; null until one is made.
        /// </summary>
        internal byte[] UniqueId { get; set; }
    }

    public class SmartDllClient
    {
        public const string StateFileName = OkcStandIn.StateFileName;
        public const string RegistrationNumber = OkcStandIn.RegistrationNumber;

        private const uint InterfaceIndex = 1;

        private static readonly SmartDllClient _instance = new SmartDllClient();
        public static SmartDllClient Instance => _instance;

        private SmartDllClient()
        {
        }

        /// <summary>
        /// Null until pairing.
        /// </summary>
        public GmpInterface CurrentInterface { get; private set; }

        internal bool IsPaired(uint interfaceIndex)
        {
            GmpInterface current = CurrentInterface;
            return current != null && current.Index == interfaceIndex;
        }

        private ulong ActiveHandle()
        {
            GmpInterface current = CurrentInterface;
            return current == null || current.ActiveTransactionHandle == null ? 0 : current.ActiveTransactionHandle.Index;
        }

        /// <summary>
        /// Pairs with the device. The device id comes first, then the lines to show.
        /// </summary>
        public List<string> StartPairingAndGetPairResults()
        {
            lock (OkcDevice.Sync)
            {
                if (CurrentInterface == null)
                {
                    CurrentInterface = new GmpInterface { Index = InterfaceIndex };
                }
                return new List<string>
                {
                    RegistrationNumber,
                    "Marka: " + OkcStandIn.Brand,
                    "Model: " + OkcStandIn.Model,
                    "Sicil No: " + RegistrationNumber
                };
            }
        }

        public Tuple<ST_TAX_RATE[], ST_DEPARTMENT[]> SaveDepartmentsAndTaxes()
        {
            if (CurrentInterface == null)
            {
                throw new InvalidOperationException(OkcStandIn.NameOf(OkcStandIn.PairingRequired));
            }
            ST_TAX_RATE[] taxRates = OkcStandIn.TaxRates.Select(rate => new ST_TAX_RATE { taxRate = rate }).ToArray();
            ST_DEPARTMENT[] departments = (ST_DEPARTMENT[])OkcStandIn.Departments.Clone();
            return Tuple.Create(taxRates, departments);
        }

        /// <summary>
        /// The interface's current unique id, a fresh one made if it has none.
        /// </summary>
        public byte[] GetUniqueIdByInterface()
        {
            lock (OkcDevice.Sync)
            {
                GmpInterface current = CurrentInterface;
                if (current == null)
                {
                    return NewUniqueId();
                }
                if (current.UniqueId == null)
                {
                    current.UniqueId = NewUniqueId();
                }
                return (byte[])current.UniqueId.Clone();
            }
        }

        /// <summary>
        /// Takes over the transaction open on the device (2080) or opens a new empty one with this
        /// unique id (0). Either way its handle becomes the interface's active handle. The two
        /// reserved parameters are not used by the stand-in.
        /// </summary>
        public uint RestartAndRetrieveTrxHandles(byte[] uniqueId, object reserved1, object reserved2, int timeout)
        {
            lock (OkcDevice.Sync)
            {
                GmpInterface current = CurrentInterface;
                if (current == null)
                {
                    return OkcStandIn.PairingRequired;
                }
                byte[] id = uniqueId ?? current.UniqueId ?? NewUniqueId();
                bool alreadyOpen = false;
                OkcTicket ticket = OkcDevice.Change(state =>
                {
                    if (state.Ticket != null)
                    {
                        alreadyOpen = true;
                        return state.Ticket;
                    }
                    return state.Open(id);
                });
                current.UniqueId = OkcDevice.FromHex(ticket.UniqueId) ?? id;
                current.ActiveTransactionHandle = new GmpTransactionHandle { Index = ticket.Handle };
                AddHandle(current, ticket.Handle);
                return alreadyOpen ? OkcStandIn.AlreadyDone : OkcStandIn.Ok;
            }
        }

        /// <summary>
        /// Releases the interface's handles. An open transaction with nothing on it is discarded;
        /// one with items or payments stays open on the device.
        /// </summary>
        public uint CloseTransactionHandles()
        {
            lock (OkcDevice.Sync)
            {
                GmpInterface current = CurrentInterface;
                if (current == null)
                {
                    return OkcStandIn.PairingRequired;
                }
                ulong handle = ActiveHandle();
                OkcDevice.Change(state =>
                {
                    OkcTicket ticket = OkcDevice.Find(state, handle);
                    if (ticket != null && ticket.IsEmpty)
                    {
                        state.Ticket = null;
                    }
                    return 0;
                });
                current.ActiveTransactionHandle = null;
                current.TransactionHandleList.Clear();
                return OkcStandIn.Ok;
            }
        }

        /// <summary>
        /// A copy of the open ticket, null if there is none.
        /// </summary>
        public ST_TICKET ReloadTransaction(int retryCount)
        {
            if (CurrentInterface == null)
            {
                return null;
            }
            return OkcDevice.Read(state => state.Ticket == null ? null : state.Ticket.ToTicket());
        }

        public void AddNewTransactionHandleToCurrentInterface(ulong handle)
        {
            lock (OkcDevice.Sync)
            {
                if (CurrentInterface != null)
                {
                    AddHandle(CurrentInterface, handle);
                }
            }
        }

        /// <summary>
        /// The next GetUniqueIdByInterface makes a new id.
        /// </summary>
        public void ClearTransactionUniqueIdOnCurrentInterface()
        {
            lock (OkcDevice.Sync)
            {
                if (CurrentInterface != null)
                {
                    CurrentInterface.UniqueId = null;
                }
            }
        }

        public uint PressTicketHeader()
        {
            return SetHeader(TTicketType.TSale);
        }

        public uint PressTicketHeaderInvoice()
        {
            return SetHeader(TTicketType.TInvoice);
        }

        /// <summary>
        /// Runs a run of prepare_ records on the open ticket, stopping at the first that fails.
        /// returnCodes is a new array with one code per record run; the failures are carried there,
        /// so the method itself answers 0 once the device is reached.
        /// </summary>
        public uint ProcessBatchCommands(uint interfaceIndex, ref ulong trxHandle, ref ST_MULTIPLE_RETURN_CODE[] returnCodes, ref ushort validReturnCodeSize, byte[] data, ushort dataLen, ref ST_TICKET ticket, int timeout)
        {
            if (!IsPaired(interfaceIndex))
            {
                returnCodes = new ST_MULTIPLE_RETURN_CODE[0];
                validReturnCodeSize = 0;
                return OkcStandIn.PairingRequired;
            }
            OkcBatchResult result = OkcDevice.RunBatch(trxHandle, data, dataLen);
            returnCodes = result.Codes;
            validReturnCodeSize = (ushort)result.Codes.Length;
            ticket = result.Ticket;
            if (result.OpenHandle != 0)
            {
                trxHandle = result.OpenHandle;
            }
            return OkcStandIn.Ok;
        }

        /// <summary>
        /// Sets option flags on the device and hands back all flags now set.
        /// </summary>
        public uint OptionFlags(ulong flagsToSet, ref ulong flags)
        {
            if (CurrentInterface == null)
            {
                return OkcStandIn.PairingRequired;
            }
            flags = OkcDevice.Change(state =>
            {
                state.OptionFlags |= flagsToSet;
                return state.OptionFlags;
            });
            return OkcStandIn.Ok;
        }

        /// <summary>
        /// Packs the digits of text two per byte (non-digits skipped); unused nibbles are 0xF.
        /// </summary>
        public void ConvertAscToBcdArray(string text, ref byte[] output, int length)
        {
            if (output == null || output.Length < length)
            {
                output = new byte[length];
            }
            for (int i = 0; i < length; i++)
            {
                output[i] = 0xFF;
            }
            int digits = 0;
            foreach (char c in text ?? string.Empty)
            {
                if (c < '0' || c > '9')
                {
                    continue;
                }
                if (digits >= length * 2)
                {
                    break;
                }
                int index = digits / 2;
                int digit = c - '0';
                output[index] = digits % 2 == 0
                    ? (byte)(digit << 4 | 0x0F)
                    : (byte)((output[index] & 0xF0) | digit);
                digits++;
            }
        }

        /// <summary>
        /// Reads text as hex pairs: "141226" gives 0x14, 0x12, 0x26.
        /// </summary>
        public void ConvertStringToHexArray(string text, ref byte[] output, int length)
        {
            if (output == null || output.Length < length)
            {
                output = new byte[length];
            }
            text = text ?? string.Empty;
            for (int i = 0; i < length; i++)
            {
                byte value = 0;
                if (i * 2 + 2 <= text.Length)
                {
                    byte.TryParse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
                }
                output[i] = value;
            }
        }

        /// <summary>
        /// Stores the invoice number and the customer's ids on the open ticket.
        /// </summary>
        public uint SetInvoice(ref ST_INVIOCE_INFO info, ref ST_TICKET ticket)
        {
            ST_INVIOCE_INFO invoice = info;
            return OkcDevice.OnTicket(CurrentIndex(), ActiveHandle(), ref ticket, (state, open) => open.SetInvoice(invoice));
        }

        public int PrepareItemSale(byte[] buffer, int bufferLen, ref ST_ITEM item)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagItemSale, item);
        }

        public int PrepareSetInvoice(byte[] buffer, int bufferLen, ref ST_INVIOCE_INFO info)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagSetInvoice, info);
        }

        private uint SetHeader(TTicketType type)
        {
            ST_TICKET ticket = null;
            return OkcDevice.OnTicket(CurrentIndex(), ActiveHandle(), ref ticket, (state, open) => open.SetHeader(type));
        }

        private uint CurrentIndex()
        {
            GmpInterface current = CurrentInterface;
            return current == null ? 0 : current.Index;
        }

        private static void AddHandle(GmpInterface current, ulong handle)
        {
            if (!current.TransactionHandleList.Any(h => h.Index == handle))
            {
                current.TransactionHandleList.Add(new GmpTransactionHandle { Index = handle });
            }
        }

        private static byte[] NewUniqueId()
        {
            return Guid.NewGuid().ToByteArray();
        }
    }
}

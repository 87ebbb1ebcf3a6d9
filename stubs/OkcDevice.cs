// Stand-in for the fiscal device's vendor library (GMPSmartDLL) and the device: NOT the real one.
// This file is the simulated device: one open transaction at most, kept in a JSON file beside the
// program so that an open ticket survives a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace JalroLor
{
    internal static class OkcDevice
    {
        /// <summary>
        /// Guards the state file and the library's interface: requests run concurrently.
        /// </summary>
        internal static readonly object Sync = new object();

        // The tags of the stand-in's batch records, one per prepare_ function.
        internal const uint TagItemSale = 0xDF7001;
        internal const uint TagMinus = 0xDF7002;
        internal const uint TagPayment = 0xDF7003;
        internal const uint TagTicketHeader = 0xDF7004;
        internal const uint TagKasaAvans = 0xDF7005;
        internal const uint TagOptionFlags = 0xDF7006;
        internal const uint TagUserMessage = 0xDF7007;
        internal const uint TagPrintTotalsAndPayments = 0xDF7008;
        internal const uint TagPrintBeforeMF = 0xDF7009;
        internal const uint TagPrintMF = 0xDF700A;
        internal const uint TagClose = 0xDF700B;
        internal const uint TagSetInvoice = 0xDF700C;

        /// <summary>
        /// Runs an operation on the device state and writes the state back before returning.
        /// </summary>
        internal static T Change<T>(Func<OkcDeviceState, T> operation)
        {
            lock (Sync)
            {
                OkcDeviceState state = Load();
                T result = operation(state);
                Save(state);
                return result;
            }
        }

        internal static T Read<T>(Func<OkcDeviceState, T> operation)
        {
            lock (Sync)
            {
                return operation(Load());
            }
        }

        private static OkcDeviceState Load()
        {
            string path = OkcStandIn.StatePath;
            if (!File.Exists(path))
            {
                return new OkcDeviceState();
            }
            try
            {
                return JsonConvert.DeserializeObject<OkcDeviceState>(File.ReadAllText(path, Encoding.UTF8)) ?? new OkcDeviceState();
            }
            catch (JsonException)
            {
                // An unreadable file is a device that lost its memory: it starts fresh.
                return new OkcDeviceState();
            }
        }

        private static void Save(OkcDeviceState state)
        {
            File.WriteAllText(OkcStandIn.StatePath, JsonConvert.SerializeObject(state, Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// Runs an operation on the open ticket named by the handle (2358 when there is none) and
        /// hands back a copy of the ticket as the operation left it.
        /// </summary>
        internal static uint OnTicket(uint interfaceIndex, ulong trxHandle, ref ST_TICKET ticket, Func<OkcDeviceState, OkcTicket, uint> operation)
        {
            if (!SmartDllClient.Instance.IsPaired(interfaceIndex))
            {
                return OkcStandIn.PairingRequired;
            }
            ST_TICKET snapshot = null;
            uint code = Change(state =>
            {
                OkcTicket open = Find(state, trxHandle);
                if (open == null)
                {
                    return OkcStandIn.NoTicket;
                }
                uint result = operation(state, open);
                snapshot = open.ToTicket();
                return result;
            });
            if (snapshot != null)
            {
                ticket = snapshot;
            }
            return code;
        }

        /// <summary>
        /// The open ticket named by a handle: 0 names whichever is open, any other handle must be
        /// the open one's.
        /// </summary>
        internal static OkcTicket Find(OkcDeviceState state, ulong trxHandle)
        {
            if (state.Ticket == null || (trxHandle != 0 && trxHandle != state.Ticket.Handle))
            {
                return null;
            }
            return state.Ticket;
        }

        internal static uint Close(OkcDeviceState state, OkcTicket ticket)
        {
            if (ticket.PaidTotal < ticket.Total)
            {
                return OkcStandIn.PaymentNotComplete;
            }
            state.Ticket = null;
            return OkcStandIn.Ok;
        }

        internal static uint KasaAvans(OkcDeviceState state, OkcTicket ticket, OkcAvansArgs args)
        {
            if (ticket.Items.Count > 0)
            {
                return OkcStandIn.NotAllowed;
            }
            if (args.Amount == 0)
            {
                return OkcStandIn.InvalidAmount;
            }
            ticket.Header = TTicketType.TAvans;
            ticket.DocumentAmount = args.Amount;
            state.Ticket = null;
            return OkcStandIn.Ok;
        }

        internal static uint CariHesap(OkcDeviceState state, OkcTicket ticket, uint amount)
        {
            if (ticket.Items.Count > 0)
            {
                return OkcStandIn.NotAllowed;
            }
            if (amount == 0)
            {
                return OkcStandIn.InvalidAmount;
            }
            ticket.Header = TTicketType.TCariHesap;
            ticket.DocumentAmount = amount;
            state.Ticket = null;
            return OkcStandIn.Ok;
        }

        /// <summary>
        /// Runs a run of batch records in order on the open ticket and stops at the first one that
        /// fails. Returns one code per record run.
        /// </summary>
        internal static OkcBatchResult RunBatch(ulong trxHandle, byte[] data, int dataLen)
        {
            return Change(state =>
            {
                var codes = new List<ST_MULTIPLE_RETURN_CODE>();
                OkcTicket seen = Find(state, trxHandle);
                int end = Math.Min(dataLen, data == null ? 0 : data.Length);
                int offset = 0;

                while (offset < end)
                {
                    uint code;
                    OkcTicket before = Find(state, trxHandle);
                    if (offset + 5 > end)
                    {
                        code = OkcStandIn.InvalidCommand;
                        offset = end;
                    }
                    else
                    {
                        uint tag = (uint)(data[offset] << 16 | data[offset + 1] << 8 | data[offset + 2]);
                        int length = data[offset + 3] << 8 | data[offset + 4];
                        if (offset + 5 + length > end)
                        {
                            code = OkcStandIn.InvalidCommand;
                            offset = end;
                        }
                        else
                        {
                            byte[] value = new byte[length];
                            Buffer.BlockCopy(data, offset + 5, value, 0, length);
                            offset += 5 + length;
                            code = ApplyRecord(state, trxHandle, tag, value);
                        }
                    }

                    seen = Find(state, trxHandle) ?? before ?? seen;
                    codes.Add(new ST_MULTIPLE_RETURN_CODE { retcode = code });
                    if (code != OkcStandIn.Ok)
                    {
                        break;
                    }
                }

                return new OkcBatchResult
                {
                    Codes = codes.ToArray(),
                    Ticket = seen == null ? new ST_TICKET() : seen.ToTicket(),
                    OpenHandle = state.Ticket == null ? 0 : state.Ticket.Handle
                };
            });
        }

        private static uint ApplyRecord(OkcDeviceState state, ulong trxHandle, uint tag, byte[] value)
        {
            OkcTicket ticket = Find(state, trxHandle);
            if (ticket == null)
            {
                return OkcStandIn.NoTicket;
            }
            try
            {
                switch (tag)
                {
                    case TagItemSale:
                        return ticket.AddItem(Decode<ST_ITEM>(value));
                    case TagMinus:
                        OkcMinusArgs minus = Decode<OkcMinusArgs>(value);
                        return ticket.AddDiscount(minus.Amount, minus.ItemIndex);
                    case TagPayment:
                        return ticket.AddPayment(Decode<ST_PAYMENT_REQUEST>(value));
                    case TagTicketHeader:
                        return ticket.SetHeader(Decode<OkcHeaderArgs>(value).Type);
                    case TagKasaAvans:
                        return KasaAvans(state, ticket, Decode<OkcAvansArgs>(value));
                    case TagOptionFlags:
                        OkcFlagsArgs flags = Decode<OkcFlagsArgs>(value);
                        state.OptionFlags = (state.OptionFlags | flags.Set) & ~flags.Clear;
                        return OkcStandIn.Ok;
                    case TagUserMessage:
                        ST_USER_MESSAGE[] messages = Decode<ST_USER_MESSAGE[]>(value);
                        ticket.Notes.AddRange(messages.Select(m => m.message ?? string.Empty));
                        return OkcStandIn.Ok;
                    case TagPrintTotalsAndPayments:
                    case TagPrintBeforeMF:
                    case TagPrintMF:
                        ticket.Printed = true;
                        return OkcStandIn.Ok;
                    case TagClose:
                        return Close(state, ticket);
                    case TagSetInvoice:
                        return ticket.SetInvoice(Decode<ST_INVIOCE_INFO>(value));
                    default:
                        return OkcStandIn.InvalidCommand;
                }
            }
            catch (JsonException)
            {
                return OkcStandIn.InvalidCommand;
            }
            catch (FormatException)
            {
                return OkcStandIn.InvalidCommand;
            }
        }

        /// <summary>
        /// Writes one record: 3-byte tag, 2-byte high-low length, then the arguments as JSON.
        /// Returns the bytes written, 0 when the record does not fit.
        /// </summary>
        internal static int WriteRecord(byte[] buffer, int bufferLen, uint tag, object args)
        {
            byte[] value = args == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(args));
            if (buffer == null || value.Length > ushort.MaxValue)
            {
                return 0;
            }
            return GMPSmartDLL.gmpSetTLV_HLEx(buffer, 0, Math.Min(bufferLen, buffer.Length), tag, value, (ushort)value.Length);
        }

        private static T Decode<T>(byte[] value)
        {
            if (value.Length == 0)
            {
                throw new FormatException("Record has no value.");
            }
            T result = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(value));
            if (result == null)
            {
                throw new FormatException("Record value is null.");
            }
            return result;
        }

        internal static string ToHex(byte[] data)
        {
            return data == null ? null : BitConverter.ToString(data).Replace("-", string.Empty);
        }

        internal static byte[] FromHex(string hex)
        {
            if (hex == null)
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Reads packed BCD digits up to the first nibble that is not a digit. An all-zero field is
        /// an unused one.
        /// </summary>
        internal static string FromBcd(byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            var digits = new StringBuilder();
            foreach (byte b in data)
            {
                int high = b >> 4;
                int low = b & 0x0F;
                if (high > 9)
                {
                    break;
                }
                digits.Append((char)('0' + high));
                if (low > 9)
                {
                    break;
                }
                digits.Append((char)('0' + low));
            }
            string text = digits.ToString();
            return text.Trim('0').Length == 0 ? string.Empty : text;
        }
    }

    internal class OkcDeviceState
    {
        public ulong LastHandle;
        public ulong OptionFlags;
        /// <summary>
        /// Settings written with FP3_SetTlvData: tag (hex) to value (hex).
        /// </summary>
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        /// <summary>
        /// The open transaction, null when there is none.
        /// </summary>
        public OkcTicket Ticket;

        internal OkcTicket Open(byte[] uniqueId)
        {
            LastHandle++;
            Ticket = new OkcTicket { UniqueId = OkcDevice.ToHex(uniqueId), Handle = LastHandle };
            return Ticket;
        }
    }

    internal class OkcTicket
    {
        public string UniqueId;
        public ulong Handle;
        public TTicketType? Header;
        public List<ST_ITEM> Items = new List<ST_ITEM>();
        public List<OkcDiscount> Discounts = new List<OkcDiscount>();
        public List<OkcPayment> Payments = new List<OkcPayment>();
        public List<string> Notes = new List<string>();
        public string InvoiceNo;
        public string InvoiceTckn;
        public string InvoiceVkn;
        public string InvoiceDate;
        /// <summary>
        /// The amount of an advance or open-account collection, which has no item lines.
        /// </summary>
        public uint DocumentAmount;
        public bool Printed;
        public string LastPaymentError;

        internal static long LineAmount(ST_ITEM item)
        {
            return ((long)item.amount * item.count + 500) / 1000;
        }

        internal long ItemsTotal
        {
            get { return Items.Sum(item => LineAmount(item)); }
        }

        internal long DiscountTotal
        {
            get { return Discounts.Sum(discount => (long)discount.Amount); }
        }

        internal uint Total
        {
            get { return (uint)(ItemsTotal - DiscountTotal); }
        }

        internal uint PaidTotal
        {
            get { return (uint)Payments.Where(p => !p.Voided).Sum(p => (long)p.Request.payAmount); }
        }

        internal bool IsEmpty
        {
            get { return Items.Count == 0 && Payments.Count == 0 && DocumentAmount == 0; }
        }

        internal uint AddItem(ST_ITEM item)
        {
            if (item.type != (byte)ItemTypes.ItemSale)
            {
                return OkcStandIn.InvalidCommand;
            }
            if (item.deptIndex >= OkcStandIn.Departments.Length)
            {
                return OkcStandIn.InvalidDepartment;
            }
            if (ItemsTotal + LineAmount(item) > uint.MaxValue)
            {
                return OkcStandIn.InvalidAmount;
            }
            Items.Add(item);
            return OkcStandIn.Ok;
        }

        /// <summary>
        /// A discount on the ticket total (the program sends itemIndex 0xFFFF, the whole ticket).
        /// </summary>
        internal uint AddDiscount(uint amount, ushort itemIndex)
        {
            if (amount == 0 || amount > Total)
            {
                return OkcStandIn.InvalidAmount;
            }
            Discounts.Add(new OkcDiscount { ItemIndex = itemIndex, Amount = amount });
            return OkcStandIn.Ok;
        }

        internal uint AddPayment(ST_PAYMENT_REQUEST request)
        {
            if (request.payAmount == 0)
            {
                LastPaymentError = OkcStandIn.NameOf(OkcStandIn.InvalidAmount);
                return OkcStandIn.InvalidAmount;
            }
            Payments.Add(new OkcPayment { Request = request, Name = PaymentName(request) });
            LastPaymentError = null;
            return OkcStandIn.Ok;
        }

        internal uint VoidPayment(ushort index)
        {
            if (index >= Payments.Count || Payments[index].Voided)
            {
                return OkcStandIn.InvalidPaymentIndex;
            }
            Payments[index].Voided = true;
            return OkcStandIn.Ok;
        }

        internal uint SetHeader(TTicketType type)
        {
            if (Items.Count > 0)
            {
                return OkcStandIn.HeaderAfterItems;
            }
            Header = type;
            return OkcStandIn.Ok;
        }

        internal uint SetInvoice(ST_INVIOCE_INFO info)
        {
            InvoiceNo = OkcDevice.FromBcd(info.no);
            InvoiceTckn = OkcDevice.FromBcd(info.tck_no);
            InvoiceVkn = OkcDevice.FromBcd(info.vk_no);
            InvoiceDate = OkcDevice.ToHex(info.date);
            return OkcStandIn.Ok;
        }

        private static string PaymentName(ST_PAYMENT_REQUEST request)
        {
            switch ((PaymentTypes)request.typeOfPayment)
            {
                case PaymentTypes.Cash:
                    return "Nakit";
                case PaymentTypes.CheckBankUnspecified:
                    return "Kredi Karti";
                case PaymentTypes.MealVoucher:
                    foreach (ST_PAYMENT_APPLICATION_INFO app in OkcStandIn.VasApps)
                    {
                        if (app.u16AppId == request.bankBkmId)
                        {
                            return app.name;
                        }
                    }
                    return "Yemek Ceki";
                case PaymentTypes.CariHesap:
                    return "Cari Hesap";
                case PaymentTypes.GenericPaymentType:
                    return "Diger Odeme";
                case PaymentTypes.ServiceFee:
                    return "Servis Ucreti";
                default:
                    return "Odeme";
            }
        }

        internal ST_TICKET ToTicket()
        {
            return new ST_TICKET
            {
                TransactionHandle = Handle,
                UniqueId = OkcDevice.FromHex(UniqueId),
                TicketType = Header,
                TotalReceiptAmount = Total + DocumentAmount,
                TotalReceiptDiscount = (uint)DiscountTotal,
                TotalReceiptPayment = PaidTotal + DocumentAmount,
                stItems = Items.ToArray(),
                stPayment = Payments.Select(p => p.ToPayment()).ToArray(),
                Notes = Notes.ToArray(),
                InvoiceNo = InvoiceNo,
                CustomerTaxId = string.IsNullOrEmpty(InvoiceVkn) ? InvoiceTckn : InvoiceVkn,
                IsPrinted = Printed,
                LastPaymentErrorMsg = LastPaymentError
            };
        }
    }

    internal class OkcDiscount
    {
        public ushort ItemIndex;
        public uint Amount;
    }

    internal class OkcPayment
    {
        public ST_PAYMENT_REQUEST Request;
        public string Name;
        public bool Voided;

        internal ST_PAYMENT ToPayment()
        {
            return new ST_PAYMENT
            {
                typeOfPayment = Request.typeOfPayment,
                subtypeOfPayment = Request.subtypeOfPayment,
                payAmount = Voided ? 0 : Request.payAmount,
                payAmountCurrencyCode = Request.payAmountCurrencyCode,
                paymentName = Name,
                stBankPayment = new ST_BANK_PAYMENT { bankBkmId = Request.bankBkmId }
            };
        }
    }

    internal class OkcBatchResult
    {
        public ST_MULTIPLE_RETURN_CODE[] Codes;
        public ST_TICKET Ticket;
        public ulong OpenHandle;
    }

    internal class OkcMinusArgs
    {
        public uint Amount;
        public ushort ItemIndex;
    }

    internal class OkcHeaderArgs
    {
        public TTicketType Type;
    }

    internal class OkcAvansArgs
    {
        public uint Amount;
        public string CustomerName;
        public string TaxId;
        public string Tckn;
    }

    internal class OkcFlagsArgs
    {
        public ulong Set;
        public ulong Clear;
    }
}

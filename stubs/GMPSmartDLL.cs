// Stand-in for the fiscal device's vendor library (GMPSmartDLL) and the device: NOT the real one.
// Only the members this project calls, with the shapes its calls imply; each works on the
// simulated device in OkcDevice.cs. Records use the stand-in's own TLV format: 3-byte tag, 2-byte
// high-low length, then the value (the arguments as JSON).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalroLor
{
    public static class GMPSmartDLL
    {
        /// <summary>
        /// Writes "NAME [code]" into the buffer, NUL padded.
        /// </summary>
        public static void GetErrorMessage(uint errorCode, byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return;
            }
            byte[] text = Encoding.UTF8.GetBytes(OkcStandIn.NameOf(errorCode) + " [" + errorCode + "]");
            Array.Clear(buffer, 0, buffer.Length);
            Buffer.BlockCopy(text, 0, buffer, 0, Math.Min(text.Length, buffer.Length - 1));
        }

        /// <summary>
        /// Stores a device setting (e.g. tag 14675560, manual entry) in the device state.
        /// </summary>
        public static uint FP3_SetTlvData(uint interfaceIndex, int tag, byte[] data, int length)
        {
            if (!SmartDllClient.Instance.IsPaired(interfaceIndex))
            {
                return OkcStandIn.PairingRequired;
            }
            if (data == null || length < 0 || length > data.Length)
            {
                return OkcStandIn.InvalidCommand;
            }
            byte[] value = new byte[length];
            Buffer.BlockCopy(data, 0, value, 0, length);
            return OkcDevice.Change(state =>
            {
                state.Settings[tag.ToString("X6")] = OkcDevice.ToHex(value);
                return OkcStandIn.Ok;
            });
        }

        /// <summary>
        /// Closes the open ticket once it is fully paid; there is then no open transaction.
        /// </summary>
        public static uint FP3_Close(uint interfaceIndex, ulong trxHandle, int timeout)
        {
            ST_TICKET ticket = null;
            return OkcDevice.OnTicket(interfaceIndex, trxHandle, ref ticket, OkcDevice.Close);
        }

        /// <summary>
        /// Writes tag (3 bytes, big-endian), length (2 bytes, high-low) and the data at offset.
        /// Returns the bytes written, 0 when they do not fit in maxLen or the buffer.
        /// </summary>
        public static int gmpSetTLV_HLEx(byte[] buffer, int offset, int maxLen, uint tag, byte[] data, ushort dataLen)
        {
            int total = 5 + dataLen;
            if (buffer == null || offset < 0 || total > maxLen || offset + total > buffer.Length)
            {
                return 0;
            }
            if (dataLen > 0 && (data == null || data.Length < dataLen))
            {
                return 0;
            }
            buffer[offset] = (byte)(tag >> 16);
            buffer[offset + 1] = (byte)(tag >> 8);
            buffer[offset + 2] = (byte)tag;
            buffer[offset + 3] = (byte)(dataLen >> 8);
            buffer[offset + 4] = (byte)dataLen;
            if (dataLen > 0)
            {
                Buffer.BlockCopy(data, 0, buffer, offset + 5, dataLen);
            }
            return total;
        }

        public static ushort gmpReadTLVtag(ref uint tag, byte[] buffer, ushort offset)
        {
            if (buffer == null || offset + 3 > buffer.Length)
            {
                tag = 0;
                return 0;
            }
            tag = (uint)(buffer[offset] << 16 | buffer[offset + 1] << 8 | buffer[offset + 2]);
            return 3;
        }

        public static ushort gmpReadTLVlen_HL(ref ushort len, byte[] buffer, ushort offset)
        {
            if (buffer == null || offset + 2 > buffer.Length)
            {
                len = 0;
                return 0;
            }
            len = (ushort)(buffer[offset] << 8 | buffer[offset + 1]);
            return 2;
        }

        public static int prepare_Close(byte[] buffer, int bufferLen)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagClose, null);
        }

        public static int prepare_KasaAvans(byte[] buffer, int bufferLen, uint amount, string customerName, string taxId, string tckn)
        {
            var args = new OkcAvansArgs { Amount = amount, CustomerName = customerName, TaxId = taxId, Tckn = tckn };
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagKasaAvans, args);
        }

        public static int prepare_OptionFlags(byte[] buffer, int bufferLen, ulong flagsToSet, ulong flagsToClear)
        {
            var args = new OkcFlagsArgs { Set = flagsToSet, Clear = flagsToClear };
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagOptionFlags, args);
        }

        public static int prepare_TicketHeader(byte[] buffer, int bufferLen, TTicketType ticketType)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagTicketHeader, new OkcHeaderArgs { Type = ticketType });
        }

        /// <summary>
        /// A discount: itemIndex 0xFFFF takes it from the whole ticket.
        /// </summary>
        public static int prepare_Minus(byte[] buffer, int bufferLen, uint amount, ushort itemIndex)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagMinus, new OkcMinusArgs { Amount = amount, ItemIndex = itemIndex });
        }

        public static int prepare_PrintTotalsAndPayments(byte[] buffer, int bufferLen)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagPrintTotalsAndPayments, null);
        }

        public static int prepare_PrintBeforeMF(byte[] buffer, int bufferLen)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagPrintBeforeMF, null);
        }

        public static int prepare_PrintMF(byte[] buffer, int bufferLen)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagPrintMF, null);
        }
    }

    public static class Json_GMPSmartDLL
    {
        /// <summary>
        /// Voids the open ticket; there is then no open transaction.
        /// </summary>
        public static uint FP3_VoidAll(uint interfaceIndex, ulong trxHandle, ref ST_TICKET ticket, int timeout)
        {
            return OkcDevice.OnTicket(interfaceIndex, trxHandle, ref ticket, (state, open) =>
            {
                state.Ticket = null;
                return OkcStandIn.Ok;
            });
        }

        /// <summary>
        /// Takes back one payment. It keeps its index, with payAmount 0.
        /// </summary>
        public static uint FP3_VoidPayment(uint interfaceIndex, ulong trxHandle, ushort paymentIndex, ref ST_TICKET ticket, int timeout)
        {
            return OkcDevice.OnTicket(interfaceIndex, trxHandle, ref ticket, (state, open) => open.VoidPayment(paymentIndex));
        }

        /// <summary>
        /// Lists the open transaction's handle, if any. lengthInByte is the number of handles
        /// filled in; status is not looked at.
        /// </summary>
        public static uint FP3_FunctionGetHandleList(uint interfaceIndex, ref ST_HANDLE_LIST[] handleList, byte status, ushort offset, ushort maxCount, ref ushort lengthInByte, ref ushort totalNumberOfElement, int timeout)
        {
            if (!SmartDllClient.Instance.IsPaired(interfaceIndex))
            {
                return OkcStandIn.PairingRequired;
            }
            ulong handle = OkcDevice.Read(state => state.Ticket == null ? 0UL : state.Ticket.Handle);
            ushort total = (ushort)(handle == 0 ? 0 : 1);
            ushort count = (ushort)(offset < total && maxCount > 0 ? 1 : 0);
            if (count > 0)
            {
                if (handleList == null || handleList.Length < count)
                {
                    handleList = new ST_HANDLE_LIST[count];
                }
                handleList[0].Handle = handle;
            }
            lengthInByte = count;
            totalNumberOfElement = total;
            return OkcStandIn.Ok;
        }

        /// <summary>
        /// Adds a payment to the open ticket and hands back the resulting ticket.
        /// </summary>
        public static uint FP3_Payment(uint interfaceIndex, ulong trxHandle, ref ST_PAYMENT_REQUEST request, ref ST_TICKET ticket, int timeout)
        {
            ST_PAYMENT_REQUEST payment = request;
            return OkcDevice.OnTicket(interfaceIndex, trxHandle, ref ticket, (state, open) => open.AddPayment(payment));
        }

        /// <summary>
        /// The device's meal-voucher (VAS) apps. numberOfApps and numberOfAppsReturned come back as
        /// their count; appType is not looked at, all the device's apps are meal-voucher apps.
        /// </summary>
        public static uint FP3_GetVasApplicationInfo(uint interfaceIndex, ref byte numberOfApps, ref byte numberOfAppsReturned, ref ST_PAYMENT_APPLICATION_INFO[] apps, byte appType)
        {
            if (!SmartDllClient.Instance.IsPaired(interfaceIndex))
            {
                return OkcStandIn.PairingRequired;
            }
            ST_PAYMENT_APPLICATION_INFO[] known = OkcStandIn.VasApps;
            if (apps == null || apps.Length < known.Length)
            {
                apps = new ST_PAYMENT_APPLICATION_INFO[known.Length];
            }
            Array.Copy(known, apps, known.Length);
            numberOfApps = (byte)known.Length;
            numberOfAppsReturned = (byte)known.Length;
            return OkcStandIn.Ok;
        }

        /// <summary>
        /// An open-account collection over a transaction with no items: recorded as a complete
        /// document, after which there is no open transaction.
        /// </summary>
        public static uint Json_FP3_CariHesap(uint interfaceIndex, ulong trxHandle, uint amount, ref ST_TICKET ticket, string source, string customerTaxId, string customerTckn, string documentNo, string date, int timeout)
        {
            return OkcDevice.OnTicket(interfaceIndex, trxHandle, ref ticket, (state, open) => OkcDevice.CariHesap(state, open, amount));
        }

        public static int prepare_Payment(byte[] buffer, int bufferLen, ref ST_PAYMENT_REQUEST request)
        {
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagPayment, request);
        }

        /// <summary>
        /// Only the first count messages go into the record; they become the ticket's notes.
        /// </summary>
        public static int prepare_PrintUserMessage(byte[] buffer, int bufferLen, ref ST_USER_MESSAGE[] messages, ushort count)
        {
            ST_USER_MESSAGE[] used = (messages ?? new ST_USER_MESSAGE[0]).Take(count).ToArray();
            return OkcDevice.WriteRecord(buffer, bufferLen, OkcDevice.TagUserMessage, used);
        }
    }

    public static class GMP_Tools
    {
        /// <summary>
        /// Decodes a device text buffer. The NUL padding stays; callers strip it.
        /// </summary>
        public static string SetEncoding(byte[] data)
        {
            return data == null ? string.Empty : Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Hex text to bytes: "FF8A89" gives 0xFF, 0x8A, 0x89 and outputLen 3.
        /// </summary>
        public static void StringToByteArray(string hex, byte[] output, ref int outputLen)
        {
            outputLen = 0;
            if (string.IsNullOrEmpty(hex) || output == null)
            {
                return;
            }
            if (hex.Length % 2 == 1)
            {
                hex = "0" + hex;
            }
            int count = Math.Min(hex.Length / 2, output.Length);
            for (int i = 0; i < count; i++)
            {
                output[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            outputLen = count;
        }
    }
}

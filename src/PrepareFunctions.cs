/*
 * Builds a queue of device command packets in a shared session list and later packs them into one
 * outgoing message. Each Prepare method allocates a 1024-byte buffer and lets a prepare call fill
 * it, taking the call's return value as the byte count. It then passes the buffer to
 * AddIntoCommandBatch, which prepends a 6-byte header (4 type bytes, 2 length bytes) and appends
 * it to SessionContext.Instance.PendingBatchCommands. GetBatchCommand strips those headers,
 * concatenates the payloads in the order they were queued and writes them into the caller's send
 * buffer as one TLV item tagged 0xFF8A89. It then empties the list, so call order decides payload
 * order, and the ticket header must be queued before the payment.
 */
using System;
using JalroLor.Helpers;

namespace JalroLor
{
    public static class PrepareFunctions
    {
        public static void PrepareClose()
        {
            byte[] closeBuffer = new byte[1024];
            int closeBuffLen = 0;
            // Every Prepare method follows this pattern: only the first closeBuffLen bytes
            // returned by the prepare call are copied into the batch, not the whole 1024-byte
            // buffer.
            closeBuffLen = GMPSmartDLL.prepare_Close(closeBuffer, closeBuffer.Length);
            AddIntoCommandBatch("prepare_Close", 0xFF8A89, closeBuffer, closeBuffLen);
        }

        public static void PrepareAvans(decimal paymentAmount, string customerName, string customerTaxId)
        {
            byte[] buffer = new byte[1024];
            int bufferLen = 0;

            // Converts the amount to hundredths: 12.34 becomes 1234. Convert.ToInt32 rounds halves
            // to even, so 12.345 gives 1234.5, which becomes 1234.
            int avansAmount = Convert.ToInt32(paymentAmount * 100);

            // customerTaxId is passed for two separate parameters of the call.
            bufferLen = GMPSmartDLL.prepare_KasaAvans(buffer, buffer.Length, (uint)avansAmount, customerName, customerTaxId, customerTaxId);

            AddIntoCommandBatch("prepare_KasaAvans", 0xFF8A89, buffer, bufferLen);
        }

        public static void PrepareItemSale(ST_ITEM stItem)
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            // Unlike most methods here, this goes through the SmartDllClient instance, and the
            // item struct is passed by reference.
            bufferLen = SmartDllClient.Instance.PrepareItemSale(buffer, buffer.Length, ref stItem);

            AddIntoCommandBatch("prepare_ItemSale", 0xFF8A89, buffer, bufferLen);
        }

        public static void PrepareSetInvoice(ref ST_INVIOCE_INFO pStInvoiceInfo)
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            bufferLen = SmartDllClient.Instance.PrepareSetInvoice(buffer, buffer.Length, ref pStInvoiceInfo);

            AddIntoCommandBatch("prepare_SetInvoice", 0xFF8A89, buffer, bufferLen);
        }

        public static void PrepareOptionFlags(UInt64 flag)
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            bufferLen = GMPSmartDLL.prepare_OptionFlags(buffer, buffer.Length, flag, 0);

            AddIntoCommandBatch("prepare_OptionFlags", 0xFF8A89, buffer, bufferLen);
        }

        /*
         * Prepare ticket header. THIS COMMAND MANDATORILY IS INSIDE OF PREPARE PAYMENT
         */
        public static void PrepareTicketHeader()
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            // The three ticket-header methods differ only in the TTicketType passed: TInvoice
            // here, TAvans and TCariHesap below. All three queue under the same command name.
            bufferLen = GMPSmartDLL.prepare_TicketHeader(buffer, buffer.Length, TTicketType.TInvoice);

            AddIntoCommandBatch("prepare_TicketHeader", 0xFF8A89, buffer, bufferLen);
        }
        /*
                 * Prepare ticket header for avans. THIS COMMAND MANDATORILY IS INSIDE OF PREPARE PAYMENT
                 */
        public static void PrepareAvansTicketHeader()
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            bufferLen = GMPSmartDLL.prepare_TicketHeader(buffer, buffer.Length, TTicketType.TAvans);

            AddIntoCommandBatch("prepare_TicketHeader", 0xFF8A89, buffer, bufferLen);
        }
        /*
                * Prepare ticket header for cari hesap. THIS COMMAND MANDATORILY IS INSIDE OF PREPARE PAYMENT
                */
        public static void PrepareCariHesapTicketHeader()
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            bufferLen = GMPSmartDLL.prepare_TicketHeader(buffer, buffer.Length, TTicketType.TCariHesap);

            AddIntoCommandBatch("prepare_TicketHeader", 0xFF8A89, buffer, bufferLen);
        }

        /*
         * Prepare amount discount
         */
        public static void PrepareAmountDiscount(PaymentStatus paymentStatus)
        {
            int bufferLen = 0;
            byte[] buffer = new byte[1024];

            // Same hundredths scaling as PrepareAvans; a discount of 5.50 is sent as 550.
            int discountAmount = Convert.ToInt32(paymentStatus.DiscountAmount * 100);
            bufferLen = GMPSmartDLL.prepare_Minus(buffer, buffer.Length,
            (UInt32)discountAmount, 0xFFFF);

            AddIntoCommandBatch("prepare_Dec", 0xFF8A89, buffer, bufferLen);
        }

        /*
         * Prepare customer payment. 
         * NOTE: THE TICKET HEADER (HAS TO BE BEFORE THIS COMMAND)
         */
        public static void PreparePayment(ST_PAYMENT_REQUEST[] stPaymentRequest)
        {
            byte[] buffer = new byte[1024];
            int bufferLen = 0;

            // Only element 0 of the array is sent, so any further payment requests are ignored,
            // and an empty array throws before anything is queued.
            bufferLen = Json_GMPSmartDLL.prepare_Payment(buffer, buffer.Length, ref stPaymentRequest[0] /* Only one payment information could be sent. (Light version) */);

            AddIntoCommandBatch("prepare_Payment", 0xFF8A89, buffer, bufferLen);
        }

        public static void PreparePrintTotalsAndPayments()
        {
            byte[] buffer = new byte[1024];
            int bufferLen = 0;

            bufferLen = GMPSmartDLL.prepare_PrintTotalsAndPayments(buffer, buffer.Length);

            AddIntoCommandBatch("prepare_PrintTotalsAndPayments", 0xFF8A89, buffer, bufferLen);
        }

        public static void PreparePrintBeforeMF()
        {
            byte[] buffer = new byte[1024];
            int bufferLen = 0;

            bufferLen = GMPSmartDLL.prepare_PrintBeforeMF(buffer, buffer.Length);

            AddIntoCommandBatch("prepare_PrintBeforeMF", 0xFF8A89, buffer, bufferLen);
        }

        public static void PreparePrintMF()
        {
            byte[] buffer = new byte[1024];
            int bufferLen = 0;

            bufferLen = GMPSmartDLL.prepare_PrintMF(buffer, buffer.Length);

            AddIntoCommandBatch("prepare_PrintMF", 0xFF8A89, buffer, bufferLen);
        }


        public static void PrepareUserMessage()
        {
            // All 1024 slots are constructed up front so the whole array can be passed by
            // reference; the count passed with it tells the call how many slots are used.
            var messages = new ST_USER_MESSAGE[1024];
            for (int i = 0; i < messages.Length; i++)
            {
                messages[i] = new ST_USER_MESSAGE();
            }

            var noteCount = SessionContext.Instance.CustomTicketNotes.Count;

            if (!SessionContext.Instance.SiraNoEnable)
            {
                for (int i = 0; i < noteCount; i++)
                {
                    var note = SessionContext.Instance.CustomTicketNotes[i];

                    // The length is stored in one byte, keeping only the low 8 bits, so a
                    // 300-character note would record 44.
                    messages[i].len = (byte)note.Length;
                    messages[i].message = note;
                    messages[i].flag = (UInt32)(EFLAG.EFLAG_BOLD_BIG | EFLAG.EFLAG_CENTER);
                }
            }
            else
            {
                // Skip the 1st note.
                for (int i = 1; i < noteCount; i++)
                {
                    var note = SessionContext.Instance.CustomTicketNotes[i];

                    messages[i].len = (byte)note.Length;
                    messages[i].message = note;
                    messages[i].flag = (UInt32)(EFLAG.EFLAG_BOLD_BIG | EFLAG.EFLAG_CENTER);
                }

                // With SiraNoEnable on, slot 0 is overwritten last with the first note using
                // NOT_ZREPORT and REVERSE flags, not bold/centred; if there are no notes this
                // index throws.
                var buyerNote = SessionContext.Instance.CustomTicketNotes[0];

                messages[0].len = (byte)(buyerNote.Length);
                messages[0].message = buyerNote;
                messages[0].flag = (UInt32)(EFLAG.EFLAG_NOT_ZREPORT | EFLAG.EFLAG_REVERSE);
            }                           

            byte[] buffer = new byte[1024];

            int bufferLen = 0;

            // noteCount is the full note count in both branches, since slot 0 is filled either
            // way.
            bufferLen = Json_GMPSmartDLL.prepare_PrintUserMessage(buffer, buffer.Length, ref messages, (ushort)noteCount);

            // ADD INTO COMMAND BATCH
            AddIntoCommandBatch("prepare_PrintUserMessage", 0xFF8A89, buffer, bufferLen);
        }

        public static void PrepareVknNoForOpenAccount(string vknNo)
        {
            // A null vknNo concatenates as empty, leaving just the label.
            string noteForCustomerTaxId = "Müşteri VKN/TCKN:" + vknNo;
            var noteForCustomerTaxIdMessage = new ST_USER_MESSAGE[1024];

            for (int i = 0; i < noteForCustomerTaxIdMessage.Length; i++)
            {
                noteForCustomerTaxIdMessage[i] = new ST_USER_MESSAGE();
            }

            noteForCustomerTaxIdMessage[0].len = (byte)noteForCustomerTaxId.Length;
            noteForCustomerTaxIdMessage[0].message = noteForCustomerTaxId;

            // Printed bold and to the journal only; the count of 1 passed below sends just this
            // slot.
            noteForCustomerTaxIdMessage[0].flag = (UInt32)(EFLAG.EFLAG_PRINT_JRN_ONLY | EFLAG.EFLAG_BOLD);

            byte[] buffer = new byte[1024];
            int bufferLen = 0;

            bufferLen = Json_GMPSmartDLL.prepare_PrintUserMessage(buffer, buffer.Length, ref noteForCustomerTaxIdMessage, 1);
            
            AddIntoCommandBatch("prepare_PrintUserMessage", 0xFF8A89, buffer, bufferLen);
        }

        public static void AddIntoCommandBatch(string commandName, int commandType, byte[] buffer, int bufferLen)
        {
            // Each queued entry is 6 header bytes followed by the payload, so a 100-byte payload
            // becomes a 106-byte entry.
            var allBufferLen = bufferLen + 6;
            byte[] allBuffer = new byte[allBufferLen];

            byte[] commandTypeBuffer = new byte[4];

            int commandTypeLen = 0;

            //Convert integer 12345 to hex string "3039";
            var commandTypeHexString = commandType.ToString("X2");

            //Convert hex string "3039" to byte array {0x30,0x39};
            GMP_Tools.StringToByteArray(commandTypeHexString, commandTypeBuffer, ref commandTypeLen);

            // Always copies 4 bytes: with 0xFF8A89 the hex string "FF8A89" yields 3 bytes, so per
            // the conversion above the fourth stays zero.
            Buffer.BlockCopy(commandTypeBuffer, 0, allBuffer, 0, 4);

            byte[] bufferLenBuffer = new byte[2];

            var bufferLenHexString = bufferLen.ToString("X2");
            // The hex string is padded to an even length so it splits into whole bytes: a length
            // of 300 gives "12C", padded to "012C", which becomes 0x01 0x2C, most significant byte
            // first.
            if(bufferLenHexString.Length % 2 == 1)
            {
                bufferLenHexString = "0" + bufferLenHexString;
            }

            int bufferLenLen = 0;
            GMP_Tools.StringToByteArray(bufferLenHexString, bufferLenBuffer, ref bufferLenLen);          

            Buffer.BlockCopy(bufferLenBuffer, 0, allBuffer, 4, 2);

            Buffer.BlockCopy(buffer, 0, allBuffer, 6, bufferLen);

            // Entries stay in the shared list until GetBatchCommand drains it.
            SessionContext.Instance.PendingBatchCommands.Add(allBuffer);
        }

        public static int GetBatchCommand(byte[] sendBuffer)
        {
            var pendingBatchCommands = SessionContext.Instance.PendingBatchCommands;
            var commandCount = pendingBatchCommands.Count;

            // With nothing queued, the send buffer is left untouched and 0 tells the caller there
            // is nothing to send.
            if (commandCount == 0)
            {
                return 0;
            }

            int sendBufferLen = 0;
            UInt32 commandType = 0;

            // Payloads are staged here; the total across all queued commands must fit in 16 KB.
            var batchBuffer = new byte[16 * 1024];

            UInt16 allBufferLen = 0;

            for (int i = 0; i < commandCount; i++)
            {
                byte[] buffer = pendingBatchCommands[i];
                var bufferLen = buffer.Length;

                if (i == 0)
                {
                    commandType = BitConverter.ToUInt32(buffer, 0);
                }

                if (allBufferLen == 0 && commandType == 0)
                    commandType = 0xFF8A89; //Default override command

                const int packageOffset = 6;

                // Drops the 6-byte header, so a 106-byte entry contributes 100 payload bytes at
                // the current running offset.
                int packageLen = bufferLen - packageOffset;

                //Add command buffer
                Buffer.BlockCopy(buffer, packageOffset, batchBuffer, allBufferLen, packageLen);

                allBufferLen += (UInt16)packageLen;
            }

            if (allBufferLen != 0)
            {
                // sendBufferLen is still 0, so the TLV is written at the start of sendBuffer under
                // tag 0xFF8A89, and the call's return value becomes the reported length.
                sendBufferLen += GMPSmartDLL.gmpSetTLV_HLEx(sendBuffer, sendBufferLen, sendBuffer.Length - sendBufferLen, 0xFF8A89, batchBuffer, allBufferLen);
            }

            // Clearing after packing means each queued command is sent in exactly one batch; later
            // Prepare calls start a fresh batch.
            SessionContext.Instance.PendingBatchCommands.Clear();

            return sendBufferLen;
        }
    }
}

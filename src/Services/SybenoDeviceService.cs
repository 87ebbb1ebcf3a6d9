/*
 * Wraps the payment device's native calls behind IDeviceService: pairing, opening, closing and
 * recovering transaction handles, voiding, sending a batch of ticket commands, and single payment
 * and close calls. Most methods turn device return codes and exceptions into a bool, a uint or a
 * BatchResult and log failures instead of throwing; InitializeTransaction lets one case escape as
 * an exception. Device calls go through SmartDllClient.Instance.CurrentInterface and the handle
 * from GetActiveTransactionHandle, so a device must be paired and a transaction initialized before
 * batches or payments. ProcessBatch first prints a header with code-specific recovery. It then
 * streams TLV records built by PrepareFunctions and folds the per-command codes into one result.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;
using JalroLor.Helpers;

namespace JalroLor.Services
{
    /// <summary>
    /// Outcome of a device call. The constructor fills an empty ReturnCodes array and a fresh
    /// ticket, so a result built with only Success and ReturnCode still carries both.
    /// </summary>
    public class BatchResult
    {
        public bool Success { get; set; }
        public uint ReturnCode { get; set; }
        public ST_TICKET Ticket { get; set; }
        public ST_MULTIPLE_RETURN_CODE[] ReturnCodes { get; set; }

        public BatchResult()
        {
            ReturnCodes = new ST_MULTIPLE_RETURN_CODE[0]; // Init to avoid nulls
            Ticket = new ST_TICKET();
        }
    }

    public class SybenoDeviceService : IDeviceService
    {
        private readonly LogService _logger = LogService.Instance;

        /// <summary>
        /// Serves both as the batch retry count and as a timeout seed: times 1000 gives the 10000
        /// passed to most calls, and times 10000 gives the 100000 passed per batch record.
        /// </summary>
        private const int CommunicationFailRetryCount = 10;
        private const int MaxHeaderRetryAttempts = 3;

        /// <summary>
        /// Runs on a thread-pool task. The first pairing result is taken as the device ID and
        /// stored along with the tax rates and departments read afterwards, and the remaining
        /// results are passed to displayPairInfo one by one. Fewer than two results, or any
        /// exception, is logged locally and to CloudLogging and yields an empty string instead of
        /// an ID.
        /// </summary>
        public async Task<string> PairAsync(Action<string> displayPairInfo)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var pairResults = SmartDllClient.Instance.StartPairingAndGetPairResults();
                    if (pairResults == null || pairResults.Count < 2)
                    {
                        throw new Exception("Pairing returned no results.");
                    }
                    string deviceId = pairResults[0];
                    SessionContext.Instance.DeviceId = deviceId;
                    var taxesAndDepartments = SmartDllClient.Instance.SaveDepartmentsAndTaxes();
                    SessionContext.Instance.TaxRates = taxesAndDepartments.Item1;
                    SessionContext.Instance.Departments = taxesAndDepartments.Item2;
                    pairResults.RemoveAt(0);
                    pairResults.ForEach(result => displayPairInfo(result));

                    // Pairing sırasında "manuel giriş devre dışı" ayarını cihaza gönder.
                    if (SessionContext.Instance.DisableManuelEntry)
                    {
                        // The manual entry setting from configuration is written to the device as
                        // a 4-byte integer under the same tag, 4 when disabled and 0 otherwise.
                        byte[] tlvValue = BitConverter.GetBytes(4);
                        GMPSmartDLL.FP3_SetTlvData(SmartDllClient.Instance.CurrentInterface.Index, 14675560, tlvValue, 4);
                    }
                    else
                    {
                        byte[] tlvValue = BitConverter.GetBytes(0);
                        GMPSmartDLL.FP3_SetTlvData(SmartDllClient.Instance.CurrentInterface.Index, 14675560, tlvValue, 4);
                    }

                    return deviceId;
                }
                catch (Exception ex)
                {
                    _logger.Error("Cihaz eşleşme sırasında beklenmeyen hata oluştu!\r\n" + ex.Message);
                    string err = "ERROR";
                    string msg = "Error occured during Pairing";
                    Dictionary<string, object> data = new Dictionary<string, object>()
                        {
                            { "ex_message", ex.Message },
                            { "inner_ex_message",  ex.InnerException?.Message ?? string.Empty},
                            { "stack_trace",  ex.StackTrace }
                        };

                    Logging.CloudLogging.SendLogAsync(err, msg, data);
                    return string.Empty;
                }
            });
        }

        /// <summary>
        /// Falls back to 0 when there is no interface or active handle, so device calls then run
        /// with handle 0 rather than failing here.
        /// </summary>
        private ulong GetActiveTransactionHandle()
        {
            if (SmartDllClient.Instance.CurrentInterface != null &&
                SmartDllClient.Instance.CurrentInterface.ActiveTransactionHandle != null)
            {
                return SmartDllClient.Instance.CurrentInterface.ActiveTransactionHandle.Index;
            }
            return 0;
        }

        public bool InitializeTransaction()
        {
            try
            {
                byte[] uniqueId = SmartDllClient.Instance.GetUniqueIdByInterface();

                // Code 0 means the handles are ready. Code 2080 is thrown as
                // InvalidOperationException "ALREADY_DONE", which the filtered catch below
                // rethrows to the caller; every other exception, including one from
                // GetUniqueIdByInterface, is logged and returns false.
                uint result = SmartDllClient.Instance.RestartAndRetrieveTrxHandles(uniqueId, null, null, CommunicationFailRetryCount * 1000);
                switch (result)
                {
                    case 0:
                        return true;
                    case 2080:
                        throw new InvalidOperationException("ALREADY_DONE");
                    default:
                        _logger.Error("Init Failed. Code: " + result);
                        return false;
                }
            }
            catch (InvalidOperationException ex) when (ex.Message == "ALREADY_DONE")
            {
                throw new InvalidOperationException("ALREADY_DONE");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to initialize transaction handles.", ex);
                return false;
            }
        }

        public bool CloseTransaction()
        {
            try
            {
                // A nonzero device code is logged and returned as false, the same as an exception.
                uint result = SmartDllClient.Instance.CloseTransactionHandles();
                if (result == 0)
                {
                    return true;
                }

                _logger.Error("Init Failed. Code: " + result);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to close transaction handles.", ex);
                return false;
            }
        }

        public ST_TICKET RecoverTransaction()
        {
            try
            {
                // The handle list is refreshed before the reload so the reload uses current
                // handles; any exception is logged and gives null, which callers must check.
                UpdateTrxHandles();
                var ticket = SmartDllClient.Instance.ReloadTransaction(5);
                _logger.Info("Transaction Reloaded from Device.");

                return ticket;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to recover transaction.", ex);
            }
            return null;
        }

        private void UpdateTrxHandles()
        {
            // Room for 20 handles is reserved. Only a return of 0 replaces the local handle list
            // and restarts handle retrieval; on any other code the local list stays unchanged and
            // nothing is logged.
            ST_HANDLE_LIST[] handleList = new ST_HANDLE_LIST[20];
            ushort lengthInByte = 0;
            ushort totalNumberOfElement = 0;
            uint retCode = Json_GMPSmartDLL.FP3_FunctionGetHandleList(
                SmartDllClient.Instance.CurrentInterface.Index,
                ref handleList,
                1,
                0,
                20,
                ref lengthInByte, ref totalNumberOfElement,
                CommunicationFailRetryCount * 1000);
            if (retCode == 0)
            {
                SmartDllClient.Instance.CurrentInterface.TransactionHandleList.Clear();
                // The loop bound is the byte length returned by the DLL, not the element count, so
                // it is capped at the 20-entry buffer.
                for (int i = 0; i < Math.Min(lengthInByte, handleList.Length); i++)
                {
                    SmartDllClient.Instance.AddNewTransactionHandleToCurrentInterface(handleList[i].Handle);
                }

                byte[] uniqueId = SmartDllClient.Instance.GetUniqueIdByInterface();
                SmartDllClient.Instance.RestartAndRetrieveTrxHandles(uniqueId,
                    null,
                    null,
                    CommunicationFailRetryCount * 1000);
            }
        }

        /// <summary>
        /// On 0 or 2358 the handles are also closed and the interface's unique ID is cleared, so
        /// the next InitializeTransaction starts fresh; the result of CloseTransaction does not
        /// change the true return.
        /// </summary>
        public bool VoidCurrentTransaction()
        {
            // Bu array void sırasında bir ticket bilgisi beklenirse diye (DLL genelde null kabul ediyor olsa da parametre ref olduğu için bu nesne lazım)
            ST_TICKET dummyTicket = new ST_TICKET();

            try
            {
                uint result = Json_GMPSmartDLL.FP3_VoidAll(
                    SmartDllClient.Instance.CurrentInterface.Index,
                    GetActiveTransactionHandle(),
                    ref dummyTicket,
                    CommunicationFailRetryCount * 1000
                );

                // 0: Başarılı void
                // 2358: Zaten hiçbir şey yoktu
                if (result == 0 || result == 2358)
                {
                    CloseTransaction();

                    SmartDllClient.Instance.ClearTransactionUniqueIdOnCurrentInterface();

                    return true;
                }

                _logger.Error("VoidAll failed. Device Error Code: " + result);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Exception during VoidAll", ex);
                return false;
            }
        }

        public bool VoidPayment(int paymentIndex)
        {
            ST_TICKET dummyTicket = new ST_TICKET();
            try
            {
                // The cast is unchecked, so an index outside 0 to 65535 wraps; for example, 65536
                // becomes 0.
                ushort targetIndex = (ushort)paymentIndex; // FP3_VoidPayment'a direkt gönderilen index'tir (Add edilmiyor!)

                uint result = Json_GMPSmartDLL.FP3_VoidPayment(
                    SmartDllClient.Instance.CurrentInterface.Index,
                    GetActiveTransactionHandle(),
                    targetIndex,
                    ref dummyTicket,
                    CommunicationFailRetryCount * 1000
                );

                if (result != 0)
                {
                    _logger.Error($"VoidPayment failed for Index {targetIndex}. RetCode: {result}");
                    return false;
                }

                _logger.Info($"VoidPayment executed successfully for Index {targetIndex}.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception during VoidPayment (Index: {paymentIndex})", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns Success false with the failing code when the header or batch phase fails; an
        /// empty command set counts as success.
        /// </summary>
        public BatchResult ProcessBatch(bool isSale, bool isInvoice, string taxId = "", string ticketNo = "")
        {
            BatchResult result = new BatchResult();
            uint headerRetCode = 0;
            bool headerSuccess = false;
            int headerAttempts = 0;

            // 1. Header Phase
            while (!headerSuccess && headerAttempts < MaxHeaderRetryAttempts)
            {
                // When isSale is false no header call is made, so headerRetCode stays 0 and the
                // loop ends on its first pass.
                if (isSale)
                {
                    if (!isInvoice)
                    {
                        // Fis yazılacak ise burada pressin
                        headerRetCode = SmartDllClient.Instance.PressTicketHeader();
                    }
                    else
                    {
                        headerRetCode = PrepareInvoiceSequence(taxId, ticketNo);
                    }
                }

                if (headerRetCode == 0)
                {
                    headerSuccess = true;
                }
                else
                {
                    // Handle Specific Header Errors
                    HandleHeaderError(headerRetCode);

                    // Recoverable codes get a repair step and use one of the three attempts: 61445
                    // voids, 61468 restarts the transaction handles, and 2077 voids, clears the
                    // unique ID and closes handles. Any other code voids and returns at once with
                    // that code.
                    if (headerRetCode == 61445)
                    {
                        VoidCurrentTransaction();
                    }
                    else if (headerRetCode == 61468)
                    {
                        _logger.Info("Device busy, restarting transaction handles...");
                        SmartDllClient.Instance.ClearTransactionUniqueIdOnCurrentInterface();
                        CloseTransaction();
                        byte[] uniqueId = SmartDllClient.Instance.GetUniqueIdByInterface();
                        SmartDllClient.Instance.RestartAndRetrieveTrxHandles(uniqueId, null, null, CommunicationFailRetryCount * 1000);
                    }
                    else if (headerRetCode == 2077)
                    {
                        // Clear local state and retry fresh
                        VoidCurrentTransaction();
                        SmartDllClient.Instance.ClearTransactionUniqueIdOnCurrentInterface();
                        CloseTransaction();
                    }
                    else
                    {
                        // Critical error: abort completely
                        VoidCurrentTransaction();
                        result.ReturnCode = headerRetCode;
                        return result;
                    }

                    headerAttempts++;
                }
            }

            // For example, three 61468 results on a receipt sale end here with ReturnCode 61468
            // and Success false; an invoice sale goes on to the batch phase even after three
            // failed header attempts.
            if (!headerSuccess && isSale && !isInvoice)
            {
                // Failed to start checks (but continue for invoice)
                result.ReturnCode = headerRetCode;
                return result;
            }

            // 2. Batch Loop (Retry Logic)
            int commRetries = CommunicationFailRetryCount;
            bool batchSuccess = false;
            // The return-code array and its valid count are passed by ref, so the device call can
            // replace the array and set how many entries are meaningful; 512 is only the starting
            // count.
            ST_MULTIPLE_RETURN_CODE[] multipleRetCodeArray = new ST_MULTIPLE_RETURN_CODE[1024];
            ST_TICKET ticketInfo = new ST_TICKET();
            ushort validReturnCodeSize = 512;
            uint batchRetCode = 0;

            while (commRetries > 0 && !batchSuccess)
            {
                batchRetCode = 0;

                // Prepare Commands
                byte[] commands = new byte[16384];
                byte[] recordValue = new byte[16384];
                // GetBatchCommand fills the buffer with TLV records and returns their total
                // length. A length of 0 means nothing to send and returns success with no return
                // codes. Each record's value must fit the 16384-byte recordValue for the copy
                // below.
                ushort dataLength = (ushort)PrepareFunctions.GetBatchCommand(commands);
                if (dataLength == 0)
                {
                    result.Success = true;
                    return result;
                }

                ushort totalReadLength = 0;
                ulong activeTransactionHandle = GetActiveTransactionHandle();

                uint dummyResult = 0;

                ushort tagLen = 0;

                // Each pass reads a tag and a length, copies tagLen value bytes into recordValue
                // and sends that one record. For example, if the tag and length take 2 bytes each,
                // a 10-byte record advances totalReadLength by 14. The loop stops at the first
                // nonzero code, and the handle is passed by ref so the device may update it
                // between records.
                while (totalReadLength < dataLength && batchRetCode == 0)
                {
                    totalReadLength += GMPSmartDLL.gmpReadTLVtag(ref dummyResult, commands, totalReadLength);
                    totalReadLength += GMPSmartDLL.gmpReadTLVlen_HL(ref tagLen, commands, totalReadLength);

                    Buffer.BlockCopy(commands, totalReadLength, recordValue, 0, tagLen);

                    totalReadLength += tagLen;

                    batchRetCode = SmartDllClient.Instance.ProcessBatchCommands(
                        SmartDllClient.Instance.CurrentInterface.Index,
                        ref activeTransactionHandle,
                        ref multipleRetCodeArray,
                        ref validReturnCodeSize,
                        recordValue,
                        tagLen,
                        ref ticketInfo,
                        CommunicationFailRetryCount * 10000
                    );
                }

                // Check for Communication Failure
                if (batchRetCode == 61443)
                {
                    // Eğer SuccessArray Communication Failure (61443) döndüyse, sonsuz döngüye girmemesi için tüm işlemi iptal et
                    multipleRetCodeArray = new ST_MULTIPLE_RETURN_CODE[1];
                    // Any codes already collected are replaced by a single 61443 entry. The result
                    // keeps Success false and ReturnCode 0, so callers see this failure through
                    // Success and ReturnCodes.
                    multipleRetCodeArray[0] = new ST_MULTIPLE_RETURN_CODE { retcode = 61443 };
                    result.ReturnCodes = multipleRetCodeArray;
                    result.Ticket = ticketInfo;
                    return result;
                }

                // Capacity Check
                if (multipleRetCodeArray.Length == 1024)
                {
                    // The batch counts as done only when the array is no longer 1024 long, that
                    // is, when the device call has replaced it; otherwise the whole command set is
                    // built and sent again, up to 10 times. After the last try the list becomes a
                    // single 61440 entry with count 1, which the scan below turns into the
                    // ReturnCode.
                    commRetries--;
                    // If retries exhausted, we exit loop naturally and 'result.Success' remains false

                    if (commRetries <= 0)
                    {
                        // Retries exhausted. Fake a general error code.
                        multipleRetCodeArray = new ST_MULTIPLE_RETURN_CODE[1];
                        multipleRetCodeArray[0] = new ST_MULTIPLE_RETURN_CODE { retcode = 61440 };
                        validReturnCodeSize = 1;
                    }
                }
                else
                {
                    batchSuccess = true;
                }
            }

            // Logic to determine if we should treat batch as success (checks multiple codes)
            uint finalRetCode = 0;

            // The scan covers the first validReturnCodeSize entries, and the last nonzero code
            // wins unless 32 appears, which stops the scan. For example, codes 0, 5, 32, 7 give
            // 32, and codes 0, 5, 0, 7 give 7. A nonzero code from the record loop skips the scan
            // and is kept.
            if (batchRetCode == 0)
            {
                // Check DLL reported LIST: 'validReturnCodeSize' is the number of items copied
                for (int i = 0; i < validReturnCodeSize; i++)
                {
                    if (multipleRetCodeArray[i].retcode != 0)
                    {
                        finalRetCode = multipleRetCodeArray[i].retcode;
                        if (finalRetCode == 32)
                        {
                            break; // Found out of paper
                        }
                    }
                }

                // Apply found error code
                if (finalRetCode != 0)
                {
                    batchRetCode = finalRetCode;
                }
            }

            result.ReturnCodes = multipleRetCodeArray;
            result.Ticket = ticketInfo;
            result.ReturnCode = batchRetCode;
            result.Success = (batchRetCode == 0);

            return result;
        }

        /// <summary>
        /// Runs three device steps in order: option flags, invoice data, then the invoice header.
        /// It returns the first code that stops the sequence, or else the header's code. An empty
        /// taxId uses a fixed 11-character default, and an empty ticketNo uses the current time as
        /// ddMMyyyyHHmmss; both are converted with ConvertAscToBcdArray into the invoice record.
        /// </summary>
        private uint PrepareInvoiceSequence(string taxId, string ticketNo)
        {
            string taxIdStr = string.IsNullOrEmpty(taxId) ? "11111111111" : taxId;
            uint originalResult = 0;
            ulong flags = 0;

            // Option Flags
            originalResult = SmartDllClient.Instance.OptionFlags(GetDefaultFlags(), ref flags);
            // Only 2317 stops here; any other OptionFlags code is ignored and the sequence
            // continues.
            if (originalResult == 2317)
            {
                return originalResult;
            }

            // Set Invoice
            ST_INVIOCE_INFO invoiceInfo = new ST_INVIOCE_INFO
            {
                source = 0,
                no = new byte[25]
            };

            string dateTimeStr = DateTime.Now.ToString("ddMMyyyyHHmmss");
            string ticketNoStr = string.IsNullOrEmpty(ticketNo) ? dateTimeStr : ticketNo;

            SmartDllClient.Instance.ConvertAscToBcdArray(ticketNoStr, ref invoiceInfo.no, invoiceInfo.no.Length);

            invoiceInfo.tck_no = new byte[12];
            invoiceInfo.vk_no = new byte[12];

            // Exactly 11 characters fill tck_no and any other length fills vk_no, so a
            // 10-character ID lands in vk_no.
            if (taxIdStr.Length == 11) // TCKN
                SmartDllClient.Instance.ConvertAscToBcdArray(taxIdStr, ref invoiceInfo.tck_no, invoiceInfo.tck_no.Length);
            else
                SmartDllClient.Instance.ConvertAscToBcdArray(taxIdStr, ref invoiceInfo.vk_no, invoiceInfo.vk_no.Length);

            invoiceInfo.date = new byte[3];
            string now = DateTime.Now.ToString("ddMMyy");
            SmartDllClient.Instance.ConvertStringToHexArray(now, ref invoiceInfo.date, 3);
            // The date comes from today's ddMMyy text converted into 3 bytes, which are then
            // reversed in place.
            Array.Reverse(invoiceInfo.date);

            ST_TICKET ticket = new ST_TICKET();
            originalResult = SmartDllClient.Instance.SetInvoice(ref invoiceInfo, ref ticket);
            if (originalResult != 0)
            {
                _logger.Error($"FP3_SetInvoice Failed! Sequence Error Code: {originalResult}");
                return originalResult; // Return original error immediately
            }

            // Press Invoice Header
            originalResult = SmartDllClient.Instance.PressTicketHeaderInvoice();
            // A header failure is only logged here; its code is returned so ProcessBatch can apply
            // its recovery.
            if (originalResult != 0)
            {
                _logger.Error($"Ticket Header Failed after SetInvoice! Code: {originalResult}");
            }

            else
            {
                _logger.Info("Invoice Sequence Prepared successfully for Tax ID: " + taxIdStr);
            }

            return originalResult; // Returns 0 on success, or the critical error code
        }

        private ulong GetDefaultFlags()
        {
            return 0x407;
        }

        /// <summary>
        /// Uses a fixed 60000 timeout instead of the retry-derived one, and returns the device's
        /// code and filled ticket in the BatchResult. Any exception becomes Success false with code
        /// 9999 and the constructor's empty ticket.
        /// </summary>
        public BatchResult ExecuteSinglePayment(ST_PAYMENT_REQUEST paymentRequest)
        {
            ST_TICKET dummyTicket = new ST_TICKET();
            try
            {
                uint result = Json_GMPSmartDLL.FP3_Payment(
                    SmartDllClient.Instance.CurrentInterface.Index,
                    GetActiveTransactionHandle(),
                    ref paymentRequest,
                    ref dummyTicket,
                    60000
                );

                return new BatchResult
                {
                    Success = (result == 0),
                    ReturnCode = result,
                    Ticket = dummyTicket
                };
            }
            catch (Exception ex)
            {
                _logger.Error("ExecuteSinglePayment sırasında hata", ex);
                return new BatchResult { Success = false, ReturnCode = 9999 }; // Bilinmeyen hata kodu
            }
        }

        /// <summary>
        /// Closes the ticket on the active handle and returns the device code directly; an
        /// exception is logged and returns 9999.
        /// </summary>
        public uint ExecuteSingleClose()
        {
            try
            {
                return GMPSmartDLL.FP3_Close(
                    SmartDllClient.Instance.CurrentInterface.Index,
                    GetActiveTransactionHandle(),
                    CommunicationFailRetryCount * 1000
                );
            }
            catch (Exception ex)
            {
                _logger.Error("ExecuteSingleClose sırasında hata", ex);
                return 9999; // Bilinmeyen hata kodu
            }
        }

        /// <summary>
        /// Only logs the code; ProcessBatch performs the code-specific recovery after calling it.
        /// </summary>
        private void HandleHeaderError(uint errorCode)
        {
            _logger.Error($"Header Print Error: {errorCode}");
        }
    }
}

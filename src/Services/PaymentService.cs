/*
 * Runs a sale on a fiscal device and keeps its progress in the shared SessionContext singleton. A
 * normal sale goes in this order. UpdatePaymentState creates or updates CurrentPaymentStatus.
 * PrepareTransactionItems opens the device transaction and builds the item, rounding, service fee
 * and discount commands. SendItemsAsync sends those commands as one batch. ExecutePayment tenders
 * each payment. FinalizeTransaction prints and closes the ticket. TryRecoverSession and
 * CheckOpenTender detect an unfinished ticket through an InvalidOperationException with the
 * message "ALREADY_DONE". CancelTransaction and ProcessAccountTransaction cover voiding and
 * account-only flows. Public results are mostly strings that start with "999*" for success, "666*"
 * for an error or "333*" for a ticket cancelled on the device.
 */
using JalroLor.Helpers;
using JalroLor.Logging;
using JalroLor.Models;
using JalroLor.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroLor.Services
{
    public class PaymentService
    {
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Every method reads and writes the same process-wide session, so the payment status,
        /// invoice flag and pending batch persist between calls.
        /// </summary>
        private readonly SessionContext _context;
        private readonly LogService _logger;

        /// <summary>
        /// Only the device service is injected; the session context and the logger are taken from
        /// their singletons.
        /// </summary>
        public PaymentService(IDeviceService deviceService)
        {
            _deviceService = deviceService;
            _context = SessionContext.Instance;
            _logger = LogService.Instance;
        }

        /// <summary>
        /// Must run before PrepareTransactionItems, which reads CurrentPaymentStatus without a null
        /// check.
        /// </summary>
        public void UpdatePaymentState(Root root)
        {
            _context.IsInvoice = root.is_invoice;

            decimal totalAmount = 0m;
            // A missing discount object counts as a discount of zero.
            decimal discountAmount = root.discount?.discount_amount ?? 0m;

            // In account mode the payment amount itself is the total; otherwise the total comes
            // from the first order, so orders must contain at least one entry.
            if (root.is_account_process)
            {
                totalAmount = root.payment.payment_amount;
            }
            else
            {
                totalAmount = root.orders[0].total_amount;
            }
            string paymentType = root.payment.payment_type.ToString();

            _logger.Info($"Processing Transaction: Amount={totalAmount}, Type={paymentType}, AccountMode={root.is_account_process}");

            // Only the first call of a transaction creates the status. Its first argument is the
            // gross amount: for a total of 100 and a discount of 10 it is 110.
            if (_context.CurrentPaymentStatus == null)
            {
                _context.CurrentPaymentStatus = new PaymentStatus(
                    totalAmount + discountAmount,
                    totalAmount,
                    root.payment.payment_amount,
                    discountAmount,
                    paymentType,
                    null
                );
            }
            else
            {
                // Later calls, such as the next part of a split payment, only pass this call's
                // payment amount to UpdatePaidAmount; the totals from the first call are kept.
                _context.CurrentPaymentStatus.UpdatePaidAmount(root.payment.payment_amount);
            }
        }

        /// <summary>
        /// Runs synchronously despite its name and returns the device's batch result, with the
        /// paper-out case normalised.
        /// </summary>
        public BatchResult SendItemsAsync(Root root)
        {
            // An empty command queue counts as success, so nothing reaches the device.
            if (SessionContext.Instance.PendingBatchCommands.Count == 0)
                return new BatchResult { Success = true };

            // Tüm işlemleri (Line, ST_ITEM, CHARGE, PRINT) tek bir Batch içinde Device'a gönder
            BatchResult result = _deviceService.ProcessBatch(true, _context.IsInvoice, root.customer.customer_tax_id, root.ticket_no);

            // On paper-out the whole ticket is voided and the session is reset, so the caller has
            // to start the sale again from the beginning.
            if (IsPaperOutError(result))
            {
                _logger.Error("Ürünler gönderilirken kağıt bitti. İşlem iptal ediliyor...");
                _deviceService.VoidCurrentTransaction();
                _context.ResetTransactionState();

                // ReturnCode is forced to 32 even when the paper-out was found only in the
                // per-command codes, so callers can test a single field.
                result.Success = false;
                result.ReturnCode = 32;
            }

            if (result.Success)
            {
                _logger.Info("Ürünler cihaza gönderildi...");
            }
            else
            {
                _logger.Error($"Ürünler gönderilemedi. RetCode: {result.ReturnCode}");
            }

            return result;
        }

        /// <summary>
        /// Returns false only when an item could not be added or an unexpected exception occurred;
        /// a split payment after the first part skips the whole step and returns true.
        /// </summary>
        public bool PrepareTransactionItems(Root root)
        {
            if (!_context.CurrentPaymentStatus.IsFirstPayment)
            {
                _logger.Info("Parçalı ödeme! Ürün gönderme aşaması atlanıyor!");
                return true;
            }

            try
            {
                // Opens the device transaction first. When one is already open, this throws the
                // InvalidOperationException handled further down.
                _deviceService.InitializeTransaction();

                // Payment type "4" needs the customer's tax id to be set up before any item is
                // added.
                if (this._context.CurrentPaymentStatus.PaymentType == "4" )//Cari Hesap
                {
                    PrepareFunctions.PrepareVknNoForOpenAccount(root.customer.customer_tax_id);
                }


                // --- ADIM 1: HEDEF TOPLAMI HESAPLA ---
               
                if (_context.CurrentPaymentStatus.IsFirstPayment)
                {
                    decimal samba_itemAmount = 0;

                    foreach (var order in root.orders)
                    {
                        if (!AddSaleItem(order)) return false;


                        // Each line is rounded to cents before summing, with midpoints away from
                        // zero. For example, price 1.115 times quantity 3 is 3.345, which becomes
                        // 3.35.
                        decimal lineTotal = Math.Round(order.item_price * order.item_quantity, 2, MidpointRounding.AwayFromZero);
                        samba_itemAmount += lineTotal;
                    }

                    decimal discountAmount = root.discount?.discount_amount ?? 0m;
                    // This is the total the device should reach from the queued items minus the
                    // order discount. Service fees are added later and are not part of the
                    // comparison.
                    decimal device_AddItemsTotal = samba_itemAmount - discountAmount;


                    // --- ADIM 2: FARKI TESPİT ET VE TAMAMLA ---
                    decimal samba_calcTotal = root.orders[0].total_amount;

                    // A positive difference means the device total is higher than the order total.
                    // For example, items summing to 100.03 against a total of 100.00 give +0.03.
                    decimal roundingDiff = device_AddItemsTotal - samba_calcTotal;

                    // Only differences up to 0.06 in either direction, inclusive, are corrected
                    // automatically.
                    if (Math.Abs(roundingDiff) > 0 && Math.Abs(roundingDiff) <= 0.06m)
                    {
                        _logger.Info($"Rounding mismatch detected. Device: {device_AddItemsTotal}, SambaPOS: {samba_calcTotal}. Diff: {roundingDiff}");

                        if (roundingDiff > 0)
                        {
                            // A throwaway PaymentStatus carries only the discount amount, so the
                            // device total is lowered by exactly the positive difference.
                            PrepareFunctions.PrepareAmountDiscount(new PaymentStatus(0, 0, 0, roundingDiff, "1", null));
                            _logger.Info($"Applied {roundingDiff} ₺ rounding discount to match SambaPOS.");
                        }
                        else
                        {
                            // A negative difference is made up with an extra zero-tax line. For
                            // example, items summing to 99.97 against 100.00 add a 0.03 line. Its
                            // tax text "1-KDV %0" resolves to department 0 in fixed mode and to
                            // the zero-rate department in dynamic mode.
                            decimal diff = Math.Abs(roundingDiff);

                            var roundingItem = new Order()
                            {
                                item_name = "Yuvarlama Farki",
                                item_price = diff,
                                item_quantity = 1.0m,
                                item_tax = "1-KDV %0"
                            };

                            if (!AddSaleItem(roundingItem)) return false;

                            _logger.Info($"Added {diff} ₺ rounding item to match SambaPOS.");
                        }

                    }
                    else if (Math.Abs(roundingDiff) > 0.06m)
                    {
                        // A larger mismatch is only logged; the items stay queued and the method
                        // still returns true.
                        _logger.Error($"Large rounding mismatch detected! Diff: {roundingDiff}. This exceeds the 0.06 threshold and might cause payment failure.");
                    }

                    // The service fee line goes in after the rounding correction, and the order's
                    // own discount goes last.
                    if (_context.ServiceFeeEnable) AddServiceFees(root.calculation);

                    if (_context.CurrentPaymentStatus.IsDiscount) PrepareFunctions.PrepareAmountDiscount(_context.CurrentPaymentStatus);
                }

                return true;
            }
            catch (InvalidOperationException ex)
            {
                // Any InvalidOperationException, including the one InitializeTransaction throws
                // for an already-open transaction, is logged and treated as success, so the caller
                // goes on to send.
                _logger.Error("Ürünleri zaten gönderildi", ex);
                return true;
            }
            catch (Exception ex)
            {
                string severity = "ERROR";
                string message = "Error occured in PrepareTransactionItemsAsync";
                var data = new Dictionary<string, object>
                {
                    { "ex_message", ex.Message },
                    { "inner_ex_message", (ex.InnerException != null ? ex.InnerException.Message : string.Empty) },
                    { "stack_trace", ex.StackTrace ?? "" }
                };

                // Other failures are sent to cloud logging with the message, inner message and
                // stack trace, then reported as false.
                CloudLogging.SendLogAsync(severity, message, data);
                _logger.Error("Ürünleri hazırlarken hata oluştu", ex);
                return false;
            }
        }

        /// <summary>
        /// Satır öğesini bellekteki kuyruğa ekler
        /// </summary>
        private bool AddSaleItem(Order order)
        {
            // Resolves the device department from the order's tax text in one of two formats,
            // builds a sale item in device units and hands it to PrepareItemSale. Every failure,
            // not only a bad tax format, ends in the catch and returns false.
            int kdvRate, deptIndex = 0;
            string kdvString = order.item_tax;
            try
            {

                // In dynamic mode the department is found by tax rate. In fixed mode the text
                // before the first '-' is taken as a 1-based department number.
                if (_context.DynamicKDVEnable)
                {
                    // Text without '%' is rejected at once rather than defaulting to some rate.
                    if (!kdvString.Contains("%")) return false;

                    // For "1-KDV %18" this yields "18". For "1-KDV %18 dahil" it yields "18
                    // dahil", which fails to parse and is cut at the first space.
                    string kdvRateString = kdvString.Split('%')[1];

                    if (!int.TryParse(kdvRateString, out _))
                    {
                        kdvRateString = kdvRateString.Split(' ')[0];
                    }

                    // If even the first token is not a number, kdvRate is left at 0 and the
                    // zero-rate department is searched for instead.
                    int.TryParse(kdvRateString, out kdvRate);

                    // The device stores rates scaled by 100, so 18 becomes 1800 for the comparison
                    // below.
                    if (kdvRate != 0) kdvRate *= 100;

                    // The first department whose tax slot has that rate wins, so two departments
                    // with the same rate always resolve to the earlier one.
                    var matchingDepartment = _context.Departments
                        .FirstOrDefault(x => _context.TaxRates[x.u8TaxIndex].taxRate == kdvRate);

                    // A result with a null name is treated as no match. The throw lands in this
                    // method's catch, so the item is refused.
                    if (matchingDepartment.szDeptName == null)
                        throw new Exception("Matching tax rate not found");


                    // The department's position in the list is what the device expects as
                    // deptIndex.
                    deptIndex = _context.Departments.ToList().IndexOf(matchingDepartment);


                }
                else
                {
                    if (!kdvString.Contains("-")) return false;

                    string kdvRateDeptIndex = kdvString.Split('-')[0];

                    // For "3-KDV %10" the index is 2. A non-numeric prefix makes int.Parse throw,
                    // which returns false through the catch.
                    deptIndex = int.Parse(kdvRateDeptIndex) - 1;

                }

                // Amount is in cents, and the cast drops fractions: 12.345 becomes 1234. Count is
                // in thousandths to match countPrecition 3: 1.5 becomes 1500. A negative price
                // overflows the decimal-to-uint conversion and throws, which is caught as a
                // failure.
                ST_ITEM stItem = new ST_ITEM
                {
                    countPrecition = 3,
                    type = (byte)ItemTypes.ItemSale,
                    deptIndex = (byte)deptIndex,
                    amount = (uint)(order.item_price * 100m),
                    currency = (ushort)ECurrency.CURRENCY_TL,
                    count = (uint)Math.Round(order.item_quantity * 1000m, 2, MidpointRounding.AwayFromZero),
                    name = order.item_name,
                    barcode = ""
                };

                PrepareFunctions.PrepareItemSale(stItem);
                // The full item is serialized with Json.NET into the cloud log for every line
                // added.
                CloudLogging.SendLogAsync("INFO", "stItem created", new Dictionary<string, object> { { "st_item", JsonConvert.SerializeObject(stItem) } });

                _logger.Info($"Ürün eklendi: {stItem.name} | Fiyat: {order.item_price}");
                return true;
            }
            catch (Exception ex)
            {
                string severity = "ERROR";
                string message = "Error occured in AddSaleItem";
                var data = new Dictionary<string, object>
                {
                    { "ex_message", ex.Message },
                    { "inner_ex_message", (ex.InnerException != null ? ex.InnerException.Message : string.Empty) },
                    { "stack_trace", ex.StackTrace ?? "" }
                };

                CloudLogging.SendLogAsync(severity, message, data);
                // The log text always blames the tax format, even when the cause was something
                // else, such as the amount conversion.
                _logger.Error($"Geçersiz KDV formatı: {kdvString}", ex);
                return false;
            }

        }

        /// <summary>
        /// Servis ücretlerini toplayıp tek bir satış satırı olarak kuyruğa ekler.
        /// </summary>
        private void AddServiceFees(IEnumerable<Calculation> calculations)
        {
            int kdvRate;
            try
            {
                // A null or empty fee list, or fees that are all zero or negative, add no line at
                // all.
                if (calculations == null) return;

                var validServices = calculations.Where(c => c != null && c.calculation_amount > 0);
                if (!validServices.Any()) return;

                // All positive fees are merged into one line. For example, 5.00 and 2.50 become a
                // single 7.50 item.
                decimal totalServiceFee = 0;
                foreach (var calc in validServices)
                {
                    totalServiceFee += calc.calculation_amount;
                }

                int deptIndex = 0;

                if (_context.DynamicKDVEnable)
                {
                    // Unlike AddSaleItem, everything after '%' must be digits only: "KDV %20"
                    // works, but trailing text makes Convert throw.
                    kdvRate = Convert.ToInt32(_context.ServiceFeeKDVRate.Split('%')[1]);
                    if (kdvRate != 0) kdvRate *= 100;

                    var matchingDepartment = _context.Departments
                        .FirstOrDefault(x => _context.TaxRates[x.u8TaxIndex].taxRate == kdvRate);

                    if (matchingDepartment.szDeptName == null)
                        throw new Exception("Matching tax rate not found");

                    deptIndex = _context.Departments.ToList().IndexOf(matchingDepartment);
                }
                else
                {
                    // Fixed mode reads a 1-based department number before '-', as AddSaleItem
                    // does.
                    deptIndex = Convert.ToInt32(_context.ServiceFeeKDVRate.Split('-')[0]) - 1;
                }

                // Convert.ToUInt32 rounds half to even instead of truncating: 12.345 gives 1234.5,
                // which becomes 1234, while 12.355 gives 1236. The count of 1000 means a quantity
                // of one.
                ST_ITEM serviceFees = new ST_ITEM
                {
                    countPrecition = 3,
                    type = (byte)ItemTypes.ItemSale,
                    deptIndex = (byte)deptIndex,
                    amount = Convert.ToUInt32(totalServiceFee * 100),
                    currency = (ushort)ECurrency.CURRENCY_TL,
                    count = 1 * 1000,
                    name = _context.ServiceFeeName,
                    barcode = ""
                };

                PrepareFunctions.PrepareItemSale(serviceFees);

                CloudLogging.SendLogAsync("INFO", "stItem created", new Dictionary<string, object> { { "st_item", JsonConvert.SerializeObject(serviceFees) } });
                _logger.Info($"Servis Ücreti Eklendi: {serviceFees.name} | Fiyat: {totalServiceFee}");
            }
            catch (Exception ex)
            {
                string severity = "ERROR";
                string message = "Error occured in AddServiceFees";
                var data = new Dictionary<string, object>
                {
                    { "ex_message", ex.Message },
                    { "inner_ex_message", (ex.InnerException != null ? ex.InnerException.Message : string.Empty) },
                    { "stack_trace", ex.StackTrace ?? "" }
                };

                CloudLogging.SendLogAsync(severity, message, data);
                _logger.Error($"Geçersiz KDV formatı: {_context.ServiceFeeKDVRate}", ex);
                // The exception is rethrown after logging, so PrepareTransactionItems' general
                // handler turns it into false.
                throw;
            }

        }

        /// <summary>
        /// A batch-level 32, or a per-command 32 or 0xF003, counts as paper-out.
        /// </summary>
        private bool IsPaperOutError(BatchResult result)
        {
            if (result.ReturnCode == 32) return true;
            if (result.ReturnCodes != null)
            {
                foreach (var rt in result.ReturnCodes)
                {
                    if (rt.retcode == 32 || rt.retcode == 0xF003) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 0xF003 appears here too. ExecutePayment tests paper-out first, so a per-command 0xF003
        /// leads to the paper prompt, and only a batch-level 0xF003 is handled as a bank error.
        /// </summary>
        private bool IsBankError(BatchResult result)
        {
            if (result.ReturnCode == 0x826 || result.ReturnCode == 0xF003) return true;
            if (result.ReturnCodes != null)
            {
                foreach (var rt in result.ReturnCodes)
                {
                    if (rt.retcode == 0x826 || rt.retcode == 0xF003) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the ticket back from the device to decide whether a payment went through despite
        /// an unclear result. An unreadable ticket or an empty payment list counts as failure.
        /// </summary>
        private bool VerifyPaymentSuccess(uint targetAmount, out string errMessage)
        {
            ST_TICKET finalTicket = _deviceService.RecoverTransaction();
            errMessage = string.Empty;
            if (finalTicket == null)
            {
                errMessage = "Cihazdan adisyon bilgisi okunamadi!";
                return false;
            }
            if (finalTicket.stPayment != null)
            {
                // Only the most recent payment entry is inspected, because both branches return on
                // the first pass. It counts as paid when its amount in cents equals the target and
                // its error text is empty.
                foreach (ST_PAYMENT pt in finalTicket.stPayment.Reverse())
                {
                    if (pt != null && pt.payAmount == targetAmount && string.IsNullOrEmpty(pt.stBankPayment.stPaymentErrMessage.ErrorMsg))
                    {
                        return true;
                    }
                    // A null last entry gives a generic message; otherwise the device's own error
                    // text is passed on.
                    errMessage = pt != null ? pt.stBankPayment.stPaymentErrMessage.ErrorMsg : "Odeme basarisiz!";
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string on success, "333*..." when the ticket was cancelled on the
        /// device, and "666*..." for every other failure. promptRetry lets the user retry after a
        /// paper-out.
        /// </summary>
        public string ExecutePayment(string paymentType, decimal amountDecimal, string paymentDesc, Func<string, bool> promptRetry)
        {
            // The amount is converted to cents, rounding half to even, so 10.005 gives 1000.5,
            // which becomes 1000.
            uint payAmount = Convert.ToUInt32(amountDecimal * 100);
            bool paySuccess = false;
            BatchResult result = null;
            int paperRetryCount = 0;

            // Every request is sent as a partial payment, so several calls can settle one ticket.
            var payment = new ST_PAYMENT_REQUEST { subtypeOfPayment = (uint)PaymentSubtype.PartialPayment, payAmount = payAmount, payAmountCurrencyCode = (ushort)ECurrency.CURRENCY_TL };

            // Unknown type strings fall back to cash.
            switch (paymentType)
            {
                case "1": payment.typeOfPayment = (uint)PaymentTypes.Cash; break;
                case "2": payment.typeOfPayment = (uint)PaymentTypes.CheckBankUnspecified; break;
                case "4": payment.typeOfPayment = (uint)PaymentTypes.CariHesap; break;
                case "3": // Yemek Çeki
                    // Room is made for 24 application entries, and each is pre-allocated so the
                    // native call can fill them in.
                    byte numberOfApps = 24;
                    byte numberOfApps_ret = 0;
                    ST_PAYMENT_APPLICATION_INFO[] AppInfo = new ST_PAYMENT_APPLICATION_INFO[24];
                    for (int i = 0; i < AppInfo.Length; i++) AppInfo[i] = new ST_PAYMENT_APPLICATION_INFO();

                    uint vasInfoRetCode = Json_GMPSmartDLL.FP3_GetVasApplicationInfo(SmartDllClient.Instance.CurrentInterface.Index, ref numberOfApps, ref numberOfApps_ret, ref AppInfo, 8);

                    // A failed query or no installed application aborts before anything is sent to
                    // the device.
                    if (vasInfoRetCode != 0)
                    {
                        _logger.Error($"FP3_GetVasApplicationInfo error: {vasInfoRetCode}");
                        return $"666*Yemek Ceki uygulamalari okunamadi! OKC Hata Kodu: {vasInfoRetCode}";
                    }
                    if (numberOfApps_ret == 0)
                    {
                        _logger.Error("OKC üzerinde Yemek Çeki uygulaması bulunamadı!");
                        return "666*OKC üzerinde Yemek Çeki uygulaması bulunamadı!";
                    }

                    payment.typeOfPayment = (uint)PaymentTypes.MealVoucher;

                    // The default id is used unless one of the configured codes below matches.
                    payment.bankBkmId = 52619;

                    string paymentDescLower = paymentDesc?.ToLower() ?? "";
                    var availableVasIds = AppInfo.Select(info => info.u16AppId).ToArray();

                    // A code is chosen only when its settings flag is "1", the payment description
                    // contains the key, and the device reports that application id. If several
                    // match, the last in dictionary order wins.
                    foreach (var kvp in _context.LaunchTicketVASCodes)
                    {
                        switch (kvp.Key.ToLower())
                        {
                            case "sodexo":
                                if (Settings.Default.sodexo == "1" && paymentDescLower.Contains("sodexo") && availableVasIds.Contains((ushort)kvp.Value))
                                {
                                    payment.bankBkmId = (ushort)kvp.Value;
                                }
                                break;
                            case "multinet":
                                if (Settings.Default.multinet == "1" && paymentDescLower.Contains("multinet") && availableVasIds.Contains((ushort)kvp.Value))
                                {
                                    payment.bankBkmId = (ushort)kvp.Value;
                                }
                                break;
                            case "edenred":
                                if (Settings.Default.edenred == "1" && paymentDescLower.Contains("edenred") && availableVasIds.Contains((ushort)kvp.Value))
                                {
                                    payment.bankBkmId = (ushort)kvp.Value;
                                }
                                break;
                            case "metropol":
                                if (Settings.Default.metropol == "1" && paymentDescLower.Contains("metropol") && availableVasIds.Contains((ushort)kvp.Value))
                                {
                                    payment.bankBkmId = (ushort)kvp.Value;
                                }
                                break;
                        }
                    }

                    break;
                case "5": payment.typeOfPayment = (uint)PaymentTypes.GenericPaymentType; break;
                case "99": payment.typeOfPayment = (uint)PaymentTypes.ServiceFee; break;
                default: payment.typeOfPayment = (uint)PaymentTypes.Cash; break;
            }

            // The bit is ORed in, so any flags already set on the request are kept.
            if (_context.DisableMerchantReceipt)
            {
                payment.transactionFlag |= 524288;
            }

            // The loop repeats only after a paper-out the user agreed to retry; every other path
            // either breaks with success or returns.
            while (!paySuccess)
            {
                _logger.Info("Executing Single Mode Payment...");
                result = _deviceService.ExecuteSinglePayment(payment);

                if (result.Success && result.ReturnCode == 0)
                {
                    // A zero batch code is not enough on its own; every per-command code must be
                    // zero too. This path does not add the amount to the payment status.
                    var rcOk = result.ReturnCodes?.Any(rt => rt.retcode != 0) != true;
                    if (rcOk)
                    {
                        _logger.Info($"Payment Verified (RetCode: {result.ReturnCode}).");
                        paySuccess = true;
                        result.Success = true;
                        break;
                    }
                }

                // A ticket cancelled on the device wipes the whole session, and the caller is told
                // to start the payment again.
                if (result.ReturnCode == 0x925 || (result.ReturnCodes?.Any(rt => rt.retcode == 0x925) ?? false))
                {
                    _logger.Info($"Ticket is cancelled form the device. Resetting session context! (RetCode: {result.ReturnCode})");
                    _context.ResetTransactionState();
                    return "333*Yazarkasada adisyon iptal edildi.\r\nGonderilen odemeler geri alindi\r\nOdemeye yeniden baslayabilirsiniz.";
                }

                // Each failed attempt is rolled back on the status before the cause is checked,
                // including a paper-out that will be retried.
                _context.CurrentPaymentStatus.RollbackFailedPayment();

                if (IsPaperOutError(result))
                {
                    // Declining the prompt ends the payment; accepting sends the same request
                    // again on the next pass.
                    if (promptRetry("Yazıcıda kağıt bitti!\nLütfen kağıt takın ve 'Evet'e basın."))
                    {
                        paperRetryCount++;
                    }
                    else
                    {
                        return "666*Islem Kullanici Tarafindan Iptal Edildi (Kagit Hatasi)";
                    }
                }
                else if (IsBankError(result))
                {
                    // The device's last payment error text is shown when there is one.
                    string bankErr = result.Ticket.LastPaymentErrorMsg ?? "Bilinmeyen Banka Hatasi";
                    return $"666*{bankErr}";
                }
                else
                {
                    // For any other failure the device ticket decides. If the payment is found
                    // there, it counts as done after all, and its amount is recorded on the status
                    // here.
                    if (VerifyPaymentSuccess(payAmount, out string errMsg))
                    {
                        _context.CurrentPaymentStatus.UpdatePaidAmount(amountDecimal);
                        paySuccess = true;
                        break;
                    }
                    return $"666*{(string.IsNullOrEmpty(errMsg) ? "Odeme basarisiz!" : errMsg)}";
                }
            }

            // Reached only after the loop ends, which the loop allows only once paySuccess is
            // true.
            if (!paySuccess || result == null)
            {
                _logger.Error("Payment Failed. RetCode: " + (result?.ReturnCode.ToString() ?? "NULL"));
                if (result.ReturnCode == 0x925 || (result.ReturnCodes?.Any(rt => rt.retcode == 0x925) ?? false))
                {
                    _context.ResetTransactionState();
                }
                else
                {
                    _context.CurrentPaymentStatus.RollbackFailedPayment();
                }
                return $"666*Odeme Hatasi: {result?.ReturnCode}";
            }

            // An empty string is the success signal.
            return "";
        }

        /// <summary>
        /// Cihaz üzerindeki transaction'ı kapatır (Sadece Close)
        /// </summary>
        public uint FinalizeTransaction()
        {
            _logger.Info("Executing Print Methods (Batch Mode)...");
            // The queue is cleared first, so only the print commands below go into this batch.
            SessionContext.Instance.PendingBatchCommands.Clear();

            PrepareFunctions.PreparePrintTotalsAndPayments();
            PrepareFunctions.PreparePrintBeforeMF();
            PrepareFunctions.PreparePrintMF();

            // A failed print batch is logged but does not stop the close; only a ticket cancelled
            // on the device (0x925) returns early.
            BatchResult printResult = _deviceService.ProcessBatch(false, _context.IsInvoice, "", "");
            if (!printResult.Success)
            {
                _logger.Error($"Print Batch returned error: {printResult.ReturnCode}. Kapatma işlemine devam ediliyor.");

                if (printResult.ReturnCode == 0x925 || (printResult.ReturnCodes != null && printResult.ReturnCodes.Any(rt => rt.retcode == 0x925)))
                {
                    return 0x925;
                }
            }

            _logger.Info("Executing Close (Single Mode)...");
            // The device's close code is returned as is, with 0 meaning success.
            uint closeResult = _deviceService.ExecuteSingleClose();
            if (closeResult != 0)
            {
                _logger.Error($"ExecuteSingleClose başarısız oldu (Hata Kodu: {closeResult}).");
            }
            return closeResult;
        }

        /// <summary>
        /// Cihaz üzerindeki transaction'ı iptal eder (VoidAll).
        /// Kısmi ödenmiş kredi kartı ödemelerini önce geri alır.
        /// </summary>
        private void PerformSmartVoid(ST_TICKET ticket)
        {
            // Each payment of type 2 or 5 with a positive amount is reversed by its index before
            // the ticket is voided.
            if (ticket.stPayment != null)
            {
                for (int i = 0; i < ticket.stPayment.Length; i++)
                {
                    var pmt = ticket.stPayment[i];
                    if (pmt != null && pmt.payAmount > 0)
                    {
                        if (pmt.typeOfPayment == 2 ||
                            pmt.typeOfPayment == 5)
                        {
                            _logger.Info($"Reversing Credit Card Payment at Index {i}...");
                            bool reversed = _deviceService.VoidPayment(i);
                            // A failed reversal is only logged; the void below still runs.
                            if (!reversed)
                            {
                                _logger.Error("Failed to reverse bank transaction! Device requires manual check.");
                            }
                        }
                    }
                }
            }

            _logger.Info("Executing 'VoidAll' to close ticket...");
            // The session is reset whatever VoidCurrentTransaction reports.
            _deviceService.VoidCurrentTransaction();
            _context.ResetTransactionState();
        }

        /// <summary>
        /// Yemek çeki veya ticari ürün dışında Cari hesap/Avans gibi akışları idare eder.
        /// </summary>
        public string ProcessAccountTransaction(Root root, Func<string, bool> retryCallback)
        {
            // Opens a fresh device transaction and empties the command queue, so leftovers from an
            // earlier sale can't go into this batch.
            _deviceService.InitializeTransaction();
            _context.IsInvoice = root.is_invoice;

            _context.PendingBatchCommands.Clear();


            // Failures in ExecuteCariHesap throw straight to the caller; only success returns a
            // string.
            if (root.account_info.type == AccountPaymentType.Cari)
            {
                _logger.Info("Cari Hesap işlemi yapılıyor...");
                ExecuteCariHesap(root);
                return "999*Cari Islem Basarili";
            }
            else if (root.account_info.type == AccountPaymentType.Avans)
            {
                _logger.Info("Avans işlemi hazırlanıyor...");
                PrepareFunctions.PrepareAvansTicketHeader();
                PrepareFunctions.PrepareAvans(root.payment.payment_amount, root.customer.customer_name, root.customer.customer_tax_id);

                // The header and the advance commands go to the device as one batch.
                BatchResult result = _deviceService.ProcessBatch(true, false, "", "");
                if (!result.Success)
                {
                    // On paper-out the ticket is voided before throwing; other failures throw
                    // without voiding.
                    if (result.ReturnCode == 32)
                    {
                        _deviceService.VoidCurrentTransaction();
                        throw new Exception("Kagit Bitti - Avans Iptal Edildi");
                    }
                    throw new Exception("Avans Failed. RetCode: " + result.ReturnCode.ToString());
                }
                return "999*";
            }

            // Any other account type is refused with an exception.
            throw new Exception("Bilinmeyen Hesap Islem Tipi");
        }

        private void ExecuteCariHesap(Root root)
        {
            ST_TICKET finalTicket = new ST_TICKET();
            // The amount goes to the device in cents, rounding half to even, like the other
            // Convert-based amounts.
            uint amountVal = Convert.ToUInt32(root.payment.payment_amount * 100);

            uint ret = Json_GMPSmartDLL.Json_FP3_CariHesap(
                SmartDllClient.Instance.CurrentInterface.Index,
                SmartDllClient.Instance.CurrentInterface.ActiveTransactionHandle.Index,
                amountVal, ref finalTicket, "SambaPOS", root.customer.customer_tax_id, root.customer.customer_tax_id, "1234567890", DateTime.Now.ToShortDateString(), 10000);

            // A nonzero device code is turned into an exception for ProcessAccountTransaction's
            // caller.
            if (ret != 0) throw new Exception("CariHesap Failed. RetCode: " + ret.ToString());
            _logger.Info("CariHesap başarıyla işlendi!");
        }

        /// <summary>
        /// Devam eden işlem varsa iptali önerir. Cihaz açıksa işlem iptal edilip yenisi başlatılır.
        /// </summary>
        public RecoveryResult TryRecoverSession(Func<string, bool> confirmCancel)
        {
            // Success means the device is ready, either because no ticket was open, the open
            // ticket was voided, or it was adopted. IsRecovered is set only when it was adopted.
            RecoveryResult result = new RecoveryResult();
            try
            {
                // A false result means the device could not even be checked.
                if (!_deviceService.InitializeTransaction())
                {
                    result.Success = false;
                    result.UserMessage = "Yarim kalan adisyon kontrolu yapilamadi!";
                    return result;
                }

                // If the transaction opens, no ticket was pending, so it is closed again at once
                // and the device is reported ready.
                if (!_deviceService.CloseTransaction())
                {
                    result.Success = false;
                    result.UserMessage = "Test adisyonu kapatilamadi! Lutfen cihaz uzerinden kapatiniz!";
                    return result;
                }

                result.Success = true;
                result.UserMessage = "HAZIR";
                return result;
            }
            catch (InvalidOperationException ex) when (ex.Message == "ALREADY_DONE")
            {
                _logger.Info("Open transaction detected.");
                // The open ticket is read back so the user can be shown its amount.
                ST_TICKET recoveredTicket = _deviceService.RecoverTransaction();

                if (recoveredTicket == null)
                {
                    string err = "Hata: Tamamlanmamış işlem algılandı fakat okunamadı!";
                    _logger.Error(err);
                    result.Success = false;
                    result.UserMessage = err;
                    return result;
                }

                // Device totals are in cents: 12550 becomes 125.50. The C2 format uses the current
                // culture's currency symbol.
                decimal openTotal = recoveredTicket.TotalReceiptAmount / 100m;
                string message = $"Cihazda tamamlanmamış bir işlem bulundu.\nTutarı: {openTotal:C2}\n\nİptal etmek istiyor musunuz?";

                // The user decides between voiding the ticket and resuming it.
                if (confirmCancel(message))
                {
                    try
                    {
                        // A session is reset only after a confirmed void.
                        if (_deviceService.VoidCurrentTransaction())
                        {
                            _context.ResetTransactionState();
                            result.Success = true;
                            result.UserMessage = "HAZIR (İptal Edildi)";
                            _logger.Info("Yarıda kalan adisyon iptal edildi!");
                        }
                        else
                        {
                            // A failed void marks the device as blocked, with a reason, for the
                            // rest of the application to see.
                            _context.IsBlockedDevice = true;
                            _context.BlockReason = "İptal İşlemi Başarısız Oldu";
                            result.Success = false;
                            result.UserMessage = "Yarıda kalan adisyon iptal edilemedi! Lütfen cihazı manuel kontrol edin.";
                            _logger.Error("Yarıda kalan adisyon iptal edilemedi!");
                        }
                    }
                    catch (Exception exx)
                    {
                        result.Success = false;
                        result.UserMessage = "BEKLENMEYEN HATA!";
                        _logger.Error("Hata: Yarıda kalan adisyon iptal edilirken yazılım hatası oluştu.", exx);
                    }
                }
                else
                {
                    try
                    {
                        _context.IncompleteTicket = recoveredTicket;

                        decimal openDiscount = recoveredTicket.TotalReceiptDiscount / 100m;
                        // A resumed ticket starts with nothing recorded as paid and payment type
                        // "1". Its gross amount is total plus discount: 125.50 and 5.00 give
                        // 130.50.
                        _context.CurrentPaymentStatus = new PaymentStatus(
                            openTotal + openDiscount, openTotal, 0m, openDiscount, "1", recoveredTicket);

                        result.Success = true;
                        result.IsRecovered = true;
                        result.UserMessage = "YARIDA KALAN ADİSYON DEVAM EDİLİYOR";
                        _logger.Info("Yarıda kalan adisyon bilgisi alındı!");
                    }
                    catch (Exception exx)
                    {
                        result.Success = false;
                        result.UserMessage = "BEKLENMEYEN HATA!";
                        _logger.Error("Hata: Yarıda kalan adisyon kurtarılırken yazılım hatası oluştu.", exx);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.UserMessage = "Hata: Cihaz bağlantısı başlatılamadı.";
                _logger.Error("Yarıda kalan adisyon kontrolü fatal error", ex);
                return result;
            }
        }

        /// <summary>
        /// Launch ticket (payment_type=3 - Yemek Ceki) odeme tipi icin kural dogrulamasi.
        /// Izin verilen KDV orani disinda urun veya servis ucreti varsa
        /// cihaza hic baglanmadan kullaniciya reddeder. (Urun KDV <-> payment_type tutarsizligi)
        /// </summary>
        public string ValidateLaunchTicketRules(Root root)
        {
            // A null return means the order may proceed; a string is the error to show.
            if (root == null || root.payment == null) return null;

            // The type is rounded half to even before the comparison, so 3.4 also counts as 3.
            if (Convert.ToInt32(Math.Round(root.payment.payment_type, 0)) != 3) return null;

            int launchTicketKdvRate = _context.LaunchTicketAllowedKDVRate;

            // A configured rate of zero or less turns the check off.
            if (launchTicketKdvRate <= 0) return null;

            if (root.orders != null)
            {
                foreach (var order in root.orders)
                {
                    if (order == null) continue;
                    int orderKdvRate = 0;
                    string kdvStr = order.item_tax;
                    try
                    {
                        // Orders with empty tax text or no '%' keep a rate of 0. Because the
                        // allowed rate is positive here, such orders are always rejected.
                        if (!string.IsNullOrEmpty(kdvStr) && kdvStr.Contains("%"))
                        {
                            string kdvRateString = kdvStr.Split('%')[1];
                            // Rates are compared unscaled here, 10 not 1000, and only the first
                            // space-separated token after '%' counts.
                            orderKdvRate = Convert.ToInt32(kdvRateString.Contains(' ') ? kdvRateString.Split(' ')[0] : kdvRateString);
                        }

                        // The first order with a different rate rejects the whole request and
                        // names that item.
                        if (orderKdvRate != launchTicketKdvRate)
                            return $"Yemek Ceki odeme tipinde %{launchTicketKdvRate} KDV orani disinda urun gonderilemez!\r\nHatali urun: {order.item_name ?? "Bilinmeyen"}";
                    }
                    catch (Exception)
                    {
                        return $"Urun KDV orani okunamadi! Urun: {order.item_name ?? "Bilinmeyen"} Vergi: {kdvStr ?? "Bos"}";
                    }
                }
            }

            // The fee rule applies when service fees are enabled or when a calculation carries the
            // configured fee name.
            bool containsServiceFeeCalc = root.calculation != null && root.calculation.Any(c => c != null && c.calculation_name == _context.ServiceFeeName);
            if (_context.ServiceFeeEnable || containsServiceFeeCalc)
            {
                // A missing or unreadable fee rate falls back to 20. Parse errors are swallowed,
                // so a fee rate of 20 with an allowed rate of 10 still rejects the request.
                int serviceFeeKdvRate = 20;// configs not set 
                if (!string.IsNullOrEmpty(_context.ServiceFeeKDVRate) && _context.ServiceFeeKDVRate.Contains("%"))
                {
                    try
                    {
                        string sKdvRateString = _context.ServiceFeeKDVRate.Split('%')[1];
                        serviceFeeKdvRate = Convert.ToInt32(sKdvRateString.Contains(' ') ? sKdvRateString.Split(' ')[0] : sKdvRateString);
                    }
                    catch { }
                }

                if (serviceFeeKdvRate != launchTicketKdvRate)
                    return $"Yemek Ceki odeme tipinde %{launchTicketKdvRate} KDV orani disinda urun gonderilemez!\r\nHatali urun: {_context.ServiceFeeName ?? "Servis Ucreti"}";
            }

            return null;
        }

        public string CancelTransaction()
        {
            _logger.Info("İptal isteği alındı. Kontrol ediliyor...");

            // Adisyon iptal edilmeden önce cihaza bir ödeme yansıtılmış mı kontrol edilir.
            if (_context.CurrentPaymentStatus != null && _context.CurrentPaymentStatus.TotalAmountPaid > 0)
            {
                // Once any amount is recorded as paid, the ticket can't be cancelled here.
                _logger.Error("İptal reddedildi: Cihaza ödeme yansıtılmış.");
                return "666*Odeme yapilmis! Adisyon iptal edilemez.";
            }

            _logger.Info("Cihaz üzerinde adisyon iptal ediliyor...");

            // The session is reset only when the device confirms the void; otherwise the state is
            // left as it was.
            bool cancelled = _deviceService.VoidCurrentTransaction();
            if (cancelled)
            {
                _context.ResetTransactionState();
                _logger.Info("Adisyon başarıyla iptal edildi.");
                return "999*Islem Iptal Edildi";
            }
            else
            {
                _logger.Error("Adisyon iptal edilemedi!");
                return "666*Adisyon iptal edilemedi! Lütfen cihazı kontrol edin.";
            }
        }

        /// <summary>
        /// Cihazda yarım kalmış açık oturum olup olmadığını denetler.
        /// Dönüş: "666*NO_OPEN_TENDER" (açık oturum yoksa)
        /// Dönüş: "999*OPEN_TENDER*{tutar}*{ödenen}*{JSON_pmtArray}" (açık oturum varsa)
        /// Hata durumunda: "666*Kontrol hatasi: {hata_mesajı}"
        /// </summary>
        public string CheckOpenTender()
        {
            try
            {
                // A ticket is considered open only when this throws "ALREADY_DONE"; any other
                // exception falls to the general handler.
                bool transactionStarted = _deviceService.InitializeTransaction();

                if (transactionStarted)
                {
                    // Transaction başarıyla açılmış demek cihazda açık oturum yoktu, hemen kapatalım.
                    _deviceService.CloseTransaction();
                    // This "666*" prefix means there is no open ticket, not a failure.
                    return "666*NO_OPEN_TENDER";

                }
                else
                {
                    // A false result means the device could not be reached, which is reported as a
                    // check error.
                    return "666*Kontrol hatasi: Cihaz baglantisi baslatilamadi!";
                }
            }
            catch (InvalidOperationException ex) when (ex.Message == "ALREADY_DONE")
            {
                _logger.Info("CheckOpenTender: Cihazda açık oturum tespit edildi.");

                // The open ticket is read back so its totals and payments can be reported.
                var ticket = _deviceService.RecoverTransaction();
                if (ticket == null)
                {
                    // An open ticket that can't be read is still reported as open, with zero
                    // amounts and an empty list.
                    return "999*OPEN_TENDER*0*0*[]";
                }

                // Cents are converted to currency units. The interpolation below formats them with
                // the current culture, so the decimal separator may be a comma.
                decimal totalAmount = ticket.TotalReceiptAmount / 100m;
                decimal paidAmount = ticket.TotalReceiptPayment / 100m;

                var pmtList = new List<PaymentInfoResponse>();
                if (ticket.stPayment != null)
                {
                    foreach (var p in ticket.stPayment)
                    {
                        // Only payments with a positive amount are listed; a missing name becomes
                        // "Bilinmeyen".
                        if (p != null && p.payAmount > 0)
                        {
                            pmtList.Add(new PaymentInfoResponse
                            {
                                payment_name = p.paymentName ?? "Bilinmeyen",
                                amount = p.payAmount / 100m,
                                payment_type = p.typeOfPayment
                            });
                        }
                    }
                }

                string pmtJson = JsonConvert.SerializeObject(pmtList);
                _logger.Info($"Açık adisyon raporlandı: Tutar={totalAmount}, Ödenen={paidAmount}");

                // The payment list is Json.NET output appended as the last '*'-separated field.
                return $"999*OPEN_TENDER*{totalAmount}*{paidAmount}*{pmtJson}";
            }
            catch (Exception ex)
            {
                _logger.Error("CheckOpenTender sırasında hata oluştu!", ex);
                return "666*Kontrol hatasi: " + ex.Message;
            }
        }
    }
}

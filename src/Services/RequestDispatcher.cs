/*
 * Turns one JSON request read from a socket into a PaymentService call and answers with a text
 * reply, where a "999*" prefix marks success and "666*" a failure, then closes the socket.
 * DispatchAsync rejects requests while the device is blocked, accepts an enveloped format with
 * type and payload as well as an older flat one, answers Cancel and CheckOpenTender directly, and
 * validates the payload before routing to the sale or account handler. Payment progress lives in
 * the shared SessionContext, so a bill paid in parts spans several requests. That state is reset
 * when the last payment completes or after certain failures. A ticket that was paid but not closed
 * is remembered there and closed again before the next sale request runs.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalroLor.Helpers;

namespace JalroLor.Services
{
    public class RequestDispatcher
    {
        private readonly PaymentService _paymentService;
        private readonly LogService _logger;
        private readonly SessionContext _context;

        /// <summary>
        /// Subscribers get the prompt text and return true to go on; with no subscriber every
        /// prompt is answered false.
        /// </summary>
        public event Func<string, bool> UserPromptRequired;

        public RequestDispatcher(PaymentService paymentService)
        {
            _context = SessionContext.Instance;
            _paymentService = paymentService;
            _logger = LogService.Instance;
        }

        public async Task DispatchAsync(string jsonData, Socket handler)
        {
            if (_context.IsBlockedDevice)
            {
                // A blocked device rejects every request before any parsing; with no BlockReason
                // set the reply is "666*Hata: Cihaz Hatasi".
                string reason = _context.BlockReason ?? "Cihaz Hatasi";
                _logger.Error($"İstek reddedildi: {reason}");
                SendResponse(handler, $"666*Hata: {reason}");
                return;
            }

            try
            {
                Root root = null;
                CommandType cmdType;

                try
                {
                    // Gelen JSON'da "payload" anahtarı varsa, yeni zarflı (envelope) formattır
                    var jObj = JObject.Parse(jsonData);
                    // The payload key is matched case-insensitively. JObject.Parse throws on
                    // anything that is not a JSON object, such as an array, and the catch below
                    // answers that as invalid JSON.
                    if (jObj.GetValue("payload", StringComparison.OrdinalIgnoreCase) != null)
                    {
                        var command = JsonConvert.DeserializeObject<CommandRequest>(jsonData);
                        if (command == null)
                        {
                            _logger.Error("Gecersiz CommandRequest JSON formatı!");
                            SendResponse(handler, "666*Gecersiz JSON formatı!");
                            return;
                        }
                        cmdType = command.type;
                        root = command.payload;
                    }
                    else
                    {
                        // Eski, zarfsız (flat) istekler (Backward compatibility)
                        root = JsonConvert.DeserializeObject<Root>(jsonData);
                        // A flat body that deserializes to null falls back to Sale, so the root
                        // null check further down rejects it with the invalid payload reply.
                        cmdType = root != null ? root.type : CommandType.Sale;
                        _logger.Info($"Zarfsız istek alındı (type: {cmdType}). İstemci güncellenmeli.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("JSON Ayrıştırma veya Deserialization hatası!", ex);
                    SendResponse(handler, "666*Gecersiz JSON formatı!");
                    return;
                }

                // İptal veya açık adisyon sorgulama komutları Root yapısı göndermeyebilir
                if (cmdType == CommandType.Cancel)
                {
                    // Cancel and CheckOpenTender return before payload validation and before
                    // pending-ticket recovery, so they are answered even while an earlier ticket
                    // is still open on the device.
                    string cancelResult = _paymentService.CancelTransaction();
                    SendResponse(handler, cancelResult);
                    return;
                }
                if (cmdType == CommandType.CheckOpenTender)
                {
                    string openTender = _paymentService.CheckOpenTender();
                    SendResponse(handler, openTender);
                    return;
                }

                if (root == null)
                {
                    _logger.Error("Root payload NULL veya gecersiz!");
                    SendResponse(handler, "666*Gecersiz Payload!");
                    return;
                }

                if (root.payment == null)
                {
                    _logger.Error("Satış isteğinde ödeme bilgisi yok!");
                    SendResponse(handler, "666*Gecersiz Payload! Odeme bilgisi eksik.");
                    return;
                }

                if (!root.is_account_process && (root.orders == null || root.orders.Count == 0))
                {
                    _logger.Error("Satış isteğinde ürün yok!");
                    SendResponse(handler, "666*Gecersiz Payload! Urun bilgisi eksik.");
                    return;
                }

                // Eğer önceki bir adisyon yarım kalmışsa (cihaz üzerinde açık kalmışsa) öncelikle onu düzelt
                if (!string.IsNullOrEmpty(_context.PendingFinalizationTicketUid))
                {
                    _logger.Info($"Önceki kapatılamayan adisyon tespit edildi! (UID: {_context.PendingFinalizationTicketUid}).");
                    // FinalizeTransaction retries the close of the ticket recorded as pending. On
                    // 0, a request carrying that same ticket_uid is treated as a repeat of the
                    // already paid sale and answered with success without running it again; any
                    // other request goes on with cleared state. On 2341 the state is also cleared
                    // and the request goes on. Any other code refuses the new request and keeps
                    // the UID, so the next request tries again.
                    uint finalizeRetCode = _paymentService.FinalizeTransaction();
                    if (finalizeRetCode == 0)
                    {
                        _logger.Info("Önceki adisyon başarıyla kapatıldı.");
                        if (root.ticket_uid == _context.PendingFinalizationTicketUid)
                        {
                            _context.PendingFinalizationTicketUid = null;
                            _context.ResetTransactionState();
                            SendResponse(handler, $"999*{_context.DeviceId}");
                            return;
                        }
                        else
                        {
                            _context.PendingFinalizationTicketUid = null;
                            _context.ResetTransactionState();
                        }
                    }
                    else if (finalizeRetCode == 2341)
                    {
                        _logger.Info("Önceki adisyon cihaz üzerinden manuel iptal edilmiş. Önbellek temizlenip yeni isteğe devam edilecek.");
                        _context.PendingFinalizationTicketUid = null; // Reset PendingFinalization
                        _context.ResetTransactionState();
                    }
                    else
                    {
                        _logger.Error($"Adisyon cihaz üstünde tekrar kapatılamadı! RetCode: {finalizeRetCode}");
                        SendResponse(handler, "666*Cihaz mesgul veya onceki adisyon kapatilamiyor! Lutfen cihazi kontrol edin.");
                        return;
                    }
                }

                // Negatif calculation tutarlarının toplanarak discount tutarına eklenmesi
                if (root.discount == null)
                {
                    // An empty Discount lets the loop below add to it without a null check.
                    root.discount = new Discount();
                }
                if (root.calculation != null)
                {
                    // For example, calculation amounts -5, 3 and -2.5 on a request whose discount
                    // is 10 leave discount_amount at 17.5; positive amounts and null entries are
                    // left out.
                    foreach (var calc in root.calculation)
                    {
                        if (calc != null && calc.calculation_amount < 0)
                        {
                            root.discount.discount_amount += Math.Abs(calc.calculation_amount);
                        }
                    }
                }

                // Routing
                if (root.is_account_process)
                {
                    HandleAccountTransaction(root, handler);
                }
                else
                {
                    HandleStandardSale(root, handler);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Satış isteği yönlendirirken beklenmeyen hata!", ex);
                SendResponse(handler, $"666*General Error:\r\n{ex.Message}");
            }
        }

        /// <summary>
        /// Runs a sale in a fixed order: rule check, payment state update, item preparation and
        /// sending, payment, and the ticket close on the last payment. A failing step sends its
        /// reply and returns, so later steps do not run on a half-prepared ticket.
        /// </summary>
        private void HandleStandardSale(Root root, Socket handler)
        {
            _logger.Info("Satış işlemi başlatılıyor");

            // 0. Business Rule Validation
            string validationError = _paymentService.ValidateLaunchTicketRules(root);
            if (!string.IsNullOrEmpty(validationError))
            {
                _logger.Error($"Yemek Çeki vergi oranı hatası: {validationError}");
                SendResponse(handler, "666*" + validationError);
                return;
            }

            // 1. Update State
            _paymentService.UpdatePaymentState(root);
            // Read after UpdatePaymentState so the logged figures and the later IsLastPayment
            // checks reflect this request's payment.
            var status = _context.CurrentPaymentStatus;
            _logger.Info($"Payment Status: Paid={status.TotalAmountPaid}/{status.TicketAmount} | IsFirst={status.IsFirstPayment} | IsLast={status.IsLastPayment}");

            // 2. Prepare & Send Items
            if (!_paymentService.PrepareTransactionItems(root))
            {
                // A preparation failure clears the context and cancels the device transaction
                // before replying; the reply names the device and falls back to "UNKNOWN" when no
                // device ID is set.
                _context.ResetTransactionState();
                _paymentService.CancelTransaction();
                string currentDeviceId = _context.DeviceId ?? "UNKNOWN";
                SendResponse(handler, $"666*KDV Tanimsiz Urun Mevcut!*{currentDeviceId}");
                return;
            }

            var batchResult = _paymentService.SendItemsAsync(root);

            if (!batchResult.Success)
            {
                string msg = ErrorManager.GetErrorMessage(batchResult);

                // Kağıt bitti hatası (32)
                if (batchResult.ReturnCode == 32)
                {
                    // The out-of-paper case replies without resetting the context or cancelling,
                    // so the open ticket and payment state remain for a later request; other
                    // device errors clear both.
                    SendResponse(handler, "666*Kagit Bitti - Islem Iptal Edildi");
                    return;
                }

                _context.ResetTransactionState();
                _paymentService.CancelTransaction();
                SendResponse(handler, $"666*Cihaz Hatasi: {msg}");
                return;
            }

            // 3. Execute Payment
            string payType = root.payment.payment_type.ToString();
            decimal amount = root.payment.payment_amount;

            // The payment service calls this callback when it needs an operator decision, and the
            // answer comes from UserPromptRequired. A non-empty result is a complete reply that is
            // sent as is and skips the close below.
            string result = _paymentService.ExecutePayment(payType, amount, root.payment.payment_desc, (message) =>
            {
                if (UserPromptRequired != null)
                    return UserPromptRequired(message);
                _logger.Error("UserPromptRequired olayı null!");
                return false;
            });

            if (!string.IsNullOrEmpty(result))
            {
                SendResponse(handler, result);
                return;
            }

            // 4. Finalize if Last Payment
            if (_context.CurrentPaymentStatus.IsLastPayment)
            {
                // Only the last payment of a split bill closes the ticket. When the close fails,
                // the ticket UID is stored as pending so DispatchAsync retries FinalizeTransaction
                // before handling the next request.
                uint retCode = _paymentService.FinalizeTransaction();
                if (retCode != 0)
                {
                    _logger.Error($"Adisyon cihaz üstünde kapatılamadı! RetCode: {retCode}");
                    // ÖDEME TAMAMLANDI ANCAK ADİSYON KAPANMADI! (Stateful Recovery için saklıyoruz)
                    _context.PendingFinalizationTicketUid = root.ticket_uid;
                    SendResponse(handler, "666*Adisyon yazarkasa ustunde kapatilamadi!");
                    return;
                }
            }

            // 5. Return Response
            if (string.IsNullOrEmpty(result))
            {
                // Every non-empty result has already returned above, so result is always empty
                // here and becomes "999*" followed by the device ID. The success branch below
                // therefore runs on every path that reaches this point.
                result = $"999*{_context.DeviceId}";
            }

            SendResponse(handler, result);

            // Reset local state if success and complete
            if (result.StartsWith("999"))
            {
                // Ödeme tamamlandıysa bile, eğer bu gerçek son ödeme ise context'i sıfırla.
                // IsLastPayment kontrolü UpdatePaymentState sonrası yapılıyor.
                if (status.IsLastPayment)
                {
                    // The final payment clears the whole transaction state; an earlier partial
                    // payment only marks later payments as not first and leaves the rest of the
                    // state for the next request.
                    _context.ResetTransactionState();
                    _logger.Info("İşlem başarıyla tamamlandı!");
                }
                else
                {
                    status.IsFirstPayment = false;
                }
            }
        }

        /// <summary>
        /// Account processes skip rule validation, item sending and the ticket close. They run in
        /// their own try, so any exception becomes a "666*" reply here rather than in
        /// DispatchAsync.
        /// </summary>
        private void HandleAccountTransaction(Root root, Socket handler)
        {
            try
            {
                _logger.Info("Starting Account Transaction...");

                // 1. Calculate Payment Status
                _paymentService.UpdatePaymentState(root);

                // 2. Execute Account Process
                string result = _paymentService.ProcessAccountTransaction(root, (message) =>
                {
                    return UserPromptRequired != null && UserPromptRequired(message);
                });
                // The device ID is appended to whatever the service returned, so "999" becomes
                // "999*" plus the ID; the context is cleared only on a reply starting with "999".
                result = result + "*" + _context.DeviceId;

                SendResponse(handler, result);

                if (result.StartsWith("999"))
                {
                    _context.ResetTransactionState();
                    _logger.Info("Account Transaction Completed.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Müşteri hesabı işlemi başarısız", ex);
                string message = "Islem Hatasi ";

                // 2064 Kontrolü
                if (ex.Message.Contains("2064"))
                {
                    // An exception message containing "2064" gets this fixed text; any other
                    // message is appended to "Islem Hatasi ", giving for example "666*Islem Hatasi
                    // Timeout".
                    message = "Islem Izin Verilmedi (Cihaz Durumu Hatali)";
                }
                else
                {
                    message += ex.Message;
                }

                SendResponse(handler, $"666*{message}");
            }
        }

        /// <summary>
        /// Writes the reply as UTF-8, then shuts down and closes the socket, so each connection
        /// carries one reply. A null or disconnected handler is skipped and the reply is dropped
        /// without a log entry.
        /// </summary>
        private void SendResponse(Socket handler, string message)
        {
            if (handler != null && handler.Connected)
            {
                byte[] msg = Encoding.UTF8.GetBytes(message);
                handler.Send(msg);
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }
        }
    }
}

/*
 * Checks the rules the jobs depend on. Some facts call PaymentStatus, PaymentService and
 * PrepareFunctions directly or call the device DLL; others send requests over the socket through
 * the shared fixture. Direct calls use the same SessionContext singleton and device as the running
 * server, so every ticket a fact opens is paid in full or refused before it opens, and changed
 * session settings are put back in finally. MisreportingDevice wraps the real device service so
 * that every payment is reported as failed.
 */
using JalroLor.Helpers;
using JalroLor.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using static JalroLor.Tests.ProgramFixture;
using static JalroLor.Tests.Requests;

namespace JalroLor.Tests
{
    /// <summary>
    /// The rules the jobs rest on: payment state, discount and rounding, the meal-voucher VAT rule,
    /// the command framing and the retry of a ticket that could not be closed.
    /// </summary>
    [Collection("Program")]
    public class RuleTests
    {
        private readonly ProgramFixture _program;

        public RuleTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void PaymentStatus_CountsPartialPaymentsAndRollsBackOnce()
        {
            // With no device ticket, the status starts as a first payment with 10 already counted
            // as paid; IsDiscount is true here, where the first two amounts, 35 and 30, differ.
            var status = new PaymentStatus(35, 30, 10, 5, "1", null);
            Assert.True(status.IsFirstPayment);
            Assert.True(status.IsDiscount);
            Assert.False(status.IsLastPayment);

            status.UpdatePaidAmount(15);
            // The second rollback changes nothing: 10 + 15 returns to 10, not to -5.
            status.RollbackFailedPayment();
            status.RollbackFailedPayment();
            Assert.Equal(10m, status.TotalAmountPaid);

            // 10 + 20 reaches 30, so this is the last payment.
            status.UpdatePaidAmount(20);
            Assert.True(status.IsLastPayment);

            // With a device ticket, the amount paid comes from the ticket in hundredths (1250
            // gives 12.5), the status is not a first payment, and equal amounts of 30 give no
            // discount.
            var recovered = new PaymentStatus(30, 30, 0, 0, "1", new ST_TICKET { TotalReceiptPayment = 1250 });
            Assert.Equal(12.5m, recovered.TotalAmountPaid);
            Assert.False(recovered.IsFirstPayment);
            Assert.False(recovered.IsDiscount);
        }

        [Fact]
        public void NegativeCalculationsAreFoldedIntoTheDiscount()
        {
            // The items add up to 35 under a total of 30; the -5 calculation is folded into the
            // discount so the two agree.
            object[] orders = { Requests.Item("Cay", 30, 30), Requests.Item("Su", 5, 30) };
            var calculation = new[] { new { calculation_name = "Indirim", calculation_amount = -5m } };

            Assert.Equal(_program.Ok, Send(Requests.Ticket("calc-1", 10, orders, 1, "Nakit", calculation)));
            Assert.StartsWith("999*OPEN_TENDER*30*10*", Send(CheckOpenTender));
            // The second request leaves out the calculation and pays the remaining 20.
            Assert.Equal(_program.Ok, Send(Requests.Ticket("calc-1", 20, orders)));
        }

        /// <summary>
        /// A gap of at most 0.06 between the items and the POS total is closed on the device, by a
        /// discount or a rounding line; a larger one is left as it is.
        /// </summary>
        [Fact]
        public void RoundingLineOnlyWithinSixKurus()
        {
            // The gaps are 0.03 over, 0.03 under and 1 under. Each open ticket shows 10 with 4
            // paid, so in the third case the device keeps the item's 10 although the POS total is
            // 11.
            Assert.StartsWith("999*OPEN_TENDER*10*4*", PayInTwo("round-1", new[] { Requests.Item("Kebap", 10.03m, 10m) }, 10m));
            Assert.StartsWith("999*OPEN_TENDER*10*4*", PayInTwo("round-2", new[] { Requests.Item("Kebap", 9.97m, 10m) }, 10m));
            Assert.StartsWith("999*OPEN_TENDER*10*4*", PayInTwo("round-3", new[] { Requests.Item("Kebap", 10m, 11m) }, 11m));
        }

        /// <summary>
        /// Pays 4 first, reads the open ticket, then pays the rest.
        /// </summary>
        private string PayInTwo(string uid, object[] orders, decimal total)
        {
            // The first payment of 4 keeps the ticket open for CheckOpenTender.
            Assert.Equal(_program.Ok, Send(Requests.Ticket(uid, 4, orders)));
            string openTender = Send(CheckOpenTender);
            // The rest, total minus 4, is expected to close the ticket even where it pays more
            // than the device total.
            Assert.Equal(_program.Ok, Send(Requests.Ticket(uid, total - 4, orders)));
            return openTender;
        }

        [Fact]
        public void UnknownDepartmentAndVatTextAreRefused()
        {
            // Both tax texts carry a department prefix; items add up to 95.
            object[] corrected = { Requests.Item("Kofte", 80, 95), Requests.Item("Kola", 15, 95, "2-KDV %20") };
            // Tax text without a department prefix is refused by the program, with the device id
            // appended, and no ticket is left open.
            Assert.Equal("666*KDV Tanimsiz Urun Mevcut!*" + _program.DeviceId, Send(Requests.Ticket("kdv-1", 95, new[] { corrected[0], Requests.Item("Kola", 15, 95, "KDV %20") })));
            // The same uid sent again with valid taxes opens and closes normally.
            Assert.StartsWith("999*OPEN_TENDER*95*4*", PayInTwo("kdv-1", corrected, 95));
            // Department 40 passes the program's check but fails on the device, so the answer
            // carries the device error.
            Assert.StartsWith("666*Cihaz Hatasi: ", Send(Requests.Ticket("kdv-2", 95, new[] { corrected[0], Requests.Item("Kola", 15, 95, "40-KDV %20") })));
            Assert.StartsWith("999*OPEN_TENDER*95*4*", PayInTwo("kdv-2", corrected, 95));
        }

        /// <summary>
        /// A service fee whose VAT setting names no department is refused like an item.
        /// </summary>
        [Fact]
        public void ServiceFeeNeedsAKnownVatSetting()
        {
            SessionContext context = SessionContext.Instance;
            var calculation = new[] { new { calculation_name = context.ServiceFeeName, calculation_amount = 2m } };
            string refused = "666*KDV Tanimsiz Urun Mevcut!*" + _program.DeviceId;
            context.ServiceFeeEnable = true;
            try
            {
                // With the default fee VAT setting, the item of 20 plus the fee of 2 is paid in
                // full at 22.
                Assert.Equal(_program.Ok, Send(Requests.Ticket("fee-1", 22, new[] { Requests.Item("Cay", 20, 22) }, 1, "Nakit", calculation)));

                context.ServiceFeeKDVRate = "KDV %10";
                // Fee VAT text without a department is refused like an item.
                Assert.Equal(refused, Send(Requests.Ticket("fee-2", 22, new[] { Requests.Item("Cay", 20, 22) }, 1, "Nakit", calculation)));

                context.DynamicKDVEnable = true;
                context.ServiceFeeKDVRate = "%7";
                // With dynamic VAT on, the item's bare "%10" is accepted, but the fee's "%7" still
                // causes a refusal.
                Assert.Equal(refused, Send(Requests.Ticket("fee-3", 22, new[] { Requests.Item("Cay", 20, 22, "%10") }, 1, "Nakit", calculation)));
                // The refusals leave no ticket on the device.
                Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
            }
            finally
            {
                context.ServiceFeeEnable = false;
                context.DynamicKDVEnable = false;
                context.ServiceFeeKDVRate = "1-KDV %10";
            }
        }

        /// <summary>
        /// A payment answered with an error counts only when the open ticket shows it as its last
        /// payment; a ticket that cannot be read confirms nothing.
        /// </summary>
        [Fact]
        public void FailedPaymentIsCheckedOnTheTicket()
        {
            // Every payment through this device is answered with a failure code.
            var device = new MisreportingDevice();
            var paymentService = new PaymentService(device);

            Assert.Equal(_program.Ok, Send(Requests.Sale("verify-1", 30, 10)));
            // Loads the second request into the session without sending it, then pays 20 on the
            // device. The wrapper reports failure, but the open ticket shows the payment, so
            // ExecutePayment returns an empty string and the status reaches its last payment.
            paymentService.UpdatePaymentState(JsonConvert.DeserializeObject<Root>(Requests.Sale("verify-1", 30, 20)));
            Assert.Equal("", paymentService.ExecutePayment("1", 20, "Nakit", message => false));
            Assert.True(SessionContext.Instance.CurrentPaymentStatus.IsLastPayment);
            Assert.Equal(0u, paymentService.FinalizeTransaction());
            // Clears the session, since this path bypassed the socket dispatcher that would
            // otherwise reset it.
            SessionContext.Instance.ResetTransactionState();

            Assert.Equal(_program.Ok, Send(Requests.Sale("verify-2", 30, 10)));
            // Now no payment reaches the device and the ticket cannot be read back, so the failure
            // is not overridden and the amount paid stays at 10.
            device.Pays = false;
            device.LosesTicket = true;
            paymentService.UpdatePaymentState(JsonConvert.DeserializeObject<Root>(Requests.Sale("verify-2", 30, 20)));
            Assert.Equal("666*Cihazdan adisyon bilgisi okunamadi!", paymentService.ExecutePayment("1", 20, "Nakit", message => false));
            Assert.Equal(10m, SessionContext.Instance.CurrentPaymentStatus.TotalAmountPaid);
            // The socket pays the missing 20 so that verify-2 is closed.
            Assert.Equal(_program.Ok, Send(Requests.Sale("verify-2", 30, 20)));
        }

        [Fact]
        public void ValidateLaunchTicketRules_Branches()
        {
            SessionContext context = SessionContext.Instance;
            var paymentService = new PaymentService(new SybenoDeviceService());
            // Payment type 3 with an item whose tax rate is not a number.
            Root root = JsonConvert.DeserializeObject<Root>(Requests.Ticket("rule-1", 10, new[] { Requests.Item("Cay", 10, 10, "1-KDV %abc") }, 3));
            try
            {
                // With an allowed rate of 0, the rule is off and nothing is checked.
                Assert.Null(paymentService.ValidateLaunchTicketRules(root));

                context.LaunchTicketAllowedKDVRate = 10;
                // With the rule on, the unreadable rate is refused and the item is named.
                Assert.StartsWith("Urun KDV orani okunamadi! Urun: Cay", paymentService.ValidateLaunchTicketRules(root));

                root.orders[0].item_tax = "1-KDV %10";
                Assert.Null(paymentService.ValidateLaunchTicketRules(root));

                // A service fee taxed at 20 breaks the rule and is named as the faulty product.
                root.calculation = new List<Calculation> { new Calculation { calculation_name = context.ServiceFeeName, calculation_amount = 2 } };
                context.ServiceFeeKDVRate = "3-KDV %20";
                Assert.EndsWith("Hatali urun: " + context.ServiceFeeName, paymentService.ValidateLaunchTicketRules(root));

                // Switching to payment type 1 takes the request out of the rule.
                root.payment.payment_type = 1;
                Assert.Null(paymentService.ValidateLaunchTicketRules(root));
            }
            finally
            {
                context.LaunchTicketAllowedKDVRate = 0;
                context.ServiceFeeKDVRate = "1-KDV %10";
            }
        }

        [Fact]
        public void CommandBatch_FramesEachCommandAndJoinsThemInOneRecord()
        {
            List<byte[]> pending = SessionContext.Instance.PendingBatchCommands;
            // Cleared so that entries left by earlier work do not shift the indexes checked below.
            pending.Clear();

            PrepareFunctions.AddIntoCommandBatch("a", 0xFF8A89, new byte[] { 1, 2, 3 }, 3);
            PrepareFunctions.AddIntoCommandBatch("b", 0xFF8A89, new byte[] { 4 }, 1);
            // Entry "a" is 9 bytes: the test checks the three tag bytes, a 0 at index 3 and the
            // three data bytes at 6 to 8.
            Assert.Equal(9, pending[0].Length);
            Assert.Equal(new byte[] { 0xFF, 0x8A, 0x89, 0, 1, 2, 3 }, new[] { pending[0][0], pending[0][1], pending[0][2], pending[0][3], pending[0][6], pending[0][7], pending[0][8] });

            byte[] sendBuffer = new byte[64];
            // Joins the pending entries into one record under the same tag, whose value is the
            // concatenated data 1, 2, 3, 4; it returns the record's length and empties the list.
            int length = PrepareFunctions.GetBatchCommand(sendBuffer);

            uint tag = 0;
            ushort valueLength = 0;
            // The record is read back with the DLL's TLV readers, so the framing is checked the
            // way the DLL parses it.
            ushort offset = GMPSmartDLL.gmpReadTLVtag(ref tag, sendBuffer, 0);
            offset += GMPSmartDLL.gmpReadTLVlen_HL(ref valueLength, sendBuffer, offset);
            Assert.Equal(0xFF8A89u, tag);
            Assert.Equal(4, valueLength);
            Assert.Equal(offset + 4, length);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new[] { sendBuffer[offset], sendBuffer[offset + 1], sendBuffer[offset + 2], sendBuffer[offset + 3] });
            Assert.Empty(pending);
            // With nothing pending, no bytes are written.
            Assert.Equal(0, PrepareFunctions.GetBatchCommand(sendBuffer));
        }

        /// <summary>
        /// A ticket paid in full by the POS but short on the device cannot be closed; each next
        /// request tries to close it first, and succeeds once the cashier pays the rest.
        /// </summary>
        [Fact]
        public void PendingFinalization_IsClosedFirstOnTheNextRequest()
        {
            // An item of 20 under a POS total of 10, paying 10: the POS sees the ticket as paid,
            // but the device is 10 short.
            string request = Requests.Ticket("pend-1", 10, new[] { Requests.Item("Cay", 20, 10) });
            // The close fails and the ticket's uid is kept as pending.
            Assert.Equal("666*Adisyon yazarkasa ustunde kapatilamadi!", Send(request));
            Assert.Equal("pend-1", SessionContext.Instance.PendingFinalizationTicketUid);

            // Sending the request again first retries the pending close, which still fails, so the
            // request is refused.
            Assert.StartsWith("666*Cihaz mesgul veya onceki adisyon kapatilamiyor!", Send(request));

            // Pays the missing 10, sent as 1000 in hundredths, in cash directly on the device's
            // active transaction.
            var payment = new ST_PAYMENT_REQUEST { typeOfPayment = (uint)PaymentTypes.Cash, payAmount = 1000, payAmountCurrencyCode = 949 };
            var ticket = new ST_TICKET();
            Assert.Equal(0u, Json_GMPSmartDLL.FP3_Payment(SmartDllClient.Instance.CurrentInterface.Index, SmartDllClient.Instance.CurrentInterface.ActiveTransactionHandle.Index, ref payment, ref ticket, 1000));

            // The pending close now succeeds first, and the request is answered as a success.
            Assert.Equal(_program.Ok, Send(request));
            Assert.Null(SessionContext.Instance.PendingFinalizationTicketUid);
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        /// <summary>
        /// The program's device service, except that every payment is answered with a failure
        /// code, whether it was made on the device or not, and the open ticket can become unreadable.
        /// </summary>
        private class MisreportingDevice : IDeviceService
        {
            /// <summary>
            /// The real service; each member delegates to it, except for the changes below.
            /// </summary>
            private readonly SybenoDeviceService _device = new SybenoDeviceService();

            /// <summary>
            /// While true, the real payment is still made and only its result is reported as a
            /// failure.
            /// </summary>
            public bool Pays = true;
            public bool LosesTicket;

            public Task<string> PairAsync(Action<string> displayPairInfo) => _device.PairAsync(displayPairInfo);
            public bool InitializeTransaction() => _device.InitializeTransaction();
            public BatchResult ProcessBatch(bool isSale, bool isInvoice, string taxId = "", string ticketNo = "") => _device.ProcessBatch(isSale, isInvoice, taxId, ticketNo);
            public bool VoidCurrentTransaction() => _device.VoidCurrentTransaction();
            public bool CloseTransaction() => _device.CloseTransaction();
            /// <summary>
            /// LosesTicket makes the open ticket unreadable.
            /// </summary>
            public ST_TICKET RecoverTransaction() => LosesTicket ? null : _device.RecoverTransaction();
            public bool VoidPayment(int paymentIndex) => _device.VoidPayment(paymentIndex);
            public uint ExecuteSingleClose() => _device.ExecuteSingleClose();

            public BatchResult ExecuteSinglePayment(ST_PAYMENT_REQUEST paymentRequest)
            {
                // When Pays is false, nothing reaches the device; on both paths the result is
                // marked failed with the same return code.
                BatchResult result = Pays ? _device.ExecuteSinglePayment(paymentRequest) : new BatchResult();
                result.Success = false;
                result.ReturnCode = 2317;
                return result;
            }
        }
    }
}

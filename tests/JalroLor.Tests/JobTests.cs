/*
 * Drives the running program end to end: each fact builds a JSON request, sends it over the local
 * socket with Send, and checks the star-separated answer. Some facts also check the shared
 * SessionContext singleton, Settings or the device's ticket. All facts share one ProgramFixture
 * through the "Program" collection, so the device and the session carry over from test to test.
 * That is why each sale here is paid in full and most facts end by checking that CheckOpenTender
 * finds no ticket. Facts that change SessionContext or Settings put the configured values back in
 * finally blocks.
 */
using JalroLor.Helpers;
using JalroLor.Logging;
using JalroLor.Properties;
using JalroLor.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static JalroLor.Tests.ProgramFixture;
using static JalroLor.Tests.Requests;

namespace JalroLor.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, through the running program and its socket. Each test
    /// leaves no ticket open on the device.
    /// </summary>
    [Collection("Program")]
    public class JobTests
    {
        /// <summary>
        /// The one fixture of the collection; it gives the device id, the success answer and the
        /// main form.
        /// </summary>
        private readonly ProgramFixture _program;

        /// <summary>
        /// xUnit builds this class again for each fact but passes in the same collection fixture
        /// every time.
        /// </summary>
        public JobTests(ProgramFixture program)
        {
            _program = program;
        }

        /// <summary>
        /// Sends CheckOpenTender and parses the fifth star-separated field as the array of payments
        /// already made on the open ticket; for example, "999*OPEN_TENDER*30*10*[...]" yields the
        /// array after total 30 and paid 10.
        /// </summary>
        internal static JArray OpenTenderPayments()
        {
            string answer = Send(CheckOpenTender);
            // This fails the test on "666*NO_OPEN_TENDER" before the split is indexed, so callers
            // need a ticket to be open.
            Assert.StartsWith("999*OPEN_TENDER*", answer);
            return JArray.Parse(answer.Split('*')[4]);
        }

        /// <summary>
        /// Polls every 100 ms for up to 10 seconds.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            // Evaluates the condition again instead of relying on why the loop ended, so a
            // condition that turns true just at the deadline still passes.
            Assert.True(condition());
        }

        [Fact]
        public void Start_PairsTheDeviceAndBlocksWithoutALicence()
        {
            // After pairing, the session's device id is the client's registration number.
            Assert.Equal(SmartDllClient.RegistrationNumber, _program.DeviceId);
            Assert.Contains(SessionContext.Instance.TaxRates, rate => rate.taxRate == 1000);
            // The fixture's first sale was answered while the device was still blocked; the answer
            // carries the session's block reason, which here names a connection error.
            Assert.True(_program.WasBlocked);
            Assert.Equal("666*Hata: " + SessionContext.Instance.BlockReason, _program.BlockedAnswer);
            Assert.Contains("ConnectionError", _program.BlockedAnswer);
        }

        [Fact]
        public void Start_ReadsConfigXml()
        {
            SessionContext context = SessionContext.Instance;
            // These values come from the config XML read at startup; "1-KDV %10" has the same
            // department-prefixed form that Requests.Item uses as its default tax.
            Assert.False(context.DynamicKDVEnable);
            Assert.False(context.ServiceFeeEnable);
            Assert.Equal("1-KDV %10", context.ServiceFeeKDVRate);
            // The voucher codes are keyed by the lower-case app name.
            Assert.Equal(5001, context.LaunchTicketVASCodes["sodexo"]);
            Assert.Equal(5004, context.LaunchTicketVASCodes["metropol"]);
            Assert.Equal(0, context.LaunchTicketAllowedKDVRate);
        }

        [Fact]
        public void Recovery_DecliningTheCancelCarriesTheOpenTicket()
        {
            // A separate PaymentService over a new device service object, working against the same
            // SessionContext singleton and device as the socket server.
            var paymentService = new PaymentService(new SybenoDeviceService());
            // With no ticket open, recovery reports ready and does not need the answer to the
            // prompt.
            Assert.Equal("HAZIR", paymentService.TryRecoverSession(message => false).UserMessage);

            // A sale of 40 paying 15 leaves the ticket open with 25 outstanding.
            Assert.Equal(_program.Ok, Send(Requests.Sale("rec-1", 40, 15)));
            // The callback returns false, which declines the cancel prompt, so the open ticket is
            // carried into the session.
            RecoveryResult result = paymentService.TryRecoverSession(message => false);

            Assert.True(result.IsRecovered);
            Assert.Equal("YARIDA KALAN ADİSYON DEVAM EDİLİYOR", result.UserMessage);
            PaymentStatus status = SessionContext.Instance.CurrentPaymentStatus;
            // The status is rebuilt from the device's ticket: 40 total, 15 paid, and not a first
            // payment because a payment already exists.
            Assert.Equal(40m, status.TicketAmount);
            Assert.Equal(15m, status.TotalAmountPaid);
            Assert.False(status.IsFirstPayment);
            // The same uid pays the missing 25, so the ticket closes.
            Assert.Equal(_program.Ok, Send(Requests.Sale("rec-1", 40, 25)));
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        [Fact]
        public void Recovery_ConfirmingTheCancelVoidsTheOpenTicket()
        {
            Assert.Equal(_program.Ok, Send(Requests.Sale("rec-2", 40, 15)));

            // The callback returns true and confirms the cancel, so the ticket is voided and the
            // session status cleared.
            RecoveryResult result = new PaymentService(new SybenoDeviceService()).TryRecoverSession(message => true);

            Assert.Equal("HAZIR (İptal Edildi)", result.UserMessage);
            Assert.Null(SessionContext.Instance.CurrentPaymentStatus);
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        [Fact]
        public void Socket_AnswersFlatAndEnvelopeRequests()
        {
            Assert.Equal(_program.Ok, Send(Requests.Sale("flat-1", 20, 20)));
            // The envelope form wraps the same sale body under payload next to its type; a
            // different uid keeps it apart from the flat sale.
            string envelope = JsonConvert.SerializeObject(new { type = "Sale", payload = JObject.Parse(Requests.Sale("env-1", 20, 20)) });
            Assert.Equal(_program.Ok, Send(envelope));
            // Malformed JSON is refused before any device work.
            Assert.Equal("666*Gecersiz JSON formatı!", Send("{ bu json degil"));
        }

        [Fact]
        public void Sale_TwoItemsPaidInCash()
        {
            // Sale builds items of 20 and 5 under a total of 25, paid by payment type 1.
            Assert.Equal(_program.Ok, Send(Requests.Sale("sale-1", 25, 25)));
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        [Fact]
        public void Sale_PartialPaymentsCloseTheTicketAfterTheLast()
        {
            // Pays 10 of 30; the answer is the success answer even though the ticket stays open.
            Assert.Equal(_program.Ok, Send(Requests.Sale("part-1", 30, 10)));
            // Fields after the tag: total 30, paid 10, then the payments.
            Assert.StartsWith("999*OPEN_TENDER*30*10*", Send(CheckOpenTender));
            JToken payment = OpenTenderPayments().Single();
            Assert.Equal(1, (int)payment["payment_type"]);
            Assert.Equal(10m, (decimal)payment["amount"]);

            // The same uid continues the same ticket; 20 more by payment type 2 completes 30 and
            // closes it.
            Assert.Equal(_program.Ok, Send(Requests.Sale("part-1", 30, 20, 2)));
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        [Fact]
        public void Sale_RefusesIncompleteRequests()
        {
            // An empty order list is refused.
            Assert.Equal("666*Gecersiz Payload! Urun bilgisi eksik.", Send(Requests.Ticket("bad-1", 10, new object[0])));
            // A request with orders but no payment field.
            string noPayment = JsonConvert.SerializeObject(new { type = "Sale", orders = new[] { Requests.Item("Cay", 10, 10) } });
            Assert.Equal("666*Gecersiz Payload! Odeme bilgisi eksik.", Send(noPayment));
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        [Fact]
        public void Invoice_SaleWithACustomerTaxId()
        {
            // Pays 5 of 20, so the invoice is still open and can be read back from the device.
            Assert.Equal(_program.Ok, Send(Invoice(5)));
            ST_TICKET ticket = SmartDllClient.Instance.ReloadTransaction(5);
            Assert.Equal(TTicketType.TInvoice, ticket.TicketType);
            Assert.Equal("1234567890", ticket.CustomerTaxId);
            // Pays the remaining 15 and closes the invoice.
            Assert.Equal(_program.Ok, Send(Invoice(15)));
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        /// <summary>
        /// A one-item invoice of 20 for the given customer tax id; only the amount paid changes
        /// between calls.
        /// </summary>
        private static string Invoice(decimal pay)
        {
            return JsonConvert.SerializeObject(new
            {
                type = "Sale",
                ticket_uid = "inv-1",
                ticket_no = "123",
                is_invoice = true,
                orders = new[] { Requests.Item("Cay", 20, 20) },
                payment = Requests.Payment(pay),
                customer = Requests.Customer("1234567890")
            });
        }

        [Fact]
        public void MealVoucher_KdvRateRuleAndTheTickedApp()
        {
            // An allowed rate of 10 turns the meal-voucher VAT rule on, and "1" ticks the app in
            // settings; both are undone in finally.
            SessionContext.Instance.LaunchTicketAllowedKDVRate = 10;
            Settings.Default.sodexo = "1";
            try
            {
                // Payment type 3 with an item taxed at 20 is refused before a ticket opens, as the
                // next check confirms.
                string refused = Send(Requests.Ticket("meal-1", 20, new[] { Requests.Item("Raki", 20, 20, "2-KDV %20") }, 3, "Sodexo"));
                Assert.StartsWith("666*Yemek Ceki odeme tipinde %10 KDV orani disinda urun gonderilemez!", refused);
                Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));

                // Items of 10 and 20 under a total of 30, both with the default 10 tax text.
                object[] orders = { Requests.Item("Corba", 10, 30), Requests.Item("Pilav", 20, 30) };
                Assert.Equal(_program.Ok, Send(Requests.Ticket("meal-2", 10, orders, 3, "Sodexo Kart")));
                // The stored payment name is the app name, not the longer description that was
                // sent.
                Assert.Equal("Sodexo", (string)OpenTenderPayments().Single()["payment_name"]);
                // The rest, 20, is paid with the default type 1 and closes the ticket.
                Assert.Equal(_program.Ok, Send(Requests.Ticket("meal-2", 20, orders)));
            }
            finally
            {
                SessionContext.Instance.LaunchTicketAllowedKDVRate = 0;
                Settings.Default.sodexo = "0";
            }
        }

        [Fact]
        public void Account_CariAndAvans()
        {
            // Account requests use payment type 4 and carry no orders; the "Cari" answer has a
            // message in its middle field, while the "Avans" answer leaves that field empty.
            Assert.Equal("999*Cari Islem Basarili*" + _program.DeviceId, Send(Account("Cari", 50)));
            Assert.Equal("999**" + _program.DeviceId, Send(Account("Avans", 30)));
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        private static string Account(string type, decimal amount)
        {
            return JsonConvert.SerializeObject(new
            {
                type = "Sale",
                is_account_process = true,
                payment = Requests.Payment(amount, 4),
                customer = Requests.Customer("1234567890"),
                account_info = new { document_no = "1", type }
            });
        }

        [Fact]
        public void Cancel_OnlyBeforeAPayment()
        {
            // With no ticket open, the cancel is accepted.
            Assert.Equal("999*Islem Iptal Edildi", Send(Requests.Command("Cancel")));
            Assert.Equal(_program.Ok, Send(Requests.Sale("cancel-1", 20, 5)));
            // Once 5 of 20 is paid, the cancel is refused and the ticket stays open.
            Assert.Equal("666*Odeme yapilmis! Adisyon iptal edilemez.", Send(Requests.Command("Cancel")));
            // Pays the remaining 15 so the device is left with no ticket.
            Assert.Equal(_program.Ok, Send(Requests.Sale("cancel-1", 20, 15)));
        }

        [Fact]
        public void CheckOpenTender_WithNoTicketOpen()
        {
            Assert.Equal("666*NO_OPEN_TENDER", Send(CheckOpenTender));
        }

        [Fact]
        public void Settings_TicksAreSavedAndShownAgain()
        {
            // Set inside the delegate and read only after Invoke returns, because Invoke waits for
            // the UI thread to finish.
            bool[] shown = null;
            try
            {
                // The Config forms are created and driven on the program's UI thread, where
                // WinForms controls must be used.
                _program.Form.Invoke(new Action(() =>
                {
                    using (var config = new Config())
                    {
                        config.Show();
                        ((CheckBox)config.Controls["sodexo_c"]).Checked = true;
                        ((CheckBox)config.Controls["metropol_c"]).Checked = true;
                        ((Button)config.Controls["button1"]).PerformClick();
                    }
                    // A new Config form shows the ticks as they load from settings, not as the
                    // first form held them.
                    using (var config = new Config())
                    {
                        config.Show();
                        shown = new[] { "sodexo_c", "multinet_c", "edenred_c", "metropol_c" }
                            .Select(name => ((CheckBox)config.Controls[name]).Checked).ToArray();
                    }
                }));

                Assert.Equal(new[] { true, false, false, true }, shown);
                // Reload drops in-memory values and rereads the stored settings, so "1" here shows
                // that the click saved to disk.
                Settings.Default.Reload();
                Assert.Equal("1", Settings.Default.metropol);
            }
            finally
            {
                // Resets both ticks and saves, so the change does not persist into later runs.
                Settings.Default.sodexo = "0";
                Settings.Default.metropol = "0";
                Settings.Default.Save();
            }
        }

        [Fact]
        public void Logs_ReachTheWindowAndTheRollingFile()
        {
            // A unique marker, so only this run's entries match.
            string marker = "log-" + Guid.NewGuid();
            LogService.Instance.Info(marker);
            ErrorManager.Instance.HandleError(10000u, LogType.ClientExceptionsOperation, false, marker);

            // Single expects exactly one ListBox on the form and throws otherwise.
            ListBox list = _program.Form.Controls.OfType<ListBox>().Single();
            // The list items are read on the UI thread through Invoke, and WaitFor repeats the
            // read until the marker appears or time runs out.
            WaitFor(() => (bool)_program.Form.Invoke(new Func<bool>(() => list.Items.Cast<object>().Any(item => item.ToString().Contains(marker)))));
            // Log files sit in a folder under the user's Personal (Documents) folder, and any file
            // matching the pattern may hold the entry.
            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GarveRix5");
            WaitFor(() => Directory.GetFiles(logDirectory, "sybenogateway_log_*.txt").Any(file => ReadShared(file).Contains(marker)));
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite, so reading still succeeds while the logger
        /// keeps the file open for writing.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

/*
 * Builds the device, payment and dispatch services on load and runs the start-up steps in order:
 * pairing, licence, ticket recovery and then the socket server on a worker thread. A pairing
 * failure ends the load before any later step, so the server never starts. A failed licence only
 * marks the shared session context as blocked. Log lines and yes/no prompts from background
 * threads are passed to the UI thread. Closing unhooks the log, stops the server if it was started
 * and shuts down the file logger.
 */
using JalroLor.Helpers;
using JalroLor.Logging;
using JalroLor.Models;
using JalroLor.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalroLor
{
    /// <summary>
    /// Main window: pairs the device, checks the licence, recovers an unfinished ticket and then
    /// serves the POS on the socket.
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set only by the restart button just before it closes the window; nothing in this form
        /// reads it.
        /// </summary>
        public static bool IsRestarting = false;

        private readonly LogService _logger = LogService.Instance;
        private SocketServer _socketServer;

        public Form1()
        {
            InitializeComponent();
        }

        private async void Form1_Load(object sender, EventArgs e)
        {
            // Set before pairing, because the pairing failure path calls
            // ErrorClass.DisplayErrorMessage.
            ErrorClass.errCls = this;
            _logger.OnLogReceived += AddLog;

            new ConfigurationService().LoadConfiguration();

            SybenoDeviceService deviceService = new SybenoDeviceService();
            PaymentService paymentService = new PaymentService(deviceService);
            RequestDispatcher dispatcher = new RequestDispatcher(paymentService);
            dispatcher.UserPromptRequired += AskUser;

            // Eşleşme satırları arka plandan gelir, pencereye UI thread'inde yazılır.
            string deviceId = await deviceService.PairAsync(line => Invoke(new Action(() => label2.Text += line + Environment.NewLine)));
            // A null or empty id stops the load here, so the licence check, the recovery and the
            // socket server are all skipped.
            if (string.IsNullOrEmpty(deviceId))
            {
                _logger.Error("Pairing failed, the service is not started.");
                ErrorClass.DisplayErrorMessage(61472);
                return;
            }
            // The device number goes above the pairing lines already written to the label.
            label2.Text = "Cihaz No: " + deviceId + Environment.NewLine + label2.Text;

            // Lisans kontrolü: Valid dışındaki her sonuç cihazı bloklar.
            LicenseStatus licenseStatus = await LicenseValidator.ValidateAsync(LicenseHelper.GetLicenseEmail(), deviceId);
            // The service still starts on any status other than Valid; the block is only recorded
            // in SessionContext.
            if (licenseStatus != LicenseStatus.Valid)
            {
                SessionContext.Instance.IsBlockedDevice = true;
                SessionContext.Instance.BlockReason = "Lisans Dogrulanamadi (" + licenseStatus + ")";
                _logger.Error("License check failed: " + licenseStatus);
            }
            label3.Text = "Lisans: " + licenseStatus;

            // This runs on the UI thread, because the awaits above resume on the form's
            // synchronization context, so the dialog needs no Invoke; only Yes answers true.
            RecoveryResult recovery = paymentService.TryRecoverSession(message =>
                MessageBox.Show(this, message, "Yarım Kalan Adisyon", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            label1.Text = recovery.UserMessage;

            _socketServer = new SocketServer();
            // Fire-and-forget: errors thrown by StartAsync are logged, not rethrown, and the token
            // is not passed on to the dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _socketServer.StartAsync((data, socket, token) => dispatcher.DispatchAsync(data, socket));
                }
                catch (Exception ex)
                {
                    _logger.Error("Socket server could not be started!", ex);
                }
            });
        }

        private void AddLog(string message)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call without making the logging thread wait.
                BeginInvoke(new Action<string>(AddLog), message);
                return;
            }
            listBox1.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + message);
            // Keeps the newest line in view.
            listBox1.TopIndex = listBox1.Items.Count - 1;
        }

        /// <summary>
        /// Asks the cashier on the UI thread; Yes means true.
        /// </summary>
        private bool AskUser(string message)
        {
            // Invoke blocks the calling worker thread until the cashier answers.
            return (bool)Invoke(new Func<bool>(() =>
                MessageBox.Show(this, message, "Uyarı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes));
        }

        private void button1_Click(object sender, EventArgs e)
        {
            using (Config config = new Config())
            {
                config.ShowDialog(this);
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            IsRestarting = true;
            Close();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            _logger.OnLogReceived -= AddLog;
            // The null check is needed because the server exists only after pairing succeeded.
            _socketServer?.Stop();
            AsyncRollingFileLogger.Shutdown();
        }
    }
}

using JalroLor.Helpers;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JalroLor.Tests
{
    /// <summary>
    /// Starts the real main window once per test process on a fresh device: its Load pairs, checks
    /// the licence, recovers and starts the socket server. The first sale is sent before the
    /// licence gate is cleared; the tests then run behind it.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public Form1 Form { get; private set; }
        public string BlockedAnswer { get; }
        public bool WasBlocked { get; }

        public ProgramFixture()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SmartDllClient.StateFileName));

            var created = new ManualResetEventSlim();
            var uiThread = new Thread(() =>
            {
                Form = new Form1();
                created.Set();
                Application.Run(Form);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            created.Wait();

            DateTime deadline = DateTime.Now.AddSeconds(90);
            while (true)
            {
                try
                {
                    BlockedAnswer = Send(Requests.Sale("blocked", 10, 10));
                    break;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    Thread.Sleep(200);
                }
            }
            WasBlocked = SessionContext.Instance.IsBlockedDevice;
            SessionContext.Instance.IsBlockedDevice = false;
        }

        public string DeviceId => SessionContext.Instance.DeviceId;

        /// <summary>
        /// The answer to a sale that went through.
        /// </summary>
        public string Ok => "999*" + DeviceId;

        /// <summary>
        /// Sends one request the way the POS does and reads the answer until the socket closes.
        /// The dispatcher resets the session just after answering, so the next step waits a moment.
        /// </summary>
        public static string Send(string json)
        {
            using (var client = new TcpClient("127.0.0.1", 11000))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(json + "^");
                stream.Write(bytes, 0, bytes.Length);
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string answer = reader.ReadToEnd();
                    Thread.Sleep(100);
                    return answer;
                }
            }
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}

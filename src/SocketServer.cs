/*
 * Runs a TCP listener on the loopback address that reads one text message per connection and
 * passes it to a callback supplied by the caller. StartAsync stores the callback, binds, and
 * accepts in a loop, starting ProcessClientAsync for each connection without awaiting it, so
 * clients are served concurrently. Each client's bytes are decoded as UTF-8 until a chunk ends
 * with '^' or the peer closes; the callback then receives the text and the open socket, and the
 * socket is shut down and closed afterward. Stop cancels the shared token that ends the accept
 * loop.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalroLor
{
    public class SocketServer
    {
        public async Task StartAsync(Func<string, Socket, CancellationToken, Task> processDataAsync)
        {
            ProcessDataAsync = processDataAsync;

            var ipEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 11000);
            Socket listener = new Socket(ipEndPoint.Address.AddressFamily,
                                              SocketType.Stream,
                                              ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            try
            {
                listener.Bind(ipEndPoint);
                listener.Listen(10);
            }
            catch
            {
                // A failed bind or listen closes the socket before rethrowing, so the handle is
                // not left open.
                listener.Close();
                throw;
            }

            // Cancellation is checked only between accepts; an accept is not cancelled, so Stop
            // takes effect after the next connection arrives.
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    var handler = await listener.AcceptAsync();
                    // Discarding the task lets the loop accept the next client at once; errors are
                    // handled inside ProcessClientAsync.
                    _ = ProcessClientAsync(handler, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other accept failure is logged, and the loop continues with the next
                    // accept.
                    Logging.CloudLogging.SendLogAsync("ERROR", "An exception has occurred",
                        new Dictionary<string, object> { { "exception", ex.ToString() } });
                }
            }

            listener.Close();
        }

        private async Task ProcessClientAsync(Socket handler, CancellationToken cancellationToken)
        {
            try
            {
                Logging.CloudLogging.SendLogAsync("INFO", "Socket connection connected",
                        new Dictionary<string, object> { { "handler_connected", handler.Connected } });

                var data = await ReceiveDataAsync(handler, cancellationToken);

                // The callback gets the still-open socket, for example to send a reply, and must
                // finish with it before returning, because the finally block closes it.
                await ProcessDataAsync(data, handler, cancellationToken);
            }
            catch (Exception ex)
            {
                Logging.CloudLogging.SendLogAsync("ERROR", "Error processing client",
                        new Dictionary<string, object> { { "exception", ex.ToString() } });
            }
            finally
            {
                try
                {
                    handler.Shutdown(SocketShutdown.Both);
                }
                finally
                {
                    // Close runs even if Shutdown throws.
                    handler.Close();
                }
            }
        }

        private async Task<string> ReceiveDataAsync(Socket handler, CancellationToken cancellationToken)
        {
            StringBuilder data = new StringBuilder();
            // One decoder for the whole message keeps a multi-byte UTF-8 character that is split
            // across chunks whole.
            Decoder decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                byte[] buffer = new byte[1024];

                // The token only stops the work from starting; once Receive is blocking, it waits
                // until data arrives or the peer closes.
                var bytesReceived = await Task.Run(() => handler.Receive(buffer), cancellationToken);

                // Zero bytes means the peer closed its sending side, which also ends the message
                // when no terminator has arrived.
                if (bytesReceived == 0)
                    break;

                // GetMaxCharCount gives only an upper bound, and the decoder returns the real
                // count; for example, 1024 ASCII bytes give 1024 chars, while an unfinished
                // multi-byte character gives fewer chars and carries over to the next chunk.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesReceived)];
                string chunk = new string(chars, 0, decoder.GetChars(buffer, 0, bytesReceived, chars, 0));
                Logging.CloudLogging.SendLogAsync("INFO", "Bytes received and converted to string",
                        new Dictionary<string, object> { { "bytes_received", bytesReceived }, { "converted_string", chunk } });

                // The '^' terminator is recognized only as the last character of a decoded chunk,
                // and it is stripped before the chunk is appended.
                if (chunk.EndsWith("^"))
                {
                    chunk = chunk.Remove(chunk.Length - 1, 1);
                    data.Append(chunk);
                    break;
                }

                data.Append(chunk);
            }

            return data.ToString();
        }

        public void Stop()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// There is one token source per instance, and it cannot be reset, so after Stop this
        /// instance's accept loop cannot run again.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// StartAsync sets this callback, and ProcessClientAsync calls it once for each connection.
        /// </summary>
        private Func<string, Socket, CancellationToken, Task> ProcessDataAsync;
    }
}

using System;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalroRix
{
    /// <summary>
    /// How a device asks for a Home Assistant service call: the form of HaPlatform.SendCommand.
    /// extraJson holds bare members without braces; report gets the outcome text.
    /// </summary>
    internal delegate void HaCommandSink(string entityId, string domain, string service, string extraJson, Action<string> report);

    // =========================================================================
    //  The Home Assistant WebSocket API (/api/websocket).
    //
    //  Connects in the background and hands every text message, whole and in
    //  order, to onMessage. A failed or dropped connection is reported to
    //  onError and tried again after a pause, until Stop. The callbacks run on
    //  the reader; an exception from one does not end the stream.
    //
    //  TLS: the server's certificate must be valid for its host, as for
    //  HaClient.
    // =========================================================================
    internal sealed class HaEventStream
    {
        private const int RetryMs = 3000;

        private readonly Uri _uri;
        private readonly bool _https;
        private readonly Action<string> _onMessage;
        private readonly Action<string> _onError;
        private readonly Action _onConnected;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _sendLock = new object();
        private volatile ClientWebSocket _socket;

        public HaEventStream(string host, int port, bool https, Action<string> onMessage, Action<string> onError, Action onConnected)
        {
            _uri = new Uri((https ? "wss://" : "ws://") + host + ":" + port + "/api/websocket");
            _https = https;
            _onMessage = onMessage;
            _onError = onError;
            _onConnected = onConnected;
        }

        public void Start() { Task.Run(Run); }

        /// <summary>
        /// Ends the connection and the reconnecting, and returns at once: it never waits for the
        /// reader, which may be inside a callback that waits for the caller's lock.
        /// </summary>
        public void Stop()
        {
            try { _stop.Cancel(); }
            catch (Exception) { }
        }

        /// <summary>Sends one text message; with no connection it is dropped.</summary>
        public void Send(string text)
        {
            ClientWebSocket ws = _socket;
            if (ws == null || ws.State != WebSocketState.Open) { return; }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                lock (_sendLock)
                {
                    ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, _stop.Token).Wait();
                }
            }
            catch (Exception) { }
        }

        private async Task Run()
        {
            CancellationToken token = _stop.Token;
            while (!token.IsCancellationRequested)
            {
                using (ClientWebSocket ws = new ClientWebSocket())
                {
                    try
                    {
                        if (_https)
                        {
                            // Only a certificate that is valid for the host is accepted.
                            ws.Options.RemoteCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
                        }
                        await ws.ConnectAsync(_uri, token).ConfigureAwait(false);
                        _socket = ws;
                        Call(() => _onConnected());

                        string message;
                        while ((message = await Receive(ws, token).ConfigureAwait(false)) != null)
                        {
                            Call(() => _onMessage(message));
                        }
                        if (!token.IsCancellationRequested) { Call(() => _onError("connection closed by the server")); }
                    }
                    catch (Exception e)
                    {
                        if (!token.IsCancellationRequested) { Call(() => _onError(e.Message)); }
                    }
                    finally
                    {
                        _socket = null;
                    }
                }

                try { await Task.Delay(RetryMs, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }

        // One whole text message, or null once the connection is closed.
        private static async Task<string> Receive(ClientWebSocket ws, CancellationToken token)
        {
            byte[] buffer = new byte[8192];
            using (System.IO.MemoryStream whole = new System.IO.MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) { return null; }
                    whole.Write(buffer, 0, r.Count);
                    if (r.EndOfMessage) { return Encoding.UTF8.GetString(whole.ToArray()); }
                }
            }
        }

        private static void Call(Action a)
        {
            try { a(); }
            catch (Exception) { }
        }
    }
}

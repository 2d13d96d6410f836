/*
 * Streams raw 16 kHz audio to a cloud speech-to-text service over a WebSocket and turns its JSON
 * replies into transcript events. ConnectAsync opens the socket with a short-lived token and
 * starts a background receive loop, and SendAudioAsync pushes binary audio frames while the socket
 * is open. The loop reassembles text frames, and ProcessResponse raises interim events for partial
 * turns and final events for turns marked end_of_turn. DisconnectAsync sends Terminate and waits
 * up to 500 ms on a shared TaskCompletionSource for the last text before cancelling, closing and
 * disposing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SysaTo.Core.Interfaces;

namespace SysaTo.Core.Services
{
    public class AssemblyAITranscriptionService : ITranscriptionService, IDisposable
    {
        private const string Tag = "AssemblyAI";
        // The streaming endpoint; SYSATO_STT_URL points it elsewhere.
        private static string StreamingUrl =>
            Environment.GetEnvironmentVariable("SYSATO_STT_URL") ?? "wss://streaming.assemblyai.com/v3/ws";
        private ClientWebSocket? _clientWebSocket;
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Set only while DisconnectAsync runs. It lets SendAudioAsync swallow the cancellation and
        /// socket errors that shutdown causes, while the same errors still propagate at other
        /// times.
        /// </summary>
        private volatile bool _isDisconnecting;
        /// <summary>
        /// Created by DisconnectAsync before it sends Terminate. It is completed by ProcessResponse
        /// on a final turn or a Termination message, or by the 500 ms timer. TrySetResult means the
        /// first completion wins and later ones are ignored.
        /// </summary>
        private TaskCompletionSource<bool>? _finalTranscriptTcs;

        /// <summary>
        /// Events start with an empty delegate, so raising them never fails for lack of a
        /// subscriber.
        /// </summary>
        public event EventHandler<string> TranscriptReceived = delegate { };
        public event EventHandler<string> InterimTranscriptReceived = delegate { };
        /// <summary>Fired when the server closes the connection.</summary>
        public event EventHandler<string> ConnectionError = delegate { };

        /// <summary>
        /// Null or whitespace input returns an empty string. Otherwise it replaces em dashes, en
        /// dashes and double hyphens with spaces, collapses runs of spaces and tabs, removes
        /// spacing around line breaks, turns CRLF into LF and trims. For example, "word — next
        /// \r\n  line" becomes "word next\nline".
        /// </summary>
        private static string SanitizeTranscript(string? transcript)
        {
            if (string.IsNullOrWhiteSpace(transcript))
                return string.Empty;

            var normalized = transcript
                .Replace('—', ' ')
                .Replace('–', ' ')
                .Replace("--", " ");

            normalized = Regex.Replace(normalized, @"[ \t]{2,}", " ");
            normalized = Regex.Replace(normalized, @"[ \t]*\r?\n[ \t]*", "\n");

            return normalized.Trim();
        }

        public async Task ConnectAsync(string tempToken, string model = "u3-rt-pro", string language = "multi")
        {
            _isDisconnecting    = false;
            _clientWebSocket    = new ClientWebSocket();
            // token= goes in the query string because it's a short-lived
            // one-shot token.
            var uri = new Uri(StreamingUrl + "?sample_rate=16000&speech_model=" + model + "&token=" + Uri.EscapeDataString(tempToken));
            // Only the scheme, host and path are logged, so the token in the query string never
            // reaches the log file. The sample_rate of 16000 matches the 16 kHz mono format that
            // the audio service records.
            AppLogger.Debug(Tag, $"Connecting to {uri.GetLeftPart(UriPartial.Path)} (speech_model={model})");
            // This one token source governs the connect, every receive and every send, and
            // DisconnectAsync is what cancels it.
            _cancellationTokenSource = new CancellationTokenSource();
            await _clientWebSocket.ConnectAsync(uri, _cancellationTokenSource.Token);
            AppLogger.Debug(Tag, $"Connected. State={_clientWebSocket.State}");
            // Firing the loop without awaiting is intentional — it runs in the background
            // for the lifetime of the connection, cancelled via _cancellationTokenSource.
            _ = ReceiveLoopAsync();
        }

        private async Task ReceiveLoopAsync()
        {
            // A 16 KB buffer. Longer messages arrive in several frames and are joined in
            // messageBuffer until EndOfMessage is set.
            var buffer         = new byte[16384];
            var messageBuffer  = new StringBuilder();
            // Taken once: DisconnectAsync clears the fields before its flush wait, and the loop
            // has to keep reading until it cancels the token.
            var socket         = _clientWebSocket!;
            var cts            = _cancellationTokenSource!;

            while (socket.State == WebSocketState.Open &&
                   !cts.IsCancellationRequested)
            {
                try
                {
                    var result = await socket.ReceiveAsync(
                        new ArraySegment<byte>(buffer), cts.Token);

                    // Binary messages from the server are ignored; only text and close frames are
                    // handled.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        messageBuffer.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                        if (!result.EndOfMessage) continue;

                        var message = messageBuffer.ToString();
                        messageBuffer.Clear();
                        AppLogger.Debug(Tag, "Recv: " + message);
                        ProcessResponse(message);
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // On a close frame, the loop reports the reason to subscribers, echoes a
                        // close to finish the handshake and stops.
                        var closeReason = result.CloseStatusDescription ?? "Connection closed by server";
                        AppLogger.Warn(Tag, "Server closed: " + closeReason);
                        ConnectionError?.Invoke(this, closeReason);
                        try
                        {
                            await socket.CloseAsync(
                                WebSocketCloseStatus.NormalClosure, "Closed by server",
                                CancellationToken.None);
                        }
                        catch { /* ignore close echo errors */ }
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from DisconnectAsync cancelling the shared token source
                    // after its flush wait.
                    AppLogger.Debug(Tag, "ReceiveLoop: cancelled");
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Socket was disposed (disconnect called) — expected during shutdown
                    break;
                }
                catch (WebSocketException wsEx)
                {
                    // Errors end the loop without raising ConnectionError; only a server close
                    // frame raises that event.
                    AppLogger.Error(Tag, "ReceiveLoop WebSocketException: " + wsEx.Message);
                    break;
                }
                catch (Exception ex)
                {
                    AppLogger.Error(Tag, "ReceiveLoop Exception: " + ex.Message);
                    break;
                }
            }

            // ReceiveLoopAsync is fire-and-forget; no caller to observe task state.
            AppLogger.Debug(Tag, $"ReceiveLoop ended. State={socket.State}");
        }

        /// <summary>
        /// Parses one complete JSON message. Only the Turn and Termination types are acted on;
        /// other types and malformed JSON are dropped without notice.
        /// </summary>
        private void ProcessResponse(string json)
        {
            try
            {
                var data     = JsonConvert.DeserializeObject<JObject>(json);
                var msgType  = data?["type"]?.Value<string>();

                if (msgType == "Turn")
                {
                    var text       = data!["transcript"]?.Value<string>();
                    // A missing end_of_turn counts as interim.
                    var endOfTurn  = data["end_of_turn"]?.Value<bool>() ?? false;
                    var sanitized  = SanitizeTranscript(text);
                    if (sanitized.Length > 0)
                    {
                        if (endOfTurn)
                        {
                            TranscriptReceived?.Invoke(this, sanitized);
                            // Completing here lets a pending DisconnectAsync stop waiting as soon
                            // as the last turn arrives, instead of waiting out the full 500 ms.
                            _finalTranscriptTcs?.TrySetResult(true);
                        }
                        else
                        {
                            InterimTranscriptReceived?.Invoke(this, sanitized);
                        }
                    }
                    else if (endOfTurn)
                    {
                        // Terminal turn with no text.
                        _finalTranscriptTcs?.TrySetResult(true);
                    }
                }
                else if (msgType == "Termination")
                {
                    // Session closed cleanly — unblock DisconnectAsync.
                    _finalTranscriptTcs?.TrySetResult(true);
                }
            }
            catch { /* ignore JSON parse errors */ }
        }

        public async Task SendAudioAsync(byte[] audioData)
        {
            // Does nothing before ConnectAsync or after DisconnectAsync has cleared the fields, so
            // audio captured outside a connection is dropped. Each chunk is sent as one binary
            // message.
            if (_clientWebSocket != null && _cancellationTokenSource != null
                && _clientWebSocket.State == WebSocketState.Open)
            {
                try
                {
                    await _clientWebSocket.SendAsync(
                        new ArraySegment<byte>(audioData), WebSocketMessageType.Binary,
                        endOfMessage: true, _cancellationTokenSource.Token);
                }
                catch (OperationCanceledException) when (_isDisconnecting) { /* expected: CTS cancelled mid-send */ }
                catch (ObjectDisposedException) { /* socket disposed mid-send */ }
                catch (WebSocketException) when (_isDisconnecting) { /* connection aborted during disconnect */ }
            }
        }

        /// <summary>
        /// There is no per-chunk flush. The terminate handshake lives in
        /// DisconnectAsync, so this is a no-op kept for interface compatibility.
        /// </summary>
        public Task FinishAsync(TimeSpan timeout) => Task.CompletedTask;

        public async Task DisconnectAsync()
        {
            // Local copy first — the fields are cleared below before the
            // awaits that still need the socket and token source.
            var socket = _clientWebSocket;
            var cts    = _cancellationTokenSource;

            if (socket != null)
            {
                // The flag is raised before anything is cancelled, so sends already in progress
                // treat the errors that follow as expected.
                _isDisconnecting    = true;
                _clientWebSocket    = null;  // blocks new SendAudioAsync calls from starting
                _cancellationTokenSource = null;

                if (socket.State == WebSocketState.Open)
                {
                    // Terminate handshake: ask the server to flush the final transcript.
                    try
                    {
                        // The receive loop still runs on the uncancelled token at this point, so
                        // it can deliver the final turn that completes this source.
                        _finalTranscriptTcs = new TaskCompletionSource<bool>();
                        var msg = System.Text.Encoding.UTF8.GetBytes("{\"type\":\"Terminate\"}");
                        await socket.SendAsync(new ArraySegment<byte>(msg),
                            WebSocketMessageType.Text, endOfMessage: true,
                            CancellationToken.None);
                        // Wait at most 500 ms for the final turn or the termination message.
                        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                        // The timer completes the source with false after 500 ms. If the server
                        // never replies, the await below resumes at about 500 ms and the close
                        // proceeds.
                        timeoutCts.Token.Register(() => _finalTranscriptTcs?.TrySetResult(false));
                        await _finalTranscriptTcs.Task;
                        _finalTranscriptTcs = null;
                    }
                    catch { /* best-effort flush on shutdown */ }
                }

                // Cancelling only after the flush wait stops the receive loop without losing the
                // final transcript it may still deliver.
                cts?.Cancel();
                if (socket.State == WebSocketState.Open)
                {
                    try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnecting", CancellationToken.None); }
                    catch (OperationCanceledException) { /* CTS was cancelled */ }
                    catch (ObjectDisposedException) { /* socket already disposed */ }
                    catch (WebSocketException) { /* connection already gone */ }
                }
                socket.Dispose();
                cts?.Dispose();
                // Cleared so that a later connection starts with sends that propagate errors
                // normally.
                _isDisconnecting = false;
            }
        }

        /// <summary>
        /// Runs the whole terminate-and-close sequence synchronously, which can block for about 500
        /// ms while the socket is still open.
        /// </summary>
        public void Dispose()
        {
            // Using .Wait() would wrap exceptions in AggregateException.
            try { DisconnectAsync().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { /* expected during shutdown */ }
        }
    }
}

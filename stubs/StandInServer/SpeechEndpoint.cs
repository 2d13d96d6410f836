/*
 * Stand-in for the streaming speech-to-text endpoint (/v3/ws). It recognises no speech and does not
 * pretend to: it measures the 16-bit mono PCM it receives in 20 ms frames, and each stretch of
 * sound between silences becomes one word that tells its length ("som-1.2s"). The word goes out as
 * interim Turn messages while the stretch lasts and as a final Turn (end_of_turn true) once 300 ms
 * of silence end it. Terminate finishes an open stretch as a final Turn, then sends Termination
 * and closes. Only a speech token that the mint issued and that is not used yet is accepted; with
 * any other the socket is closed with a reason. The seconds received count against the user's
 * free minutes.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;

namespace SysaTo.StandIn;

public static class SpeechEndpoint
{
    public const string InvalidTokenReason = "Invalid or expired temporary token";
    private const double FrameSeconds = 0.02;
    private const double SoundThresholdDb = -40.0;
    private const int EndOfStretchSilenceFrames = 15; // 300 ms

    public static void Map(WebApplication app, StandInState state)
    {
        app.Map("/v3/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var token = context.Request.Query["token"].ToString();
            // TryRemove makes a token good for one connection only.
            if (!state.SpeechTokens.TryRemove(token, out var speechToken) || speechToken.ExpiresAt < DateTime.UtcNow)
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, InvalidTokenReason, CancellationToken.None);
                return;
            }

            var sampleRate = int.TryParse(context.Request.Query["sample_rate"], out var rate) && rate > 0 ? rate : 16000;
            try
            {
                await new Session(socket, sampleRate, seconds =>
                    state.SecondsUsed.AddOrUpdate(speechToken.Email, seconds, (_, used) => used + seconds)).RunAsync();
            }
            catch (WebSocketException) { /* the client dropped the connection */ }
        });
    }

    private sealed class Session(WebSocket socket, int sampleRate, Action<double> countSeconds)
    {
        private readonly int _frameBytes = (int)(sampleRate * FrameSeconds) * 2;
        private readonly List<byte> _pending = new();
        private long _frames;
        private long _stretchStart = -1;
        private long _lastSound;
        private long _lastInterimFrames;
        private int _turnOrder;

        public async Task RunAsync()
        {
            var buffer = new byte[16384];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                var bytes = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    countSeconds(bytes.Length / (2.0 * sampleRate));
                    await MeasureAsync(bytes);
                }
                else if (IsTerminate(bytes))
                {
                    if (_stretchStart >= 0)
                        await EndStretchAsync();
                    await SendAsync(new { type = "Termination", audio_duration_seconds = _frames * FrameSeconds });
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Terminated", CancellationToken.None);
                    return;
                }
            }
        }

        private static bool IsTerminate(byte[] json)
        {
            try { return JsonSerializer.Deserialize<JsonElement>(json).GetProperty("type").GetString() == "Terminate"; }
            catch (Exception) { return false; }
        }

        private async Task MeasureAsync(byte[] audio)
        {
            _pending.AddRange(audio);
            var offset = 0;
            for (; offset + _frameBytes <= _pending.Count; offset += _frameBytes)
            {
                double sumSquares = 0;
                for (var i = offset; i < offset + _frameBytes; i += 2)
                {
                    double sample = (short)(_pending[i] | (_pending[i + 1] << 8)) / 32768.0;
                    sumSquares += sample * sample;
                }
                var levelDb = 20 * Math.Log10(Math.Max(Math.Sqrt(sumSquares / (_frameBytes / 2)), 1e-9));

                if (levelDb > SoundThresholdDb)
                {
                    if (_stretchStart < 0)
                        _stretchStart = _frames;
                    _lastSound = _frames;
                }
                _frames++;
                if (_stretchStart >= 0 && _frames - 1 - _lastSound >= EndOfStretchSilenceFrames)
                    await EndStretchAsync();
            }
            _pending.RemoveRange(0, offset);

            if (_stretchStart >= 0 && StretchFrames != _lastInterimFrames)
            {
                _lastInterimFrames = StretchFrames;
                await SendTurnAsync(endOfTurn: false);
            }
        }

        private long StretchFrames => _lastSound - _stretchStart + 1;

        private async Task EndStretchAsync()
        {
            await SendTurnAsync(endOfTurn: true);
            _stretchStart = -1;
            _lastInterimFrames = 0;
            _turnOrder++;
        }

        private Task SendTurnAsync(bool endOfTurn)
        {
            var word = "som-" + (StretchFrames * FrameSeconds).ToString("0.0", CultureInfo.InvariantCulture) + "s";
            return SendAsync(new { type = "Turn", turn_order = _turnOrder, end_of_turn = endOfTurn, transcript = word });
        }

        private Task SendAsync(object message) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}

/*
 * A streaming speech-to-text connection: connect with a short-lived token, send PCM audio, receive
 * interim and final transcripts, and disconnect after the last turn.
 */
namespace SysaTo.Core.Interfaces;

public interface ITranscriptionService
{
    event EventHandler<string> TranscriptReceived;
    event EventHandler<string> InterimTranscriptReceived;
    event EventHandler<string> ConnectionError;
    Task ConnectAsync(string tempToken, string model = "u3-rt-pro", string language = "multi");
    Task SendAudioAsync(byte[] audioData);
    Task FinishAsync(TimeSpan timeout);
    Task DisconnectAsync();
}

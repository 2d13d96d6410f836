/*
 * Microphone capture as App and OverlayWindow use it: start, stop, the recording state, and each
 * recorded block of 16 kHz 16-bit mono PCM.
 */
namespace SysaTo.Core.Interfaces;

public interface IAudioService
{
    bool IsRecording { get; }
    event EventHandler<byte[]> AudioAvailable;
    void StartRecording();
    void StopRecording();
}

/*
 * Captures microphone audio as 16 kHz, 16-bit mono PCM and republishes each recorded block as a
 * new byte array through AudioAvailable. StartRecording tries each input device in order, then the
 * system default, and keeps the first that starts. StopRecording and Dispose release that device.
 * A non-null _waveIn is the only recording state, so starting twice or stopping while idle does
 * nothing.
 */
using NAudio.Wave;
using System;
using SysaTo.Core.Interfaces;

namespace SysaTo.Core.Services
{
    public class AudioService : IAudioService, IDisposable
    {
        private WaveInEvent? _waveIn;

        public bool IsRecording => _waveIn != null;

        public void StartRecording()
        {
            if (_waveIn != null) return;  // already recording — no-op

            // Throws before trying any device when the system reports no input devices.
            if (WaveIn.DeviceCount <= 0)
            {
                throw new InvalidOperationException("Nenhum microfone de entrada foi encontrado no Windows.");
            }

            // Try each enumerated device first, then the OS default device (-1);
            // some devices fail to open while others work.
            Exception? lastError = null;
            for (var deviceNumber = 0; deviceNumber < WaveIn.DeviceCount; deviceNumber++)
            {
                // lastError keeps only the most recent failure, which becomes the inner exception
                // if every attempt fails.
                if (TryStartRecording(deviceNumber, out lastError))
                    return;
            }
            if (TryStartRecording(-1, out lastError))
                return;

            throw new InvalidOperationException("Falha ao abrir o microfone (waveIn): " + (lastError?.Message ?? "erro desconhecido"), lastError);
        }

        private bool TryStartRecording(int deviceNumber, out Exception? error)
        {
            // 100 ms at 16,000 samples per second × 2 bytes gives 3,200 bytes per block. Three
            // buffers let capture continue while one block is being handled.
            var candidate = new WaveInEvent
            {
                DeviceNumber = deviceNumber,
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 100,
                NumberOfBuffers = 3
            };

            candidate.DataAvailable += OnDataAvailable;
            try
            {
                candidate.StartRecording();
                _waveIn = candidate;
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                // A candidate that fails to start is unhooked and disposed, so no device is left
                // open.
                candidate.DataAvailable -= OnDataAvailable;
                candidate.Dispose();
                error = ex;
                return false;
            }
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // e.Buffer can be longer than BytesRecorded, so only the recorded bytes are copied
            // into the array each subscriber receives.
            var buffer = new byte[e.BytesRecorded];
            Array.Copy(e.Buffer, buffer, e.BytesRecorded);
            AudioAvailable?.Invoke(this, buffer);
        }

        public void StopRecording()
        {
            if (_waveIn == null) return;

            // Recording is stopped before the handler is detached and the device is disposed.
            // Nulling _waveIn last lets a later StartRecording open a device again.
            _waveIn.StopRecording();
            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.Dispose();
            _waveIn = null;
        }

        public event EventHandler<byte[]> AudioAvailable = delegate { };

        public void Dispose()
        {
            StopRecording();
        }
    }
}

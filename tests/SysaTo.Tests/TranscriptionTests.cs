using System.Collections.Concurrent;
using SysaTo.Core.Services;
using SysaTo.StandIn;
using Xunit;

namespace SysaTo.Tests;

[Collection("StandIn")]
public class TranscriptionTests
{
    /// <summary>
    /// One second is 16000 samples, or 32000 bytes.
    /// </summary>
    private const int SampleRate = 16000;

    /// <summary>16-bit mono PCM: a 440 Hz tone, or silence, of the given length.</summary>
    private static IEnumerable<byte> Pcm(double seconds, bool tone) =>
        Enumerable.Range(0, (int)(seconds * SampleRate)).SelectMany(i =>
            BitConverter.GetBytes((short)(tone ? 9830 * Math.Sin(2 * Math.PI * 440 * i / SampleRate) : 0)));

    /// <summary>Signs eva in, mints her a speech token and connects with it, collecting the finals.</summary>
    private static async Task<(AssemblyAITranscriptionService, ConcurrentQueue<string>)> ConnectSignedInAsync(StandIn server)
    {
        var auth = await server.SignInAsync("eva@example.com");
        var minted = await new SaaSTokenService().MintTokenAsync((await auth.GetAccessTokenAsync())!);
        var stt = new AssemblyAITranscriptionService();
        var finals = new ConcurrentQueue<string>();
        stt.TranscriptReceived += (_, text) => finals.Enqueue(text);
        await stt.ConnectAsync(minted.Token);
        return (stt, finals);
    }

    [Fact]
    public async Task SessionStreamsAudioAndDeliversEachStretchAsATurn()
    {
        await using var server = await StandIn.StartAsync();
        var (stt, finals) = await ConnectSignedInAsync(server);
        var interims = new ConcurrentQueue<string>();
        stt.InterimTranscriptReceived += (_, text) => interims.Enqueue(text);

        // 0.5 + 0.6 + 1.0 + 0.1 s of audio, 2.2 s in all, which is the usage checked below.
        var audio = Pcm(0.5, true).Concat(Pcm(0.6, false)).Concat(Pcm(1.0, true)).Concat(Pcm(0.1, false)).ToArray();
        // 3200 bytes are 1600 samples, 0.1 s per chunk.
        foreach (var chunk in audio.Chunk(3200))
            await stt.SendAudioAsync(chunk);
        // Waits up to 100 × 50 ms, 5 s, for the first final before disconnecting.
        for (var i = 0; i < 100 && finals.IsEmpty; i++)
            await Task.Delay(50);

        // The second stretch is still open: Terminate finishes it.
        await stt.DisconnectAsync();

        Assert.Equal(["som-0.5s", "som-1.0s"], finals);
        Assert.Contains("som-0.5s", interims);
        Assert.Contains("som-1.0s", interims);
        // Compared to three decimal places.
        Assert.Equal(2.2, server.State.SecondsUsed["eva@example.com"], 3);
    }

    [Fact]
    public async Task LastTurnStillArrivesWhenInterimsAreUnreadAtDisconnect()
    {
        await using var server = await StandIn.StartAsync();
        var (stt, finals) = await ConnectSignedInAsync(server);
        // 640-byte chunks are 20 ms each, 50 chunks for the second of tone.
        foreach (var chunk in Pcm(1.0, true).ToArray().Chunk(640))
            await stt.SendAudioAsync(chunk);
        // Disconnecting at once leaves the interims for the last chunks unread.
        await stt.DisconnectAsync();

        Assert.Equal(["som-1.0s"], finals);
    }

    [Fact]
    public async Task TokenNotMintedIsRefusedWithTheReason()
    {
        await using var server = await StandIn.StartAsync();
        var stt = new AssemblyAITranscriptionService();
        var error = new TaskCompletionSource<string>();
        stt.ConnectionError += (_, reason) => error.TrySetResult(reason);

        // Connecting with a token that was never minted does not throw; the refusal arrives later
        // through ConnectionError.
        await stt.ConnectAsync("not-minted");

        // Waits at most 5 s for the reason.
        Assert.Equal(SpeechEndpoint.InvalidTokenReason, await error.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}

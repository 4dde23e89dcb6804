/*
 * Exercises the bundled speech engine directly. It covers synthesis returning a base64 WAV, the
 * refusal codes, cancellation, text chunking, and pronunciation inference against a tiny ONNX
 * model written into the speech folder at test time. xUnit builds a new instance per test, so each
 * test gets its own engine, disposed afterwards.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using SelbeTo;
using Xunit;

namespace Program.Tests;

// BundledSpeechEngine as SuiteWindow's speech messages use it, with the speech folder laid out beside the tests.
public sealed class SpeechTests : IDisposable
{
    readonly BundledSpeechEngine speech = new();

    public void Dispose() => speech.Dispose();

    [Fact]
    public async Task SynthesizeGivesAWaveMatchingItsDuration()
    {
        var reply = JsonSerializer.SerializeToElement(await speech.Synthesize("Good morning, class.", "en", "SeldaVan English B (M1)", 1.25));
        var wave = Convert.FromBase64String(reply.GetProperty("audio").GetString()!);
        // Offsets follow the 44-byte canonical WAV header: RIFF at 0, WAVE at 8, the data tag at
        // 36 and the data size at 40.
        Assert.Equal(("RIFF", "WAVE", "data"), (Encoding.ASCII.GetString(wave, 0, 4), Encoding.ASCII.GetString(wave, 8, 4), Encoding.ASCII.GetString(wave, 36, 4)));
        Assert.Equal((1, 44100, 16), (BitConverter.ToInt16(wave, 22), BitConverter.ToInt32(wave, 24), BitConverter.ToInt16(wave, 34)));
        Assert.Equal(wave.Length - 44, BitConverter.ToInt32(wave, 40));
        // Duration is the data size over 88200 bytes per second, that is 44100 two-byte samples on
        // one channel; 44100 data bytes would give 0.5 seconds.
        Assert.Equal((wave.Length - 44) / 88200.0, reply.GetProperty("durationSeconds").GetDouble());
        Assert.Equal("SeldaVan English B (M1)", reply.GetProperty("voice").GetString());
    }

    [Theory]
    [InlineData(1001, "en", "", 1, "speech_text_limit")]
    [InlineData(10, "en", "Somebody Else", 1, "selected_voice_unavailable")]
    [InlineData(10, "en", "SeldaVan Arabic (F1)", 1, "selected_voice_unavailable")]
    [InlineData(10, "fr", "", 1, "invalid_language")]
    [InlineData(10, "ar", "", 2.5, "voice_rate_unavailable")]
    public async Task SynthesizeRefusesWhatItCannotSay(int length, string language, string voice, double rate, string code)
    {
        // Each row breaks one rule: 1001 characters, a voice the engine lacks, an Arabic voice for
        // English text, an unsupported language, or rate 2.5 for Arabic.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => speech.Synthesize(new string('a', length), language, voice, rate));
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public async Task CancelEndsASynthesisUnderWay()
    {
        var synthesis = speech.Synthesize(string.Join(' ', Enumerable.Repeat("sentence", 100)), "en", "", 1);
        // Cancel is called right after a 100-sentence synthesis starts and before it is awaited;
        // the task must then fault with the cancel code.
        speech.Cancel();
        Assert.Equal("speech_cancelled", (await Assert.ThrowsAsync<InvalidOperationException>(() => synthesis)).Message);
    }

    [Fact]
    public void LongTextIsCutIntoChunksAtSpaces()
    {
        var text = string.Join(' ', Enumerable.Range(0, 200).Select(i => "word" + i));
        var chunks = BundledSpeechEngine.Chunks(text).ToList();
        Assert.True(chunks.Count > 1);
        // Chunks are at most 350 characters with no edge spaces, and rejoining them with single
        // spaces restores the text, so cuts fall only on spaces.
        Assert.All(chunks, chunk => Assert.True(chunk.Length <= 350 && chunk == chunk.Trim()));
        Assert.Equal(text, string.Join(' ', chunks));
    }

    [Fact]
    public async Task InferRunsThePronunciationModel()
    {
        var folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "speech", "pronunciation")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "model.onnx"), UnsqueezeModel());
        short[] samples = [0, 16384, -32768, 8192];
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), samples[i]);
        var reply = JsonSerializer.SerializeToElement(await speech.InferPronunciation(Convert.ToBase64String(pcm), 16000));
        Assert.Equal((4, 1), (reply.GetProperty("frames").GetInt32(), reply.GetProperty("classes").GetInt32()));
        var logits = Convert.FromBase64String(reply.GetProperty("logits").GetString()!);
        // The graph only adds an axis, so the logits are the samples scaled by 1/32768: 16384
        // gives 0.5, -32768 gives -1 and 8192 gives 0.25.
        Assert.Equal([0f, 0.5f, -1f, 0.25f], Enumerable.Range(0, 4).Select(i => BitConverter.ToSingle(logits, i * 4)));
        // Each input is refused: three bytes cannot hold whole 16-bit samples, the text is not
        // base64, the audio is empty, or the rate is 8000 rather than 16000.
        foreach (var (audio, rate) in new[] { (Convert.ToBase64String(pcm[..3]), 16000), ("not base64!", 16000), ("", 16000), (Convert.ToBase64String(pcm), 8000) })
            Assert.Equal("invalid_audio", (await Assert.ThrowsAsync<InvalidOperationException>(() => speech.InferPronunciation(audio, rate))).Message);
    }

    // An ONNX graph y = Unsqueeze(x, axes=[2]): waveform [1, n] to logits [1, n, 1].
    static byte[] UnsqueezeModel()
    {
        // This is a protocol buffer varint: seven bits per byte, low bits first, with the high bit
        // set on every byte but the last, so 300 becomes 0xAC 0x02.
        static byte[] Varint(long value) { var bytes = new List<byte>(); var v = (ulong)value; do { bytes.Add((byte)((v & 0x7F) | (v > 0x7F ? 0x80ul : 0))); v >>= 7; } while (v > 0); return [.. bytes]; }
        // Number writes a varint field tagged field<<3, and Message writes a length-delimited
        // field tagged field<<3|2 holding its parts concatenated.
        static byte[] Number(int field, long value) => [.. Varint(field << 3), .. Varint(value)];
        static byte[] Message(int field, params byte[][] parts) { var body = parts.SelectMany(p => p).ToArray(); return [.. Varint(field << 3 | 2), .. Varint(body.Length), .. body]; }
        static byte[] Text(int field, string value) => Message(field, Encoding.UTF8.GetBytes(value));
        static byte[] Tensor(int field, string name, params byte[][] dims) => Message(field, Text(1, name), Message(2, Message(1, Number(1, 1), Message(2, dims))));
        var node = Message(1, Text(1, "x"), Text(2, "y"), Text(4, "Unsqueeze"), Message(5, Text(1, "axes"), Number(8, 2), Number(20, 7)));
        // x is declared [1, n] and y [1, n, 1], with n a named dimension so any sample count fits.
        var graph = Message(7, node, Text(2, "g"), Tensor(11, "x", Message(1, Number(1, 1)), Message(1, Text(2, "n"))),
            Tensor(12, "y", Message(1, Number(1, 1)), Message(1, Text(2, "n")), Message(1, Number(1, 1))));
        return [.. Number(1, 7), .. graph, .. Message(8, Number(2, 11))];
    }
}

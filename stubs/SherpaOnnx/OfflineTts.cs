// Stand-in for sherpa-onnx's .NET OfflineTts: its package is not served and its native engine with the
// Supertonic model can't be had here. It speaks a plain tone whose length follows the text and the speed.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public sealed class OfflineTtsSupertonicModelConfig
{
    public string DurationPredictor = "", TextEncoder = "", VectorEstimator = "", Vocoder = "", TtsJson = "", UnicodeIndexer = "", VoiceStyle = "";
}

public sealed class OfflineTtsModelConfig
{
    public OfflineTtsSupertonicModelConfig Supertonic = new();
    public int NumThreads = 1;
    public string Provider = "cpu";
}

public sealed class OfflineTtsConfig
{
    public OfflineTtsModelConfig Model = new();
}

public sealed class OfflineTtsGenerationConfig
{
    public int Sid;
    public float Speed = 1;
    public int NumSteps = 8;
    public Dictionary<string, string> Extra { get; } = new();
}

public sealed class OfflineTtsGeneratedAudio(float[] samples, int sampleRate) : IDisposable
{
    public int SampleRate => sampleRate;
    public int NumSamples => samples.Length;
    public float[] Samples => samples;
    public void Dispose() { }
}

/// <summary>
/// The config is ignored here, and Dispose frees nothing, whereas the real OfflineTts loads the
/// configured model and releases its native engine.
/// </summary>
public sealed class OfflineTts(OfflineTtsConfig config) : IDisposable
{
    public int NumSpeakers => 10;
    public int SampleRate => 44100;

    public OfflineTtsGeneratedAudio GenerateWithConfig(string text, OfflineTtsGenerationConfig generation, OfflineTtsCallbackProgressWithArg callback)
    {
        var samples = new float[(int)(SampleRate * (0.1 + 0.06 * text.Length) / generation.Speed)];
        var pinned = GCHandle.Alloc(samples, GCHandleType.Pinned);
        try
        {
            for (int at = 0, block = SampleRate / 10; at < samples.Length; at += block)
            {
                var count = Math.Min(block, samples.Length - at);
                for (var i = at; i < at + count; i++) samples[i] = 0.3f * MathF.Sin(2 * MathF.PI * (220 + 20 * generation.Sid) * i / SampleRate);
                if (callback(Marshal.UnsafeAddrOfPinnedArrayElement(samples, at), count, (float)(at + count) / samples.Length, IntPtr.Zero) == 0)
                    return new(samples[..(at + count)], SampleRate);
            }
        }
        finally { pinned.Free(); }
        return new(samples, SampleRate);
    }

    public void Dispose() { }
}

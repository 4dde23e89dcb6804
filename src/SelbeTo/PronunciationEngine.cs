/*
 * Decodes base64 PCM, checks that it is non-empty 16 kHz 16-bit audio of at most 30 seconds, and
 * scales the samples to floats. It then runs a session that is loaded fresh on each call, and
 * returns the output tensor's frame and class counts with its values as base64 bytes.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SelbeTo;

/// Runs the bundled pronunciation model on 16 kHz mono 16-bit PCM and returns its logits.
internal static class PronunciationEngine {
    internal static object Infer(string encoded, int sampleRate) {
        byte[] pcm;
        try { pcm = Convert.FromBase64String(encoded); } catch (FormatException) { throw new InvalidOperationException("invalid_audio"); }
        // 16000 × 2 × 30 = 960,000 bytes, which is 30 seconds of samples; an odd length cannot
        // hold whole 16-bit samples.
        if (sampleRate != 16000 || pcm.Length == 0 || pcm.Length % 2 != 0 || pcm.Length > 16000 * 2 * 30) throw new InvalidOperationException("invalid_audio");
        var model = Path.Combine(AppContext.BaseDirectory, "speech", "pronunciation", "model.onnx");
        if (!File.Exists(model)) throw new InvalidOperationException("pronunciation_unavailable");
        var samples = new float[pcm.Length / 2];
        // Dividing by 32768 maps -32768..32767 onto -1 to just under 1.
        for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2)) / 32768f;
        using var session = new InferenceSession(model);
        // The audio is fed to the model's first input as a batch of one, with shape [1, samples].
        using var results = session.Run([NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), new DenseTensor<float>(samples, [1, samples.Length]))]);
        var output = results.First().AsTensor<float>();
        var logits = output.ToArray();
        // The floats are sent as raw bytes in the machine's byte order, four per value; for
        // example, 50 frames × 40 classes give 8000 bytes.
        return new { frames = output.Dimensions[1], classes = output.Dimensions[2], logits = Convert.ToBase64String(MemoryMarshal.AsBytes(logits.AsSpan())) };
    }
}

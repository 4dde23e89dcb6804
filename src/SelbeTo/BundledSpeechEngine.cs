/*
 * Turns text into 16-bit mono WAV audio with a local ONNX speech model, loaded through SherpaOnnx
 * from the application's speech folder. Synthesize validates its input and claims the single work
 * slot through EnterWork. It then loads the engine if needed, generates audio chunk by chunk and
 * wraps the PCM in a RIFF header, returned as base64. An epoch counter shared by Cancel, Check and
 * the native generation callback lets any later cancel abandon earlier work. InferPronunciation
 * also bumps the epoch and frees the engine, Prepare can load the engine ahead of time, and
 * Dispose frees the engine once the gate is free.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SherpaOnnx;

namespace SelbeTo;

/// Bounded, cancellable local speech engine. The model id and the size of every
/// model file are checked against the bundled manifest.
internal sealed class BundledSpeechEngine : IDisposable {
    internal const string ModelId = "supertonic3-int8-20260511";
    /// <summary>
    /// Names, Languages and Speakers are parallel arrays of equal length: the index from VoiceIndex
    /// picks the display name, the language tag sent to the model and the speaker id, e.g. index 5
    /// gives "ar" and speaker 5.
    /// </summary>
    internal static readonly string[] Names = ["SeldaVan English A (F1)", "SeldaVan English B (M1)", "SeldaVan English C (F2)", "SeldaVan English D (M2)", "SeldaVan Arabic (F1)", "SeldaVan Arabic (M1)", "SeldaVan Arabic (F2)", "SeldaVan Arabic (M2)", "SeldaVan English E (F3)", "SeldaVan English F (M3)", "SeldaVan English G (F4)", "SeldaVan Arabic (F3)", "SeldaVan Arabic (M3)", "SeldaVan Arabic (F4)"];
    private static readonly string[] Languages = ["en", "en", "en", "en", "ar", "ar", "ar", "ar", "en", "en", "en", "ar", "ar", "ar"];
    private static readonly int[] Speakers = [0, 5, 1, 6, 0, 5, 1, 6, 2, 7, 3, 2, 7, 3];
    /// <summary>
    /// Held by preparation, synthesis, pronunciation and disposal while they touch engine, so at
    /// most one of them uses it at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards the preparation task and the activeWork flag, and orders the closed checks made
    /// against them.
    /// </summary>
    private readonly object preparationLock = new();
    private Task preparation = Task.CompletedTask;
    private OfflineTts? engine;
    /// <summary>
    /// True while one caller sits between EnterWork and LeaveWork; a second caller gets speech_busy
    /// instead of queueing.
    /// </summary>
    private bool activeWork;
    /// <summary>
    /// Bumped by Cancel; work captures it as a ticket and stops once the two differ.
    /// </summary>
    private long epoch;
    private volatile bool closed;

    /// <summary>
    /// Every voice is reported as available offline, and its id is the exact display name that
    /// VoiceIndex later matches.
    /// </summary>
    internal static object[] Voices() => Names.Select((name, index) => new { id = name, language = Languages[index], available = true, premium = false, offline = true }).ToArray();

    /// <summary>
    /// Loads the native library named Dll.Filename from the speech-runtime subfolder; any other
    /// name returns IntPtr.Zero, so default resolution applies.
    /// </summary>
    static BundledSpeechEngine() => NativeLibrary.SetDllImportResolver(typeof(OfflineTts).Assembly, (name, _, _) => name == Dll.Filename ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "speech-runtime", name + ".dll")) : IntPtr.Zero);

    /// <summary>
    /// Returns the existing task while a preparation is still running or after closing, so at most
    /// one runs; a failure stays inside the returned task.
    /// </summary>
    internal Task Prepare() {
        lock (preparationLock) {
            if (closed || !preparation.IsCompleted) return preparation;
            return preparation = Task.Run(async () => {
                await gate.WaitAsync();
                try { if (!closed) Initialize(); }
                finally { gate.Release(); }
            });
        }
    }


    /// <summary>
    /// Waits for any preparation but ignores its failure, since Synthesize retries Initialize. If
    /// waiting throws, the slot is freed before rethrowing, so later calls are not stuck with
    /// speech_busy. Call LeaveWork only after this succeeds.
    /// </summary>
    private async Task EnterWork() {
        Task prerequisite;
        lock (preparationLock) {
            if (closed) throw new InvalidOperationException("speech_cancelled");
            if (activeWork) throw new InvalidOperationException("speech_busy");
            activeWork = true; prerequisite = preparation;
        }
        try { try { await prerequisite; } catch (Exception ex) when (ex is not OutOfMemoryException) { } await gate.WaitAsync(); }
        catch { lock (preparationLock) activeWork = false; throw; }
    }

    /// <summary>
    /// Releases the gate first, then frees the slot.
    /// </summary>
    private void LeaveWork() {
        gate.Release(); lock (preparationLock) activeWork = false;
    }

    internal static int VoiceIndex(string voice, string language) {
        var arabic = language.StartsWith("ar", StringComparison.OrdinalIgnoreCase);
        // Accepts en or ar, optionally followed by a 2–8 letter subtag, e.g. "ar-EG"; anything
        // else throws invalid_language.
        if (!Regex.IsMatch(language, "^(en|ar)(-[a-zA-Z]{2,8})?$", RegexOptions.IgnoreCase)) throw new InvalidOperationException("invalid_language");
        // Empty voice defaults to the first Arabic entry (index 4) or the first English one (index
        // 0).
        if (string.IsNullOrEmpty(voice)) return arabic ? 4 : 0;
        // The name must match exactly and belong to the requested language family; an Arabic voice
        // asked for with "en-US" falls through to selected_voice_unavailable.
        for (var index = 0; index < Names.Length; index++) if (Names[index] == voice && arabic == (Languages[index] == "ar")) return index;
        throw new InvalidOperationException("selected_voice_unavailable");
    }

    /// <summary>
    /// Does not wait for the gate: running work notices at its next Check or in the generation
    /// callback.
    /// </summary>
    internal void Cancel() => Interlocked.Increment(ref epoch);

    internal async Task<object> Synthesize(string text, string language, string voice, double rate) {
        if (closed) throw new InvalidOperationException("speech_cancelled");
        // Text must be 1–1000 characters and not blank; rate must be finite and within 0.25–2.0.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1000) throw new InvalidOperationException("speech_text_limit");
        if (!double.IsFinite(rate) || rate is < .25 or > 2) throw new InvalidOperationException("voice_rate_unavailable");
        var speaker = VoiceIndex(voice, language);
        // The ticket is read before waiting for the slot, so a Cancel issued during that wait
        // abandons this request too.
        var ticket = Interlocked.Read(ref epoch);
        await EnterWork();
        try {
            return await Task.Run<object>(() => {
                Check(ticket);
                // Initialize runs again here because Prepare may never have run or may have
                // failed.
                Initialize(); Check(ticket);
                using var pcm = new MemoryStream(); using var writer = new BinaryWriter(pcm, Encoding.UTF8, true);
                foreach (var part in Chunks(text)) {
                    Check(ticket);
                    var generation = new OfflineTtsGenerationConfig { Sid = Speakers[speaker], Speed = (float)rate, NumSteps = 8 };
                    generation.Extra["lang"] = Languages[speaker];
                    // The callback returns 0 once closed or cancelled and 1 otherwise, which the
                    // generator uses to stop or continue.
                    var audio = engine!.GenerateWithConfig(part, generation, (_, _, _, _) => closed || Interlocked.Read(ref epoch) != ticket ? 0 : 1);
                    try {
                        Check(ticket);
                        // Each chunk must be at 44100 Hz and between 2205 samples (0.05 s) and
                        // 5,292,000 samples (120 s).
                        if (audio.SampleRate != 44100 || audio.NumSamples is < 2205 or > 5_292_000) throw new InvalidOperationException("speech_synthesis_failed");
                        foreach (var sample in audio.Samples) {
                            if (!float.IsFinite(sample)) throw new InvalidOperationException("speech_synthesis_failed");
                            // Samples are clamped to [-1, 1] and scaled by 32767; e.g. 0.5 gives
                            // 16383.5, which rounds to even as 16384.
                            writer.Write((short)Math.Round(Math.Clamp(sample, -1f, 1f) * short.MaxValue));
                        }
                        // Caps the total across all chunks at 120 s of 2-byte samples.
                        if (pcm.Length > 5292000L * 2) throw new InvalidOperationException("speech_text_limit");
                    } finally { audio.Dispose(); }
                }
                Check(ticket);
                var data = pcm.ToArray(); using var wav = new MemoryStream(); using var wr = new BinaryWriter(wav, Encoding.ASCII, true);
                // A 44-byte header: RIFF size is data plus 36, a 16-byte fmt chunk, PCM format 1,
                // one channel, 44100 Hz, byte rate 88200 (44100 × 2), block align 2 and 16 bits.
                wr.Write(Encoding.ASCII.GetBytes("RIFF")); wr.Write(data.Length + 36); wr.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); wr.Write(16); wr.Write((short)1); wr.Write((short)1); wr.Write(44100); wr.Write(88200); wr.Write((short)2); wr.Write((short)16); wr.Write(Encoding.ASCII.GetBytes("data")); wr.Write(data.Length); wr.Write(data);
                // Duration is bytes over 88200, e.g. 176400 bytes gives 2.0 s.
                return new { audio = Convert.ToBase64String(wav.ToArray()), contentType = "audio/wav", sampleRate = 44100, durationSeconds = data.Length / 88200.0, voice = Names[speaker], model = ModelId, nativePronunciation = true };
            });
        } catch (InvalidOperationException) {
            // Coded errors pass through unchanged; other failures except OutOfMemoryException are
            // wrapped as bundled_speech_unavailable.
            throw;
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            throw new InvalidOperationException("bundled_speech_unavailable", ex);
        } finally { LeaveWork(); }
    }
    internal async Task<object> InferPronunciation(string encoded, int sampleRate) {
        // Cancels any synthesis in progress, then frees the speech engine so the next synthesis
        // reloads it.
        Cancel(); var ticket = Interlocked.Read(ref epoch); await EnterWork();
        try { return await Task.Run<object>(() => { Check(ticket); engine?.Dispose(); engine = null; var result = PronunciationEngine.Infer(encoded, sampleRate); Check(ticket); return result; }); }
        finally { LeaveWork(); }
    }
    /// <summary>
    /// Throws speech_cancelled once closed or once the epoch has moved past the ticket.
    /// </summary>
    private void Check(long ticket) { if (closed || ticket != Interlocked.Read(ref epoch)) throw new InvalidOperationException("speech_cancelled"); }
    /// <summary>
    /// Does nothing if the engine is already loaded. The manifest id must equal ModelId, and each
    /// listed file must be a bare file name that exists with exactly its declared byte count. The
    /// engine is kept only with at least 8 speakers, covering the highest speaker id 7, and at
    /// 44100 Hz.
    /// </summary>
    private void Initialize() {
        if (engine is not null) return;
        var root = Path.Combine(AppContext.BaseDirectory, "speech");
        using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "manifest.json")))) {
            if (manifest.RootElement.GetProperty("id").GetString() != ModelId) throw new InvalidOperationException("bundled_speech_unavailable");
            foreach (var item in manifest.RootElement.GetProperty("files").EnumerateArray()) { var name = item.GetProperty("name").GetString()!; if (Path.GetFileName(name) != name) throw new InvalidOperationException("bundled_speech_unavailable"); var file = new FileInfo(Path.Combine(root, name)); if (!file.Exists || file.Length != item.GetProperty("bytes").GetInt64()) throw new InvalidOperationException("bundled_speech_unavailable"); }
        }
        var config = new OfflineTtsConfig(); config.Model.Supertonic.DurationPredictor = Path.Combine(root, "duration_predictor.int8.onnx"); config.Model.Supertonic.TextEncoder = Path.Combine(root, "text_encoder.int8.onnx"); config.Model.Supertonic.VectorEstimator = Path.Combine(root, "vector_estimator.int8.onnx"); config.Model.Supertonic.Vocoder = Path.Combine(root, "vocoder.int8.onnx"); config.Model.Supertonic.TtsJson = Path.Combine(root, "tts.json"); config.Model.Supertonic.UnicodeIndexer = Path.Combine(root, "unicode_indexer.bin"); config.Model.Supertonic.VoiceStyle = Path.Combine(root, "voice.bin"); config.Model.NumThreads = 2; config.Model.Provider = "cpu";
        engine = new OfflineTts(config);
        if (engine.NumSpeakers < 8 || engine.SampleRate != 44100) { engine.Dispose(); engine = null; throw new InvalidOperationException("bundled_speech_unavailable"); }
    }
    /// <summary>
    /// Splits trimmed text into pieces of at most 350 characters, cutting at the last space at
    /// index 349 or below. If no space exists at index 100 or later, it cuts at 350, stepping back
    /// one character so a surrogate pair stays whole. E.g. 400 characters with a space at 300 yield
    /// 300 characters, then 99 after trimming.
    /// </summary>
    internal static IEnumerable<string> Chunks(string value) {
        value = value.Trim(); while (value.Length > 350) { var end = value.LastIndexOf(' ', 349, 350); if (end < 100) end = 350; if (char.IsHighSurrogate(value[end - 1])) end--; yield return value[..end].Trim(); value = value[end..].Trim(); }
        if (value.Length > 0) yield return value;
    }
    /// <summary>
    /// Can be called again safely. Engine disposal runs in the background once the gate is free, so
    /// Dispose does not block on running synthesis.
    /// </summary>
    public void Dispose() { if (closed) return; closed = true; Cancel(); _ = Task.Run(async () => { await gate.WaitAsync(); try { engine?.Dispose(); engine = null; } finally { gate.Release(); } }); }
}

/*
 * Captures what the computer is playing through WASAPI loopback and turns the speech in it into
 * transcript messages, sending them and status updates through the send callback. StartAsync asks
 * the server for speech settings and picks a path: with a cloud access token, every capture buffer
 * goes straight to the streaming transcriber; otherwise the local Whisper model is fetched if
 * needed and a background worker starts. On the local path, the capture callback cuts audio into
 * phrases by loudness under _captureLock and places them in a bounded queue. The worker resamples
 * each phrase to 16 kHz mono, runs Whisper and sends the text with a sequence number and the pause
 * since the previous phrase.
 */
using System.Collections.Concurrent;
using NAudio.Wave;
using Whisper.net;

namespace DraneLia.Desktop;

internal sealed class SystemAudioTranscriber : IDisposable
{
    /// <summary>
    /// A phrase ends after 220 ms of quiet following speech, or once 14 s of speech has built up;
    /// before speech, at most about 350 ms of audio is kept as lead-in.
    /// </summary>
    private const int MaxSpeechSeconds = 14;
    private const int SilenceEndMs = 220;
    private const int PreRollMs = 350;
    /// <summary>
    /// Upper bound on the advertised download size; the lower bound of 50,000,000 bytes is checked
    /// in EnsureModelAsync.
    /// </summary>
    private const long MaxModelBytes = 256L * 1024 * 1024;
    /// <summary>
    /// RMS level on a 0–1 scale at or above which a capture buffer counts as speech.
    /// </summary>
    private const float SpeechRmsThreshold = 0.012F;
    /// <summary>
    /// Where the model is downloaded from; DRANELIA_WHISPER_MODEL_URL names another address.
    /// </summary>
    private static readonly string ModelUrl = Environment.GetEnvironmentVariable("DRANELIA_WHISPER_MODEL_URL") is { Length: > 0 } address
        ? address
        : "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.bin?download=true";

    private readonly Action<object> _send;
    private readonly int _tabId;
    private readonly string _sessionId;
    private readonly string _recognitionLanguage;
    private readonly string _modelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraneLia", "models", "ggml-tiny.bin");
    private WasapiLoopbackCapture? _capture;
    private DeepgramFluxTranscriber? _deepgram;
    /// <summary>
    /// Guards the segment fields below, which the capture callback, StopAsync and
    /// OnRecordingStopped all touch.
    /// </summary>
    private readonly object _captureLock = new();
    private WaveFileWriter? _writer;
    private MemoryStream? _currentAudio;
    private WaveFormat? _currentFormat;
    private long _segmentBytes;
    private int _speechMs;
    private int _silenceMs;
    private bool _speechActive;
    private long _speechStartTimestamp;
    private long _speechEndTimestamp;
    /// <summary>
    /// At most four finished phrases wait for the worker; when it is full, new ones are dropped
    /// with an error status instead of blocking the capture callback.
    /// </summary>
    private readonly BlockingCollection<AudioSegment> _segments = new(boundedCapacity: 4);
    /// <summary>
    /// Completed once the Whisper processor is built, so capture does not start before the model
    /// loads; continuations run asynchronously so the worker does not run the rest of StartAsync
    /// inline.
    /// </summary>
    private readonly TaskCompletionSource _workerReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _stop;
    private Task? _worker;
    private int _sequence;
    private bool _disposed;
    internal string RecognitionProvider { get; private set; } = "local_whisper";

    internal SystemAudioTranscriber(int tabId, string sessionId, string recognitionLanguage, Action<object> send)
    {
        _tabId = tabId;
        _sessionId = sessionId;
        _recognitionLanguage = recognitionLanguage;
        _send = send;
    }

    internal async Task StartAsync(Func<Task>? onCaptureStarted = null)
    {
        // A second call while capture is running does nothing.
        if (_capture is not null) return;
        var config = await DesktopApiClient.GetSpeechConfigAsync(_recognitionLanguage);
        // The cloud path needs both this provider value and a non-blank token; anything else takes
        // the local path, and FallbackToLocal only changes the status text.
        if (config.Provider == "deepgram_flux" && !string.IsNullOrWhiteSpace(config.AccessToken))
        {
            RecognitionProvider = "deepgram_flux";
            SendStatus("starting", "Подключение к сервису распознавания…");
            _deepgram = new DeepgramFluxTranscriber(
                config.AccessToken, _sessionId, _recognitionLanguage, _send);
            await _deepgram.ConnectAsync();
        }
        else
        {
            RecognitionProvider = "local_whisper";
            SendStatus(
                "starting",
                config.FallbackToLocal
                    ? "Flux пока не поддерживает украинский; включаю локальный Whisper…"
                    : "Подготовка локальной модели распознавания…");
            WhisperNativeRuntime.EnsureInstalled();
            await EnsureModelAsync();
            _stop = new CancellationTokenSource();
            _worker = Task.Run(() => ProcessSegmentsAsync(_stop.Token));
            // Throws if the worker fails to load the model or 30 seconds pass, before any capture
            // object exists.
            await _workerReady.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        _capture = new WasapiLoopbackCapture();
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
        // The writer must exist before the first buffer arrives, because the local path ignores
        // buffers while _writer is null.
        if (_deepgram is null) OpenSegmentWriter(_capture.WaveFormat);
        _capture.StartRecording();
        // The caller's step runs with capture already live, and the connected status waits for it
        // to finish.
        if (onCaptureStarted is not null) await onCaptureStarted();
        SendStatus(
            "connected",
            _deepgram is null
                ? "Захват звука включён. Локальное распознавание работает на этом компьютере."
                : "Захват звука включён. Распознавание речи идёт через Deepgram Flux.");
    }

    internal async Task StopAsync()
    {
        // Clearing _capture first stops the callback from opening new segments and makes
        // SendStatus report isCapturing as false.
        var capture = _capture;
        _capture = null;
        if (capture is not null)
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            try { capture.StopRecording(); } catch { }
            capture.Dispose();
        }
        if (_deepgram is not null)
        {
            var deepgram = _deepgram;
            _deepgram = null;
            await deepgram.StopAsync();
        }
        else
        {
            // Queues any phrase in progress, then completes adding so the worker's loop ends once
            // it has transcribed what is queued.
            lock (_captureLock) CloseCurrentSegment(enqueue: true);
            if (!_segments.IsAddingCompleted) _segments.CompleteAdding();
        }
        if (_worker is not null)
        {
            // Waits at most 3 seconds; after that, cancellation interrupts the worker's current
            // recognition and a worker still running is left alone.
            try { await _worker.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException) { _stop?.Cancel(); }
        }
        // The token and task are released only once the worker has finished; a null worker counts
        // as finished.
        if (_worker?.IsCompleted ?? true)
        {
            _stop?.Dispose();
            _stop = null;
            _worker = null;
        }
        // The stopped status is sent only if a capture was actually running.
        if (capture is not null)
            SendStatus("stopped", "Захват системного звука остановлен.");
    }

    private async Task EnsureModelAsync()
    {
        // An existing file over 50,000,000 bytes counts as a complete model; a smaller one is
        // downloaded again.
        if (File.Exists(_modelPath) && new FileInfo(_modelPath).Length > 50_000_000L) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_modelPath)!);
        // Downloads to a side file and moves it over the model path only after the size checks
        // pass; on any failure the side file is deleted and the error rethrown.
        var partial = _modelPath + ".download";
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var response = await client.GetAsync(
                ModelUrl,
                HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Only a declared length is checked here; a response without Content-Length passes
            // this test.
            if (response.Content.Headers.ContentLength is > MaxModelBytes)
                throw new InvalidDataException("Размер модели распознавания превышает допустимый.");
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                await response.Content.CopyToAsync(output);
            if (new FileInfo(partial).Length < 50_000_000L)
                throw new InvalidDataException("Скачанная модель распознавания повреждена.");
            File.Move(partial, _modelPath, overwrite: true);
        }
        catch { try { File.Delete(partial); } catch { } throw; }
    }

    /// <summary>
    /// Every segment begins here: a fresh in-memory WAV in the capture format, with all counters
    /// and timestamps zeroed.
    /// </summary>
    private void OpenSegmentWriter(WaveFormat format)
    {
        _currentAudio = new MemoryStream();
        _currentFormat = format;
        _writer = new WaveFileWriter(_currentAudio, format);
        _segmentBytes = 0;
        _speechMs = 0;
        _silenceMs = 0;
        _speechActive = false;
        _speechStartTimestamp = 0;
        _speechEndTimestamp = 0;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        // Read once into a local, so StopAsync clearing the field cannot null it partway through
        // this call.
        var deepgram = _deepgram;
        if (deepgram is not null)
        {
            var format = _capture?.WaveFormat;
            if (format is not null) deepgram.PushAudio(args.Buffer, args.BytesRecorded, format);
            return;
        }
        lock (_captureLock)
        {
            if (_writer is null) return;
            var format = _capture?.WaveFormat;
            if (format is null) return;
            // Buffer length in ms from its byte count: 3,840 bytes of 48 kHz stereo float (384,000
            // bytes/s) give 3,840*1000/384,000 = 10 ms; Max avoids dividing by zero.
            var segmentMs = args.BytesRecorded * 1000 / Math.Max(1, format.AverageBytesPerSecond);
            var rms = CalculateRms(args.Buffer, args.BytesRecorded, format);
            bool speech = rms >= SpeechRmsThreshold;
            // Quiet buffers are written too, so pauses inside a phrase and the lead-in stay in the
            // audio.
            _writer.Write(args.Buffer, 0, args.BytesRecorded);
            _segmentBytes += args.BytesRecorded;
            if (speech)
            {
                var now = System.Diagnostics.Stopwatch.GetTimestamp();
                // The start time is taken from the first loud buffer of a segment; the end time
                // moves forward with every loud buffer.
                if (!_speechActive) _speechStartTimestamp = now;
                _speechEndTimestamp = now;
                _speechActive = true;
                _speechMs += segmentMs;
                _silenceMs = 0;
            }
            else if (_speechActive)
            {
                // Quiet after speech counts toward the end-of-phrase limit, and any loud buffer
                // resets it.
                _silenceMs += segmentMs;
            }
            else if (_segmentBytes > format.AverageBytesPerSecond * PreRollMs / 1000)
            {
                // Discard silence instead of sending empty audio to Whisper.
                CloseCurrentSegment(enqueue: false);
                // Restarting keeps memory bounded while all is quiet: at 384,000 bytes/s the limit
                // is 384,000*350/1000 = 134,400 bytes, so the lead-in before speech is never more
                // than about 350 ms.
                OpenSegmentWriter(format);
                return;
            }
            // At 10 ms buffers, 22 quiet buffers after speech reach 220 ms and close the phrase.
            if (_speechActive
                && (_silenceMs >= SilenceEndMs || _speechMs >= MaxSpeechSeconds * 1000))
            {
                // Only phrases with at least 800 ms of speech are offered for queueing;
                // CloseCurrentSegment then applies its own 500 ms and 12,000-byte minimums.
                CloseCurrentSegment(enqueue: _speechMs >= 800);
                // Once capture has been cleared, no new segment opens, and later buffers are
                // ignored because _writer stays null.
                if (_capture is not null)
                    OpenSegmentWriter(format);
            }
        }
    }

    /// <summary>
    /// Root mean square over every sample in the buffer, all channels together, each scaled to
    /// -1..1; other bit depths give 0 and so never count as speech.
    /// </summary>
    private static float CalculateRms(byte[] buffer, int length, WaveFormat format)
    {
        var bits = format.BitsPerSample;
        double sum = 0;
        int samples = 0;
        if (bits == 32)
        {
            // WASAPI shared-mode loopback normally reports IEEE float.
            for (int offset = 0; offset + 3 < length; offset += 4)
            {
                float value = BitConverter.ToSingle(buffer, offset);
                // Non-finite floats are skipped and magnitudes above 1 are capped, so one bad
                // sample cannot lift a quiet buffer over the threshold.
                if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                value = Math.Min(1F, Math.Abs(value));
                sum += value * value;
                samples++;
            }
        }
        else if (bits == 16)
        {
            for (int offset = 0; offset + 1 < length; offset += 2)
            {
                // A signed 16-bit value divided by 32768, so 16384 gives 0.5.
                double value = BitConverter.ToInt16(buffer, offset) / 32768.0;
                sum += value * value;
                samples++;
            }
        }
        else if (bits == 24)
        {
            for (int offset = 0; offset + 2 < length; offset += 3)
            {
                // Assembles a little-endian 24-bit sample from three bytes.
                int value = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16);
                // Sign-extends bit 23 so negative samples stay negative: bytes 00 00 80 give
                // -8,388,608, which scales to -1.0.
                if ((value & 0x800000) != 0) value |= unchecked((int)0xFF000000);
                double normalized = value / 8_388_608.0;
                sum += normalized * normalized;
                samples++;
            }
        }
        // An empty buffer yields 0 instead of dividing by zero.
        return samples == 0 ? 0F : (float)Math.Sqrt(sum / samples);
    }

    /// <summary>
    /// Runs when capture stops, including on a device error; on the local path any phrase in
    /// progress is still queued.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs args)
    {
        if (_deepgram is null)
        {
            lock (_captureLock) CloseCurrentSegment(enqueue: true);
        }
        if (args.Exception is not null)
            SendStatus("error", "Не удалось захватить звук: " + args.Exception.Message);
    }

    /// <summary>
    /// Detaches the writer, stream and format first, so a repeated call does nothing; then it
    /// queues the WAV bytes if allowed and resets the counters. Callers hold _captureLock.
    /// </summary>
    private void CloseCurrentSegment(bool enqueue)
    {
        var writer = _writer;
        var audio = _currentAudio;
        var format = _currentFormat;
        _writer = null; _currentAudio = null; _currentFormat = null;
        if (writer is null || audio is null || format is null) return;
        // Disposing the writer finalises the WAV header lengths; if that fails, the audio is
        // dropped.
        try { writer.Dispose(); }
        catch { audio.Dispose(); return; }
        // Very short clicks/breaths are skipped; callers/longer answers remain.
        if (enqueue && _speechMs >= 500 && _segmentBytes >= 12000)
        {
            // ToArray copies the bytes, so disposing the stream below leaves the queued segment
            // intact.
            var segment = new AudioSegment(
                audio.ToArray(), format, _speechStartTimestamp, _speechEndTimestamp);
            try
            {
                // TryAdd without a timeout returns false at once when four segments are already
                // waiting.
                if (!_segments.TryAdd(segment))
                    SendStatus("error", "Распознавание отстаёт от звонка; пропущен короткий аудиофрагмент.");
            }
            catch (InvalidOperationException)
            {
                // Stop won the race between the reservation and this write.
            }
        }
        audio.Dispose();
        _segmentBytes = 0;
        _speechMs = 0;
        _silenceMs = 0;
        _speechActive = false;
    }


    /// <summary>
    /// Loads the model once, signals readiness, then handles segments one at a time in arrival
    /// order, so sequence numbers follow speech order.
    /// </summary>
    private async Task ProcessSegmentsAsync(CancellationToken cancellationToken)
    {
        long previousSpeechEndTimestamp = 0;
        try
        {
            using var factory = WhisperFactory.FromPath(_modelPath);
            var builder = factory.CreateBuilder()
                .WithThreads(Math.Clamp(Environment.ProcessorCount, 2, 8));
            if (_recognitionLanguage == "auto") builder.WithLanguageDetection();
            else builder.WithLanguage(_recognitionLanguage);
            using var processor = builder.Build();
            // Set only after the processor builds, so a load failure reaches StartAsync through
            // the exception handler below.
            _workerReady.TrySetResult();
            foreach (var segment in _segments.GetConsumingEnumerable(cancellationToken))
            {
                try
                {
                    using var source = new MemoryStream(segment.WaveData, writable: false);
                    using var reader = new WaveFileReader(source);
                    // Each segment is converted to the 16 kHz, 16-bit mono format Whisper
                    // receives.
                    using var resampler = new MediaFoundationResampler(
                        reader,
                        new WaveFormat(16_000, 16, 1))
                    { ResamplerQuality = 60 };
                    byte[] convertedWave;
                    using (var converted = new MemoryStream())
                    {
                        using (var output = new WaveFileWriter(
                            converted, new WaveFormat(16_000, 16, 1)))
                        {
                            var buffer = new byte[16_384];
                            int read;
                            while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                                output.Write(buffer, 0, read);
                        }
                        // Read after the writer is disposed, so the header holds final lengths.
                        convertedWave = converted.ToArray();
                    }
                    using var convertedInput = new MemoryStream(convertedWave, writable: false);
                    var transcript = new System.Text.StringBuilder();
                    await foreach (var part in processor.ProcessAsync(convertedInput, cancellationToken))
                        transcript.Append(part.Text);
                    var text = Normalize(transcript.ToString());
                    // Text under four characters after whitespace is collapsed is dropped and
                    // takes no sequence number.
                    if (text.Length >= 4)
                    {
                        var sequence = Interlocked.Increment(ref _sequence);
                        // Milliseconds from the previous phrase's last loud buffer to this
                        // phrase's first; null for the first phrase or when a timestamp is zero. A
                        // start 1.5 s after the previous end gives 1500.
                        long? pause = previousSpeechEndTimestamp > 0 && segment.SpeechStartTimestamp > 0
                            ? (long)System.Diagnostics.Stopwatch
                                .GetElapsedTime(previousSpeechEndTimestamp, segment.SpeechStartTimestamp)
                                .TotalMilliseconds
                            : null;
                        _send(new
                        {
                            type = "SYSTEM_AUDIO_TRANSCRIPT",
                            tabId = _tabId,
                            sessionId = _sessionId,
                            sequence,
                            speechGapMs = pause,
                            text
                        });
                    }
                    // Updated even when the text was dropped, so the gap is measured from the last
                    // speech heard, not the last phrase sent.
                    if (segment.SpeechEndTimestamp > 0)
                        previousSpeechEndTimestamp = segment.SpeechEndTimestamp;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
                catch (Exception exception)
                {
                    // A failing segment reports an error, and the loop moves on to the next one.
                    SendStatus("error", "Локальное распознавание не удалось: " + exception.Message);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation before the model has loaded ends StartAsync's wait as cancelled.
            _workerReady.TrySetCanceled(cancellationToken);
        }
        catch (Exception exception)
        {
            // A load failure faults StartAsync's wait; once readiness is set this has no effect
            // and only the status goes out.
            _workerReady.TrySetException(exception);
            SendStatus("error", "Не удалось загрузить локальную модель: " + exception.Message);
        }
    }

    /// <summary>
    /// Each status carries whether capture was running at the moment it was sent, read from
    /// _capture.
    /// </summary>
    private void SendStatus(string state, string message) => _send(new
    {
        type = "SYSTEM_AUDIO_STATUS", state, message, tabId = _tabId,
        sessionId = _sessionId, isCapturing = _capture is not null
    });

    /// <summary>
    /// Splits on any whitespace and rejoins with single spaces, so " Hello\n  world " becomes
    /// "Hello world".
    /// </summary>
    private static string Normalize(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Runs StopAsync on the thread pool and waits for it, so a caller on the UI thread does not
    /// block the continuations it waits for, and swallows its errors; the queue is disposed only if
    /// the worker has finished, since a running worker still enumerates it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { Task.Run(StopAsync).GetAwaiter().GetResult(); } catch { }
        if (_worker?.IsCompleted ?? true) _segments.Dispose();
    }

    /// <summary>
    /// Timestamps are Stopwatch ticks; the worker treats zero as not set.
    /// </summary>
    private sealed record AudioSegment(
        byte[] WaveData, WaveFormat Format, long SpeechStartTimestamp,
        long SpeechEndTimestamp);
}

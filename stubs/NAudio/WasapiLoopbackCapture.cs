/*
 * Stand-in for NAudio.Wasapi's WasapiCapture and WasapiLoopbackCapture, which need Windows COM
 * and the default playback device. Instead of the device, it "plays" the WAV file named by
 * DRANELIA_LOOPBACK_WAV (when set and present), converted with NAudio.Core's own types to the
 * format a shared-mode device reports (IEEE float, 48 kHz, stereo), or silence otherwise. A
 * background thread raises DataAvailable with one 10 ms buffer per 10 ms of a Stopwatch, so the
 * pace does not drift; after the file ends it goes on with silence until StopRecording, then
 * raises RecordingStopped, carrying the exception if the thread failed.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        private Thread? _thread;
        private volatile bool _stopRequested;

        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            if (_thread is { IsAlive: true }) throw new InvalidOperationException("Previous recording still in progress");
            _stopRequested = false;
            _thread = new Thread(CaptureThread) { IsBackground = true, Name = "WASAPI loopback stand-in" };
            _thread.Start();
        }

        /// <summary>
        /// Asks the thread to stop and returns at once; RecordingStopped follows from the thread.
        /// </summary>
        public void StopRecording() => _stopRequested = true;

        public void Dispose()
        {
            StopRecording();
            if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        }

        private void CaptureThread()
        {
            Exception? failure = null;
            WaveFileReader? reader = null;
            try
            {
                ISampleProvider? source = null;
                var path = Environment.GetEnvironmentVariable("DRANELIA_LOOPBACK_WAV");
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    reader = new WaveFileReader(path);
                    source = ToDeviceFormat(reader.ToSampleProvider());
                }
                var samples = new float[WaveFormat.SampleRate / 100 * WaveFormat.Channels];
                var buffer = new byte[samples.Length * sizeof(float)];
                var clock = Stopwatch.StartNew();
                for (long sent = 0; !_stopRequested;)
                {
                    // Buffer n is "recorded" once (n + 1) × 10 ms have passed since the start.
                    var wait = TimeSpan.FromMilliseconds((sent + 1) * 10) - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        Thread.Sleep(wait);
                        continue;
                    }
                    int filled = 0, read;
                    while (source is not null && filled < samples.Length
                           && (read = source.Read(samples, filled, samples.Length - filled)) > 0)
                        filled += read;
                    // A short read means the file has ended: the rest is silence from now on.
                    if (filled < samples.Length)
                    {
                        source = null;
                        Array.Clear(samples, filled, samples.Length - filled);
                    }
                    Buffer.BlockCopy(samples, 0, buffer, 0, buffer.Length);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                    sent++;
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                reader?.Dispose();
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
        }

        /// <summary>
        /// Resamples to the device rate, then makes mono stereo or stereo mono as the device needs.
        /// </summary>
        private ISampleProvider ToDeviceFormat(ISampleProvider source)
        {
            if (source.WaveFormat.SampleRate != WaveFormat.SampleRate)
                source = new WdlResamplingSampleProvider(source, WaveFormat.SampleRate);
            return (source.WaveFormat.Channels, WaveFormat.Channels) switch
            {
                (1, 2) => new MonoToStereoSampleProvider(source),
                (2, 1) => new StereoToMonoSampleProvider(source),
                var (from, to) when from == to => source,
                _ => throw new NotSupportedException($"Cannot convert {source.WaveFormat.Channels} channels to {WaveFormat.Channels}")
            };
        }
    }
}

namespace NAudio.Wave
{
    /// <summary>
    /// Captures what the default playback device plays; here the stand-in's file or silence.
    /// </summary>
    public class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture
    {
        public WasapiLoopbackCapture()
        {
        }
    }
}

/*
 * Stand-in for NAudio's MediaFoundationResampler, which needs Windows Media Foundation. It hands
 * the work to NAudio.Core's own types: the source as samples, WdlResamplingSampleProvider for the
 * rate, mono/stereo conversion for the channels, then 32-bit float or 16/24-bit PCM bytes as the
 * output format asks.
 */
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class MediaFoundationResampler : IWaveProvider, IDisposable
{
    private readonly IWaveProvider _output;

    public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
    {
        var samples = sourceProvider.ToSampleProvider();
        if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
        samples = (samples.WaveFormat.Channels, outputFormat.Channels) switch
        {
            (1, 2) => new MonoToStereoSampleProvider(samples),
            (2, 1) => new StereoToMonoSampleProvider(samples),
            var (from, to) when from == to => samples,
            _ => throw new NotSupportedException($"Cannot convert {samples.WaveFormat.Channels} channels to {outputFormat.Channels}")
        };
        _output = (outputFormat.Encoding, outputFormat.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => new SampleToWaveProvider(samples),
            (WaveFormatEncoding.Pcm, 16) => new SampleToWaveProvider16(samples),
            (WaveFormatEncoding.Pcm, 24) => new SampleToWaveProvider24(samples),
            _ => throw new NotSupportedException("Unsupported output format " + outputFormat)
        };
    }

    /// <summary>
    /// Media Foundation's quality setting (1–60); kept for callers, the WDL resampler has its own.
    /// </summary>
    public int ResamplerQuality { get; set; } = 60;

    public WaveFormat WaveFormat => _output.WaveFormat;

    public int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);

    public void Dispose()
    {
    }
}

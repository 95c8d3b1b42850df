/*
 * Builds small WAVE files in memory and checks WhistlePcm.Read. It takes 16-bit PCM in one or two
 * channels up to 10 s long, skips unknown chunks, and returns interleaved samples scaled to −1..1
 * with frame, channel and rate counts. Anything else throws InvalidDataException.
 */
using System.Text;
using TorviTor.Core;
using Xunit;

namespace TorviTor.Tests.Core;

public class WhistlePcmTests
{
    /// <summary>
    /// Writes a RIFF header, an optional extra chunk, a 16-byte fmt chunk, and a data chunk whose
    /// size always counts 2 bytes per sample, whatever bits says. truncate drops that many bytes
    /// from the end, and 0 drops none.
    /// </summary>
    private static byte[] Wav(int channels, int rate, short[] samples, int format = 1, int bits = 16,
        bool extraChunk = false, int truncate = 0)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFFxxxxWAVE"));
        // The chunk claims 3 bytes but 4 follow, so the reader must apply RIFF's padding of
        // odd-sized chunks to an even length.
        if (extraChunk) { writer.Write(Encoding.ASCII.GetBytes("LIST")); writer.Write(3); writer.Write(new byte[4]); }
        writer.Write(Encoding.ASCII.GetBytes("fmt ")); writer.Write(16);
        writer.Write((short)format); writer.Write((short)channels); writer.Write(rate);
        writer.Write(rate * channels * bits / 8); writer.Write((short)(channels * bits / 8)); writer.Write((short)bits);
        writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples.Length * 2);
        foreach (short sample in samples) writer.Write(sample);
        return stream.ToArray()[..^truncate];
    }

    [Fact]
    public void ReadsInterleavedStereoSkippingOtherChunks()
    {
        var pcm = WhistlePcm.Read(new MemoryStream(Wav(2, 8000, [16384, -32768, 0, 32767], extraChunk: true)));
        Assert.Equal((2, 2, 8000), (pcm.Frames, pcm.Channels, pcm.SampleRate));
        // Samples are divided by 32768, so 16384 becomes 0.5 and 32767 stays just under 1.
        Assert.Equal([0.5f, -1f, 0f, 32767 / 32768f], pcm.Samples);
    }

    [Fact]
    public void AcceptsExactlyTenSeconds() =>
        Assert.Equal(100, WhistlePcm.Read(new MemoryStream(Wav(1, 10, new short[100]))).Frames);

    [Theory]
    [InlineData(1, 10, 101, 1, 16, 0)] // longer than 10 s
    [InlineData(1, 10, 0, 1, 16, 0)] // no sound
    [InlineData(3, 8000, 3, 1, 16, 0)] // three channels
    [InlineData(1, 8000, 4, 3, 16, 0)] // float samples
    [InlineData(1, 8000, 4, 1, 8, 0)] // 8-bit
    [InlineData(1, 8000, 4, 1, 16, 1)] // truncated data
    public void RejectsEverythingElse(int channels, int rate, int samples, int format, int bits, int truncate) =>
        Assert.Throws<InvalidDataException>(() => WhistlePcm.Read(new MemoryStream(
            Wav(channels, rate, new short[samples], format, bits, truncate: truncate))));

    [Fact]
    public void RejectsANonWaveFile() =>
        Assert.Throws<InvalidDataException>(() => WhistlePcm.Read(new MemoryStream(Encoding.ASCII.GetBytes("ID3\u0004 not a wave file"))));
}

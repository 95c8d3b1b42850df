/*
 * Parses a RIFF/WAVE stream into interleaved float samples, accepting only 16-bit PCM with one or
 * two channels and at most ten seconds. Read walks the chunk list: a fmt chunk fixes channels and
 * rate, other chunks are skipped, and the first data chunk after a fmt chunk is converted and
 * returned. Tag and Skip throw InvalidDataException when the stream ends early, so a file with no
 * data chunk fails there.
 */
namespace TorviTor.Core;

/// <summary>A PCM16 mono or stereo RIFF/WAVE sound of at most 10 s, as interleaved samples in -1..1.</summary>
public sealed class WhistlePcm
{
    public const int MaximumSeconds = 10;

    public float[] Samples { get; private set; }
    public int Frames { get; private set; }
    public int Channels { get; private set; }
    public int SampleRate { get; private set; }

    /// <summary>Throws on any other format, a truncated file or a longer sound.</summary>
    public static WhistlePcm Read(Stream stream)
    {
        var reader = new BinaryReader(stream);
        if (Tag(reader) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
        // The RIFF size field is read and ignored.
        reader.ReadUInt32();
        if (Tag(reader) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
        WhistlePcm pcm = null;
        while (true)
        {
            string tag = Tag(reader);
            long size = reader.ReadUInt32();
            // Chunks other than fmt and data are skipped whole, with the pad byte that RIFF adds
            // after an odd size; a second fmt chunk replaces the format.
            if (tag == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Short format chunk.");
                int format = reader.ReadUInt16(), channels = reader.ReadUInt16(), rate = reader.ReadInt32();
                reader.ReadUInt32();
                int blockAlign = reader.ReadUInt16(), bits = reader.ReadUInt16();
                // Block align must be exactly two bytes per channel, and the byte rate read above
                // is ignored.
                if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate <= 0
                    || blockAlign != channels * 2)
                    throw new InvalidDataException("Only PCM16 mono or stereo is supported.");
                pcm = new WhistlePcm { Channels = channels, SampleRate = rate };
                // Skips what the fmt chunk holds past its 16 read bytes, plus a pad byte when the
                // size is odd: 18 skips 2, and 17 also skips 2.
                Skip(reader, size - 16 + (size & 1));
            }
            else if (tag == "data")
            {
                if (pcm == null) throw new InvalidDataException("Data before format.");
                long frames = size / (2 * pcm.Channels);
                // A frame is one 16-bit sample per channel; at 44100 Hz the limit is 441000
                // frames, which is 1764000 bytes in stereo.
                if (size % (2 * pcm.Channels) != 0 || frames == 0 || frames > (long)pcm.SampleRate * MaximumSeconds)
                    throw new InvalidDataException("Sound must be whole frames of at most 10 s.");
                byte[] bytes = reader.ReadBytes((int)size);
                if (bytes.Length != size) throw new InvalidDataException("Truncated sound data.");
                pcm.Frames = (int)frames;
                pcm.Samples = new float[size / 2];
                for (int i = 0; i < pcm.Samples.Length; i++)
                    pcm.Samples[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8) / 32768f;
                return pcm;
            }
            else Skip(reader, size + (size & 1));
        }
    }

    private static string Tag(BinaryReader reader)
    {
        byte[] tag = reader.ReadBytes(4);
        if (tag.Length != 4) throw new InvalidDataException("Truncated WAVE file.");
        return System.Text.Encoding.ASCII.GetString(tag);
    }

    private static void Skip(BinaryReader reader, long count)
    {
        if (reader.ReadBytes((int)count).Length != count) throw new InvalidDataException("Truncated WAVE file.");
    }
}
